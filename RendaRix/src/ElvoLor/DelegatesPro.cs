/*
 * Binds the camera's native C functions to managed code at run time without DllImport
 * declarations. On first use of the class, the static constructor loads a primary library and an
 * engine library from an x64 or x86 folder beside the assembly, resolves every name in the export
 * table against them, and wraps each pointer in a typed delegate stored in a public static field
 * of the same name. Callers then invoke those fields like methods, passing the int handle returned
 * by the open delegate. A missing library or export makes the constructor throw, which leaves the
 * whole class unusable for the rest of the process.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.IO;
using RendaRix.Lib;
using log4net;
using CameraDevice = System.Int32;
namespace ElvoLor
{

    /// <summary>
    /// All state is static and filled by the static constructor, so the delegate fields are shared
    /// by every caller in the process; the runtime runs that constructor once, before the first
    /// access to a static field or method here.
    /// </summary>
    public static class DelegatesPro
    {
        #region Constants
        /// <summary>
        /// Appended to both base names below, so both libraries must carry this extension on disk.
        /// </summary>
        const string DllExt = ".dll";
        /// <summary>
        /// Searched second for every export: a name is looked up here only when the primary library
        /// does not export it. Being const, this value is copied into callers at compile time, so
        /// reading it does not run the static constructor or load anything.
        /// </summary>
        public const string EngDllName = "libflieng" + DllExt;
        /// <summary>
        /// Loaded first and searched first; if it cannot be loaded, the engine library is never
        /// attempted.
        /// </summary>
        public const string DllName = "libflipro" + DllExt;

        /// <summary>
        /// Each entry must match a native export in one of the two libraries and also the name of a
        /// delegate field below, because the constructor looks pointers up with nameof(field). A
        /// name listed twice makes ToDictionary throw on the duplicate key, and a field whose name
        /// is absent here fails with a KeyNotFoundException during the assignments.
        /// </summary>
        static readonly string[] list =  {
            "FPRONV_ReadNVStorage",
            "FPRONV_WriteNVStorage",
            "FPROFrame_SetFrameType",
            "FPROCam_GetAPIVersion",
            "FPROCam_GetCameraList",
            "FPROCam_Open",
            "FPROCam_Close",
            "FPROCam_GetDeviceVersion",
            "FPROFrame_CaptureAbort",
            "FPROFrame_CaptureStart",
            "FPROFrame_CaptureStop",
            "FPROFrame_CaptureThumbnail",
            "FPROFrame_GetImageDataEnable",
            "FPROFrame_SetImageDataEnable",
            "FPROFrame_GetTestImageEnable",
            "FPROFrame_GetDummyPixelEnable",
            "FPROFrame_GetVideoFrame",
            "FPROFrame_GetVideoFrameExt",
            "FPROFrame_GetVideoFrameUnpacked",
            "FPROFrame_FreeUnpackedBuffers",
            "FPROFrame_FreeUnpackedStatistics",
            "FPROFrame_SetDummyPixelEnable",
            "FPROFrame_SetTestImageEnable",
            "FPROFrame_SetTrackingArea",
            "FPROFrame_SetTrackingAreaEnable",
            "FPROFrame_SetImageArea",
            "FPROSensor_SetTrainingEnable",
            "FPROCtrl_GetExposure",
            "FPROCtrl_GetExternalTriggerEnable",
            "FPROCtrl_GetFanEnable",
            "FPROCtrl_GetHeaterPower",
            "FPROCtrl_GetIlluminationDelay",
            "FPROCtrl_GetIlluminationOn",
            "FPROCtrl_GetSensorTemperature",
            "FPROCtrl_GetSensorTemperatureReadEnable",
            "FPROCtrl_GetTemperatures",
            "FPROCtrl_GetCoolerDutyCycle",
            "FPROCtrl_GetGPSState",
            "FPROCtrl_GetTemperatureSetPoint",
            "FPROCtrl_SetExposure",
            "FPROCtrl_SetExternalTriggerEnable",
            "FPROCtrl_SetFanEnable",
            "FPROCtrl_SetHeaterPower",
            "FPROCtrl_SetIlluminationDelay",
            "FPROCtrl_SetIlluminationOn",
            "FPROCtrl_SetLED",
            "FPROCtrl_SetLEDDuration",
            "FPROCtrl_GetLEDDuration",
            "FPROCtrl_SetSensorTemperatureReadEnable",
            "FPROCtrl_GetShutterOpen",
            "FPROCtrl_SetShutterOpen",
            "FPROCtrl_SetShutterOverride",
            "FPROCtrl_SetTemperatureSetPoint",
            "FPROCtrl_SetBurstModeEnable",
            "FPROCtrl_SetCameraBufferBypass",
            "FPROSensor_GetBinning",
            "FPROSensor_GetBinningTable",
            "FPROSensor_GetBlackLevelAdjust",
            "FPROSensor_GetBlackSunAdjust",
            "FPROSensor_GetCapabilityList",
            "FPROFrame_ComputeFrameSize",
            "FPROFrame_ComputeFrameSizePixels",
            "FPROSensor_GetGainIndex",
            "FPROSensor_GetGainTable",
            "FPROSensor_GetMode",
            "FPROSensor_GetModeCount",
            "FPROSensor_GetScanDirection",
            "FPROSensor_SetBinning",
            "FPROSensor_SetBlackLevelAdjust",
            "FPROSensor_SetBlackSunAdjust",
            "FPROSensor_SetGainIndex",
            "FPROSensor_SetMode",
            "FPROSensor_SetScanDirection",
            "FPROCmd_SendRaw",
            "FPROCmd_SendRecvRaw",
            "FPROCmd_ReadReg",
            "FPROCmd_WriteReg",
            "FPRODebug_EnableLevel",
            "FPRODebug_SetLogPath",
            "FPRODebug_Write",
            "FENGFTM_WriteRegister",
            "FENGFTM_ReadRegister"
        };


        #endregion



        #region Delegates

        /// <summary>
        /// Returns the native int status unchanged, like every non-void delegate here; nothing in
        /// this class checks it. pData is a raw pointer passed through without marshalling, so the
        /// caller must keep the buffer fixed or unmanaged, at least uiLength bytes long, for the
        /// whole call.
        /// </summary>
        public unsafe delegate int FPRONV_ReadNVStorageDelegate(CameraDevice iHandle, uint uiOffset, [Out] void* pData, uint uiLength);

        /// <summary>
        /// The bytes at pData are handed over by address only, so the marshaller neither copies nor
        /// checks them, and uiLength must not exceed the buffer the caller owns.
        /// </summary>
        public unsafe delegate int FPRONV_WriteNVStorageDelegate(CameraDevice iHandle, uint uiOffset, void* pData, uint uiLength);

        /// <summary>
        /// MarshalAs I4 passes the enum as a four-byte integer, so its numeric values must match
        /// the native enumeration one for one.
        /// </summary>
        public delegate int FPROFrame_SetFrameTypeDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.I4)] FPRO_FRAME_TYPE eType);

        /// <summary>
        /// One of only three delegates with an explicit Cdecl convention; the others use the
        /// marshaller's default convention. The Out StringBuilder is passed as a UTF-16 buffer
        /// sized from its capacity and copied back after the call, so set its capacity to at least
        /// uiLength characters first.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate int FPROCam_GetAPIVersionDelegate([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder version, uint uiLength);

        /// <summary>
        /// The device array is a raw IntPtr, so the caller allocates, reads and frees that
        /// unmanaged block itself. NumDevices is passed by reference, letting the native side both
        /// read the caller's value and overwrite it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate int FPROCam_GetCameraListDelegate(System.IntPtr DeviceInfo, ref uint NumDevices);

        /// <summary>
        /// The device record goes in by reference and the handle comes back through out; that int
        /// is the CameraDevice first argument expected by the per-camera delegates below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate int FPROCam_OpenDelegate(ref FPRODEVICEINFO DevInfo, out CameraDevice iHandle);

        public delegate int FPROCam_CloseDelegate(CameraDevice iHandle);

        /// <summary>
        /// The version record is copied back by the marshaller, so the managed struct layout must
        /// match the native one field for field.
        /// </summary>
        public delegate int FPROCam_GetDeviceVersionDelegate(CameraDevice iHandle, out FPRODEVICEVERSIONS Version);

        public delegate int FPROFrame_CaptureAbortDelegate(CameraDevice iHandle);

        /// <summary>
        /// The frame count is unsigned, so negative counts cannot be expressed through this
        /// signature.
        /// </summary>
        public delegate int FPROFrame_CaptureStartDelegate(CameraDevice iHandle, uint uiFrameCount);

        public delegate int FPROFrame_CaptureStopDelegate(CameraDevice iHandle);

        public delegate int FPROFrame_CaptureThumbnailDelegate(CameraDevice iHandle);

        /// <summary>
        /// U1 marshals the bool as a single byte; without it the default four-byte Win32 BOOL would
        /// be used and the native side would read or write the wrong size.
        /// </summary>
        public delegate int FPROFrame_GetImageDataEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);

        public delegate int FPROFrame_SetImageDataEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        public delegate int FPROFrame_GetTestImageEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable, [MarshalAs(UnmanagedType.I4)] out TESTIMAGEMODE eFormat);

        /// <summary>
        /// This bool carries no MarshalAs, so it uses the default four-byte BOOL marshalling,
        /// unlike the U1 getters around it.
        /// </summary>
        public delegate int FPROFrame_GetDummyPixelEnableDelegate(CameraDevice iHandle, out bool Enable);

        /// <summary>
        /// Frame bytes are written to caller memory at pFrameData, which must stay fixed until the
        /// call returns. Size is passed by reference, so the caller supplies the buffer size in and
        /// reads back whatever value the native side leaves there.
        /// </summary>
        public unsafe delegate int FPROFrame_GetVideoFrameDelegate(CameraDevice iHandle,
                  void* pFrameData, ref uint Size, uint uiTimeoutMS);

        /// <summary>
        /// Same pointer and by-reference size contract as the frame getter above, but with no
        /// timeout argument.
        /// </summary>
        public unsafe delegate int FPROFrame_GetVideoFrameExtDelegate(CameraDevice iHandle, void* pFrameData, ref uint Size);

        /// <summary>
        /// Declared internal, so only this assembly can call it; its field must be internal as
        /// well, since a public field of an internal delegate type would not compile. Both records
        /// are passed by reference, and the statistics type is the one FreeUnpackedStatistics also
        /// takes by reference.
        /// </summary>
        internal unsafe delegate int FPROFrame_GetVideoFrameUnpackedDelegate(CameraDevice iHandle
            , void* pFrameData, ref uint Size, uint uiTimeoutMS,
                                            ref FPROUNPACKEDIMAGES_ pUPBuffers,
                                            ref FPROUNPACKEDSTATS pStats);

        /// <summary>
        /// Returns void, so unlike most delegates here there is no status to inspect after the
        /// call.
        /// </summary>
        public delegate void FPROFrame_FreeUnpackedBuffersDelegate(ref FPROUNPACKEDIMAGES pUPBuffers);

        public delegate void FPROFrame_FreeUnpackedStatisticsDelegate(ref FPROUNPACKEDSTATS pStats);

        /// <summary>
        /// No MarshalAs on this bool, so it goes over as a four-byte BOOL, matching its getter's
        /// default rather than the U1 setters.
        /// </summary>
        public delegate int FPROFrame_SetDummyPixelEnableDelegate(CameraDevice iHandle, bool bEnable);

        /// <summary>
        /// Argument order is the one-byte bool then the four-byte enum; both sizes are fixed by
        /// MarshalAs.
        /// </summary>
        public delegate int FPROFrame_SetTestImageEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] TESTIMAGEMODE eFormat);

        /// <summary>
        /// Two unsigned row bounds; nothing in the signature enforces that the start is not after
        /// the end.
        /// </summary>
        public delegate int FPROFrame_SetTrackingAreaDelegate(CameraDevice iHandle, uint uiStartRow, uint uiEndRow);

        public delegate int FPROFrame_SetTrackingAreaEnableDelegate(CameraDevice iHandle, uint uiNumTrackingFrames);

        /// <summary>
        /// Offsets and size are four separate unsigned values; none are checked on the managed
        /// side.
        /// </summary>
        public delegate int FPROFrame_SetImageAreaDelegate(CameraDevice iHandle, uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight);

        public delegate int FPROSensor_SetTrainingEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Three outputs; the two times are 64-bit unsigned and the bool has no MarshalAs, so it is
        /// read as a four-byte BOOL.
        /// </summary>
        public delegate int FPROCtrl_GetExposureDelegate(CameraDevice iHandle, out ulong ExposureTime, out ulong DelayTime, out bool Immediate);

        /// <summary>
        /// The trigger record is copied out here and taken by reference by
        /// SetExternalTriggerEnable, so a value read here can be edited and passed back.
        /// </summary>
        public delegate int FPROCtrl_GetExternalTriggerEnableDelegate(CameraDevice iHandle, out FPROEXTTRIGINFO pTrigInfo);

        public delegate int FPROCtrl_GetFanEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);

        public delegate int FPROCtrl_GetHeaterPowerDelegate(CameraDevice iHandle, out uint uiPwrPercentage);

        public delegate int FPROCtrl_GetIlluminationDelayDelegate(CameraDevice iHandle, out uint uiOnDelay, out uint uiOffDelay);

        public delegate int FPROCtrl_GetIlluminationOnDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);

        public delegate int FPROCtrl_GetSensorTemperatureDelegate(CameraDevice iHandle, out int Temp);

        public delegate int FPROCtrl_GetSensorTemperatureReadEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);

        /// <summary>
        /// Three doubles come back through out, so all three are written even if the caller needs
        /// only one.
        /// </summary>
        public delegate int FPROCtrl_GetTemperaturesDelegate(CameraDevice iHandle, out double pAmbientTemp, out double pBaseTemp, out double pCoolerTemp);

        public delegate int FPROCtrl_GetCoolerDutyCycleDelegate(CameraDevice iHandle, out uint pDutyCycle);

        public delegate int FPROCtrl_GetTemperatureSetPointDelegate(CameraDevice iHandle, out double SetPoint);

        /// <summary>
        /// The bool has no MarshalAs and is sent as a four-byte BOOL, matching the getter's
        /// default.
        /// </summary>
        public delegate int FPROCtrl_SetExposureDelegate(CameraDevice iHandle, ulong uiExposureTime, ulong uiDelayTime, bool bImmediate);

        /// <summary>
        /// The trigger record is passed by reference, so the caller's struct is marshalled in and
        /// may be copied back after the call.
        /// </summary>
        public delegate int FPROCtrl_SetExternalTriggerEnableDelegate(CameraDevice iHandle, uint uiFrameCount, ref FPROEXTTRIGINFO pTrigInfo);

        public delegate int FPROCtrl_SetFanEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        public delegate int FPROCtrl_SetHeaterPowerDelegate(CameraDevice iHandle, int uiPwrPercentage);

        /// <summary>
        /// U2 sends each delay as a 16-bit value, so delays here are limited to 0 through 65535,
        /// while the getter reads them back as 32-bit uints.
        /// </summary>
        public delegate int FPROCtrl_SetIlluminationDelayDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U2)] ushort uiOnDelay, [MarshalAs(UnmanagedType.U2)] ushort uiOffDelay);

        public delegate int FPROCtrl_SetIlluminationOnDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        public delegate int FPROCtrl_SetLEDDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        public delegate int FPROCtrl_SetLEDDurationDelegate(CameraDevice iHandle, uint uiDuration);

        public delegate int FPROCtrl_GetLEDDurationDelegate(CameraDevice iHandle, out uint pDurationUsec);

        public delegate int FPROCtrl_SetSensorTemperatureReadEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        public delegate int FPROCtrl_GetShutterOpenDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOpen);

        public delegate int FPROCtrl_SetShutterOpenDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bOpen);

        public delegate int FPROCtrl_SetShutterOverrideDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bOverride);

        public delegate int FPROCtrl_SetTemperatureSetPointDelegate(CameraDevice iHandle, double setPoint);

        public delegate int FPROCtrl_SetBurstModeEnableDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Two independent one-byte bools, the camera-side flag first and the host-side flag
        /// second.
        /// </summary>
        public delegate int FPROCtrl_SetCameraBufferBypassDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool bBypassEnable, [MarshalAs(UnmanagedType.U1)] bool bHostBypassEnable);

        public delegate int FPROSensor_GetBinningDelegate(CameraDevice iHandle, out uint uiVertical, out uint uiHorizontal);

        /// <summary>
        /// pBinTable is a raw pointer to caller memory that must stay fixed during the call. The
        /// size comes back through an out int named in bytes; dividing by sizeof(uint), 4, turns a
        /// returned 64 into 16 entries.
        /// </summary>
        public unsafe delegate int FPROSensor_GetBinningTableDelegate(CameraDevice iHandle, uint* pBinTable, out int pTableSizeBytes);

        /// <summary>
        /// The state enum is read as a four-byte integer via MarshalAs I4; the options value is a
        /// separate uint.
        /// </summary>
        public delegate int FPROCtrl_GetGPSStateDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.I4)] out LanvenoGPSState eGPSState, out uint pOptions);

        /// <summary>
        /// The channel enum has no MarshalAs, so it is marshalled as its underlying integer type.
        /// </summary>
        public delegate int FPROSensor_GetBlackLevelAdjustDelegate(CameraDevice iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);

        public delegate int FPROSensor_GetBlackSunAdjustDelegate(CameraDevice iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);

        /// <summary>
        /// Both arguments are raw pointers, including the count, so the caller supplies the address
        /// of a uint and reads it after the call.
        /// </summary>
        public unsafe delegate int FPROSensor_GetCapabilityListDelegate(CameraDevice iHandle, uint* pCapList, uint* pNumCaps);

        /// <summary>
        /// Takes only the handle and returns an int; no out parameter carries a separate size.
        /// </summary>
        public delegate int FPROFrame_ComputeFrameSizeDelegate(CameraDevice iHandle);

        /// <summary>
        /// Width and height come back as two unsigned outputs.
        /// </summary>
        public delegate int FPROFrame_ComputeFrameSizePixelsDelegate(CameraDevice iHandle, out uint uiPixelWidth, out uint uiPixelHeight);

        public delegate int FPROSensor_GetGainIndexDelegate(CameraDevice iHandle, GainTable eTable, out uint uiGainIndex);

        /// <summary>
        /// Gain values go to caller memory at a raw pointer while the entry count is passed by
        /// reference, so the caller sets the count in and reads the updated count back.
        /// </summary>
        public unsafe delegate int FPROSensor_GetGainTableDelegate(CameraDevice iHandle, GainTable eTable, void* uiGainValues, ref uint uiNumEntries);

        /// <summary>
        /// Reports a mode count and the current mode as two uints; GetMode and SetMode take a uint
        /// index.
        /// </summary>
        public delegate int FPROSensor_GetModeCountDelegate(CameraDevice iHandle, out uint Count, out uint CurrentMode);

        /// <summary>
        /// The mode record is copied out by the marshaller, so its managed layout must match the
        /// native struct.
        /// </summary>
        public delegate int FPROSensor_GetModeDelegate(CameraDevice iHandle, uint uiModeIndex, out SENSEMODE Mode);

        /// <summary>
        /// Two one-byte bools come back through out, horizontal first and vertical second.
        /// </summary>
        public delegate int FPROSensor_GetScanDirectionDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] out bool HInverted, [MarshalAs(UnmanagedType.U1)] out bool VInverted);

        public delegate int FPROSensor_SetBinningDelegate(CameraDevice iHandle, uint uiVertical, uint uiHorizontal);

        public delegate int FPROSensor_SetBlackLevelAdjustDelegate(CameraDevice iHandle, FPROBLACKADJUSTCHAN channel, uint uiAdjustValue);

        public delegate int FPROSensor_SetBlackSunAdjustDelegate(CameraDevice iHandle, FPROBLACKADJUSTCHAN channel, uint uiAdjustValue);

        public delegate int FPROSensor_SetGainIndexDelegate(CameraDevice iHandle, GainTable eTable, uint uiGainIndex);

        public delegate int FPROSensor_SetModeDelegate(CameraDevice iHandle, uint uiModeIndex);

        public delegate int FPROSensor_SetScanDirectionDelegate(CameraDevice iHandle, [MarshalAs(UnmanagedType.U1)] bool pHInverted, [MarshalAs(UnmanagedType.U1)] bool pVInverted);

        /// <summary>
        /// The managed byte array is passed with a separate length, so uiTxLength must not exceed
        /// TxData.Length.
        /// </summary>
        public delegate int FPROCmd_SendRawDelegate(CameraDevice iHandle, byte[] TxData, uint uiTxLength);

        /// <summary>
        /// RxData is marked Out so bytes written by the native side are visible in the managed
        /// array after the call; uiRxLength is passed by reference in and out.
        /// </summary>
        public delegate int FPROCmd_SendRecvRawDelegate(CameraDevice iHandle, byte[] TxData, uint uiTxLength, [Out] byte[] RxData, ref uint uiRxLength);

        public delegate int FPROCmd_ReadRegDelegate(CameraDevice iHandle, uint uiReg, out uint Value);

        /// <summary>
        /// Takes a value and a mask as separate uints.
        /// </summary>
        public delegate int FPROCmd_WriteRegDelegate(CameraDevice iHandle, uint uiReg, uint uiValue, uint uiMask);

        /// <summary>
        /// The bool goes as one byte and the level enum as four bytes, both fixed by MarshalAs.
        /// </summary>
        public delegate int FPRODebug_EnableLevelDelegate([MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] DBGLEVEL level);

        /// <summary>
        /// The path string has no MarshalAs, so the delegate's default string marshalling applies.
        /// </summary>
        public delegate int FPRODebug_SetLogPathDelegate(string path);

        /// <summary>
        /// LPStr sends the message as a null-terminated ANSI copy; the delegate returns void, so no
        /// status comes back.
        /// </summary>
        public delegate void FPRODebug_WriteDelegate([MarshalAs(UnmanagedType.I4)] DBGLEVEL level, [MarshalAs(UnmanagedType.LPStr)] string message);

        /// <summary>
        /// U2 sends the register value as 16 bits, so only 0 through 65535 can be written.
        /// </summary>
        public delegate int FENGFTM_WriteRegisterDelegate(CameraDevice iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] ushort uiFTMVal);

        /// <summary>
        /// The register value comes back as a 16-bit unsigned out parameter, matching the writer's
        /// width.
        /// </summary>
        public delegate int FENGFTM_ReadRegisterDelegate(CameraDevice iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] out ushort pFTMVal);


        #endregion

        #region Ctor

        /// <summary>
        /// Runs once before first use of the class. If anything here throws, the runtime wraps it
        /// in a TypeInitializationException and rethrows that on this and every later access, so a
        /// missing library or export disables every delegate, not just the failing one.
        /// </summary>
        static DelegatesPro()
        {
            // Uses the directory of the assembly file rather than the current working directory,
            // so the libraries are found beside the assembly whatever folder the process was
            // started from.
            string exeDir = Path.GetDirectoryName(typeof(DelegatesPro).GetTypeInfo().Assembly.Location);
            // IntPtr.Size is 8 only in a 64-bit process, so the folder follows the process
            // bitness, not the operating system's.
            string platformPath = (IntPtr.Size == 8) ? "x64" : "x86";
            string path;

            // With both parts combined, a 64-bit process looks for the primary library at
            // <assembly dir>\x64\libflipro.dll.
            path = Path.Combine(
                    exeDir,
                    platformPath,
                    DllName);
            // Built the same way, so both libraries must sit in the same platform folder.
            string ExtPath = Path.Combine(
                    exeDir,
                    platformPath,
                    EngDllName);

            // A zero handle is treated as failure; the primary library is loaded before any engine
            // lookup is attempted.
            var libHandle = Kernel32.LoadLibrary(path);

            if (IntPtr.Zero == libHandle)
            {
                // Aborts the constructor before the engine library is touched, so nothing is
                // resolved.
                throw new DllNotFoundException(exeDir + "/" + path + " not found");
            }
            // Reached only after the primary library loaded, so both handles are non-zero from
            // here on.
            var ExtlibHandle = Kernel32.LoadLibrary(ExtPath);

            if (IntPtr.Zero == ExtlibHandle)
            {
                throw new DllNotFoundException(exeDir + "/" + ExtPath + " not found");
            }
            // ToDictionary is eager, so every listed name is resolved now, in table order; one
            // missing export aborts the whole constructor before any field is assigned.
            var ptrs = list.ToDictionary(x => x, x =>
                                                {
                                                    var ptr2 = Kernel32.GetProcAddress(libHandle, x);
                                                    // The first non-zero pointer wins, so a name
                                                    // exported by both libraries is always bound to the
                                                    // primary one.
                                                    if (IntPtr.Zero != ptr2)
                                                        return ptr2;
                                                    // Falls back to the engine library only after the
                                                    // primary lookup returned zero.
                                                    ptr2 = Kernel32.GetProcAddress(ExtlibHandle, x);
                                                    if (IntPtr.Zero != ptr2)
                                                        return ptr2;
                                                    // Read only after both lookups failed, so the code
                                                    // reported is the value left after the engine
                                                    // lookup.
                                                    int lastErrorCode = Marshal.GetLastWin32Error();
                                                    // Also written to the console so the missing name is
                                                    // visible even when the exception reaches callers
                                                    // wrapped in a TypeInitializationException.
                                                    Console.WriteLine($"Function not found: {x} Error code: {lastErrorCode}");
                                                    // A plain Exception ends the dictionary build;
                                                    // because the assignments below come afterwards, no
                                                    // field receives a delegate on this path.
                                                    throw new Exception(String.Format("Failed to get the function '{0}' address. Error code: {1}", x, lastErrorCode));
                                                });

            // nameof yields the field name, which must equal the export name used as the
            // dictionary key; the Type argument picks the delegate whose signature and marshalling
            // attributes wrap the pointer, and the cast must name the same type.
            FPRONV_ReadNVStorage = (FPRONV_ReadNVStorageDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPRONV_ReadNVStorage)], typeof(FPRONV_ReadNVStorageDelegate));
            FPRONV_WriteNVStorage = (FPRONV_WriteNVStorageDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPRONV_WriteNVStorage)], typeof(FPRONV_WriteNVStorageDelegate));
            FPROFrame_SetFrameType = (FPROFrame_SetFrameTypeDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetFrameType)], typeof(FPROFrame_SetFrameTypeDelegate));
            FPROCam_GetAPIVersion = (FPROCam_GetAPIVersionDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCam_GetAPIVersion)], typeof(FPROCam_GetAPIVersionDelegate));
            FPROCam_GetCameraList = (FPROCam_GetCameraListDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCam_GetCameraList)], typeof(FPROCam_GetCameraListDelegate));
            FPROCam_Open = (FPROCam_OpenDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCam_Open)], typeof(FPROCam_OpenDelegate));
            FPROCam_Close = (FPROCam_CloseDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCam_Close)], typeof(FPROCam_CloseDelegate));
            FPROCam_GetDeviceVersion = (FPROCam_GetDeviceVersionDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCam_GetDeviceVersion)], typeof(FPROCam_GetDeviceVersionDelegate));
            FPROFrame_CaptureAbort = (FPROFrame_CaptureAbortDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_CaptureAbort)], typeof(FPROFrame_CaptureAbortDelegate));
            FPROFrame_CaptureStart = (FPROFrame_CaptureStartDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_CaptureStart)], typeof(FPROFrame_CaptureStartDelegate));
            FPROFrame_CaptureStop = (FPROFrame_CaptureStopDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_CaptureStop)], typeof(FPROFrame_CaptureStopDelegate));
            FPROFrame_CaptureThumbnail = (FPROFrame_CaptureThumbnailDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_CaptureThumbnail)], typeof(FPROFrame_CaptureThumbnailDelegate));
            FPROFrame_GetImageDataEnable = (FPROFrame_GetImageDataEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetImageDataEnable)], typeof(FPROFrame_GetImageDataEnableDelegate));
            FPROFrame_SetImageDataEnable = (FPROFrame_SetImageDataEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetImageDataEnable)], typeof(FPROFrame_SetImageDataEnableDelegate));
            FPROFrame_GetTestImageEnable = (FPROFrame_GetTestImageEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetTestImageEnable)], typeof(FPROFrame_GetTestImageEnableDelegate));
            FPROFrame_GetDummyPixelEnable = (FPROFrame_GetDummyPixelEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetDummyPixelEnable)], typeof(FPROFrame_GetDummyPixelEnableDelegate));
            // The frame delegates from here on are the pointer-based ones; their marshalling
            // passes pFrameData unchanged, so callers own and pin those buffers.
            FPROFrame_GetVideoFrame = (FPROFrame_GetVideoFrameDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetVideoFrame)], typeof(FPROFrame_GetVideoFrameDelegate));
            FPROFrame_GetVideoFrameExt = (FPROFrame_GetVideoFrameExtDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetVideoFrameExt)], typeof(FPROFrame_GetVideoFrameExtDelegate));
            // Assigns the internal field; the delegate type and field have the same accessibility,
            // so this binding is reachable only inside this assembly.
            FPROFrame_GetVideoFrameUnpacked = (FPROFrame_GetVideoFrameUnpackedDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_GetVideoFrameUnpacked)], typeof(FPROFrame_GetVideoFrameUnpackedDelegate));
            FPROFrame_FreeUnpackedBuffers = (FPROFrame_FreeUnpackedBuffersDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_FreeUnpackedBuffers)], typeof(FPROFrame_FreeUnpackedBuffersDelegate));
            FPROFrame_FreeUnpackedStatistics = (FPROFrame_FreeUnpackedStatisticsDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_FreeUnpackedStatistics)], typeof(FPROFrame_FreeUnpackedStatisticsDelegate));
            FPROFrame_SetDummyPixelEnable = (FPROFrame_SetDummyPixelEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetDummyPixelEnable)], typeof(FPROFrame_SetDummyPixelEnableDelegate));
            FPROFrame_SetTestImageEnable = (FPROFrame_SetTestImageEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetTestImageEnable)], typeof(FPROFrame_SetTestImageEnableDelegate));
            FPROFrame_SetTrackingArea = (FPROFrame_SetTrackingAreaDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetTrackingArea)], typeof(FPROFrame_SetTrackingAreaDelegate));
            FPROFrame_SetTrackingAreaEnable = (FPROFrame_SetTrackingAreaEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetTrackingAreaEnable)], typeof(FPROFrame_SetTrackingAreaEnableDelegate));
            FPROFrame_SetImageArea = (FPROFrame_SetImageAreaDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_SetImageArea)], typeof(FPROFrame_SetImageAreaDelegate));
            FPROSensor_SetTrainingEnable = (FPROSensor_SetTrainingEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetTrainingEnable)], typeof(FPROSensor_SetTrainingEnableDelegate));
            FPROCtrl_GetExposure = (FPROCtrl_GetExposureDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetExposure)], typeof(FPROCtrl_GetExposureDelegate));
            FPROCtrl_GetExternalTriggerEnable = (FPROCtrl_GetExternalTriggerEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetExternalTriggerEnable)], typeof(FPROCtrl_GetExternalTriggerEnableDelegate));
            FPROCtrl_GetFanEnable = (FPROCtrl_GetFanEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetFanEnable)], typeof(FPROCtrl_GetFanEnableDelegate));
            FPROCtrl_GetHeaterPower = (FPROCtrl_GetHeaterPowerDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetHeaterPower)], typeof(FPROCtrl_GetHeaterPowerDelegate));
            FPROCtrl_GetIlluminationDelay = (FPROCtrl_GetIlluminationDelayDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetIlluminationDelay)], typeof(FPROCtrl_GetIlluminationDelayDelegate));
            FPROCtrl_GetIlluminationOn = (FPROCtrl_GetIlluminationOnDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetIlluminationOn)], typeof(FPROCtrl_GetIlluminationOnDelegate));
            FPROCtrl_GetSensorTemperature = (FPROCtrl_GetSensorTemperatureDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetSensorTemperature)], typeof(FPROCtrl_GetSensorTemperatureDelegate));
            FPROCtrl_GetSensorTemperatureReadEnable = (FPROCtrl_GetSensorTemperatureReadEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetSensorTemperatureReadEnable)], typeof(FPROCtrl_GetSensorTemperatureReadEnableDelegate));
            FPROCtrl_GetTemperatures = (FPROCtrl_GetTemperaturesDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetTemperatures)], typeof(FPROCtrl_GetTemperaturesDelegate));
            FPROCtrl_GetCoolerDutyCycle = (FPROCtrl_GetCoolerDutyCycleDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetCoolerDutyCycle)], typeof(FPROCtrl_GetCoolerDutyCycleDelegate));
            FPROCtrl_GetTemperatureSetPoint = (FPROCtrl_GetTemperatureSetPointDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetTemperatureSetPoint)], typeof(FPROCtrl_GetTemperatureSetPointDelegate));
            FPROCtrl_SetExposure = (FPROCtrl_SetExposureDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetExposure)], typeof(FPROCtrl_SetExposureDelegate));
            FPROCtrl_SetExternalTriggerEnable = (FPROCtrl_SetExternalTriggerEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetExternalTriggerEnable)], typeof(FPROCtrl_SetExternalTriggerEnableDelegate));
            FPROCtrl_SetFanEnable = (FPROCtrl_SetFanEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetFanEnable)], typeof(FPROCtrl_SetFanEnableDelegate));
            FPROCtrl_SetHeaterPower = (FPROCtrl_SetHeaterPowerDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetHeaterPower)], typeof(FPROCtrl_SetHeaterPowerDelegate));
            FPROCtrl_SetIlluminationDelay = (FPROCtrl_SetIlluminationDelayDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetIlluminationDelay)], typeof(FPROCtrl_SetIlluminationDelayDelegate));
            FPROCtrl_SetIlluminationOn = (FPROCtrl_SetIlluminationOnDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetIlluminationOn)], typeof(FPROCtrl_SetIlluminationOnDelegate));
            FPROCtrl_SetLED = (FPROCtrl_SetLEDDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetLED)], typeof(FPROCtrl_SetLEDDelegate));
            FPROCtrl_SetLEDDuration = (FPROCtrl_SetLEDDurationDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetLEDDuration)], typeof(FPROCtrl_SetLEDDurationDelegate));
            FPROCtrl_GetLEDDuration = (FPROCtrl_GetLEDDurationDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetLEDDuration)], typeof(FPROCtrl_GetLEDDurationDelegate));
            FPROCtrl_SetSensorTemperatureReadEnable = (FPROCtrl_SetSensorTemperatureReadEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetSensorTemperatureReadEnable)], typeof(FPROCtrl_SetSensorTemperatureReadEnableDelegate));
            FPROCtrl_GetShutterOpen = (FPROCtrl_GetShutterOpenDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetShutterOpen)], typeof(FPROCtrl_GetShutterOpenDelegate));
            FPROCtrl_SetShutterOpen = (FPROCtrl_SetShutterOpenDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetShutterOpen)], typeof(FPROCtrl_SetShutterOpenDelegate));
            FPROCtrl_SetShutterOverride = (FPROCtrl_SetShutterOverrideDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetShutterOverride)], typeof(FPROCtrl_SetShutterOverrideDelegate));
            FPROCtrl_SetTemperatureSetPoint = (FPROCtrl_SetTemperatureSetPointDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetTemperatureSetPoint)], typeof(FPROCtrl_SetTemperatureSetPointDelegate));
            FPROCtrl_SetBurstModeEnable = (FPROCtrl_SetBurstModeEnableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetBurstModeEnable)], typeof(FPROCtrl_SetBurstModeEnableDelegate));
            FPROCtrl_SetCameraBufferBypass = (FPROCtrl_SetCameraBufferBypassDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_SetCameraBufferBypass)], typeof(FPROCtrl_SetCameraBufferBypassDelegate));
            FPROSensor_GetBinning = (FPROSensor_GetBinningDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetBinning)], typeof(FPROSensor_GetBinningDelegate));
            // The binning-table delegate uses a uint pointer, so its field is declared unsafe and
            // callers need an unsafe context to invoke it.
            FPROSensor_GetBinningTable = (FPROSensor_GetBinningTableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetBinningTable)], typeof(FPROSensor_GetBinningTableDelegate));
            FPROCtrl_GetGPSState = (FPROCtrl_GetGPSStateDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCtrl_GetGPSState)], typeof(FPROCtrl_GetGPSStateDelegate));
            FPROSensor_GetBlackLevelAdjust = (FPROSensor_GetBlackLevelAdjustDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetBlackLevelAdjust)], typeof(FPROSensor_GetBlackLevelAdjustDelegate));
            FPROSensor_GetBlackSunAdjust = (FPROSensor_GetBlackSunAdjustDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetBlackSunAdjust)], typeof(FPROSensor_GetBlackSunAdjustDelegate));
            FPROSensor_GetCapabilityList = (FPROSensor_GetCapabilityListDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetCapabilityList)], typeof(FPROSensor_GetCapabilityListDelegate));
            FPROFrame_ComputeFrameSize = (FPROFrame_ComputeFrameSizeDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_ComputeFrameSize)], typeof(FPROFrame_ComputeFrameSizeDelegate));
            FPROFrame_ComputeFrameSizePixels = (FPROFrame_ComputeFrameSizePixelsDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROFrame_ComputeFrameSizePixels)], typeof(FPROFrame_ComputeFrameSizePixelsDelegate));
            FPROSensor_GetGainIndex = (FPROSensor_GetGainIndexDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetGainIndex)], typeof(FPROSensor_GetGainIndexDelegate));
            FPROSensor_GetGainTable = (FPROSensor_GetGainTableDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetGainTable)], typeof(FPROSensor_GetGainTableDelegate));
            FPROSensor_GetMode = (FPROSensor_GetModeDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetMode)], typeof(FPROSensor_GetModeDelegate));
            FPROSensor_GetModeCount = (FPROSensor_GetModeCountDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetModeCount)], typeof(FPROSensor_GetModeCountDelegate));
            FPROSensor_GetScanDirection = (FPROSensor_GetScanDirectionDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_GetScanDirection)], typeof(FPROSensor_GetScanDirectionDelegate));
            FPROSensor_SetBinning = (FPROSensor_SetBinningDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetBinning)], typeof(FPROSensor_SetBinningDelegate));
            FPROSensor_SetBlackLevelAdjust = (FPROSensor_SetBlackLevelAdjustDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetBlackLevelAdjust)], typeof(FPROSensor_SetBlackLevelAdjustDelegate));
            FPROSensor_SetBlackSunAdjust = (FPROSensor_SetBlackSunAdjustDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetBlackSunAdjust)], typeof(FPROSensor_SetBlackSunAdjustDelegate));
            FPROSensor_SetGainIndex = (FPROSensor_SetGainIndexDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetGainIndex)], typeof(FPROSensor_SetGainIndexDelegate));
            FPROSensor_SetMode = (FPROSensor_SetModeDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetMode)], typeof(FPROSensor_SetModeDelegate));
            FPROSensor_SetScanDirection = (FPROSensor_SetScanDirectionDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROSensor_SetScanDirection)], typeof(FPROSensor_SetScanDirectionDelegate));
            // The raw command delegates marshal managed byte arrays instead of pointers, so no
            // unsafe context is needed to call them.
            FPROCmd_SendRaw = (FPROCmd_SendRawDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCmd_SendRaw)], typeof(FPROCmd_SendRawDelegate));
            FPROCmd_SendRecvRaw = (FPROCmd_SendRecvRawDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCmd_SendRecvRaw)], typeof(FPROCmd_SendRecvRawDelegate));
            FPROCmd_ReadReg = (FPROCmd_ReadRegDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCmd_ReadReg)], typeof(FPROCmd_ReadRegDelegate));
            FPROCmd_WriteReg = (FPROCmd_WriteRegDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPROCmd_WriteReg)], typeof(FPROCmd_WriteRegDelegate));
            FPRODebug_EnableLevel = (FPRODebug_EnableLevelDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPRODebug_EnableLevel)], typeof(FPRODebug_EnableLevelDelegate));
            FPRODebug_SetLogPath = (FPRODebug_SetLogPathDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPRODebug_SetLogPath)], typeof(FPRODebug_SetLogPathDelegate));
            FPRODebug_Write = (FPRODebug_WriteDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FPRODebug_Write)], typeof(FPRODebug_WriteDelegate));
            // Resolved through the same two-library fallback as every other entry, so it binds
            // whichever library exports it, the primary first.
            FENGFTM_WriteRegister = (FENGFTM_WriteRegisterDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FENGFTM_WriteRegister)], typeof(FENGFTM_WriteRegisterDelegate));
            // Last assignment; when the constructor reaches the end, every field below holds a
            // delegate built from a non-zero pointer.
            FENGFTM_ReadRegister = (FENGFTM_ReadRegisterDelegate)Marshal.GetDelegateForFunctionPointer(ptrs[nameof(FENGFTM_ReadRegister)], typeof(FENGFTM_ReadRegisterDelegate));

        }


        #endregion



        #region Public members

        /// <summary>
        /// Each field is assigned by the static constructor and kept for the life of the process;
        /// its name must stay identical to the export name in the table.
        /// </summary>
        public static FPRONV_ReadNVStorageDelegate FPRONV_ReadNVStorage;
        public static FPRONV_WriteNVStorageDelegate FPRONV_WriteNVStorage;
        public static FPROFrame_SetFrameTypeDelegate FPROFrame_SetFrameType;
        public static FPROCam_GetAPIVersionDelegate FPROCam_GetAPIVersion;
        public static FPROCam_GetCameraListDelegate FPROCam_GetCameraList;
        public static FPROCam_OpenDelegate FPROCam_Open;
        public static FPROCam_CloseDelegate FPROCam_Close;
        public static FPROCam_GetDeviceVersionDelegate FPROCam_GetDeviceVersion;
        public static FPROFrame_CaptureAbortDelegate FPROFrame_CaptureAbort;
        public static FPROFrame_CaptureStartDelegate FPROFrame_CaptureStart;
        public static FPROFrame_CaptureStopDelegate FPROFrame_CaptureStop;
        public static FPROFrame_CaptureThumbnailDelegate FPROFrame_CaptureThumbnail;
        public static FPROFrame_GetImageDataEnableDelegate FPROFrame_GetImageDataEnable;
        public static FPROFrame_SetImageDataEnableDelegate FPROFrame_SetImageDataEnable;
        public static FPROFrame_GetTestImageEnableDelegate FPROFrame_GetTestImageEnable;
        public static FPROFrame_GetDummyPixelEnableDelegate FPROFrame_GetDummyPixelEnable;
        public static FPROFrame_GetVideoFrameDelegate FPROFrame_GetVideoFrame;
        public static FPROFrame_GetVideoFrameExtDelegate FPROFrame_GetVideoFrameExt;
        /// <summary>
        /// Internal to match its internal delegate type; code outside this assembly cannot reach
        /// the unpacked-frame call.
        /// </summary>
        internal static FPROFrame_GetVideoFrameUnpackedDelegate FPROFrame_GetVideoFrameUnpacked;
        /// <summary>
        /// Returns void, as does the statistics counterpart, so callers get no status from either
        /// release call.
        /// </summary>
        public static FPROFrame_FreeUnpackedBuffersDelegate FPROFrame_FreeUnpackedBuffers;
        public static FPROFrame_FreeUnpackedStatisticsDelegate FPROFrame_FreeUnpackedStatistics;
        public static FPROFrame_SetDummyPixelEnableDelegate FPROFrame_SetDummyPixelEnable;
        public static FPROFrame_SetTestImageEnableDelegate FPROFrame_SetTestImageEnable;
        public static FPROFrame_SetTrackingAreaDelegate FPROFrame_SetTrackingArea;
        public static FPROFrame_SetTrackingAreaEnableDelegate FPROFrame_SetTrackingAreaEnable;
        public static FPROFrame_SetImageAreaDelegate FPROFrame_SetImageArea;
        public static FPROSensor_SetTrainingEnableDelegate FPROSensor_SetTrainingEnable;
        public static FPROCtrl_GetExposureDelegate FPROCtrl_GetExposure;
        public static FPROCtrl_GetExternalTriggerEnableDelegate FPROCtrl_GetExternalTriggerEnable;
        public static FPROCtrl_GetFanEnableDelegate FPROCtrl_GetFanEnable;
        public static FPROCtrl_GetHeaterPowerDelegate FPROCtrl_GetHeaterPower;
        public static FPROCtrl_GetIlluminationDelayDelegate FPROCtrl_GetIlluminationDelay;
        public static FPROCtrl_GetIlluminationOnDelegate FPROCtrl_GetIlluminationOn;
        public static FPROCtrl_GetSensorTemperatureDelegate FPROCtrl_GetSensorTemperature;
        public static FPROCtrl_GetSensorTemperatureReadEnableDelegate FPROCtrl_GetSensorTemperatureReadEnable;
        public static FPROCtrl_GetTemperaturesDelegate FPROCtrl_GetTemperatures;
        public static FPROCtrl_GetCoolerDutyCycleDelegate FPROCtrl_GetCoolerDutyCycle;
        public static FPROCtrl_GetTemperatureSetPointDelegate FPROCtrl_GetTemperatureSetPoint;
        public static FPROCtrl_SetExposureDelegate FPROCtrl_SetExposure;
        public static FPROCtrl_SetExternalTriggerEnableDelegate FPROCtrl_SetExternalTriggerEnable;
        public static FPROCtrl_SetFanEnableDelegate FPROCtrl_SetFanEnable;
        public static FPROCtrl_SetHeaterPowerDelegate FPROCtrl_SetHeaterPower;
        public static FPROCtrl_SetIlluminationDelayDelegate FPROCtrl_SetIlluminationDelay;
        public static FPROCtrl_SetIlluminationOnDelegate FPROCtrl_SetIlluminationOn;
        public static FPROCtrl_SetLEDDelegate FPROCtrl_SetLED;
        public static FPROCtrl_SetLEDDurationDelegate FPROCtrl_SetLEDDuration;
        public static FPROCtrl_GetLEDDurationDelegate FPROCtrl_GetLEDDuration;
        public static FPROCtrl_SetSensorTemperatureReadEnableDelegate FPROCtrl_SetSensorTemperatureReadEnable;
        public static FPROCtrl_GetShutterOpenDelegate FPROCtrl_GetShutterOpen;
        public static FPROCtrl_SetShutterOpenDelegate FPROCtrl_SetShutterOpen;
        public static FPROCtrl_SetShutterOverrideDelegate FPROCtrl_SetShutterOverride;
        public static FPROCtrl_SetTemperatureSetPointDelegate FPROCtrl_SetTemperatureSetPoint;
        public static FPROCtrl_SetBurstModeEnableDelegate FPROCtrl_SetBurstModeEnable;
        public static FPROCtrl_SetCameraBufferBypassDelegate FPROCtrl_SetCameraBufferBypass;
        public static FPROSensor_GetBinningDelegate FPROSensor_GetBinning;
        /// <summary>
        /// Marked unsafe because its delegate type takes a pointer; the same holds for the
        /// capability-list and gain-table fields below.
        /// </summary>
        public unsafe static FPROSensor_GetBinningTableDelegate FPROSensor_GetBinningTable;
        public static FPROCtrl_GetGPSStateDelegate FPROCtrl_GetGPSState;
        public static FPROSensor_GetBlackLevelAdjustDelegate FPROSensor_GetBlackLevelAdjust;
        public static FPROSensor_GetBlackSunAdjustDelegate FPROSensor_GetBlackSunAdjust;
        public unsafe static FPROSensor_GetCapabilityListDelegate FPROSensor_GetCapabilityList;
        public static FPROFrame_ComputeFrameSizeDelegate FPROFrame_ComputeFrameSize;
        public static FPROFrame_ComputeFrameSizePixelsDelegate FPROFrame_ComputeFrameSizePixels;
        public static FPROSensor_GetGainIndexDelegate FPROSensor_GetGainIndex;
        public unsafe static FPROSensor_GetGainTableDelegate FPROSensor_GetGainTable;
        public static FPROSensor_GetModeDelegate FPROSensor_GetMode;
        public static FPROSensor_GetModeCountDelegate FPROSensor_GetModeCount;
        public static FPROSensor_GetScanDirectionDelegate FPROSensor_GetScanDirection;
        public static FPROSensor_SetBinningDelegate FPROSensor_SetBinning;
        public static FPROSensor_SetBlackLevelAdjustDelegate FPROSensor_SetBlackLevelAdjust;
        public static FPROSensor_SetBlackSunAdjustDelegate FPROSensor_SetBlackSunAdjust;
        public static FPROSensor_SetGainIndexDelegate FPROSensor_SetGainIndex;
        public static FPROSensor_SetModeDelegate FPROSensor_SetMode;
        public static FPROSensor_SetScanDirectionDelegate FPROSensor_SetScanDirection;
        /// <summary>
        /// Sends bytes without reading a reply; the paired send-and-receive field below also fills
        /// a caller array.
        /// </summary>
        public static FPROCmd_SendRawDelegate FPROCmd_SendRaw;
        public static FPROCmd_SendRecvRawDelegate FPROCmd_SendRecvRaw;
        public static FPROCmd_ReadRegDelegate FPROCmd_ReadReg;
        public static FPROCmd_WriteRegDelegate FPROCmd_WriteReg;
        public static FPRODebug_EnableLevelDelegate FPRODebug_EnableLevel;
        public static FPRODebug_SetLogPathDelegate FPRODebug_SetLogPath;
        /// <summary>
        /// Void delegate, so a logging call gives the caller nothing to check.
        /// </summary>
        public static FPRODebug_WriteDelegate FPRODebug_Write;
        public static FENGFTM_WriteRegisterDelegate FENGFTM_WriteRegister;
        /// <summary>
        /// Last binding; it and its writer are the only delegates here that move 16-bit register
        /// values.
        /// </summary>
        public static FENGFTM_ReadRegisterDelegate FENGFTM_ReadRegister;

        #endregion
    }

}
