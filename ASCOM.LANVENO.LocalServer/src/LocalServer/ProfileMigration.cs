/*
 * Copies camera profile values from an old driver id to a new one, filling only the entries that
 * the new id lacks and never overwriting them. A marker under the new id records that the plain
 * key list has been copied, so later calls only process the key map. Each mapped pair is copied
 * first from the old id and then from the new id's own entry under the old key name, which moves
 * values to renamed keys. Both overloads return true when any value was written.
 */
using System;
using System.Collections.Generic;
using ASCOM.LocalServer;
using ASCOM.Utilities;

namespace ASCOM.LocalServer
{
    internal static class ProfileMigration
    {
        private const string DeviceType = "Camera";
        private const string MigrationMarkerName = "LocalServerProfileMigrated";
        /// <summary>
        /// A fixed sentinel passed as the GetValue default; getting it back means the entry is
        /// absent, so an empty stored string still counts as present.
        /// </summary>
        private const string MissingValue = "{6F9E58B6-9E98-4B9A-9E42-0C9FB57E4F70}";

        internal static bool CopyMissingValues(string oldProgId, string newProgId, IEnumerable<string> profileKeys, TraceLogger traceLogger)
        {
            // The same migration with no key map.
            return CopyMissingValues(oldProgId, newProgId, profileKeys, null, traceLogger);
        }

        internal static bool CopyMissingValues(string oldProgId, string newProgId, IEnumerable<string> profileKeys, IEnumerable<KeyValuePair<string, string>> profileKeyMap, TraceLogger traceLogger)
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = DeviceType;

                // Once the marker is set, profileKeys is ignored and only the map is processed.
                if (IsMigrated(profile, newProgId))
                {
                    bool mappedCopied = false;
                    if (profileKeyMap != null)
                    {
                        foreach (KeyValuePair<string, string> pair in profileKeyMap)
                        {
                            // The old id is tried first. Once it writes the target, the next call
                            // sees the target present and stops, so the old id's value wins over
                            // the new id's old-named entry.
                            mappedCopied |= CopyMissingValue(profile, oldProgId, pair.Key, newProgId, pair.Value, traceLogger);
                            mappedCopied |= CopyMissingValue(profile, newProgId, pair.Key, newProgId, pair.Value, traceLogger);
                        }
                    }

                    return mappedCopied;
                }

                bool copied = false;
                // profileKeys must not be null here, because foreach over null throws.
                foreach (string key in profileKeys)
                {
                    copied |= CopyMissingValue(profile, oldProgId, key, newProgId, key, traceLogger);
                }

                if (profileKeyMap != null)
                {
                    foreach (KeyValuePair<string, string> pair in profileKeyMap)
                    {
                        copied |= CopyMissingValue(profile, oldProgId, pair.Key, newProgId, pair.Value, traceLogger);
                        copied |= CopyMissingValue(profile, newProgId, pair.Key, newProgId, pair.Value, traceLogger);
                    }
                }

                // The marker is written even when nothing was copied, so the key list is processed
                // only once per new id.
                profile.WriteValue(newProgId, MigrationMarkerName, true.ToString());
                return copied;
            }
        }

        private static bool CopyMissingValue(Profile profile, string sourceProgId, string sourceKey, string targetProgId, string targetKey, TraceLogger traceLogger)
        {
            // A target that already exists is left unchanged.
            if (!string.Equals(profile.GetValue(targetProgId, targetKey, string.Empty, MissingValue), MissingValue, StringComparison.Ordinal))
                return false;

            string value = profile.GetValue(sourceProgId, sourceKey, string.Empty, MissingValue);
            // Nothing is copied when the source entry is absent.
            if (string.Equals(value, MissingValue, StringComparison.Ordinal))
                return false;

            profile.WriteValue(targetProgId, targetKey, value);
            // Logging is optional; a null logger skips it.
            traceLogger?.LogMessage("ProfileMigration", "Copied " + sourceProgId + ":" + sourceKey + " -> " + targetProgId + ":" + targetKey);
            return true;
        }

        private static bool IsMigrated(Profile profile, string progId)
        {
            bool migrated;
            // A missing marker defaults to "False", and unparseable text leaves migrated false.
            return bool.TryParse(profile.GetValue(progId, MigrationMarkerName, string.Empty, false.ToString()), out migrated) & migrated;
        }
    }
}
