/*
 * Holds the Cobalt camera settings as plain settable properties with defaults. CobaltProfileStore
 * fills an instance from the ASCOM profile, writes it back, and converts it to and from JSON. The
 * initializer defaults apply whenever an instance is created with new, and they also serve as
 * fallbacks when the store reads profile values that are missing or cannot be parsed.
 */
using System;
using System.IO;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Cobalt
{
    internal sealed class CobaltProfileData
    {
        public bool IsSaveAsBin { get; set; }

        public bool IsSaveAsRaw { get; set; }

        public bool IsSaveAsFits { get; set; }

        public bool IsSaveFitsAsFloat { get; set; }

        public bool IsSaveLdr { get; set; }

        public bool IsSaveHdr { get; set; }

        public int ModeIndex { get; set; }

        public double FrameExposureDelay { get; set; }

        public bool DoIntegrateFrames { get; set; }

        /// <summary>
        /// The store clamps this to zero or more on read and on write.
        /// </summary>
        public int LightFramesCount { get; set; }

        public bool EnableLED { get; set; }

        public bool AsInt32 { get; set; }

        public bool IsFileNameExact { get; set; }

        /// <summary>
        /// Empty by default; the store writes null as an empty string.
        /// </summary>
        public string DeviceProfileName { get; set; } = string.Empty;

        public bool IsLogEnabled { get; set; } = true;

        public LanvenoLogLevel LogLevel { get; set; } = LanvenoLogLevel.Information;

        public bool StartCamServerOnCameraConnected { get; set; } = true;

        public bool AscomControlsShutter { get; set; } = true;

        public FinalDataType FramePassChannel { get; set; } = FinalDataType.Merged;

        public bool IsAutoForceTraining { get; set; } = true;

        /// <summary>
        /// The store clamps this to zero or more on read and on write, so a stored -3 reads back as
        /// 0.
        /// </summary>
        public double AutoForceRangeTemperature { get; set; } = 5.0;

        public bool IsSaveMerged { get; set; } = true;

        /// <summary>
        /// Evaluated for each instance as the user's documents folder plus "LANVENO".
        /// </summary>
        public string FileSaveFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LANVENO");

        public string FileSaveName { get; set; } = "Cobalt";

        /// <summary>
        /// The store keeps this at least 1; a stored 0 reads back as 1.
        /// </summary>
        public int FramesToIntegrate { get; set; } = 1;

        /// <summary>
        /// Not clamped by the store; a negative or non-numeric stored value falls back to this
        /// default.
        /// </summary>
        public uint MergeThreshold { get; set; } = 4095u;

        public bool ScaleX16 { get; set; } = true;
    }
}
