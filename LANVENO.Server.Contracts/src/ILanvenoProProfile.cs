/*
 * The key in each StoreProperty attribute, not the property name, is what stored data is matched
 * by. The two often differ: DeviceMode backs ModeIndex and UseAscomShutter backs
 * AscomControlsShutter. Changing a key therefore leaves values saved under the old key unread.
 */
namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// The Kepler camera's stored settings: each property's profile key and the default used when
    /// the profile holds no value. Keys shared with the Cobalt camera are spelled as it stores them.
    /// </summary>
    public interface ILanvenoProProfile
    {
        /// <summary>
        /// Exposure start and step for the merge calculation. The LED pair below defaults to 100
        /// where this pair defaults to 0.1, so the two pairs are not interchangeable.
        /// </summary>
        [StoreProperty("MergeCalcExposureStart", 0.1)] double MergeCalcExposureStart { get; set; }
        [StoreProperty("MergeCalcExposureStep", 0.1)] double MergeCalcExposureStep { get; set; }
        [StoreProperty("MergeCalcLedExposureStart", 100)] double MergeCalcLedExposureStart { get; set; }
        [StoreProperty("MergeCalcLedExposureStep", 100)] double MergeCalcLedExposureStep { get; set; }
        [StoreProperty("NumOfCalibrationFrames", 10)] int NumOfCalibrationFrames { get; set; }
        [StoreProperty("SaveCalibrationFrames", false)] bool SaveCalibrationFrames { get; set; }
        [StoreProperty("StopOnOverExposure", false)] bool StopOnOverExposure { get; set; }
        [StoreProperty("UseMergeCalcLED", false)] bool UseMergeCalcLED { get; set; }
        [StoreProperty("UseMergeCalcROI", false)] bool UseMergeCalcROI { get; set; }
        /// <summary>
        /// All four default to 0, which is an empty region; UseMergeCalcROI also defaults to false.
        /// </summary>
        [StoreProperty("MergeCalcRoiX", 0)] uint MergeCalcRoiX { get; set; }
        [StoreProperty("MergeCalcRoiY", 0)] uint MergeCalcRoiY { get; set; }
        [StoreProperty("MergeCalcRoiW", 0)] uint MergeCalcRoiW { get; set; }
        [StoreProperty("MergeCalcRoiH", 0)] uint MergeCalcRoiH { get; set; }

        [StoreProperty("DeviceName", "")] string DeviceProfileName { get; set; }
        /// <summary>
        /// Stored under TraceLevel although the value turns logging on or off.
        /// </summary>
        [StoreProperty("TraceLevel", true)] bool IsLogEnabled { get; set; }
        /// <summary>
        /// Kept under its own LogLevel key next to the on/off flag, with Information as its
        /// default.
        /// </summary>
        [StoreProperty("LogLevel", LanvenoLogLevel.Information)] LanvenoLogLevel LogLevel { get; set; }
        [StoreProperty("FrameExposureDelay", 0)] double FrameExposureDelay { get; set; }
        /// <summary>
        /// Defaults to Merged, the same channel that IsSaveMerged alone among the save channels
        /// turns on by default.
        /// </summary>
        [StoreProperty("FramePassChannel", FinalDataType.Merged)] FinalDataType FramePassChannel { get; set; }
        [StoreProperty("MergeCoefficientsType", MergeCoefficientsType.UseNvData)] MergeCoefficientsType MergeCoefficientsType { get; set; }
        [StoreProperty("IsAutoForceTraining", true)] bool IsAutoForceTraining { get; set; }
        [StoreProperty("AutoForceRangeTemperature", 5)] double AutoForceRangeTemperature { get; set; }
        [StoreProperty("StartCamServerOnCameraConnected", true)] bool StartCamServerOnCameraConnected { get; set; }
        [StoreProperty("UseAscomShutter", true)] bool AscomControlsShutter { get; set; }
        /// <summary>
        /// All three file formats default to off, so with the defaults no bin, raw or FITS output
        /// is selected.
        /// </summary>
        [StoreProperty("FileSaveAsBin", false)] bool IsSaveAsBin { get; set; }
        [StoreProperty("FileSaveAsRaw", false)] bool IsSaveAsRaw { get; set; }
        [StoreProperty("FileSaveAsFits", false)] bool IsSaveAsFits { get; set; }
        [StoreProperty("IsSaveFitsAsFloat", false)] bool IsSaveFitsAsFloat { get; set; }
        [StoreProperty("IsSaveLdr", false)] bool IsSaveLdr { get; set; }
        [StoreProperty("IsSaveHdr", false)] bool IsSaveHdr { get; set; }
        [StoreProperty("IsSaveMerged", true)] bool IsSaveMerged { get; set; }
        /// <summary>
        /// The Environment: prefix is followed by a SpecialFolder name (MyDocuments,
        /// LocalApplicationData) and a path relative to that folder. The string has to be expanded
        /// before it can be used as a path.
        /// </summary>
        [StoreProperty("FileSaveFolder", "Environment:MyDocuments\\LANVENO\\ASCOM")] string FileSaveFolder { get; set; }
        [StoreProperty("CalibrationSaveFolder", "Environment:LocalApplicationData\\LANVENO\\ASCOM\\Calibrate")] string CalibrationSaveFolder { get; set; }
        [StoreProperty("FileSaveName", "Kepler")] string FileSaveName { get; set; }
        [StoreProperty("DoBiasDarkCorrection", false)] bool DoBiasDarkCorrection { get; set; }
        [StoreProperty("DoFlatCorrection", false)] bool DoFlatCorrection { get; set; }
        [StoreProperty("DarkPedestal", 0)] int DarkPedestal { get; set; }
        /// <summary>
        /// Stored as DeviceMode. This and the two gain indexes are positions rather than names, and
        /// all default to 0.
        /// </summary>
        [StoreProperty("DeviceMode", 0)] int ModeIndex { get; set; }
        [StoreProperty("LdrGainIndex", 0)] int LdrGainIndex { get; set; }
        [StoreProperty("HdrGainIndex", 0)] int HdrGainIndex { get; set; }
        [StoreProperty("ManualMergeGainRatio", 0)] double ManualMergeGainRatio { get; set; }
        [StoreProperty("ManualMergeOffset", 0)] double ManualMergeOffset { get; set; }
        /// <summary>
        /// One low and one high value each for black level and black sun, matching the callback's
        /// per-channel SetBlackLevel and SetBlackSun; all default to 0.
        /// </summary>
        [StoreProperty("BlackLevelLo", 0)] uint BlackLevelLo { get; set; }
        [StoreProperty("BlackLevelHi", 0)] uint BlackLevelHi { get; set; }
        [StoreProperty("BlackSunLo", 0)] uint BlackSunLo { get; set; }
        [StoreProperty("BlackSunHi", 0)] uint BlackSunHi { get; set; }
        /// <summary>
        /// A uint, like the callback's SetMergeThreshold, so it cannot hold a negative value.
        /// </summary>
        [StoreProperty("MergeThreshold", 3800)] uint MergeThreshold { get; set; }
        [StoreProperty("EnableLED", false)] bool EnableLED { get; set; }
        [StoreProperty("ScaleX16", true)] bool ScaleX16 { get; set; }
        [StoreProperty("AsInt32", false)] bool AsInt32 { get; set; }
        [StoreProperty("DoIntegrateFrames", false)] bool DoIntegrateFrames { get; set; }
        [StoreProperty("FramesToIntegrate", 1)] int FramesToIntegrate { get; set; }
        [StoreProperty("LightFramesCount", 0)] int LightFramesCount { get; set; }
    }
}
