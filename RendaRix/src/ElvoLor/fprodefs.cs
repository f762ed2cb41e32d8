/*
 * Declares the constants, enums and structs that carry camera data between managed code and native
 * libraries through platform invoke. The structs use sequential layout, with MarshalAs attributes
 * that fix each field's native width, so field order and widths have to match the native
 * declarations. IntPtr fields hold raw addresses that the marshaler copies without following, so
 * the memory they point at stays outside these structs. Enum values are the integers sent to or
 * received from native code.
 */
using System;
using System.Runtime.InteropServices;

namespace ElvoLor
{
    internal static class NativePro
    {
        /// <summary>
        /// Each base name ends in a dot, so appending DllExtension gives a name ending in ".dll".
        /// </summary>
        internal const string EngDllBaseName = "libflieng.";
        internal const string DllBaseName = "libflipro.";
        internal const string DllDebug = "";
        internal const string DllVsVersionName = "";
        internal const string DllExtension = ".dll";
    }

    /// <summary>
    /// The explicit values 0 to 4 keep the numbers fixed even if members are reordered.
    /// </summary>
    public enum FPRO_FRAME_TYPE : int
    {
        Normal   = 0,
        Dark     = 1,
        Bias     = 2,
        LightFlash = 3,
        DarkFlash  = 4
    }

    /// <summary>
    /// Each group is a pointer, a size and a one-byte request flag. The groups cover metadata, low,
    /// high and merged images. Metadata size is 32-bit, while the three image sizes are 64-bit. The
    /// struct has no StructLayout attribute, but C# structs default to sequential layout.
    /// </summary>
    internal struct FPROUNPACKEDIMAGES_
    {
        public IntPtr pMetaData;
        /// <summary>
        /// U1 makes each bool a single byte rather than the default four-byte Win32 BOOL, so these
        /// flags keep the layout of one-byte native booleans.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint uiMetaDataSize;
        [MarshalAs(UnmanagedType.U1)]
        public bool bMetaDataRequest;
        public IntPtr pLowImage;
        [MarshalAs(UnmanagedType.U8)]
        public ulong uiLowImageSize;
        [MarshalAs(UnmanagedType.U1)]
        public bool bLowImageRequest;
        public IntPtr pHighImage;
        [MarshalAs(UnmanagedType.U8)]
        public ulong uiHighImageSize;
        [MarshalAs(UnmanagedType.U1)]
        public bool bHighImageRequest;
        public IntPtr pMergedImage;
        [MarshalAs(UnmanagedType.U8)]
        public ulong uiMergedImageSize;
        [MarshalAs(UnmanagedType.U1)]
        public bool bMergedImageRequest;
    }

    /// <summary>
    /// Each plane's statistics struct is embedded inline, followed by a one-byte request flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPROUNPACKEDSTATS
    {
        public FPROPLANESTATS statsLowImage;
        [MarshalAs(UnmanagedType.U1)]
        public bool bLowRequest;
        public FPROPLANESTATS statsHighImage;
        [MarshalAs(UnmanagedType.U1)]
        public bool bHighRequest;
        public FPROPLANESTATS statsMergedImage;
        [MarshalAs(UnmanagedType.U1)]
        public bool bMergedRequest;
    }

    public enum FProConnection : int   { USB = 0, Fibre = 1 }
    public enum FProUSBSpeed : int   { FULLSPEED = 0, HIGHSPEED = 1, SUPERSPEED = 2 }
    /// <summary>
    /// DETECTED_INTERPOLATING is set by the drivers, not reported by the camera: no satellite lock
    /// after an earlier detection.
    /// </summary>
    public enum LanvenoGPSState : int   { NOT_DETECTED = 0, DETECTED_NO_SAT_LOCK = 1, DETECTED_AND_SAT_LOCK = 2, DETECTED_INTERPOLATING = 3 }

    /// <summary>
    /// Result code of the SDK calls; below zero is an error.
    /// </summary>
    public static class MessageResponseProSharp
    {
        public const int NoError = 0;
    }
    /// <summary>
    /// No member has an explicit value, so Unknown is 0, Width is 1 and so on up to Shutter at 17.
    /// Inserting or reordering a member shifts every later number.
    /// </summary>
    public enum LanvenoProProperty : int {
        Unknown, Width, Height, SizeX, SizeY,
        BinX, BinY, OffsetX, OffsetY, Exposure,
        BlackLevelLo, BlackLevelHi,
        BlackSunLo,   BlackSunHi,
        LDRGainIndex, HDRGainIndex, ModeIndex, Shutter
    }
    public enum LanvenoProDoubleProperty : int
    {
        /// <summary>
        /// Implicit values: Unknown 0, CoolTemperature 1, BaseTemperature 2, AmbientTemperature 3.
        /// </summary>
        Unknown, CoolTemperature, BaseTemperature, AmbientTemperature
    }
    public enum LanvenoTriggerType : int
    {
        FALLING_EDGE      = 0,
        RISING_EDGE       = 1,
        EXPOSE_ACTIVE_LOW = 2,
        EXPOSE_ACTIVE_HIGH= 3
    }

    /// <summary>
    /// Holds a gain ratio, three temperature and line-offset pairs, and a standard deviation, laid
    /// out in declared order.
    /// </summary>
    public struct GainOffsetPair
    {
        public double gainRatio;
        public double temperature1;
        public int lineOffset1;
        public double temperature2;
        public int lineOffset2;
        public double temperature3;
        public int lineOffset3;
        public double stdDev;
    }

    /// <summary>
    /// Implicit values: LDR 0, HDR 1, ChannelNumber 2.
    /// </summary>
    public enum GainTable : int { LDR, HDR, ChannelNumber }

    public enum TemperatureType : int
    {
        Cooler,
        Base,
        Ambient,
    }

    /// <summary>
    /// OFF is 0xFF (255), well apart from the ROW and COLUMN values 0 and 1.
    /// </summary>
    public enum TESTIMAGEMODE
    {
        ROW = 0, COLUMN = 1, OFF = 0xFF
    }

    /// <summary>
    /// With CharSet.Unicode, each ByValTStr field is a fixed run of UTF-16 characters. That makes
    /// wcSerialNumber 24 chars (48 bytes) and wcProductName 64 chars (128 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CAMINFO
    {
        [MarshalAs(UnmanagedType.U4)] public uint uiDeviceType;
        [MarshalAs(UnmanagedType.U4)] public uint uiSerialNumLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)] public string wcSerialNumber;
        [MarshalAs(UnmanagedType.U4)] public uint uiProductNameLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string wcProductName;
        /// <summary>
        /// usUSBPid is marshaled as a single byte.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte usUSBPid;
        [MarshalAs(UnmanagedType.U4)] public uint uiMaxPixelWidth;
        [MarshalAs(UnmanagedType.U4)] public uint uiMaxPixelHeight;
        [MarshalAs(UnmanagedType.U4)] public uint uiPixelDepths;
        [MarshalAs(UnmanagedType.U4)] public uint uiRowScanTime;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumBinnings;
        /// <summary>
        /// A fixed block of 256 four-byte values (1024 bytes) is stored inline in the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 256)]
        public uint[] uiBinning;
        [MarshalAs(UnmanagedType.U4)] public uint uiHorizontalInversion;
        [MarshalAs(UnmanagedType.U4)] public uint uiVerticalInversion;
        [MarshalAs(UnmanagedType.U4)] public uint uiRowDummyPixels;
        [MarshalAs(UnmanagedType.U4)] public uint uiFramRefRows;
        [MarshalAs(UnmanagedType.U4)] public uint uiBlackLevelMax;
        [MarshalAs(UnmanagedType.U4)] public uint uiBlackSunMax;
    };

    /// <summary>
    /// The startup and info structs are embedded by value after the mode pointer and count. pModes
    /// is copied only as an address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CFGCAM
    {
        public IntPtr pModes;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumModes;
        public MFENG_CAMSTARTUP cfgStartup;
        public MFENG_CAMINFO cfgCamInfo;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CAMSTARTUP
     {
        [MarshalAs(UnmanagedType.R8)] public double dblTemperatureSetPoint;
        [MarshalAs(UnmanagedType.U4)] public uint uiCoolerDAC;
        [MarshalAs(UnmanagedType.U4)] public uint uiFanPercent;
        /// <summary>
        /// UnmanagedType.Bool makes this a four-byte value, unlike the one-byte U1 flags in the
        /// other structs.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bFanEnabled;
        [MarshalAs(UnmanagedType.U4)] public uint uiHeaterPercent;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMIdleTimingRegs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMLongExpTimingRegs;
        /// <summary>
        /// These pointers are passed as addresses only; the marshaler copies none of the memory
        /// behind them.
        /// </summary>
        public IntPtr pCfgVSMIdleTimingRegs;
        public IntPtr pCfgVSMLongExpTimingRegs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;
        public IntPtr pOtherRegs;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CFGMODES
    {
        /// <summary>
        /// The mode's index and 32-character name are embedded inline at the start of the struct.
        /// </summary>
        public SENSEMODE modeInfo;

        /// <summary>
        /// These flags are declared as byte rather than bool, so any nonzero byte value passes
        /// through unchanged.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte bHDREnabled;
        [MarshalAs(UnmanagedType.U1)] public byte bLDCEnabled;
        [MarshalAs(UnmanagedType.I4)] public int iLowGainIndex;
        [MarshalAs(UnmanagedType.I4)] public int iHighGainIndex;
        [MarshalAs(UnmanagedType.I4)] public int iGlobalGainIndex;

        [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackLevel;
        public IntPtr pBlackLevel;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackSun;
        public IntPtr pBlackSun;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage1;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage2;
        /// <summary>
        /// Like the other IntPtr fields, these are raw addresses.
        /// </summary>
        public IntPtr dacImage1;
        public IntPtr dacImage2;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMIdleTimingRegs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMBinningTimingRegs;
        public IntPtr pCfgHSMIdleTimingRegs;
        public IntPtr pCfgHSMBinningTimingRegs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;
        public IntPtr pModeOtherRegs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD1Regs;
        [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD2Regs;
        public IntPtr pCfgSensorAtoD1;
        public IntPtr pCfgSensorAtoD2;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CFGBLACK
    {
        [MarshalAs(UnmanagedType.U4)] public uint eChannel;
        [MarshalAs(UnmanagedType.U4)] public uint uiValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CFGREG
    {
        [MarshalAs(UnmanagedType.U4)] public uint uiDevice;
        [MarshalAs(UnmanagedType.U4)] public uint uiRegister;
        [MarshalAs(UnmanagedType.U4)] public uint uiValue;
        [MarshalAs(UnmanagedType.U4)] public uint uiMask;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MFENG_CFGIMAGEDAC
    {
        [MarshalAs(UnmanagedType.U4)] public uint uiChannel;
        [MarshalAs(UnmanagedType.U4)] public uint uiValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FPRODEVICEINFO
    {
        /// <summary>
        /// Under CharSet.Unicode these fixed buffers take 256, 256 and 1024 UTF-16 characters,
        /// which is 512, 512 and 2048 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string cFriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string cSerialNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] public string cDevicePath;
        /// <summary>
        /// The enum fields are marshaled as their underlying int, four bytes each.
        /// </summary>
        public FProConnection eConnType;
        public uint uiVendorId;
        public uint uiProdId;
        public FProUSBSpeed USBSpeed;
    }

    /// <summary>
    /// A uint index is followed by a fixed 32-character UTF-16 name buffer (64 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SENSEMODE
    {
        public uint Index;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;

        public SENSEMODE(uint index, string name)
        {
            Index = index;
            Name = name;
        }
    }

    /// <summary>
    /// Two uints in declared order, eight bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GainValue
    {
        public uint Value;
        public uint DeviceIndex;

        public GainValue(uint value, uint deviceIndex)
        {
            Value = value;
            DeviceIndex = deviceIndex;
        }
    }
}
