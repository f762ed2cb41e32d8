/*
 * Holds a camera profile as a plain settings object. Every member is an auto-property with no
 * checks, so numbers, indexes and folder names are stored exactly as set. Unset values keep their
 * type defaults: false, zero or null. The static Properties array describes the storable settings
 * as StorePropertyAttribute entries taken from ILanvenoProProfile.
 */
namespace LANVENO.Server.Contracts
{
    public class LanvenoProProfile : ILanvenoProProfile
    {
        /// <summary>
        /// Start and step values for the exposure sequence used in the merge calculation, with a
        /// separate pair for LED exposures.
        /// </summary>
        public double MergeCalcExposureStart { get; set; }
        public double MergeCalcExposureStep { get; set; }
        public double MergeCalcLedExposureStart { get; set; }
        public double MergeCalcLedExposureStep { get; set; }
        public int NumOfCalibrationFrames { get; set; }
        public bool SaveCalibrationFrames { get; set; }
        public bool StopOnOverExposure { get; set; }
        public bool UseMergeCalcLED { get; set; }
        public bool UseMergeCalcROI { get; set; }
        /// <summary>
        /// The region is stored as unsigned X, Y, width and height. Nothing here checks that it
        /// fits inside a frame.
        /// </summary>
        public uint MergeCalcRoiX { get; set; }
        public uint MergeCalcRoiY { get; set; }
        public uint MergeCalcRoiW { get; set; }
        public uint MergeCalcRoiH { get; set; }

        public string DeviceProfileName { get; set; }
        public bool IsLogEnabled { get; set; }
        public LanvenoLogLevel LogLevel { get; set; }
        public double FrameExposureDelay { get; set; }
        public FinalDataType FramePassChannel { get; set; }
        public MergeCoefficientsType MergeCoefficientsType { get; set; }
        public bool IsAutoForceTraining { get; set; }
        public double AutoForceRangeTemperature { get; set; }
        public bool StartCamServerOnCameraConnected { get; set; }
        public bool AscomControlsShutter { get; set; }
        public bool IsSaveAsBin { get; set; }
        public bool IsSaveAsRaw { get; set; }
        public bool IsSaveAsFits { get; set; }
        public bool IsSaveFitsAsFloat { get; set; }
        public bool IsSaveLdr { get; set; }
        public bool IsSaveHdr { get; set; }
        public bool IsSaveMerged { get; set; }
        public string FileSaveFolder { get; set; }
        public string CalibrationSaveFolder { get; set; }
        public string FileSaveName { get; set; }
        public bool DoBiasDarkCorrection { get; set; }
        public bool DoFlatCorrection { get; set; }
        public int DarkPedestal { get; set; }
        public int ModeIndex { get; set; }
        public int LdrGainIndex { get; set; }
        public int HdrGainIndex { get; set; }
        public double ManualMergeGainRatio { get; set; }
        public double ManualMergeOffset { get; set; }
        public uint BlackLevelLo { get; set; }
        public uint BlackLevelHi { get; set; }
        public uint BlackSunLo { get; set; }
        public uint BlackSunHi { get; set; }
        public uint MergeThreshold { get; set; }
        public bool EnableLED { get; set; }
        public bool ScaleX16 { get; set; }
        public bool AsInt32 { get; set; }
        public bool DoIntegrateFrames { get; set; }
        public int FramesToIntegrate { get; set; }
        public int LightFramesCount { get; set; }

        /// <summary>
        /// Set only by the static constructor, which the runtime runs once before the type is first
        /// used, so every caller gets the same array.
        /// </summary>
        public static StorePropertyAttribute[] Properties { get; }

        static LanvenoProProfile()
        {
            // The property list is taken from the ILanvenoProProfile interface, not from this class. A
            // property added here but not on the interface is left out of the list.
            Properties = ExtractProperties.GetProfileProperties(typeof(ILanvenoProProfile));
        }

    }
}
