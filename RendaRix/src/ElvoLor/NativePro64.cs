using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ElvoLor
{
    public static class NativePro64
    {
        /// <summary>
        /// Both library names are built from this suffix, so the process must run as 64-bit for the
        /// loader to find and bind them. A 32-bit process would fail the first time any import in
        /// this class is called.
        /// </summary>
        const string DllExt = "x64.dll";

        /// <summary>
        /// The image-processing engine is a separate native library from the camera API. Every
        /// FENG* import binds here rather than to DllName, so the two libraries must be present
        /// side by side and be the same bitness.
        /// </summary>
        public const string EngDllName = "libflieng." + DllExt;
        /// <summary>
        /// Every FPRO* import binds to this name, so renaming it or changing DllExt changes which
        /// file the runtime loads for all camera calls at once.
        /// </summary>
        public const string DllName = "libflipro." + DllExt;

        /// <summary>
        /// Read from non-volatile storage (16 user bytes follow 16 Page Buffer bytes). 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPRONV_ReadNVStorage(int iHandle, uint uiOffset, [Out] void* pData, uint uiLength);

        /// <summary>
        /// Write in non-volatile storage.You should not use 32 first bytes!!(16 Page Buffer + 16 user)
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPRONV_WriteNVStorage(int iHandle, uint uiOffset, void* pData, uint uiLength);


        /// <summary>
        /// Set video frame type
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetFrameType(int iHandle, [MarshalAs(UnmanagedType.I4)] FPRO_FRAME_TYPE eType);

        /// <summary>
        /// Get the API version
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetAPIVersion([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder version, uint uiLength);

        /// <summary>
        /// Get the connected camera list
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetCameraList([Out] FPRODEVICEINFO[] DeviceInfo, ref uint NumDevices);

        /// <summary>
        /// Open a remote device
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_Open(ref FPRODEVICEINFO DevInfo, out int iHandle);

        /// <summary>
        /// Close a remote device
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_Close(int iHandle);

        /// <summary>
        /// Get Device Version
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCam_GetDeviceVersion(int iHandle, out FPRODEVICEVERSIONS Version);

        /// <summary>
        /// Allows the capture of images to be aborted cleanly from another thread. This 
        /// function can be used once CaptureStart has been called from a different thread. 
        /// This causes any blocking calls to return with the error code LANVENO_IMGABORTED. 
        /// The capture can no longer be stopped by calling CaptureEnd, only by calling 
        /// CaptureStopAbort.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureAbort(int iHandle);

        /// <summary>
        /// Completes the accumulation of images that was started by a call to FPROFrame_CaptureStart
        /// and stops the sensor exposure accumulation.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureEnd(int iHandle);

        /// <summary>
        /// Enable video frame accumulation
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureStart(int iHandle, uint uiFrameCount);


        /// <summary>
        /// Stops the accumulation of video frames that was started by a call to FPROFrame_CaptureStart.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureStop(int iHandle);

        /// <summary>
        /// Captures a thumbnail image.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_CaptureThumbnail(int iHandle);


        /// <summary>
        /// Enables global sensor image data
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetImageDataEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);


        /// <summary>
        /// Enables video frames to return a video frame containing the sensor image data
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetImageDataEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Enables a test image in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetTestImageEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable, [MarshalAs(UnmanagedType.I4)] out TESTIMAGEMODE eFormat);

        /// <summary>
        /// Enables dummy pixels in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyPixelEnable(int iHandle, out bool Enable);


        /// <summary>
        /// Enables dummy rows after sensor readout in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyRowPostFrameEnable(int iHandle, out int pNumRows);


        /// <summary>
        /// Enables dummy rows before sensor readout in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetDummyRowPreFrameEnable(int iHandle, out int pNumRows);


        /// <summary>
        /// Get the camera pixel bitrate
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetPixelConfig(int iHandle, out uint PixelDepth, out uint PixelLSB);


        /// <summary>
        /// Get the next available video frame
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrame(int iHandle, void* pFrameData, ref uint Size, uint uiTimeoutMS);


        /// <summary>
        /// Get the next available video frame
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, IntPtr pFrameData, ref uint Size, uint uiTimeoutMS);


        /// <summary>
        /// Get the next available video frame
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, byte[] pFrameData, ref uint Size, uint uiTimeoutMS);


        /// <summary>
        /// Get the next available video frame
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrameExt(int iHandle, void* pFrameData, ref uint Size);


        /// <summary>
        /// Get the next available video frame with timeout
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_GetVideoFrame(int iHandle, byte[] FrameData, ref uint Size, uint uiTimeoutMS, [MarshalAs(UnmanagedType.I1)] bool Trigger = false);


        /// <summary>
        /// Get the next available video frame
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROFrame_GetVideoFrameUnpacked(int iHandle, void* pFrameData, ref uint Size, uint uiTimeoutMS, ref FPROUNPACKEDIMAGES_ pUPBuffers, ref FPROUNPACKEDSTATS pStats);


        /// <summary>
        /// Free memory allocated by GetVideoFrameUnpacked
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void FPROFrame_FreeUnpackedBuffers(int iHandle, ref FPROUNPACKEDIMAGES pUPBuffers);


        /// <summary>
        /// Free memory allocated by GetVideoFrameUnpacked
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void FPROFrame_FreeUnpackedStatistics(int iHandle, ref FPROUNPACKEDSTATS pStats);


        /// <summary>
        /// Returns information about video frame availability
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_IsAvailable(int iHandle, [MarshalAs(UnmanagedType.I1)] out bool bAvailable);


        /// <summary>
        /// Enables dummy pixels in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyPixelEnable(int iHandle, bool bEnable);


        /// <summary>
        /// Enables dummy rows after sensor readout in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyRowPostFrameEnable(int iHandle, uint uiNumRows);


        /// <summary>
        /// Enables dummy rows before sensor readout in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetDummyRowPreFrameEnable(int iHandle, uint uiNumRows);


        /// <summary>
        /// Enables a test image in the camera head
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTestImageEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] TESTIMAGEMODE eFormat);


        /// <summary>
        /// Set the video frame tracking area
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTrackingArea(int iHandle, uint uiStartRow, uint uiEndRow);


        /// <summary>
        /// Enable tracking area video frame accumulation
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetTrackingAreaEnable(int iHandle, uint uiNumTrackingFrames);


        /// <summary>
        /// Set the camera pixel bitrate
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetPixelConfig(int iHandle, uint uiPixelDepth, uint uiPixelLSB);


        /// <summary>
        /// Enables training mode in the current camera mode
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetTrainingEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);


        /// <summary>
        /// Get base temperature in Celsius * 100 (2250 = 22.50°C)
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetBaseTemperature(int iHandle, out int Temp);


        /// <summary>
        /// Gets the amount of time the imaging sensor is exposed to light
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetExposure(int iHandle, out ulong ExposureTime, out ulong DelayTime, out bool Immediate);


        /// <summary>
        /// Gets the last external trigger enable
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetExternalTriggerEnable(int iHandle, out FPROEXTTRIGINFO pTrigInfo);


        /// <summary>
        /// Get fan Enabled
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetFanEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);


        /// <summary>
        /// Get heater configuration
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetHeaterConfig(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn, out uint uiPwrPercentage);


        /// <summary>
        /// Get the heater powr percentage 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetHeaterPower(int iHandle, out uint uiPwrPercentage);



        /// <summary>
        /// Get illumination delay
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetIlluminationDelay(int iHandle, out uint uiOnDelay, out uint uiOffDelay);


        /// <summary>
        /// Get illumination on
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetIlluminationOn(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOn);


        /// <summary>
        /// Get Sensor temperature in Celsius * 100 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetSensorTemperature(int iHandle, out int Temp);


        /// <summary>
        /// Get sensor temperature read enable
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetSensorTemperatureReadEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bEnable);


        /// <summary>
        /// Get the temperatures in C.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetTemperatures(int iHandle, out double pAmbientTemp, out double pBaseTemp, out double pCoolerTemp);


        /// <summary>
        /// Reports the cooler duty cycle through an unsigned out value. The unit and range of that
        /// value come from the native side, as this declaration does not state them.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetCoolerDutyCycle(int iHandle, out uint pDutyCycle);


        /// <summary>
        /// Get the amount of time in milliseconds that the shutter will be fully energized before reverting to the 40.96 kHz PWM mode.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetShutterFullPowerTime(int iHandle, out uint uiTime);


        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetTemperatureSetPoint(int iHandle, out double setPoint);


        /// <summary>
        /// Set the amount of time the imaging sensor is exposed to light
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetExposure(int iHandle, ulong uiExposureTime, ulong uiDelayTime, bool bImmediate);


        /// <summary>
        /// Set trigger frame counting. 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetExternalTriggerEnable(int iHandle, uint uiFrameCount, ref FPROEXTTRIGINFO pTrigInfo);


        /// <summary>
        /// Set fan enable
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetFanEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);


        /// <summary>
        /// Set heater configuration
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetHeaterConfig(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn, byte uiPwrPercentage);


        /// <summary>
        /// Set the heter power percentage value. This setting is only effective if the heater has been switched on. 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetHeaterPower(int iHandle, int uiPwrPercentage);


        /// <summary>
        /// Set illumination delay
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetIlluminationDelay(int iHandle, [MarshalAs(UnmanagedType.U2)] ushort uiOnDelay, [MarshalAs(UnmanagedType.U2)] ushort uiOffDelay);


        /// <summary>
        /// Set illumination on
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetIlluminationOn(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);


        /// <summary>
        /// Set LED (serial line) Status
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetLED(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);


        /// <summary>
        /// Set LED (serial line) Status Duration
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetLEDDuration(int iHandle, uint uiDuration);


        /// <summary>
        /// Get LED (serial line) Status Duration
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetLEDDuration(int iHandle, out uint pDurationUsec);


        /// <summary>
        /// Set sensor temperature read enable
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetSensorTemperatureReadEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);


        /// <summary>
        /// Set the amount of time in milliseconds that the shutter will be fully energized before reverting 
        /// to the 40.96 kHz PWM mode.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterFullPowerTime(int iHandle, byte uiTime);


        /// <summary>
        /// Get shutter open
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetShutterOpen(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool bOpen);


        /// <summary>
        /// Set shutter open
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterOpen(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOpen);


        /// <summary>
        /// Set shutter close override
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetShutterOverride(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bOverride);


        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetTemperatureSetPoint(int iHandle, double setPoint);


        /// <summary>
        /// Set burst mode
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetBurstModeEnable(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);


        /// <summary>
        /// Set Camera system buffering bypass.
        /// Turning on bypass causes image data to be unwindowed and shaped such that it
        /// is not remapped into a 2D matrix, but an unrealistic 1D linear array.
        /// Caution: This command can cause image corruption if the host is incapable of processing
        /// the USB rate required for unbuffered frame rates.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_SetCameraBufferBypass(int iHandle, [MarshalAs(UnmanagedType.U1)] bool bBypassEnable, [MarshalAs(UnmanagedType.U1)] bool bHostBypassEnable);



        /// <summary>
        /// Get binning config
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBinning(int iHandle, out uint uiVertical, out uint uiHorizontal);


        /// <summary>
        /// Get the binning configuration table
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBinningTable(int iHandle, IntPtr pBinTable, out int pTableSizeBytes);

        /// <summary>
        /// This pointer overload shares the native entry point with the IntPtr overload, and both
        /// describe the table through pTableSizeBytes. That size is in bytes, so the number of
        /// ushort entries is half of it; for example, 24 bytes means 12 entries. Any buffer passed
        /// in must cover that many bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROSensor_GetBinningTable(int iHandle, ushort* pBinTable, out int pTableSizeBytes);


        /// <summary>
        /// Get gps state
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCtrl_GetGPSState(int iHandle, [MarshalAs(UnmanagedType.I4)] out LanvenoGPSState eGPSState);


        /// <summary>
        /// Get the black level adjustment 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackLevelAdjust(int iHandle, out uint pAdjustValue);

        /// <summary>
        /// Get the black level adjustment EX
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackLevelAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);


        /// <summary>
        /// Get the black sun adjustment
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackSunAdjust(int iHandle, out uint pAdjustValue);


        /// <summary>
        /// Get the black sun adjustment EX
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetBlackSunAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, out uint pAdjustValue);


        /// <summary>
        /// uiCapLength is passed by reference, so it carries a length in to the native call and may
        /// return a different one. It should be set before the call and read again afterwards. Cap
        /// is declared out, so its managed contents before the call are not passed in.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetCapabilities(int iHandle, out CAMERACAP Cap, ref uint uiCapLength);

        /// <summary>
        /// Fills pCapList, indexed by FPROCAPS, with at most uiNumCaps entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetCapabilityList(int iHandle, [Out] uint[] pCapList, ref uint uiNumCaps);


        /// <summary>
        ///  Retrieves in scanlines the frame size of the currently configured image area.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_ComputeFrameSize(int iHandle);

        
        /// <summary>
        /// Retrieves in pixels the frame size and width of the currently configured image area.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_ComputeFrameSizePixels(int iHandle, out uint uiPixelWidth, out uint uiPixelHeight);


        /// <summary>
        /// Get the gain index of the given gain table
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetGainIndex(int iHandle, GainTable eTable, out uint uiGainIndex);


        /// <summary>
        /// Get the gain table
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern unsafe int FPROSensor_GetGainTable(int iHandle, GainTable eTable, void* uiGainValues, ref uint uiNumEntries);


        /// <summary>
        /// Get the gain table
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetGainTable(int iHandle, GainTable eTable, uint[] uiGainValues, ref uint uiNumEntries);

        /// <summary>
        /// Wraps the array overload of FPROSensor_GetGainTable so a zero entry count never reaches
        /// the native call. uiGainValues must hold at least uiNumEntries elements, because the
        /// marshaller passes the array as a plain pointer and the native side writes up to that
        /// many values into it. On return uiNumEntries carries whatever count the native call wrote
        /// back through the ref parameter.
        /// </summary>
        internal static int FPROSensor_GetGainTableEx(int iHandle, GainTable eTable, uint[] uiGainValues, ref uint uiNumEntries)
        {
            // With a count of zero there is nothing to fill, so the call is skipped. uiNumEntries
            // stays 0 and the method returns 0 without touching the device, which keeps an empty
            // or null buffer from being handed to the native library.
            if(uiNumEntries > 0)
            {
                // The native status code is passed through unchanged, so callers check it the same
                // way as for every other import in this class.
                return FPROSensor_GetGainTable(iHandle, eTable, uiGainValues, ref uiNumEntries);
            }
            // A zero entry count reports 0 here, exactly as a native success would, so a caller
            // cannot tell a skipped call from one that ran. An empty table therefore reads as a
            // successful empty result.
            return 0;
        }

        /// <summary>
        /// Get the sensor mode
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetMode(int iHandle, uint uiModeIndex, out SENSEMODE Mode);


        /// <summary>
        /// Gets the number of available modes
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetModeCount(int iHandle, out uint Count, out uint CurrentMode);


        /// <summary>
        /// Get scan direction
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_GetScanDirection(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool HInverted, [MarshalAs(UnmanagedType.U1)] out bool VInverted);

        
        /// <summary>
        /// Sets an image area (ROI) smaller than or equal to the entire sensor area 
        /// that will be returned in video frame accumulation or streaming. 
        /// This call is ignored in single image capture. 
        /// 
        /// uiColOffset, offset in pixels from camera’s full frame to the 
        /// first column of valid data. Must be evenly divisible by 16.
        /// uiRowOffset, offset in pixels from camera’s full frame to the 
        /// top row of valid data.
        /// uiWidth ROI width in pixels. Must be evenly divisible by 16.
        /// uiHeight ROI height in pixels.
        /// 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROFrame_SetImageArea(int iHandle, uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight);



        /// <summary>
        /// Set binning config
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBinning(int iHandle, uint uiVertical, uint uiHorizontal);


        /// <summary>
        /// Set the black level adjustment EX
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBlackLevelAdjustEx(int iHandle, FPROBLACKADJUSTCHAN eChan, uint uiAdjustValue);


        /// <summary>
        /// Set the black sun adjustment EX
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetBlackSunAdjustEx(int iHandle, FPROBLACKADJUSTCHAN channel, uint uiAdjustValue);


        /// <summary>
        /// Set the gain index of the given gain table
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetGainIndex(int iHandle, GainTable eTable, uint uiGainIndex);


        /// <summary>
        /// Set the Sensor mode
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetMode(int iHandle, uint uiModeIndex);


        /// <summary>
        /// Set scan direction
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROSensor_SetScanDirection(int iHandle, [MarshalAs(UnmanagedType.U1)] bool pHInverted, [MarshalAs(UnmanagedType.U1)] bool pVInverted);


        /// <summary>
        /// Send raw commands
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_SendRaw(int iHandle, byte[] TxData, uint uiTxLength);


        /// <summary>
        /// Send and receive raw commands. Used for debug only. 
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_SendRecvRaw(int iHandle, byte[] TxData, uint uiTxLength, [Out] byte[] RxData, ref uint uiRxLength);


        /// <summary>
        /// Reads a 32 bit FPGA register
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_ReadReg(int iHandle, [MarshalAs(UnmanagedType.U1)] FPROFPGAREG uiReg, out uint Value);


        /// <summary>
        /// Write a 32 bit FPGA register
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPROCmd_WriteReg(int iHandle, [MarshalAs(UnmanagedType.U1)] FPROFPGAREG uiReg, uint uiValue, uint uiMask);


        /// <summary>
        /// Controls writing library messages to the log file
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPRODebug_EnableLevel([MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] DBGLEVEL level);


        /// <summary>
        /// Writes a debug message to the library messages log file
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void FPRODebug_Write([MarshalAs(UnmanagedType.I4)] DBGLEVEL level, [MarshalAs(UnmanagedType.LPStr)] string message);


        /// <summary>
        /// Sets the path of the log file
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FPRODebug_SetLogPath([MarshalAs(UnmanagedType.LPWStr)] string path);






        ///////////// Image Processing Engine /////////////////////


        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGCam_GetConfig(int iHandle, ref MFENG_CFGCAM cfgCam, IntPtr pProgressCallback);


        /// <summary>
        /// Releases what FENGCam_GetConfig stored in cfgCam. It takes the same struct by reference,
        /// so the instance that was filled must be the one passed here, and a struct should be
        /// released only after a GetConfig call has filled it.
        /// </summary>
        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGCam_FreeConfig(ref MFENG_CFGCAM cfgCam);



        /// <summary>
        /// Writes one 16-bit value to a register through the engine library rather than the camera
        /// API. Any value above 65535 cannot be expressed, because the value parameter is
        /// marshalled as an unsigned 16-bit integer.
        /// </summary>
        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGFTM_WriteRegister(int iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] ushort uiFTMVal);


        /// <summary>
        /// Reads back a single 16-bit value, marshalled as unsigned, that pairs with
        /// FENGFTM_WriteRegister. Both calls address the register with the same uint number, so a
        /// read after a write uses the same register argument.
        /// </summary>
        [DllImport(EngDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int FENGFTM_ReadRegister(int iHandle, uint uiFTMReg, [MarshalAs(UnmanagedType.U2)] out ushort pFTMVal);

    }
}
