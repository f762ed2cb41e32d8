/*
 * Moves CobaltProfileData between three forms: indented JSON, the ASCOM profile under the Camera
 * device type, and in-memory objects. Read starts from a fresh instance and passes each current
 * value as the fallback, so any entry that is missing or fails to parse keeps its default. Write
 * stores every field as invariant-culture text, which the Read helpers parse back with the same
 * culture. Several profile names differ from the property names, for example TraceLevel for
 * IsLogEnabled, UseAscomShutter for AscomControlsShutter and DeviceMode for ModeIndex. Read and
 * Write must keep the same key names and clamps, or values will not round-trip.
 */
using System;
using System.Globalization;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using Newtonsoft.Json;

namespace ASCOM.LANVENO.Camera.LocalServer.Cobalt
{
    internal static class CobaltProfileStore
    {
        internal static string ToJson(CobaltProfileData data)
        {
            // A null argument serializes a default instance rather than the JSON null.
            return JsonConvert.SerializeObject(data ?? new CobaltProfileData(), Formatting.Indented);
        }

        internal static CobaltProfileData FromJson(string json)
        {
            // Blank or whitespace input yields defaults. Other input goes to Newtonsoft, which
            // constructs the object first, so properties absent from the JSON keep their
            // initializer values.
            if (string.IsNullOrWhiteSpace(json))
                return new CobaltProfileData();

            return JsonConvert.DeserializeObject<CobaltProfileData>(json);
        }

        internal static CobaltProfileData Read(string driverId)
        {
            // The fresh instance supplies every fallback below.
            CobaltProfileData data = new CobaltProfileData();

            using (Profile profile = new Profile())
            {
                // Selects the Camera branch of the profile; Write uses the same branch.
                profile.DeviceType = "Camera";

                // Strings are read directly with an empty subkey, and the current value is
                // returned when the entry is absent.
                data.DeviceProfileName = profile.GetValue(driverId, "DeviceName", string.Empty, data.DeviceProfileName);
                data.IsLogEnabled = ReadBool(profile, driverId, "TraceLevel", data.IsLogEnabled);
                data.LogLevel = ReadEnum(profile, driverId, "LogLevel", data.LogLevel);
                data.StartCamServerOnCameraConnected = ReadBool(profile, driverId, "StartCamServerOnCameraConnected", data.StartCamServerOnCameraConnected);
                data.AscomControlsShutter = ReadBool(profile, driverId, "UseAscomShutter", data.AscomControlsShutter);
                data.FramePassChannel = ReadEnum(profile, driverId, "FramePassChannel", data.FramePassChannel);
                data.IsAutoForceTraining = ReadBool(profile, driverId, "IsAutoForceTraining", data.IsAutoForceTraining);
                // A negative stored value is raised to 0.
                data.AutoForceRangeTemperature = Math.Max(0.0, ReadDouble(profile, driverId, "AutoForceRangeTemperature", data.AutoForceRangeTemperature));
                data.IsSaveAsBin = ReadBool(profile, driverId, "FileSaveAsBin", data.IsSaveAsBin);
                data.IsSaveAsRaw = ReadBool(profile, driverId, "FileSaveAsRaw", data.IsSaveAsRaw);
                data.IsSaveAsFits = ReadBool(profile, driverId, "FileSaveAsFits", data.IsSaveAsFits);
                data.IsSaveFitsAsFloat = ReadBool(profile, driverId, "IsSaveFitsAsFloat", data.IsSaveFitsAsFloat);
                data.IsSaveLdr = ReadBool(profile, driverId, "IsSaveLdr", data.IsSaveLdr);
                data.IsSaveHdr = ReadBool(profile, driverId, "IsSaveHdr", data.IsSaveHdr);
                data.IsSaveMerged = ReadBool(profile, driverId, "IsSaveMerged", data.IsSaveMerged);
                data.FileSaveFolder = profile.GetValue(driverId, "FileSaveFolder", string.Empty, data.FileSaveFolder);
                data.FileSaveName = profile.GetValue(driverId, "FileSaveName", string.Empty, data.FileSaveName);
                // The profile key is "DeviceMode", not the property name.
                data.ModeIndex = ReadInt(profile, driverId, "DeviceMode", data.ModeIndex);
                data.FrameExposureDelay = ReadDouble(profile, driverId, "FrameExposureDelay", data.FrameExposureDelay);
                data.DoIntegrateFrames = ReadBool(profile, driverId, "DoIntegrateFrames", data.DoIntegrateFrames);
                // Stored values of 0 or less become 1.
                data.FramesToIntegrate = Math.Max(1, ReadInt(profile, driverId, "FramesToIntegrate", data.FramesToIntegrate));
                data.LightFramesCount = Math.Max(0, ReadInt(profile, driverId, "LightFramesCount", data.LightFramesCount));
                // No clamp here; ReadUInt rejects negative text and keeps the default.
                data.MergeThreshold = ReadUInt(profile, driverId, "MergeThreshold", data.MergeThreshold);
                data.EnableLED = ReadBool(profile, driverId, "EnableLED", data.EnableLED);
                data.ScaleX16 = ReadBool(profile, driverId, "ScaleX16", data.ScaleX16);
                data.AsInt32 = ReadBool(profile, driverId, "AsInt32", data.AsInt32);
                data.IsFileNameExact = ReadBool(profile, driverId, "IsFileNameExact", data.IsFileNameExact);
            }

            return data;
        }

        internal static void Write(string driverId, CobaltProfileData data)
        {
            // Unlike ToJson, a null object is an error here rather than being replaced by
            // defaults.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";
                // Null strings are written as empty text.
                profile.WriteValue(driverId, "DeviceName", data.DeviceProfileName ?? string.Empty);
                // Written as "True" or "False", which bool.TryParse in ReadBool accepts.
                profile.WriteValue(driverId, "TraceLevel", data.IsLogEnabled.ToString(CultureInfo.InvariantCulture));
                // Enums are written by name, and ReadEnum matches names case-insensitively.
                profile.WriteValue(driverId, "LogLevel", data.LogLevel.ToString());
                profile.WriteValue(driverId, "StartCamServerOnCameraConnected", data.StartCamServerOnCameraConnected.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "UseAscomShutter", data.AscomControlsShutter.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "FramePassChannel", data.FramePassChannel.ToString());
                profile.WriteValue(driverId, "IsAutoForceTraining", data.IsAutoForceTraining.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "AutoForceRangeTemperature", Math.Max(0.0, data.AutoForceRangeTemperature).ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "FileSaveAsBin", data.IsSaveAsBin.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "FileSaveAsRaw", data.IsSaveAsRaw.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "FileSaveAsFits", data.IsSaveAsFits.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "IsSaveFitsAsFloat", data.IsSaveFitsAsFloat.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "IsSaveLdr", data.IsSaveLdr.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "IsSaveHdr", data.IsSaveHdr.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "IsSaveMerged", data.IsSaveMerged.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "FileSaveFolder", data.FileSaveFolder ?? string.Empty);
                // A blank name is written as "Cobalt", the same as the property default.
                profile.WriteValue(driverId, "FileSaveName", string.IsNullOrWhiteSpace(data.FileSaveName) ? "Cobalt" : data.FileSaveName);
                profile.WriteValue(driverId, "DeviceMode", data.ModeIndex.ToString(CultureInfo.InvariantCulture));
                // Clamped on write only; Read does not clamp this key, so a negative value edited
                // directly into the profile reads back unchanged.
                profile.WriteValue(driverId, "FrameExposureDelay", Math.Max(0.0, data.FrameExposureDelay).ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "DoIntegrateFrames", data.DoIntegrateFrames.ToString(CultureInfo.InvariantCulture));
                // The same clamps as in Read, so the stored values are already in range.
                profile.WriteValue(driverId, "FramesToIntegrate", Math.Max(1, data.FramesToIntegrate).ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "LightFramesCount", Math.Max(0, data.LightFramesCount).ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "MergeThreshold", data.MergeThreshold.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "EnableLED", data.EnableLED.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "ScaleX16", data.ScaleX16.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "AsInt32", data.AsInt32.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(driverId, "IsFileNameExact", data.IsFileNameExact.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The fallback is passed as text, so a missing key parses back to it; malformed text such
        /// as "yes" also gives the fallback.
        /// </summary>
        private static bool ReadBool(Profile profile, string driverId, string key, bool defaultValue)
        {
            return bool.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), out bool value)
                ? value
                : defaultValue;
        }

        private static int ReadInt(Profile profile, string driverId, string key, int defaultValue)
        {
            // Integer style allows a sign and surrounding whitespace; "1.5" fails and gives the
            // fallback.
            return int.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : defaultValue;
        }

        private static uint ReadUInt(Profile profile, string driverId, string key, uint defaultValue)
        {
            // Text such as "-1" fails to parse as uint and gives the fallback.
            return uint.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value)
                ? value
                : defaultValue;
        }

        private static double ReadDouble(Profile profile, string driverId, string key, double defaultValue)
        {
            // Float style accepts a decimal point and an exponent but no thousands separators, so
            // "1e3" reads as 1000 and "1,000" gives the fallback.
            return double.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : defaultValue;
        }

        private static TEnum ReadEnum<TEnum>(Profile profile, string driverId, string key, TEnum defaultValue)
            where TEnum : struct
        {
            string value = profile.GetValue(driverId, key, string.Empty, defaultValue.ToString());
            // Tries the text as a member name first, ignoring case.
            if (Enum.TryParse(value, true, out TEnum enumValue))
                return enumValue;

            // Numeric text is accepted here only when its value is a defined member.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numericValue) && Enum.IsDefined(typeof(TEnum), numericValue))
                return (TEnum)Enum.ToObject(typeof(TEnum), numericValue);

            // Anything else keeps the fallback.
            return defaultValue;
        }
    }
}
