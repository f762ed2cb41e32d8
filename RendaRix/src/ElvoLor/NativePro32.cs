/*
 * Declares the P/Invoke entry points for a camera driver split across two native libraries whose
 * file names share one suffix. Most entries take the int handle that FPROCam_Open writes out for a
 * device record taken from FPROCam_GetCameraList, and callers pass that handle back until it is
 * given to FPROCam_Close. Most entries return an int status; the two unpacked-buffer releases and
 * FPRODebug_Write return nothing. Some calls come in pairs, such as an unpacked frame fetch
 * followed by its Free calls, or FENGCam_GetConfig followed by FENGCam_FreeConfig. The one managed
 * method guards the gain table import against a null array when the count is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ElvoLor
{
    /// <summary>
    /// Every import uses the Cdecl convention, so the caller clears the stack. A DllImport library
    /// is loaded on the first call, not when this class loads, so a missing library only surfaces
    /// as DllNotFoundException at that first call.
    /// </summary>
    public static class NativePro32
    {
        // Windows DLL Extension
        const string DllExt = "x86.dll";

        //Physical DLL Name
        public const string EngDllName = "libflieng."+DllExt;
        /// <summary>
        /// EngDllName is only used by the two FENGFTM register entries at the end of this class.
        /// The FENGCam entries resolve against this library instead.
        /// </summary>
        public const string DllName = "libflipro."+DllExt;

        // FPRONV
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPRONV_ReadNVStorage(int iHandle, uint uiOffset, [Out] void* pData, uint uiLength);
        /// <summary>
        /// Both NV storage entries describe a byte range with uiOffset and uiLength, and the
        /// pointer must cover at least uiLength bytes for the whole call, for example from a fixed
        /// statement over a byte array. The [Out] on the read side changes nothing in practice,
        /// since a raw pointer is passed as an address and never copied by the marshaller.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPRONV_WriteNVStorage(int iHandle, uint uiOffset, void* pData, uint uiLength);

        // FPROFrame
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetFrameType(int iHandle, [MarshalAs(UnmanagedType.I4)] FPRO_FRAME_TYPE eType);

        // FPROCam
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetAPIVersion([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder version, uint uiLength);
        /// <summary>
        /// The caller allocates the array, and NumDevices travels by ref, so the value set before
        /// the call reaches the driver and whatever the driver writes back replaces it. [Out] asks
        /// the marshaller to copy the elements back into the managed array after the call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetCameraList([Out] FPRODEVICEINFO[] DeviceInfo, ref uint NumDevices);
        /// <summary>
        /// DevInfo is passed by ref, so the driver receives a pointer to the record. The value
        /// written to iHandle is the one every FPRONV, FPROFrame, FPROCtrl, FPROSensor and FPROCmd
        /// entry here expects as its first argument.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_Open(ref FPRODEVICEINFO DevInfo, out int iHandle);
        /// <summary>
        /// The handle is passed by value, so any copy of the int the caller holds keeps its old
        /// value after this returns.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_Close(int iHandle);
        /// <summary>
        /// Version is out, so the caller's prior contents are not sent in; only what the driver
        /// writes comes back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetDeviceVersion(int iHandle, out FPRODEVICEVERSIONS Version);

        // FPROFrame
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureAbort(int iHandle);
        /// <summary>
        /// Like CaptureAbort above and CaptureStop below, this takes only the handle, so the only
        /// frame count in this group is the one given to CaptureStart.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureEnd(int iHandle);
        /// <summary>
        /// uiFrameCount is unsigned, so a negative int cast into it wraps; -1 becomes 4294967295.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureStart(int iHandle, uint uiFrameCount);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureStop(int iHandle);
        /// <summary>
        /// Returns only a status; no buffer is passed, so no image data comes back through this
        /// entry.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureThumbnail(int iHandle);
        /// <summary>
        /// U1 marshals the flag as one byte, and the setter below uses the same width, so a value
        /// read here can be passed straight back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetImageDataEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetImageDataEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);
        /// <summary>
        /// Two out values come back together: the flag as one byte and the mode as a four-byte
        /// integer. A number with no matching TESTIMAGEMODE member still arrives, since an integer
        /// placed in an enum is not checked.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetTestImageEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable, [MarshalAs(UnmanagedType.I4)] out TESTIMAGEMODE eFormat);
        /// <summary>
        /// No MarshalAs is given, so Enable uses default bool marshalling, a four-byte Win32 BOOL,
        /// unlike the one-byte flags around it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyPixelEnable(int iHandle, out bool Enable);
        /// <summary>
        /// Reports the row count through an int, while the matching setter below takes a uint, so a
        /// value read here needs a cast before it is written back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyRowPostFrameEnable(int iHandle, out int pNumRows);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyRowPreFrameEnable(int iHandle, out int pNumRows);
        /// <summary>
        /// Depth and LSB come back as a pair, in the same order FPROFrame_SetPixelConfig takes
        /// them.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetPixelConfig(int iHandle, out uint PixelDepth, out uint PixelLSB);
        /// <summary>
        /// The void* and IntPtr overloads leave buffer ownership and pinning to the caller. The
        /// byte[] overloads below are pinned by the marshaller only for the duration of the call.
        /// In every overload, Size is read and rewritten by the driver through ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrame(int iHandle, void* pFrameData, ref uint Size, uint uiTimeoutMS);
        /// <summary>
        /// The caller must supply memory that does not move during the call, for example from
        /// Marshal.AllocHGlobal or a pinned GCHandle. The driver only receives an address, so Size
        /// alone tells it how large the block is.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, IntPtr pFrameData, ref uint Size, uint uiTimeoutMS);
        /// <summary>
        /// The marshaller pins the array and passes the address of element zero, but not its
        /// length, so Size must not exceed pFrameData.Length. A null array arrives as a null
        /// pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, byte[] pFrameData, ref uint Size, uint uiTimeoutMS);
        /// <summary>
        /// This variant takes no timeout, unlike the GetVideoFrame overloads, and Size is again
        /// read and rewritten through ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrameExt(int iHandle, void* pFrameData, ref uint Size);
        /// <summary>
        /// A call with four arguments binds to the overload above, not this one. C# prefers the
        /// candidate that needs no omitted optional parameter, so Trigger only takes effect when it
        /// is passed explicitly.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, byte[] FrameData, ref uint Size, uint uiTimeoutMS, [MarshalAs(UnmanagedType.I1)] bool Trigger = false);
        /// <summary>
        /// Both structures are passed by ref so the driver can fill them. What they receive is
        /// later released with the two Free entries below, using the same handle.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrameUnpacked(int iHandle, void* pFrameData, ref uint Size, uint uiTimeoutMS, ref FPROUNPACKEDIMAGES_ pUPBuffers, ref FPROUNPACKEDSTATS pStats);
        /// <summary>
        /// Takes the image structure by ref along with the handle. It returns nothing, so whether
        /// the release succeeded cannot be checked here.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void FPROFrame_FreeUnpackedBuffers(int iHandle, ref FPROUNPACKEDIMAGES pUPBuffers);
        /// <summary>
        /// Pairs with the pStats argument of the unpacked fetch and, like the buffer release,
        /// reports no status.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void FPROFrame_FreeUnpackedStatistics(int iHandle, ref FPROUNPACKEDSTATS pStats);
        /// <summary>
        /// I1 also marshals a one-byte value. It reads the same width as the U1 used elsewhere.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_IsAvailable(int iHandle, [MarshalAs(UnmanagedType.I1)] out bool bAvailable);
        /// <summary>
        /// Matches FPROFrame_GetDummyPixelEnable, which also leaves its bool at the default
        /// four-byte BOOL marshalling.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyPixelEnable(int iHandle, bool bEnable);
        /// <summary>
        /// uiNumRows is unsigned here, while both dummy-row getters report through an int.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyRowPostFrameEnable(int iHandle, uint uiNumRows);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyRowPreFrameEnable(int iHandle, uint uiNumRows);
        /// <summary>
        /// Counterpart of FPROFrame_GetTestImageEnable, with the same one-byte flag and four-byte
        /// mode, so a pair read there can be passed straight back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTestImageEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] TESTIMAGEMODE eFormat);
        /// <summary>
        /// Both rows are unsigned, and the declaration does not require the start row to lie before
        /// the end row.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTrackingArea(int iHandle, uint uiStartRow, uint uiEndRow);
        /// <summary>
        /// The argument is a count of tracking frames, not a flag.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTrackingAreaEnable(int iHandle, uint uiNumTrackingFrames);
        /// <summary>
        /// Takes depth then LSB, the order in which FPROFrame_GetPixelConfig reports them.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetPixelConfig(int iHandle, uint uiPixelDepth, uint uiPixelLSB);
        /// <summary>
        /// Offsets, width and height are unsigned, so negative values cannot be passed. A C# cast
        /// from a negative int wraps to a large value instead.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetImageArea(int iHandle, uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight);
               
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetTrainingEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Reports the temperature as a whole int, while FPROCtrl_GetTemperatures reports base
        /// temperature as a double.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetBaseTemperature(int iHandle, out int Temp);
        /// <summary>
        /// Exposure and delay come back as 64-bit unsigned values. Immediate has no MarshalAs, so
        /// it is read as a four-byte BOOL.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetExposure(int iHandle, out UInt64 ExposureTime, out UInt64 DelayTime, out bool Immediate);
        /// <summary>
        /// The trigger info is out here but ref in the setter, so a struct read here can be changed
        /// and passed back together with a frame count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetExternalTriggerEnable(int iHandle, out FPROEXTTRIGINFO pTrigInfo);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetFanEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);
        /// <summary>
        /// Power comes back as a uint, while FPROCtrl_SetHeaterConfig takes a byte, so only 0 to
        /// 255 can be written back; 300 cast to byte in an unchecked context becomes 44.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetHeaterConfig(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn, out uint uiPwrPercentage);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetHeaterPower(int iHandle, out uint uiPwrPercentage);
        /// <summary>
        /// The delays come back as uint, but FPROCtrl_SetIlluminationDelay takes ushort, so only 0
        /// to 65535 survives a round trip; 70000 cast to ushort becomes 4464.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetIlluminationDelay(int iHandle, out uint uiOnDelay, out uint uiOffDelay);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetIlluminationOn(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetSensorTemperature(int iHandle, out int Temp);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetSensorTemperatureReadEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);
        /// <summary>
        /// Fills three doubles in one call, in ambient, base and cooler order.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetTemperatures(int iHandle, out double pAmbientTemp, out double pBaseTemp, out double pCoolerTemp);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetCoolerDutyCycle(int iHandle, out uint pDutyCycle);
        /// <summary>
        /// Reads the time as a uint, but FPROCtrl_SetShutterFullPowerTime takes a byte, so a value
        /// above 255 cannot be written back unchanged.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetShutterFullPowerTime(int iHandle, out uint uiTime);
        /// <summary>
        /// The set point is a double, the same type FPROCtrl_SetTemperatureSetPoint sends.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetTemperatureSetPoint(int iHandle, out double SetPoint);
        /// <summary>
        /// Takes the same shapes FPROCtrl_GetExposure reads: two 64-bit unsigned values and a bool
        /// sent as a default four-byte BOOL.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetExposure(int iHandle, UInt64 uiExposureTime, UInt64 uiDelayTime, bool bImmediate);
        /// <summary>
        /// The trigger struct is passed by ref, so the driver reads it through a pointer, and
        /// uiFrameCount travels beside it as a separate argument.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetExternalTriggerEnable(int iHandle, uint uiFrameCount, ref FPROEXTTRIGINFO pTrigInfo);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetFanEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);
        /// <summary>
        /// The percentage is a byte here, while FPROCtrl_SetHeaterPower below takes an int for its
        /// percentage.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetHeaterConfig(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn, byte uiPwrPercentage);
        /// <summary>
        /// The value is a signed int, so a negative value reaches the driver as given instead of
        /// wrapping as it would with the unsigned setters.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetHeaterPower(int iHandle, int uiPwrPercentage);
        /// <summary>
        /// Both delays are 16-bit. The U2 attributes match ushort's own width and only make it
        /// explicit.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetIlluminationDelay(int iHandle, [MarshalAs(UnmanagedType.U2)] ushort uiOnDelay, [MarshalAs(UnmanagedType.U2)] ushort uiOffDelay);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetIlluminationOn(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetLED(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);
        /// <summary>
        /// The duration is unsigned, and FPROCtrl_GetLEDDuration reads it back through a uint as
        /// well.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetLEDDuration(int iHandle, uint uiDuration);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetLEDDuration(int iHandle, out uint pDurationUsec);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetSensorTemperatureReadEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);
        /// <summary>
        /// The byte type limits the time to 0 to 255.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterFullPowerTime(int iHandle, byte uiTime);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetShutterOpen(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOpen);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterOpen(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOpen);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterOverride(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOverride);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetTemperatureSetPoint(int iHandle, double setPoint);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetBurstModeEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);
        /// <summary>
        /// Two separate one-byte flags, so either bypass can be set independently of the other.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetCameraBufferBypass(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bBypassEnable, [MarshalAs(UnmanagedType.U1)] bool bHostBypassEnable);

        /// <summary>
        /// Returns vertical first, then horizontal, the order FPROSensor_SetBinning takes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBinning(int iHandle, out uint uiVertical, out uint uiHorizontal);
        /// <summary>
        /// The IntPtr overload needs memory the caller keeps fixed during the call. pTableSizeBytes
        /// is out only, so this declaration passes the driver no length for the buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBinningTable(int iHandle, IntPtr pBinTable, out int pTableSizeBytes);
        /// <summary>
        /// With ushort*, the size comes back in bytes, so 8 bytes cover four 16-bit entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROSensor_GetBinningTable(int iHandle, ushort* pBinTable, out int pTableSizeBytes);
        /// <summary>
        /// The state comes back as a four-byte integer placed in LanvenoGPSState with no check that
        /// it names a defined member.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetGPSState(int iHandle, [MarshalAs(UnmanagedType.I4)] out LanvenoGPSState eGPSState);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackLevelAdjust(int iHandle, out uint pAdjustValue);
        /// <summary>
        /// The channel enum has no MarshalAs, so it is passed as its underlying integer type.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackLevelAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackSunAdjust(int iHandle, out uint pAdjustValue);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackSunAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);
        /// <summary>
        /// cap is out, so its prior contents are not sent, while uiCapLength is ref and carries a
        /// value both ways.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetCapabilities(int iHandle, out CAMERACAP cap, ref uint uiCapLength);
        /// <summary>
        /// The caller sizes the uint array, and uiNumCaps is ref, so the count crosses in both
        /// directions.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetCapabilityList(int iHandle, [Out] uint[] pCapList, ref uint uiNumCaps);
        /// <summary>
        /// Takes only the handle and returns its result directly as the int, with no out parameter.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_ComputeFrameSize(int iHandle);
        /// <summary>
        /// Gives the width and height in pixels through two out uints.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_ComputeFrameSizePixels(int iHandle, out uint uiPixelWidth, out uint uiPixelHeight);
        /// <summary>
        /// Reads the current index for one table. FPROSensor_SetGainIndex writes it with the same
        /// table enum.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetGainIndex(int iHandle, GainTable eTable, out uint uiGainIndex);
        /// <summary>
        /// The buffer must hold at least uiNumEntries uints at four bytes each, so 16 entries need
        /// 64 bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROSensor_GetGainTable(int iHandle, GainTable eTable, void* uiGainValues, ref uint uiNumEntries);
        /// <summary>
        /// This array overload is the one FPROSensor_GetGainTableEx calls after its count check.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetGainTable(int iHandle, GainTable eTable, uint[] uiGainValues, ref uint uiNumEntries);
        /// <summary>
        /// uiModeIndex selects the mode. FPROSensor_GetModeCount reports how many modes exist and
        /// which one is current.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetMode(int iHandle, uint uiModeIndex, out SENSEMODE Mode);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetModeCount(int iHandle, out uint Count, out uint CurrentMode);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetScanDirection(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool HInverted, [MarshalAs(UnmanagedType.U1)] out bool VInverted);
        /// <summary>
        /// Vertical first, then horizontal, matching FPROSensor_GetBinning.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBinning(int iHandle, uint uiVertical, uint uiHorizontal);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBlackLevelAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, uint uiAdjustValue);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBlackSunAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, uint uiAdjustValue);
        /// <summary>
        /// Writes an index into the chosen table, not a raw gain value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetGainIndex(int iHandle, GainTable eTable, uint uiGainIndex);
        /// <summary>
        /// Takes the same kind of index that FPROSensor_GetMode reads by.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetMode(int iHandle, uint uiModeIndex);
        /// <summary>
        /// Despite the p prefix, both flags are passed by value as single bytes, not as pointers.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetScanDirection(int iHandle, [MarshalAs(UnmanagedType.U1)] bool pHInverted, [MarshalAs(UnmanagedType.U1)] bool pVInverted);

        // FPROCmd
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_SendRaw(int iHandle, byte[] TxData, uint uiTxLength);
        /// <summary>
        /// uiTxLength is passed apart from TxData, so the count, not the array length, sets how
        /// many bytes are meant to be sent. RxData is [Out] and uiRxLength is ref, so both the
        /// value set before the call and the driver's rewritten value cross the boundary.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_SendRecvRaw(int iHandle, byte[] TxData, uint uiTxLength, [Out] byte[] RxData, ref uint uiRxLength);
        /// <summary>
        /// U1 sends the register enum as a single unsigned byte.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_ReadReg(int iHandle, [MarshalAs(UnmanagedType.U1)] FPROFPGAREG uiReg, out uint Value);
        /// <summary>
        /// The register goes as one byte, as in FPROCmd_ReadReg, and uiMask travels next to
        /// uiValue.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_WriteReg(int iHandle, [MarshalAs(UnmanagedType.U1)] FPROFPGAREG uiReg, uint uiValue, uint uiMask);


        // FPRODebug functions
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPRODebug_EnableLevel([MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] DBGLEVEL level);
        /// <summary>
        /// CharSet.Unicode sends the path as a UTF-16 wide string. The driver side must therefore
        /// accept wide characters for this call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPRODebug_SetLogPath(string path);
        /// <summary>
        /// This is the only entry that marshals strings as one-byte ANSI text. Every other entry
        /// uses UTF-16, so this attribute must not be changed to match its neighbours. It returns
        /// nothing, so a failed write cannot be detected here.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void FPRODebug_Write([MarshalAs(UnmanagedType.I4)] DBGLEVEL level, [MarshalAs(UnmanagedType.LPStr)] string message);

        //FENG Functions
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGCam_GetConfig(int iHandle, ref MFENG_CFGCAM cfgCam, IntPtr pProgressCallback);
        /// <summary>
        /// Takes no handle, only the struct FENGCam_GetConfig filled, passed back by ref. GetConfig
        /// takes its progress callback as a raw IntPtr. If that pointer comes from
        /// Marshal.GetFunctionPointerForDelegate, the delegate must stay reachable while the driver
        /// can still call it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGCam_FreeConfig(ref MFENG_CFGCAM cfgCam);

        //Manual FTM register access is available in libflieng
        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGFTM_WriteRegister(int iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] ushort uiFTMVal);
        /// <summary>
        /// Reads through the same 16-bit width the writer above sends, so a value read here can be
        /// written back unchanged. uiFTMReg is a full uint, unlike the one-byte register enum of
        /// FPROCmd_ReadReg.
        /// </summary>
        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGFTM_ReadRegister(int iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] out ushort pFTMVal);

        // Wrapper to handle null array to interop
        internal static int FPROSensor_GetGainTableEx(int iHandle, GainTable eTable, uint[] uiGainValues,ref uint uiNumEntries)
        {
            // A zero count skips the native call and returns 0, so callers can pass a null array
            // when they only probe for an empty table. When the count is above zero, the array
            // must hold at least that many entries, because the driver writes into it in place.
            if(uiNumEntries>0)
                return NativePro32.FPROSensor_GetGainTable(iHandle, eTable, uiGainValues, ref uiNumEntries);
            // Reached only for a zero count. uiNumEntries stays 0, so the caller reads back the
            // count it passed.
            return 0;
        }
    }
}
