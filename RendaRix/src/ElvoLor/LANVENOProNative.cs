// ReSharper disable InconsistentNaming
namespace ElvoLor
{
    
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The levels count upward from NONE = 0 by implicit increment: ERROR = 1, WARNING = 2, INFO =
    /// 3, DEBUG = 4, TRACE = 5. Inserting a member in the middle shifts every later value, which
    /// changes any level that is stored or passed as an integer.
    /// </summary>
    public enum DBGLEVEL
    {
        NONE = 0,
        ERROR,
        WARNING,
        INFO,
        DEBUG,
        TRACE
    }
    
    /// <summary>
    /// Pack = 1 removes all alignment padding, so the fields sit back to back. Thirteen UInt32
    /// fields fill bytes 0–51, the dummy-pixel counts sit at 52 and 54, the inversion flags at 56
    /// and 57, NVStorageAvailable at 58, and MetaDataSize ends the struct at 74 bytes. Any change
    /// to field order, type, MarshalAs width or Pack changes this byte layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct CAMERACAP
    {
        /* Overall Structure Info */
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Size; // of Structure
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 CapVersion; // which version of the structure will the SDK return?

        /* Device Specific Fixed Info for the currently connected device */
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 DeviceType; // Device Type.
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 MaxPixelImageWidth;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 MaxPixelImageHeight;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 AvailablePixelDepths;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 BinRatioTableSize; // If zero Binning with radio is not available.

        /* Analog parameter settings */
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 BlackLevelMax;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 BlackSunMax;
        /// <summary>
        /// The integer part is value &gt;&gt; 16 and the fraction field is value &amp; 0xFFFF. For
        /// 0x00060002 these give 6 and 2. HighGain and GlobalGain use the same packing.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 LowGain; // upper 16 bits int. lower 16 bit frac i.e. 6.2 = 0x00060002
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 HighGain; // upper 16 bits int. lower 16 bit frac i.e. 6.2 = 0x00060002
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 GlobalGain; // upper 16 bits int. lower 16 bit frac i.e. 6.2 = 0x00060002
        /// <summary>
        /// 1,000,000 in this field is one microsecond.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 RowScanTime; // in picoSeconds

        /* Sensor Dummy Pixels */
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 PostRowDummyPixels;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 PreRowDummyPixels;

        /* Sensor image Reversing Info */
        [MarshalAs(UnmanagedType.U1)]
        public Boolean HScanInvertable;
        /// <summary>
        /// U1 marshals each Boolean as a single byte instead of the 4-byte default, which is what
        /// keeps both flags at two bytes in total.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public Boolean VScanInvertable;

        /* Optional features */
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 NVStorageAvailable; // Non-Volatile storage available

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 PreFrameReferenceRows;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 PostFrameReferenceRows;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 MetaDataSize;
    };
    
    /// <summary>
    /// The backing type is int, while CAMERACAP.DeviceType and CSFENG_CAMINFO.uiDeviceType are
    /// UInt32, so comparing them with these members needs an explicit cast.
    /// </summary>
    public enum FPRODEVICETYPE : int
    {
        GSENSE400 = 0x01000400,
        GSENSE2020 = 0x01002020,
        GSENSE4040 = 0x01004040,
        GSENSE6060 = 0x01006060,
        KODAK47051 = 0x02047051,
        KODAK29050 = 0x02029050,
        DC230_42 = 0x03023042,
        DC230_84 = 0x03023084,
        DC4320 = 0x03004320,
        SONYIMX183 = 0x04000183,
        FTM = 0x04000F1F,
    }

    /*Internal FPGA Registers*/

    public enum FPROFPGAREG : byte
    {
        /// <summary>
        /// The members are byte-sized register addresses. They run contiguously from 0x00 to 0x33,
        /// then jump to the read-back block 0x76–0x7D, followed by the two status registers at 0x7E
        /// and 0x7F.
        /// </summary>
        FIRMWARE_REV = 0x00,
        SENSOR_1 = 0x01,
        SENSOR_2 = 0x02,
        SENSOR_3 = 0x03,
        SENSOR_4 = 0x04,
        SENSOR_5 = 0x05,
        SENSOR_6 = 0x06,
        SENSOR_7 = 0x07,
        SENSOR_8 = 0x08,
        CONTROL = 0x09,
        CONFIG = 0x0A,
        /// <summary>
        /// 0x0B is register index 11. NvStorage.EnableFx3EEPromWrite reads and writes this index to
        /// toggle bit 0.
        /// </summary>
        RESETWP = 0x0B,
        TEST = 0x0C,
        RESERVED13 = 0x0D,
        FRAME_COUNT = 0x0E,
        EXPOSURE_ROWS = 0x0F,
        TPC_SELECT = 0x10,
        TBS_TX2 = 0x11,
        TS_TRTS = 0x12,
        TAZ_VTZ = 0x13,
        TAB_CINITB = 0x14,
        TADR_CINITT = 0x15,
        TADS = 0x16,
        TWS = 0x17,
        SYNC_SYNC = 0x18,
        RS1_BLS1 = 0x19,
        RS2_BLS2 = 0x1A,
        RST1_RESET = 0x1B,
        RST2 = 0x1C,
        TINITO1_SAMB1 = 0x1D,
        TINITO2_SAMB2 = 0x1E,
        TINITE1_SAMT1 = 0x1F,
        TINITE2_SAMT2 = 0x20,
        TSO1_READ1 = 0x21,
        TSO2_READ2 = 0x22,
        TSE1_CPC1 = 0x23,
        TSE2_CPC2 = 0x24,
        TAC1_TAC1 = 0x25,
        TAC2_TAC2 = 0x26,
        TRD1 = 0x27,
        TRD2 = 0x28,
        HDR1_HDR1 = 0x29,
        HDR2 = 0x2A,
        HDR3 = 0x2B,
        TX1_TX1 = 0x2C,
        TX2_TX2 = 0x2D,
        TX3_TX3 = 0x2E,
        ROW_FOT = 0x2F,
        READ_RESETCLOCKCOUNTS = 0x30,
        START_ROWCOLUMNFRAME = 0x31,
        STOP_ROWCOLUMNFRAME = 0x32,
        NUMTRACKPERFRAME = 0x33,
        SENSOR_READ1 = 0x76,
        SENSOR_READ2 = 0x77,
        SENSOR_READ3 = 0x78,
        SENSOR_READ4 = 0x79,
        SENSOR_READ5 = 0x7A,
        SENSOR_READ6 = 0x7B,
        SENSOR_READ7 = 0x7C,
        SENSOR_READ8 = 0x7D,
        SYSTEM_STATUS2 = 0x7E,
        SYSTEM_STATUS1 = 0x7F,
    };

    /* Calibration Command Strucuture Definitions */
    public enum FPROBLACKADJUSTCHAN
    {
        /// <summary>
        /// The values are fixed explicitly at 0 and 1, so they stay the same if the members are
        /// reordered.
        /// </summary>
        LDR = 0,
        HDR = 1
    }

    public enum FPROTESTIMAGETYPE
    {
        LANVENO_TESTIMAGE_TYPE_ROW = 0,
        LANVENO_TESTIMAGE_TYPE_COL = 1
    }

    internal static class Constants
    {
        public const int FENG_SERIAL_NUM_MAX_CHARS = 24;
        public const int FENG_PRODUCT_NAME_MAX_CHARS = 64;
        public const int FENG_BINNING_TABLE_MAX = 256;
    }

    /// <summary>
    /// With CharSet.Unicode, each ByValTStr field is an inline buffer of 32 UTF-16 characters (64
    /// bytes), 256 bytes for the struct. When marshalled to native memory, a string is cut to fit,
    /// with room kept for its terminating null, so at most 31 characters survive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPRODEVICEVERSIONS
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FirmwareVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FPGAVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ControllerVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string HostHardwareVersion;
    }

    public enum FPROSENSREADCFG
    {
        /// <summary>
        /// The four corners are distinct single bits, so they combine with OR. ALL = 1 | 2 | 4 | 8
        /// = 0x0F, while BOTTOMLEFT | TOPRIGHT = 0x09 is a valid mix that has no named member.
        /// </summary>
        FPRO_SENSREAD_CB_NONE = 0x00000000,
        FPRO_SENSREAD_CB_BOTTOMLEFT = 0x00000001,
        FPRO_SENSREAD_CB_BOTTOMRIGHT = 0x00000002,
        FPRO_SENSREAD_CB_TOPLEFT = 0x00000004,
        FPRO_SENSREAD_CB_TOPRIGHT = 0x00000008,
        FPRO_SENSREAD_CB_ALL = 0x0000000F
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPROEXTTRIGINFO
    {
        /// <summary>
        /// I4 passes the enum as a 4-byte integer, and each following Boolean marshals as one byte.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public LanvenoTriggerType eTriggerType;
        [MarshalAs(UnmanagedType.U1)]
        public Boolean bSingleFramePerTrigger;
        [MarshalAs(UnmanagedType.U1)]
        public Boolean bEnable;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPROPIXELINFO
    {
        public FPROPOINT ptPosition;
        public UInt32 uiValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPROPLANESTATS
    {
        /// <summary>
        /// pdblHistogram is a raw address, not a managed array, so the struct holds no managed
        /// references. Histogram values have to be copied out from that address, and
        /// uiHistogramSize is the only size field beside it. pixBrightest and pixDimmest are
        /// embedded by value, each a FPROPOINT followed by its value.
        /// </summary>
        public UInt32 uiLCutoff;
        public UInt32 uiUCutoff;
        public UInt32 uiHistogramSize;
        public IntPtr pdblHistogram;
        public Double dblMean;
        public Double dblMedian;
        public Double dblMode;
        public Double dblStandardDeviation;
        public FPROPIXELINFO pixBrightest;
        public FPROPIXELINFO pixDimmest;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPROPOINT
    {
        public Int32 X;
        public Int32 Y;
    }

    public struct FPROUNPACKEDIMAGES
    {
        /// <summary>
        /// Each of the four outputs (metadata, low, high, merged) has a buffer, a size and a
        /// request flag. The size fields are separate from the arrays' own Length and nothing here
        /// keeps them equal. The metadata size is UInt32, while the image sizes are UInt64.
        /// </summary>
        public byte[] pMetaData;
        public UInt32 uiMetaDataSize;
        public Boolean bMetaDataRequest;
        public byte[] pLowImage;
        public UInt64 uiLowImageSize;
        public Boolean bLowImageRequest;
        public byte[] pHighImage;
        public UInt64 uiHighImageSize;
        public Boolean bHighImageRequest;
        public byte[] pMergedImage;
        public UInt64 uiMergedImageSize;
        public Boolean bMergedImageRequest;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CSFENG_CAMSTARTUP
    {
        [MarshalAs(UnmanagedType.R8)]
        public Double dblTemperatureSetPoint;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiCoolerDAC;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiFanPercent;
        /// <summary>
        /// UnmanagedType.Bool is the 4-byte Win32 BOOL, unlike the 1-byte U1 booleans in the other
        /// structs.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean bFanEnabled;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiHeaterPercent;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumVSMIdleTimingRegs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumVSMLongExpTimingRegs;
        /// <summary>
        /// The register arrays carry no MarshalAs and are paired with separate count fields
        /// (uiNumVSMIdleTimingRegs, uiNumVSMLongExpTimingRegs, uiNumOtherRegs). Whoever fills the
        /// struct sets both the array and its count, because nothing ties them together.
        /// </summary>
        public MFENG_CFGREG[] pCfgVSMIdleTimingRegs;
        public MFENG_CFGREG[] pCfgVSMLongExpTimingRegs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumOtherRegs;
        public MFENG_CFGREG[] pOtherRegs;
    }

    public struct CSFENG_CFGCAM
    {
        /// <summary>
        /// uiNumModes is kept apart from modes.Length, with the same pairing rule as the register
        /// arrays.
        /// </summary>
        public CSFENG_CFGMODES[] modes;
        public UInt32 uiNumModes;
        public CSFENG_CAMSTARTUP cfgStartup;
        public CSFENG_CAMINFO cfgCamInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CSFENG_CAMINFO
    {
        public UInt32 uiDeviceType;
        public UInt32 uiSerialNumLength;
        /// <summary>
        /// The string is paired with uiSerialNumLength, and wcProductName with uiProductNameLength.
        /// Constants declares 24 and 64 characters as the limits named for these two.
        /// </summary>
        public string wcSerialNumber;
        public UInt32 uiProductNameLength;
        public string wcProductName;
        public UInt16 usUSBPid;
        public UInt32 uiMaxPixelWidth;
        public UInt32 uiMaxPixelHeight;
        public UInt32 uiPixelDepths;
        public UInt32 uiRowScanTime;
        public UInt32 uiNumBinnings;
        /// <summary>
        /// uiNumBinnings is the paired count for this array. Constants.FENG_BINNING_TABLE_MAX
        /// declares 256 as the table limit.
        /// </summary>
        public UInt32[] uiBinning;
        public UInt32 uiHorizontalInversion;
        public UInt32 uiVerticalInversion;
        public UInt32 uiRowDummyPixels;
        public UInt32 uiFramRefRows;
        public UInt32 uiBlackLevelMax;
        public UInt32 uiBlackSunMax;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CSFENG_CFGMODES
    {
        public SENSEMODE modeInfo;
        public Boolean bHDREnabled;
        public Boolean bLDCEnabled;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 iLowGainIndex;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 iHighGainIndex;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 iGlobalGainIndex;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumBlackLevel;
        /// <summary>
        /// Each black-level and black-sun array has its own count field (uiNumBlackLevel,
        /// uiNumBlackSun) that must be set alongside it.
        /// </summary>
        public MFENG_CFGBLACK[] pBlackLevel;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumBlackSun;
        public MFENG_CFGBLACK[] pBlackSun;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumDACImage1;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumDACImage2;
        /// <summary>
        /// The two-dimensional DAC tables each have a single count field (uiNumDACImage1,
        /// uiNumDACImage2). The struct does not constrain either dimension of the arrays.
        /// </summary>
        public Int32[,] dacImage1;
        public Int32[,] dacImage2;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumHSMIdleTimingRegs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumHSMBinningTimingRegs;
        public MFENG_CFGREG[] pCfgHSMIdleTimingRegs;
        public MFENG_CFGREG[] pCfgHSMBinningTimingRegs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumOtherRegs;
        public MFENG_CFGREG[] pModeOtherRegs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumAtoD1Regs;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 uiNumAtoD2Regs;
        public MFENG_CFGREG[] pCfgSensorAtoD1;
        public MFENG_CFGREG[] pCfgSensorAtoD2;
    }
}
