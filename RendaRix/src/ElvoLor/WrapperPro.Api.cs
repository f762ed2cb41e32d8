using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using log4net;

namespace ElvoLor
{
    /// <summary>
    /// WrapperPro class for the Pro Library
    /// </summary>
    public static partial class WrapperPro
    {
        /// <summary>
        /// Failure result for a negative device index. CallerMemberName fills in the name of the
        /// public method that refused.
        /// </summary>
        private static ResultInt<T> NoDeviceReturn<T>([CallerMemberName]string function = "")
        {
            return new ResultInt<T>("No device", function);
        }

        /// <summary>
        /// This function computes the expected byte capacity of a frame buffer size.
        /// Unpacked pixel data is based on units of 16 bits per pixel.
        ///
        /// For odd numbers of pixels, a even pixel size is calculated for buffer allocation
        /// purposes.
        /// </summary>
        /// <param name="numPixels">Number of pixels</param>
        /// <returns>Number of bytes representing the padded number of pixels.</returns>
        internal static UInt32 FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(UInt32 numPixels)
        {
            // Packed size is 1.5 bytes per pixel. For example, 5 pixels give 7 bytes plus 1, which
            // is 8. The multiply by 3 is done in UInt32 and wraps above about 1.43 billion pixels.
            UInt32 byteCount = (numPixels * 3) >> 1;
            if ((numPixels & 0x1) != 0)
            {
                byteCount += 1;
            }

            return byteCount;
        }

        /// <summary>
        /// This function computes the expected byte capacity for a given frame width and height.
        /// Unpacked pixel data is based on units of 16 bits.
        /// </summary>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <returns>Number of bytes (in hex) representing the size of a frame having
        ///          a specified width and height.
        /// </returns>
        public static UInt32 FPRO_IMAGE_DIMENSIONS_TO_FRAMEBYTES(UInt32 width, UInt32 height)
        {
            // width × height is UInt32 and wraps silently for very large frames.
            return FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(width * height);
        }

        /// <summary>
        /// Returns the LANVENO Pro DLL version number
        /// Ex [local path to]libWrapperPRO.dll vs [System path]WrapperPRO.dll of 6.x.x.x vs 1.x.x.x
        /// </summary>
        /// <param name="ver">user supplied variable to get version</param>
        /// <returns>0 for success or -1 for failure</returns>
        public static Int32 GetLibVersion(out string ver)
        {
            // MaxCapacity of a StringBuilder is int.MaxValue, not 64, so the native side is told a
            // larger size than the 64 characters allocated.
            StringBuilder stringBuilder = new StringBuilder(64);
            Int32 ret = Environment.Is64BitProcess ? NativePro64.FPROCam_GetAPIVersion(stringBuilder, (UInt32)stringBuilder.MaxCapacity) : NativePro32.FPROCam_GetAPIVersion(stringBuilder, (UInt32)stringBuilder.MaxCapacity);
            ver = stringBuilder.ToString();
            return ret;
        }
        public static (Int32, string) GetLibVersion()
        {
            string version;
            var res = GetLibVersion(out version);
            return (res, version);
        }

        /// <summary>
        /// Obtains a list of installed hardware detected on the system.
        /// </summary>
        /// <param name="deviceInfo"> filled-in with info from camera in call</param>
        /// <returns>> 0 = #found</returns>
        public static Int32 GetCameraList(out FPRODEVICEINFO[] deviceInfo)
        {
          // At most 16 devices are listed. The native call may lower size to the number found.
          UInt32 size = 16;
          FPRODEVICEINFO[] largeBuf = new FPRODEVICEINFO[size];

          Int32 status = Environment.Is64BitProcess ? NativePro64.FPROCam_GetCameraList(largeBuf, ref size) : NativePro32.FPROCam_GetCameraList(largeBuf, ref size);

          // Only the filled entries are returned. On failure or when none are found, the result is
          // an empty array, never null.
          if (status >= 0 && size > 0)
          {
            deviceInfo = new FPRODEVICEINFO[size];
            // size was set by the native call. It must not exceed 16, or the copy throws.
            Array.Copy(largeBuf, deviceInfo, size);
            return status;
          }

          deviceInfo = new FPRODEVICEINFO[0];
          return status;
        }
        public static (Int32, FPRODEVICEINFO[]) GetCameraList()
        {
            FPRODEVICEINFO[] deviceInfo;
            var res = WrapperPro.GetCameraList(out deviceInfo);
            return (res, deviceInfo);
        }
        /// <summary>
        /// Sets whether the image data should be re-transmitted when in the <c>FPROFRAMEMODES.SINGLE</c> mode.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="dataEnable">image data should be re-transmitted</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 SetImageDataEnable(Int32 dev, bool dataEnable)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetImageDataEnable(dev, dataEnable) : NativePro32.FPROFrame_SetImageDataEnable(dev, dataEnable);
        }

        /// <summary>
        /// Gets whether the image data should be re-transmitted when in the <c>FPRO_FRAME_TYPES.FPRO_FRAME_TYPE_SINGLE</c> mode.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="dataEnable">image data should be re-transmitted</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetImageDataEnable(Int32 dev, out bool dataEnable)
        {
            dataEnable = false;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_GetImageDataEnable(dev, out dataEnable) : NativePro32.FPROFrame_GetImageDataEnable(dev, out dataEnable);

        }

        /// <summary>
        /// Sets whether the camera should return a test image instead of a live image.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="enable">test image should be returned</param>
        /// <param name="format">format of the test image</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 SetTestImageEnable(Int32 dev, bool enable, TESTIMAGEMODE format)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetTestImageEnable(dev, enable, format) : NativePro32.FPROFrame_SetTestImageEnable(dev, enable, format);
        }

        /// <summary>
        /// Gets whether the camera is returning a test image instead of a live image.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="enable">test image should be returned</param>
        /// <param name="format">format of the test image</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetTestImageEnable(Int32 dev, out bool enable, out TESTIMAGEMODE format)
        {
            format = TESTIMAGEMODE.OFF;
            enable = false;

            if (dev < 0) 
             return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_GetTestImageEnable(dev, out enable, out format) : NativePro32.FPROFrame_GetTestImageEnable(dev, out enable, out format);
        }

        /// <summary>
        /// Sets the temperature in celsius of the cooler.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="temperature">temperature in celsius of the cooler.</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 SetTemperature(Int32 dev, double temperature)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetTemperatureSetPoint(dev, temperature) : NativePro32.FPROCtrl_SetTemperatureSetPoint(dev, temperature);
        }

        /// <summary>
        /// Gets the temperature in celsius of the cooler.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="temperature">temperature in celsius of the cooler.</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetTemperature(Int32 dev, out double temperature)
        {
            temperature = 0;

            if (dev < 0) 
                return -1;

            // The cooler temperature is the third out value of the native call, after ambient and
            // base.
            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out _, out _, out temperature) : NativePro32.FPROCtrl_GetTemperatures(dev, out _, out _, out temperature);
        }
        public static ResultInt<double> GetTemperature(Int32 dev) {
            if (dev < 0)
                return NoDeviceReturn<double>();

            double temperature;
            var res = (Int32)(Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out _, out _, out temperature) : NativePro32.FPROCtrl_GetTemperatures(dev, out _, out _, out temperature));
            return new ResultInt<double>(temperature, res, "Error");
        }

        /// <summary>
        /// Gets the temperature of the conditions surrounding the camera in celsius.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="temperature">temperature in celsius of the conditions surrounding the camera.</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetAmbientTemperature(Int32 dev, out double temperature)
        {
            temperature = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out temperature, out _, out _) : NativePro32.FPROCtrl_GetTemperatures(dev, out temperature, out _, out _);
        }

        /// <summary>
        /// Gets the temperature of base part of the cooler in celsius.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="temperature">temperature in celsius of the base part of the cooler.</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetBaseTemperature(Int32 dev, out double temperature)
        {
            temperature = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out _, out temperature, out _) : NativePro32.FPROCtrl_GetTemperatures(dev, out _, out temperature, out _);
        }

        /// <summary>
        /// Reads the temperature of specified channel.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="channel">specifies the channel to read.</param>
        /// <param name="temperature">temperature of the requested channel</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 ReadTemperature(Int32 dev, TemperatureType channel, out double temperature)
        {
            temperature = 0;

            if (dev < 0) 
                return -1;
            // The readings are copied out even when the native call failed. An unknown channel
            // leaves temperature at 0.
            double tempAmb, tempBase, tempCooler;
            var res = Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out tempAmb, out tempBase, out tempCooler) : NativePro32.FPROCtrl_GetTemperatures(dev, out tempAmb, out tempBase, out tempCooler);

            switch(channel) {
                case TemperatureType.Cooler: temperature = tempCooler;  break;
                case TemperatureType.Base:   temperature = tempBase;    break;
                case TemperatureType.Ambient: temperature = tempAmb;    break;
            }
            
            return res;
        }
        /// <summary>
        /// Reads all available temperatures
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="tempAmb">ambient temperature</param>
        /// <param name="tempBase">base temperature</param>
        /// <param name="tempCooler">cooler</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 ReadTemperatures(Int32 dev, TemperatureType channel, out double tempAmb, out double tempBase, out double tempCooler)
        {
            tempAmb = tempBase = tempCooler = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetTemperatures(dev, out tempAmb, out tempBase, out tempCooler) : NativePro32.FPROCtrl_GetTemperatures(dev, out tempAmb, out tempBase, out tempCooler);
        }
        /// <summary>
        /// Sets the burst mode of the camera.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="enable">burst mode should be enabled</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 SetBurstMode(Int32 dev, bool enable)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetBurstModeEnable(dev, enable) : NativePro32.FPROCtrl_SetBurstModeEnable(dev, enable);
        }

        /// <summary>
        ///  This is a PERMANENT setting and needs to be set BEFORE reading the frame/image.
        /// Sets the camera buffer bypass functionality of the camera.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="bypassEnable">Setting the value to true enables the camera buffer to be utilized</param>
        /// otherwise, frame/image is not saved in the camera buffer (this causes a much faster readout of the image)
        /// <param name="hostBypassEnable">Setting this value to true will enable the host (computer) buffer to be utilized.
        /// If hostBypassEnable is false, frame/image is not saved to the host/computer memory.
        /// Setting this value to false will result in a much faster image readout</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 SetCameraBufferBypass(Int32 dev, bool bypassEnable, bool hostBypassEnable)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetCameraBufferBypass(dev, bypassEnable, hostBypassEnable) : NativePro32.FPROCtrl_SetCameraBufferBypass(dev, bypassEnable, hostBypassEnable);
        }

        /// <summary>
        /// Gets the capabilities of the camera.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="cap">provides the capabilities field for the camera</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetCaps(Int32 dev, out CAMERACAP cap)
        {
            cap = new CAMERACAP();

            if (dev < 0) 
                return -1;

            // The struct size is passed so the native side knows how much of the layout it may
            // fill.
            UInt32 size = (UInt32)Marshal.SizeOf(cap);

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetCapabilities(dev, out cap, ref size) : NativePro32.FPROSensor_GetCapabilities(dev, out cap, ref size);
        }

        /// <summary>
        /// Gets the capability list of the camera, indexed by <see cref="FPROCAPS" />.
        /// </summary>
        /// <param name="dev">zero-based index from the <see cref="GetCameraList" /> list</param>
        /// <param name="capList">filled with the capabilities</param>
        /// <param name="numCaps">in: the length of capList; out: the count the camera filled</param>
        /// <returns>0 = no error; less than 0 = error</returns>
        public static Int32 GetCapsList(Int32 dev, UInt32[] capList, ref UInt32 numCaps)
        {
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetCapabilityList(dev, capList, ref numCaps) : NativePro32.FPROSensor_GetCapabilityList(dev, capList, ref numCaps);
        }


        /// <summary>
        /// This function reports the computed byte capacity of a frame buffer.
        /// Rely upon this value for dimensioning frame buffers when using the extended driver API.
        /// </summary>
        /// <param name="dev">dev index number obtained from <see cref="GetCameraList">.</param>
        /// <returns><![CDATA[>= 0 compute frame size; < 0 error]]></returns>
        public static Int32 ComputeFrameSize(Int32 dev)
        {
            if (dev < 0) return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_ComputeFrameSize(dev) : NativePro32.FPROFrame_ComputeFrameSize(dev);
        }

        /// <summary>
        /// This function reports the computed pixel capacity of a frame.
        /// Rely upon this value for dimensioning frame buffers when using the extended driver API.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="pixelWidth">out computed count of horizontal pixels for capacity of frame buffer.</param>
        /// <param name="pixelHeight">out computed count of vertical pixels for capacity of frame buffer.</param>
        /// <returns><![CDATA[>= 0 pixel count; < 0 error]]></returns>
        public static Int32 ComputeFrameSizePixels(Int32 dev, out UInt32 pixelWidth, out UInt32 pixelHeight)
        {
            pixelWidth = pixelHeight = 0;
            if (dev < 0) return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_ComputeFrameSizePixels(dev, out pixelWidth, out pixelHeight) : NativePro32.FPROFrame_ComputeFrameSizePixels(dev, out pixelWidth, out pixelHeight);
        }

        /// <summary>
        /// Enables/disables the debug levels.
        /// Useful for troubleshooting when enabled to provide debug output.
        /// </summary>
        /// <param name="bEnable">Enables/disables the debug levels.</param>
        /// <param name="level">Debug levels.</param>
        /// <returns><![CDATA[>= 0 success; < 0 error]]></returns>
        public static Int32 EnableLevel(bool bEnable, DBGLEVEL level)
        {
            return Environment.Is64BitProcess ? NativePro64.FPRODebug_EnableLevel(bEnable, level) : NativePro32.FPRODebug_EnableLevel(bEnable, level);
        }

        /// <summary>
        /// Sets path to log output file.
        /// </summary>
        /// <param name="path">Path to the output log file.</param>
        /// <returns><![CDATA[>= 0 success; < 0 error]]></returns>
        public static Int32 SetLogPath(string path)
        {
            return Environment.Is64BitProcess ? NativePro64.FPRODebug_SetLogPath(path) : NativePro32.FPRODebug_SetLogPath(path);
        }

        /// <summary>
        /// GetDeviceVersion.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>firmware version of the device; empty for an invalid dev.</returns>
        public static String GetDeviceVersion(Int32 dev)
        {
            if (dev < 0) 
                return string.Empty;

            FPRODEVICEVERSIONS version;

            if (Environment.Is64BitProcess) {
                NativePro64.FPROCam_GetDeviceVersion(dev, out version);
            } else {
                NativePro32.FPROCam_GetDeviceVersion(dev, out version);
            }
            // The return code is ignored. On a failed call this returns whatever the native side
            // left in the struct.
            return version.FirmwareVersion;
        }

        /// <summary>
        /// Sets the frame type. Accepts one of the following values.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="value">
        /// <c>FPRO_FRAME_TYPE_SINGLE</c>	ignore further exposures until a GetVideoFrame call.	FullTimeEnabledExposure & !ExposureStatus
        /// <c>FPRO_FRAME_TYPE_CONTINUOUS</c>	continuously generate exposure images and place them in the buffer (overwriting previous data in the buffer, even if not read out)	FullTimeEnabledExposure
        /// <c>FPRO_FRAME_TYPE_REPETITIVE</c>	repetitive exposures with an interframe delay	!FullTimeEnabledExposure
        /// </param>
        /// <returns>< 0 error code else success</returns>
        public static int SetFrameType(int dev, FPRO_FRAME_TYPE value)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetFrameType(dev, value) : NativePro32.FPROFrame_SetFrameType(dev, value);
        }


        /// <summary>
        /// Enable/disable pixel dummies in the image.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="value"><c>TRUE</c> enable dummy pixels; <c>FALSE</c> disable</param>
        /// <returns>< 0 error code else success</returns>
        public static int SetDummyPixelEnable(int dev, bool value)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetDummyPixelEnable(dev, value) : NativePro32.FPROFrame_SetDummyPixelEnable(dev, value);
        }

        /// <summary>
        /// Enable/disable training for this camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="value"><c>TRUE</c> enable training; <c>FALSE</c> disable</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetTrainingEnable(int dev, bool value)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetTrainingEnable(dev, value) : NativePro32.FPROSensor_SetTrainingEnable(dev, value);
        }


        /// <summary>
        /// Enable/disable pixel dummies in the image.
        /// Enables/disables the return of a subset of the imager whose top and bottom positions are configured by this command.<br/>
        /// The area is given in increments of rows. To specify a non-default area, specify the starting row and the ending row parameters.<br/>
        /// To configure non-tracking mode, provide the full sensor frame size requested.<br/>
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="uiStartRow">defining position of first row to be included in frame image, or set to 0 for full sensor window</param>
        /// <param name="uiEndRow">defining position of last row to be included in frame image, or set to _numLines for full sensor window</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetTrackingArea(int dev, uint uiStartRow, uint uiEndRow)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetTrackingArea(dev, uiStartRow, uiEndRow) : NativePro32.FPROFrame_SetTrackingArea(dev, uiStartRow, uiEndRow);
        }

        /// <summary>
        /// Set A/D sampling resolution.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="uiPixelDepth">set pixel bit depth resolution when overclock is supported</param>
        /// <param name="uiPixelLSB">set LSB location relative to A/D bit width for alternate sampling positions/accuracy</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetPixelConfig(int dev, uint uiPixelDepth, uint uiPixelLSB)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetPixelConfig(dev, uiPixelDepth, uiPixelLSB) : NativePro32.FPROFrame_SetPixelConfig(dev, uiPixelDepth, uiPixelLSB);
        }

        /// <summary>
        /// Get specified black level.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="channel">Select Analog channel for black level.</param>
        /// <returns>black level requested and &lt; 0 error code else success</returns>
        public static (uint, int) GetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel) {
            if (dev < 0)
                return (0, -1);

            uint blackLevel;
            var res = Environment.Is64BitProcess ? NativePro64.FPROSensor_GetBlackLevelAdjustEx(dev, channel, out blackLevel) : NativePro32.FPROSensor_GetBlackLevelAdjustEx(dev, channel, out blackLevel);
            return (blackLevel, (int)res);
        }
        /// <summary>
        /// Get specified black level.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="channel">Select Analog channel for black level.</param>
        /// <param name="blackLevel">black level requested </param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel, out uint blackLevel)
        {
            blackLevel = 0;
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetBlackLevelAdjustEx(dev, channel, out blackLevel) : NativePro32.FPROSensor_GetBlackLevelAdjustEx(dev, channel, out blackLevel);
        }

        /// <summary>
        /// Set specified black level.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="channel">Select Analog channel for black level.</param>
        /// <param name="blackLevel">black level value to set</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel, uint blackLevel)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetBlackLevelAdjustEx(dev, channel, blackLevel) : NativePro32.FPROSensor_SetBlackLevelAdjustEx(dev, channel, blackLevel);
        }

        /// <summary>
        /// Get specified black sun level.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="channel">Select Analog channel for black sun level.</param>
        /// <param name="blackSun">blackSun requested </param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetBlackSun(int dev, FPROBLACKADJUSTCHAN channel, out uint blackSun)
        {
            blackSun = 0;
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetBlackSunAdjustEx(dev, channel, out blackSun) : NativePro32.FPROSensor_GetBlackSunAdjustEx(dev, channel, out blackSun);
        }

        /// <summary>
        /// Set specified black sun level.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="channel">Select Analog channel for black sun level.</param>
        /// <param name="blackSun">blackSun value to set</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetBlackSun(int dev, FPROBLACKADJUSTCHAN channel, uint blackSun)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetBlackSunAdjustEx(dev, channel, blackSun) : NativePro32.FPROSensor_SetBlackSunAdjustEx(dev, channel, blackSun);
        }

        /// <summary>
        /// Use to turn on light source.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="on"><c>true</c> = on else off</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetLED(int dev, bool on)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetLED(dev, on) : NativePro32.FPROCtrl_SetLED(dev, on);
        }

        /// <summary>
        /// Sets the LED emission duration in milliseconds.
        /// Setting the duration to zero will cause the LED to never turn off.
        /// This command is only supported on a camera model that returns a non-zero value as capability for <see cref="CAMERACAP.LED_Duration" />.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="duration">duration in milliseconds where zero is always on</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetLEDDuration(int dev, uint duration)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetLEDDuration(dev, duration) : NativePro32.FPROCtrl_SetLEDDuration(dev, duration);
        }

        /// <summary>
        /// Gets the LED emission duration in milliseconds.
        /// This command is only supported on a camera model which returns a non-zero value as capability for <see cref="CAMERACAP.LED_Duration" />.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="duration">duration in milliseconds where zero is always on</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetLEDDuration(int dev, out uint duration)
        {
            duration = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetLEDDuration(dev, out duration) : NativePro32.FPROCtrl_GetLEDDuration(dev, out duration);
        }

        /// <summary>
        /// Get pixel binning for acquisition.
        /// Some sensors can return a TLDR (True Low Dark Readout) frame over High gain in binning mode.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="binX">return width of bins </param>
        /// <param name="binY">return height of bins </param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetBinning(int dev, out uint binX, out uint binY)
        {
            uint x = 1, y = 1;
            binY = (uint)y;
            binX = x;

            if (dev < 0) 
                return -1;

            // The native call takes Y before X, so the arguments are swapped here on purpose.
            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetBinning(dev, out binY, out binX) : NativePro32.FPROSensor_GetBinning(dev, out binY, out binX);
        }

        /// <summary>
        /// Set pixel binning for acquisition.
        /// Some sensors can return a TLDR (True Low Dark Readout) frame over High gain in binning mode.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="binX">new width of binning pixels (bins)</param>
        /// <param name="binY">new height of binning pixels (bins)</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetBinning(int dev, uint binX, uint binY)
        {
            if (dev < 0) 
                return -1;

            // The native call takes Y before X, as in GetBinning.
            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetBinning(dev, binY, binX) : NativePro32.FPROSensor_SetBinning(dev, binY, binX);
        }

        /// <summary>
        /// Get Heater power in milliwatts.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="power">return heater power duty cycle</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetHeaterPower(int dev, out uint power)
        {
            power = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetHeaterPower(dev, out power) : NativePro32.FPROCtrl_GetHeaterPower(dev, out power);
        }

        /// <summary>
        /// Get Cooler Duty Cycle.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="cycle">return cooler duty cycle</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetCoolerDutyCycle(int dev, out uint cycle)
        {
            cycle = 0;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetCoolerDutyCycle(dev, out cycle) : NativePro32.FPROCtrl_GetCoolerDutyCycle(dev, out cycle);
        }

        private static int GetCapabilities(int dev, out CAMERACAP cap)
        {
            cap = new CAMERACAP();
            if (dev < 0)
                return -1;

            uint size = (uint)Marshal.SizeOf(typeof(CAMERACAP));
            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetCapabilities(dev, out cap, ref size) : NativePro32.FPROSensor_GetCapabilities(dev, out cap, ref size);
        }

        /// <summary>
        /// Get the specified gain indices of the camera.
        /// The gains are listed from lowest to highest.
        ///</summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="gainTable">specifies which table contains the gains of interest (Low Dynamic Range [LDR] or High Dynamic Range [HDR])</param>
        /// <param name="table">array of gain values to be placed in is filled</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static unsafe int GetGainTable(int dev, GainTable gainTable, out GainValue[] table)
        {
            table = null;

            if (dev < 0)
                return -1;

            CAMERACAP cap;
            if (GetCapabilities(dev, out cap) < 0)
                return -1;

            uint size;

            switch (gainTable)
            {
                case GainTable.LDR:
                    // The table length comes from the capability count of the chosen table. Any
                    // unknown table value fails before allocation.
                    size = cap.LowGain;
                    break;

                case GainTable.HDR:
                    size = cap.HighGain;
                    break;

                default:
                    return -1;
            }

            table = new GainValue[size];

            // The array is pinned for the native fill. size is passed by ref and may come back
            // smaller than the array.
            fixed (GainValue* pArray = table)
            {
                return (Int32)(Environment.Is64BitProcess ? NativePro64.FPROSensor_GetGainTable(dev, gainTable, pArray, ref size) : NativePro32.FPROSensor_GetGainTable(dev, gainTable, pArray, ref size));
            }
        }

        /// <summary>
        /// Get the gain index of the camera. The range of the gain index is specified by the <c>CAMERACAP <c>lowGain</c> and <c>highGain</c>.
        ///</summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="gainTable">table of gain values to be set as gain</param>
        /// <param name="uiGainIndex">current gainIndex</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int GetGainIndex(int dev, GainTable gainTable, out uint uiGainIndex)
        {
            uiGainIndex = 0;
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ?  NativePro64.FPROSensor_GetGainIndex(dev, gainTable, out uiGainIndex) : NativePro32.FPROSensor_GetGainIndex(dev, gainTable, out uiGainIndex);
        }

        /// <summary>
        /// Set the gain index of the camera. The range of the gain index is specified by the <c>CAMERACAP <c>lowGain</c> and <c>highGain</c>.
        ///</summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="gainTable">table index of gain values to be set as gain</param>
        /// <param name="uiGainIndex">new gainIndex</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static int SetGainIndex(int dev, GainTable gainTable, uint uiGainIndex)
        {
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetGainIndex(dev, gainTable, uiGainIndex) : NativePro32.FPROSensor_SetGainIndex(dev, gainTable, uiGainIndex);
        }

        /// <summary>
        /// Obtains a mode info attribute by relative row index from <see cref="GetModeCount" /> row count.<br/>
        /// eg. display all information for selectable modes.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="modeIndex">relate mode index from row count</param>
        /// <returns>
        /// ModeInfo structure:
        ///       index       Index of the graphic mode, to be passed to #FPROSensor_SetModeEx1
        ///		  width       Width of the visible region of the mode, in pixels
        ///		  height      Height of the visible region of the mode, in pixels
        ///		  bpp         Bits per pixel of the mode
        ///       BasePeriod  STATIC setting for frame rates
        ///       PixelDepthShift STATIC setting for frame rates
        /// </returns>
        public static ResultInt<SENSEMODE> GetMode(int dev, uint modeIndex)
        {
            if (dev < 0) return NoDeviceReturn<SENSEMODE>();

            SENSEMODE mode;
            var res = (Int32)(Environment.Is64BitProcess ? NativePro64.FPROSensor_GetMode(dev, modeIndex, out mode) : NativePro32.FPROSensor_GetMode(dev, modeIndex, out mode));
            return new ResultInt<SENSEMODE>(mode, res, (string)null);
        }
        /// <summary>
        /// Obtains a mode info attribute by relative row index from <see cref="GetModeCount" /> row count.<br/>
        /// eg. display all information for selectable modes.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="modeIndex">relate mode index from row count</param>
        /// <param name="mode">provide row mode info attributes information/param>
        /// <returns>
        /// ModeInfo structure:
        ///       index       Index of the graphic mode, to be passed to #FPROSensor_SetModeEx1
        ///		  width       Width of the visible region of the mode, in pixels
        ///		  height      Height of the visible region of the mode, in pixels
        ///		  bpp         Bits per pixel of the mode
        ///       BasePeriod  STATIC setting for frame rates
        ///       PixelDepthShift STATIC setting for frame rates
        /// < 0 error code, else success
        /// STATIC
        public static int GetMode(int dev, uint modeIndex, out SENSEMODE mode)
        {
            mode = new SENSEMODE();
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetMode(dev, modeIndex, out mode) : NativePro32.FPROSensor_GetMode(dev, modeIndex, out mode);
        }

        /// <summary>
        /// Reports the number of <see cref="SENSEMODE" /> (row count) defined for the camera. These numbers 
        /// correspond with the number of unique sensor graphical modes supported by the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>result (&lt; 0 error code else success), row count and image size</returns>
        public static (int, uint, uint) GetModeCount(int dev)
        {
            uint count = 0;
            uint imageSize = 0;
            int ret = -1;
            if (dev >= 0)
                ret = Environment.Is64BitProcess ?  NativePro64.FPROSensor_GetModeCount(dev, out count, out imageSize) : NativePro32.FPROSensor_GetModeCount(dev, out count, out imageSize);
            return (ret, count, imageSize);
        }
        /// <summary> 
        /// Reports the number of <see cref="SENSEMODE" /> (row count) defined for the camera. These numbers 
        /// correspond with the number of unique sensor graphical modes supported by the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="count">row count</param>
        /// <returns>> 0 = success; else failure</returns>
        /// STATIC
        public static int GetModeCount(int dev, out uint count)
        {
            count = 0;

            if (dev < 0)
                return -1;

            uint imageSize;
            return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetModeCount(dev, out count, out imageSize) : NativePro32.FPROSensor_GetModeCount(dev, out count, out imageSize);
        }

        /// <summary>
        /// This function obtains the binning table 
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="tableSizeBytes">Number of bytes allocated for the table array which will be filled in by this call.</param>
        /// <param name="numArray">Pointer to the contiguous array to be filled in by the table; sized by the table size byte count.</param>
        /// <returns>< 0 error code else success</returns>
        /// STATIC
        public static unsafe int GetBinningTable(int dev, int tableSizeBytes, out ushort[] numArray)
        {
            numArray = new ushort[0];
            if (dev < 0)
                return -1;

            // The byte count is halved to ushorts. An odd count drops its last byte. The native
            // call overwrites tableSizeBytes, which is not read again.
            numArray = new UInt16[tableSizeBytes / 2];
            fixed(ushort* pArray = numArray)
            {
                return Environment.Is64BitProcess ? NativePro64.FPROSensor_GetBinningTable(dev, pArray, out tableSizeBytes) : NativePro32.FPROSensor_GetBinningTable(dev, pArray, out tableSizeBytes);
            }
        }

        /// <summary>
        /// Obtains the GPS state of the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>gps state and result code; &lt; 0 error code, else success</returns>
        public static ResultInt<LanvenoGPSState> GetGpsState(int dev)
        {
            if (dev < 0) return  NoDeviceReturn<LanvenoGPSState>();

            LanvenoGPSState gpsState;
            var res = (Int32)(Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetGPSState(dev, out gpsState) : NativePro32.FPROCtrl_GetGPSState(dev, out gpsState));
            return new ResultInt<LanvenoGPSState>(gpsState, res, "Error");

        }
        /// <summary>
        /// Obtains the GPS state of the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="gpsState">gps state</param>
        /// <returns>< 0 error code else success</returns>
        ///STATIC
        public static int GetGpsState(int dev, out LanvenoGPSState gpsState)
        {
            gpsState = LanvenoGPSState.NOT_DETECTED;
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetGPSState(dev, out gpsState) : NativePro32.FPROCtrl_GetGPSState(dev, out gpsState);
        }

        /// <summary>
        /// Open the camera.
        /// </summary>
        /// <param name="deviceInfo">Camera device struct</param>
        /// <param name="dev">Handle to camera.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 Open(out Int32 dev, ref FPRODEVICEINFO deviceInfo)
        {
            return Environment.Is64BitProcess ? NativePro64.FPROCam_Open(ref deviceInfo, out dev) : NativePro32.FPROCam_Open(ref deviceInfo, out dev);
        }

        /// <summary>
        /// Close the camera.
        /// </summary>
        /// <param name="dev">Handle to camera.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 Close(Int32 dev)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ?  NativePro64.FPROCam_Close(dev) : NativePro32.FPROCam_Close(dev);
        }

        /// <summary>
        /// Get a frame from the camera with the option to split the low and high gain images
        /// This command is only supported on a camera model which returns a non-zero value as capability for <see cref="CAMERACAP.Unpacked" />.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="metadataSize">size of metadata.</param>
        /// <param name="frameBuf">Buffer to place the frame data.</param>
        /// <param name="width">Width of the frame.</param>
        /// <param name="height">Height of the frame.</param>
        /// <param name="buffers">Unpacked images from the frame buffer</param>
        /// <param name="timeoutMs">Time to wait for the frame to become available.</param>
        /// <param name="isHdr">true if in HDR mode</param>
        /// <returns>returns < 0 error code else success</returns>
        public static unsafe Int32 GetVideoFrameUnpacked(Int32 dev, UInt32 metadataSize, Byte[] frameBuf, UInt32 width, UInt32 height, ref FPROUNPACKEDIMAGES buffers, ref FPROUNPACKEDSTATS stats, UInt32 timeoutMs = 0, bool isHdr = false)
        {
            if (dev < 0) 
                return -1;

            // HDR frames carry two images, so the packed size is doubled before the metadata bytes
            // are added. The result is cast back to UInt32 and wraps if it exceeds that range.
            UInt32 frameSize = (uint)((isHdr ? 2 : 1) * (Int64)FPRO_IMAGE_DIMENSIONS_TO_FRAMEBYTES(width, height) + (Int64)metadataSize);

            
            FPROUNPACKEDIMAGES_ buffers_ = new FPROUNPACKEDIMAGES_();
            // All buffers stay pinned only inside this block. The native side must not keep these
            // pointers after the call returns.
            fixed (void* pinnedMetaData = buffers.pMetaData)
            fixed (void* pinnedPLowImage = buffers.pLowImage)
            fixed (void* pinnedPHighImage = buffers.pHighImage)
            fixed (void* pinnedPMergedImage = buffers.pMergedImage)
            fixed (void* pFrame = frameBuf)
            {
                buffers_.pMetaData = new IntPtr(pinnedMetaData);
                buffers_.pLowImage = new IntPtr(pinnedPLowImage);
                buffers_.pHighImage = new IntPtr(pinnedPHighImage);
                buffers_.pMergedImage = new IntPtr(pinnedPMergedImage);

                return Environment.Is64BitProcess ? NativePro64.FPROFrame_GetVideoFrameUnpacked(dev, pFrame, ref frameSize, timeoutMs, ref buffers_, ref stats) : NativePro32.FPROFrame_GetVideoFrameUnpacked(dev, pFrame, ref frameSize, timeoutMs, ref buffers_, ref stats);
            }
        }

        /// <summary>
        /// Frees memory allocated from <see cref="GetVideoFrameUnpacked " />
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="buffers">Unpacked images from the frame buffer</param>
        public static void FreeUnpackedBuffers(Int32 dev, ref FPROUNPACKEDIMAGES buffers)
        {
            if (dev < 0) 
                return;

            if (Environment.Is64BitProcess) {
                NativePro64.FPROFrame_FreeUnpackedBuffers(dev, ref buffers);
            } else {
                NativePro32.FPROFrame_FreeUnpackedBuffers(dev, ref buffers);
            }
        }

        /// <summary>
        /// Frees memory allocated from <see cref="GetVideoFrameUnpacked " />
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="stats">Structure containing statistic pointers allocated.</param>
        public static void FreeUnpackedStatistics(Int32 dev, ref FPROUNPACKEDSTATS stats)
        {
            if (dev < 0)
                return;

            if (Environment.Is64BitProcess) {
                NativePro64.FPROFrame_FreeUnpackedStatistics(dev, ref stats);
            } else {
                NativePro32.FPROFrame_FreeUnpackedStatistics(dev, ref stats);
            }
        }

        /// <summary>
        /// Get a video frame from the camera utilizing frameSize options: extended window versus normal window sizes.
        /// METADATA CONTAINED INSIDE IMAGE.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="frameBuf">Buffer to place the frame data.</param>
        /// <param name="frameSize">Size of the buffer in bytes.</param>
        public static unsafe Int32 GetVideoFrameExt(Int32 dev, Byte[] frameBuf, UInt32 frameSize)
        {
            if (dev < 0) 
                return -1;

            fixed (void* pFrame = frameBuf)
            {
                return Environment.Is64BitProcess ? NativePro64.FPROFrame_GetVideoFrameExt(dev, pFrame, ref frameSize) : NativePro32.FPROFrame_GetVideoFrameExt(dev, pFrame, ref frameSize);
            }
        }

        /// <summary>
        /// Get a video frame from the camera, utilizing standard window sizes only.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="frameBuf">Buffer to place the frame data.</param>
        /// <param name="frameSize">Size of the buffer in bytes.</param>
        /// <param name="timeoutMs">How long to wait for the frame. This command blocks until the frame is available or the timer expires.
        /// Providing 0 for this parameter will cause an indefinite wait.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static unsafe Int32 GetVideoFrame(Int32 dev, Byte[] frameBuf, UInt32 frameSize, UInt32 timeoutMs = 0)
        {
            if (dev < 0) 
                return -1;

            fixed (void* pFrame = frameBuf)
            {
                return Environment.Is64BitProcess ? NativePro64.FPROFrame_GetVideoFrame(dev, pFrame, ref frameSize, timeoutMs) : NativePro32.FPROFrame_GetVideoFrame(dev, pFrame, ref frameSize, timeoutMs);
            }
        }

        /// <summary>
        /// Writes a buffer of bytes to the camera's non-volatile memory.
        /// </summary>
        /// <remarks>
        /// This command may only be supported on certain camera models and firmware versions.
        /// </remarks>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="uiOffset">Zero-based address to write the bytes in non-volatile memory.</param>
        /// <param name="pData">Pointer to the bytes to write.</param>
        /// <param name="uiLength">Number of bytes to write.</param>
        public static unsafe Int32 WriteNVStorage(Int32 dev, UInt32 uiOffset, Byte[] pData, UInt32 uiLength)
        {
            if (dev < 0 || pData == null)
                return -1;

            fixed (void* pinnedArray = pData)
            {
                return Environment.Is64BitProcess ? NativePro64.FPRONV_WriteNVStorage(dev, uiOffset, pinnedArray, uiLength) : NativePro32.FPRONV_WriteNVStorage(dev, uiOffset, pinnedArray, uiLength);
            }
        }

        /// <summary>
        /// Reads a buffer of bytes to the camera's non-volatile memory.
        /// </summary>
        /// <remarks>
        /// This command may only be supported on certain camera models and firmware versions.
        /// </remarks>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="uiOffset">Zero-based address to read from the non-volatile memory.</param>
        /// <param name="pData">Pointer to the bytes to receive the data read.</param>
        /// <param name="uiLength">Number of bytes to read.</param>
        public static unsafe Int32 ReadNVStorage(Int32 dev, UInt32 uiOffset, Byte[] pData, UInt32 uiLength)
        {
            if (dev < 0 || pData == null)
                return -1;

            fixed (void* pinnedArray = pData)
            {
                return Environment.Is64BitProcess ? NativePro64.FPRONV_ReadNVStorage(dev, uiOffset, pinnedArray, uiLength) : NativePro32.FPRONV_ReadNVStorage(dev, uiOffset, pinnedArray, uiLength);
            }
        }

        /// <summary>
        /// Control buffered capture device.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="frameCount">the number of frames to capture simultaneous with the LED state</param>
        public static Int32 CaptureStart(Int32 dev, Int32 frameCount)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_CaptureStart(dev, (UInt32)frameCount) : NativePro32.FPROFrame_CaptureStart(dev, (UInt32)frameCount);
        }

        /// <summary>
        /// Control buffered capture device.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 CaptureStop(Int32 dev)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_CaptureStop(dev) : NativePro32.FPROFrame_CaptureStop(dev);
        }

        /// <summary>
        /// Control buffered capture device.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        public static Int32 CaptureAbort(Int32 dev)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_CaptureAbort(dev) : NativePro32.FPROFrame_CaptureAbort(dev);
        }

        /// <summary>
        /// Control buffered capture device.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        public static Int32 CaptureEnd(Int32 dev)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_CaptureEnd(dev) : NativePro32.FPROFrame_CaptureEnd(dev);
        }

        /// <summary>
        /// Tests for the availability of image frame data.
        /// If the device is configured in the mode that provides only a single image, this function returns immediately
        /// with availability role value and regardless if the image is AVAILABLE or not. If the device is configured
        /// in any other mode, this function will block until the image is AVAILABLE.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static (int, bool) IsFrameAvailable(Int32 dev)
        {
            if (dev < 0) 
                return (-1,false);
            bool isAvailable;
            return ((Environment.Is64BitProcess ? NativePro64.FPROFrame_IsAvailable(dev, out isAvailable) : NativePro32.FPROFrame_IsAvailable(dev, out isAvailable)),isAvailable);
        }

        /// <summary>
        /// Set the sensor graphical mode of the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="modeIndex">set relative index by row index</param>
        public static Int32 SetMode(Int32 dev, UInt32 modeIndex)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROSensor_SetMode(dev, modeIndex) : NativePro32.FPROSensor_SetMode(dev, modeIndex);
        }

        /// <summary>
        /// Specifies the bounded area of the sensor to be a source of image data. Other parts of the sensor will
        /// be ignored and will not result in data transfer overhead, therefore faster frame rate. When changed,
        /// the new region will be reported in upcoming frame header meta data.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="x0">position of the upper left corner on X axis</param>
        /// <param name="y0">position of the upper left corner on Y axis</param>
        /// <param name="width">width of the region</param>
        /// <param name="height">height of the region</param>
        public static Int32 SetImageArea(Int32 dev, UInt32 x0, UInt32 y0, UInt32 width, UInt32 height)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROFrame_SetImageArea(dev, x0, y0, width, height) : NativePro32.FPROFrame_SetImageArea(dev, x0, y0, width, height);
        }

        /// <summary>
        /// Controls if the mechanical front shutter is opened or closed.
        /// Use this module not for anything else than closed shutter dark frame acquisition.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="open">open or closed setting for shutter</param>
        public static Int32 ControlShutter(Int32 dev, bool open)
        {
            if (dev < 0) 
                return -1;
        
            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetShutterOpen(dev, open) : NativePro32.FPROCtrl_SetShutterOpen(dev, open);
        }

        /// <summary>
        /// Get whether shutter is open or closed.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="open">open or closed setting for shutter</param>
        /// <returns>0 if successful and shutter open variable else -1 for invalid dev</returns>
        /// STATIC
        public static Int32 GetShutterOpen(int dev, out bool open)
        {
            open = false;
            if (dev < 0)
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetShutterOpen(dev, out open) : NativePro32.FPROCtrl_GetShutterOpen(dev, out open);
        }

        /// <summary>
        /// Get whether the shutter can be detected as having been attempted to be opened.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>true if a shutter was detected; false otherwise or for invalid dev</returns>
        /// STATIC
        public static bool HasShutter(int dev) {
            if (dev < 0)
                return false;

            // Detection opens the shutter and reads back its state. The override must succeed
            // first, or the shutter is never opened.
            var hasShutter = false;
            /* Determine whether shutter is connected */
            if (0 <= SetShutterOverride(dev, true))
            {
                if (0 <= ControlShutter(dev, true))
                {
                    // The pauses give the shutter time to move before it is read and before the
                    // close that follows.
                    System.Threading.Thread.Sleep(100);
                    var res = GetShutterOpen(dev, out hasShutter);
                    if (res < 0 || hasShutter == false)
                    {
                        hasShutter = false;
                    };
                    System.Threading.Thread.Sleep(100);
                }
            }

            /* Close shutter after detection */
            ControlShutter(dev, false);

            return hasShutter;
        }

        /// <summary>
        /// Set the exposure time of the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="exposureTime">Specify the exposure time in microseconds.</param>
        /// <param name="delayTime">specify the delay time after trigger or manual light source control. Other trigger methods can pulse the user output in mid process from idle.</param>
        /// <param name="immediate">inform whether to abort any existing exposure and apply the new one immediately.
        /// <see cref="false "/> means that existing exposure is completed. Will be applied with a following frame request, e.g. <see cref="GetVideoFrame" />.
        /// <see cref="true "/> means that exposure is aborted immediately and will be applied with a following frame request as well.
        /// <br/>
        /// The delay is always before exposure, therefore adds to the inter-frame delay or exposure itself. Use when needed to synchronize with other periodic instrumentation or to sweep the selected parameter.
        /// could be useful for image synchronization with external strobe or panning/scanning applications where constant frame rate could produce motion blur.
        /// The minimum delay or exposure is limited by the base clock of the camera and no exposure/delay can be shorter than that. The resolution of the exposure/delay can not be lower then the base clock/resolution.
        /// The value of the exposure time should follow the operational definitions in order to insure a valid specified exposure.
        /// </param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 SetExposureTime(Int32 dev, UInt64 exposureTime, UInt64 delayTime = 0, bool immediate = false)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetExposure(dev, exposureTime, delayTime, immediate) : NativePro32.FPROCtrl_SetExposure(dev, exposureTime, delayTime, immediate);
        }

        /// <summary>
        /// Gets the exposure time of the camera.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="exposureTime">Specify the exposure time in microseconds.</param>
        /// <param name="delayTime">specify the delay time after trigger or manual light source control. Other trigger methods can pulse the user output in mid process from idle.</param>
        /// <param name="immediate">inform whether to abort any existing exposure and apply the new one immediately.
        /// <see cref="false "/> means that existing exposure is completed. Will be applied with a following frame request, e.g. <see cref="GetVideoFrame" />.
        /// <see cref="true "/> means that exposure is aborted immediately and will be applied with a following frame request as well.
        /// <br/>
        /// The delay is always before exposure, therefore adds to the inter-frame delay or exposure itself. Use when needed to synchronize with other periodic instrumentation or to sweep the selected parameter.
        /// could be useful for image synchronization with external strobe or panning/scanning applications where constant frame rate could produce motion blur.
        /// The minimum delay or exposure is limited by the base clock of the camera and no exposure/delay can be shorter than that. The resolution of the exposure/delay can not be lower then the base clock/resolution.
        /// The value of the exposure time should follow the operational definitions in order to insure a valid specified exposure.
        /// </param>
        public static Int32 GetExposureTime(Int32 dev, out UInt64 exposureTime, out UInt64 delayTime, out bool immediate)
        {
            exposureTime = 0;
            delayTime = 0;
            immediate = true;

            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetExposure(dev, out exposureTime, out delayTime, out immediate) : NativePro32.FPROCtrl_GetExposure(dev, out exposureTime, out delayTime, out immediate);
        }

        /// <summary>
        /// This function to set the external trigger enable. The external trigger configuration 
        /// structure defines the trigger type and signaling protocol. Function initializes ETC 
        /// asynchronous exposure, starting with the next frame request and making the device 
        /// responsive to <see cref="FPROEXT_TRIGGER_TYPE.FPROEXT_TRIGGER_TYPE_EXPOSURE_ONLY"/>
        /// trigger for a predefined number of exposures.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="enable">A boolean flag to enable or disable external trigger support. <c>true</c> enable external trigger support; <see cref="false "/> to disable.</param>
        /// <param name="trigType">the type of trigger</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 SetExternalTrigger(Int32 dev, bool enable, LanvenoTriggerType trigType)
        {
            // Defaults to one frame with a single frame per trigger.
            return SetExternalTrigger(dev, 1u, true, enable, trigType);
        }

        /// <summary>
        /// This function to set the external trigger enable. The external trigger configuration 
        /// structure defines the trigger type and signaling protocol. Function initializes ETC 
        /// asynchronous exposure, starting with the next frame request and making the device 
        /// responsive to <see cref="FPROEXT_TRIGGER_TYPE.FPROEXT_TRIGGER_TYPE_EXPOSURE_ONLY"/>
        /// trigger for a predefined number of exposures.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="uiFrameCount">defines the number of images to capture, producing <c>uiFrameCount</c> exposures on the count of incoming triggers
        /// unless variable is 0.  0 is free running mode.</param>
        /// <param name="bSingleFramePerTrigger">specifies whether the trigger capture will result in a single image per EXT_TRIGGER_TYPE.FPROEXT_TRIGGER_TYPE_EXPOSURE_ONLY
        /// and 1 continuous image per any other EXT_TRIGGER_TYPE and when false.  If the variable is true, the number of images produced will be the minimum of the
        /// the frame count and the number of EXT_TRIGGER_TYPE.FPROEXT_TRIGGER_TYPE_EXPOSURE_ONLY</param>
        /// <param name="enable">A boolean flag to enable or disable external trigger support. <c>true</c> enable external trigger support; <see cref="false "/> to disable.</param>
        /// <param name="trigType">the type of trigger</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 SetExternalTrigger(Int32 dev, UInt32 uiFrameCount, bool bSingleFramePerTrigger, bool enable, LanvenoTriggerType trigType)
        {
            if (dev < 0) 
                return -1;

            FPROEXTTRIGINFO info = new FPROEXTTRIGINFO();
            info.eTriggerType = trigType;
            info.bSingleFramePerTrigger = bSingleFramePerTrigger;
            info.bEnable = enable;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetExternalTriggerEnable(dev, uiFrameCount, ref info) : NativePro32.FPROCtrl_SetExternalTriggerEnable(dev, uiFrameCount, ref info);

        }

        /// <summary>
        /// This function is used to get the <see cref="FPROEXTTRIGINFO" /> enable. The <see cref="FPROEXTTRIGINFO" />  structure defines
        /// the trigger type and signaling protocol. Default mode is  edge trigger.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <returns>result code and trigger info</returns>
        public static (int, FPROEXTTRIGINFO) GetExternalTriggerEnable(Int32 dev)
        {
            if (dev < 0) 
                return (-1, new FPROEXTTRIGINFO());

            FPROEXTTRIGINFO info;

            return ((Environment.Is64BitProcess ? NativePro64.FPROCtrl_GetExternalTriggerEnable(dev, out info) : NativePro32.FPROCtrl_GetExternalTriggerEnable(dev, out info)), info);
        }

        /// <summary>
        /// This function is used to set the shutter override This function sets a flag that determines whether or not the library uses the shutter when set if available.
        /// It defaults to false;
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="value">when true, open the shutter on exposure if there is a shutter; otherwise, don't override.  Defaults to false. </param>
        public static Int32 SetShutterOverride(Int32 dev, bool value)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCtrl_SetShutterOverride(dev, value) : NativePro32.FPROCtrl_SetShutterOverride(dev, value);
        }

        /// <summary>
        /// Send a raw command to camera over USB.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="buffer">Buffer to place the frame data.</param>
        /// <param name="length">Length of the frame data in bytes to send.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 SendRaw(Int32 dev, Byte[] buffer, UInt32 length)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCmd_SendRaw(dev, buffer, length) : NativePro32.FPROCmd_SendRaw(dev, buffer, length);
        }

        /// <summary>
        /// Send/Recv a raw command to camera over USB.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="buffer">Buffer to place the frame data.</param>
        /// <param name="length">Length of the frame data in bytes to send.</param>
        /// <param name="rxData">Received data back from the camera.</param>
        /// <param name="returnLength">Length of the data received back; zero (0) if nothing.</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 SendRecvRaw(Int32 dev, Byte[] buffer, UInt32 length, Byte[] rxData, ref UInt32 returnLength)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCmd_SendRecvRaw(dev, buffer, length, rxData, ref returnLength) : NativePro32.FPROCmd_SendRecvRaw(dev, buffer, length, rxData, ref returnLength);
        }

        /// <summary>
        /// Read an FPGA command to camera over USB.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="register">FPGA register</param>
        /// <returns>returns < 0 error code or reigster else success</returns>
        public static Int32 ReadRegister(Int32 dev, Byte register, out UInt32 value)
        {
            value = 0;

            if (dev < 0) return -1;

            return Environment.Is64BitProcess ? NativePro64.FPROCmd_ReadReg(dev, (FPROFPGAREG)register, out value) : NativePro32.FPROCmd_ReadReg(dev, (FPROFPGAREG)register, out value);
        }

        /// <summary>
        /// Force the camera to training
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        public static void ForceTraining(Int32 dev)
        {
            if (dev < 0) 
                return;

            if (Environment.Is64BitProcess)
            {
                NativePro64.FPROSensor_SetTrainingEnable(dev, true);
                NativePro64.FPROSensor_SetTrainingEnable(dev, false);
            }
            else
            {
                NativePro32.FPROSensor_SetTrainingEnable(dev, true);
                NativePro32.FPROSensor_SetTrainingEnable(dev, false);
            }
        }

        /// <summary>
        /// 2-wire command to camera over USB.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="deviceIdEnum"> Device ID for FPGA, Sensor, or EEPROM</param>
        /// <param name="address">Address in 2-wire interface</param>
        /// <param name="dataValue">Value to write to address in 2-wire interface</param>
        /// <returns>returns < 0 error code or reigster else success</returns>
        public static Int32 WriteRegister(Int32 dev, Int32 deviceIdEnum, Int64 address, UInt64 dataValue)
        {
            // Builds a two-wire write. Byte 0 is the device id shifted left one bit. The address
            // follows as 2 bytes for the FPGA and 1 byte otherwise. The last 4 bytes are the
            // value, most significant byte first. Negative device indices are not rejected here,
            // but SendRaw rejects them.
            Int32 size;
            Byte[] buf = new Byte[16];
            Byte[] dataValueArray = new Byte[4];

            // Only the low 32 bits of dataValue are sent. Higher bits are discarded.
            for (Int32 i = 3; i >= 0; i--)
            {
                dataValueArray[i] = (Byte)(dataValue % 256);
                dataValue /= 256;
            }

            buf[0] = (Byte)(deviceIdEnum << 1);
            // The FPGA check expects deviceIdEnum already shifted left. The line above then shifts
            // it again into byte 0.
            if (deviceIdEnum == (I2C_DEVICE_ID_FPGA << 1))
            {
                buf[1] = (Byte)((address >> 8) & 0xFF);
                buf[2] = (Byte)(address & 0xFF);
                System.Buffer.BlockCopy(dataValueArray, 0, buf, 3, 4);
                size = 7; //3 (Device Addr) + 4 = 7).
            }
            else
            {
                buf[1] = (Byte)address;
                System.Buffer.BlockCopy(dataValueArray, 0, buf, 2, 4);
                size = 6; //2 (Device Addr) + 4 = 6).
            }

            // Only the first size bytes of the 16-byte buffer are sent.
            return SendRaw(dev, buf, (Int32)size);
        }
        private static Int32 SendRaw(Int32 dev, Byte[] buffer, Int32 length)
        {
            return SendRaw(dev, buffer, (UInt32)length);
        }
        /// <summary>
        /// Set FTM engineering register over PLX.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="address">PLX register address</param>
        /// <param name="value">PLX value in address</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 EngWriteRegister(Int32 dev, UInt32 address, UInt16 value)
        {
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FENGFTM_WriteRegister(dev, address, value) : NativePro32.FENGFTM_WriteRegister(dev, address, value);
        }

        /// <summary>
        /// Get FTM engineering register over PLX.
        /// </summary>
        /// <param name="dev">index # obtained from <see cref="WrapperPro.GetCameraList" /> list call.</param>
        /// <param name="address">PLX register address</param>
        /// <param name="value">PLX returned value in address</param>
        /// <returns>returns < 0 error code else success</returns>
        public static Int32 EngReadRegister(Int32 dev, UInt32 address, out UInt16 value)
        {
            value = 0;
            if (dev < 0) 
                return -1;

            return Environment.Is64BitProcess ? NativePro64.FENGFTM_ReadRegister(dev, address, out value) : NativePro32.FENGFTM_ReadRegister(dev, address, out value);
        }
        

        /// <summary>
        /// Will unscramble data for FTM LDR images and is used by WrapperSDK-CSharp_Wrap.cs
        /// </summary>
        /// <param name="rawData">raw form (unsigned short) of LANVENOPro sensor image.</param>
        /// <param name="currentIndex">currentIndex.</param>
        /// <param name="dummyPixelArray">dummyPixelArray.</param>
        /// <param name="frameMetaData">metadata of <c>LanvenoCameraError</c>.</param>
        /// <returns>true if successful; false if failed.</returns>
        /// STATIC
        public static bool GetUnscrambledFtmImageData(
            Byte[] rawData,
            Int32 currentIndex,
            out UInt16[] dummyPixelArray,
            LanvenoProFrameMetadata frameMetaData)
        {
            // calc dummy pixels (size of the unscrambled data array)
            Int32 numRowsInDataBufferTotal = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning);
            // Columns include both dummy blocks and are divided by HorizontalBinning with integer
            // division.
            Int32 numColsInDataBufferTotal = ((frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning);

            Int32 numRowsTotal = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + numRowsInDataBufferTotal + (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);
            // Stride in bytes, 2 per ushort. Convert.ToInt32 on an int leaves the value unchanged.
            Int32 scrambledColsTotal = System.Convert.ToInt32(numColsInDataBufferTotal * 2);
            // The line width is divided by the horizontal binning.
            Int32 lineW = frameMetaData.HorizontalPixels / frameMetaData.HorizontalBinning; // lineW is frameMetaData.HorizontalPixels/frameMetaData.HorizontalBinning due to binning
            Int32 finalBufferSize = lineW * 2 * numRowsInDataBufferTotal;
            Int32 alternateLineTrav = 0;
            Int32 lowGainRawDataLength = lineW * 2;

            // Start offset of the first image pixel. The sum is divided by the binning as a whole.
            // It is converted from pixels to bytes, 2 per pixel, for the byte offset below.
            Int32 startCurrentIndexForLine = SizeOfUShort * ((frameMetaData.PreDummyRows * numColsInDataBufferTotal + frameMetaData.PreDummyPixelsPerRow) / frameMetaData.HorizontalBinning);

            Byte[] lowGainArrayTemp = rawData;

            dummyPixelArray = new UInt16[finalBufferSize / 2];

            // Pixel-ordered data is copied directly from rawData. Otherwise a byte-swapped copy of
            // the image rows is made first.
            if (frameMetaData.PixelOrderedImage)
            {
                // this is going to allow me to do a block copy
                startCurrentIndexForLine += currentIndex;
            }
            else
            {
                // now def do have to copy the array
                // if both dummy lines are removed or it is not dummy lines removed
                finalBufferSize = scrambledColsTotal * numRowsTotal;
                lowGainArrayTemp = new Byte[finalBufferSize];

                // this call is the same in both situations
                SwapBytesInArray(rawData, currentIndex, lowGainArrayTemp, finalBufferSize);
            }

            // Only image rows are copied, because the destination holds no dummy rows.
            for (Int32 i = 0; i < numRowsInDataBufferTotal; i++)
            {
                System.Buffer.BlockCopy(lowGainArrayTemp, startCurrentIndexForLine, dummyPixelArray, alternateLineTrav, lowGainRawDataLength);
                startCurrentIndexForLine += scrambledColsTotal;
                alternateLineTrav += lowGainRawDataLength;
            }

            return true;
        }

        // This is a copy method to work around the swap
        private static void SwapBytesInArray(byte[] rawData, Int32 currentIndex, byte[] lowGainRawData, int byteSize)
        {
            // Swaps each byte pair from big-endian into host order. byteSize must be even, or the
            // last pair reads one byte too far.
            for (Int32 i = 0; i < byteSize; i += 2)
            {
                lowGainRawData[i] = rawData[currentIndex + i + 1];
                lowGainRawData[i + 1] = rawData[currentIndex + i];
            }
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <param name="lgMean">low gain offset</param>
        /// <param name="hgMean">high gain offset</param>
        /// <param name="gainRatio">constant ratio multiplied with each pixel value of the low gain image to bring to the high gain values</param>
        /// <returns>returns array of double to indicate the gainRatio, low gain offset, high gain offset, offset error and pixel counts for the merged frame</returns>
        public static double[] MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            // The main idea to choose image pixels from two images (low and high gain) is as follows:
            // The high gain is vulnerable to specular reflection and other non-linear deviations in the scene.
            // On the other hand, the low gain can drive the image sensor into a saturation characteristic.
            // Assuming that both images contain linear pixel values (above the sensor's noise power https://en.wikipedia.org/wiki/Image_noise),
            // we can establish the linear least square fit of the low gain pixels to match the values to the high gain offset and saturation levels.
            // (See: https://en.wikipedia.org/wiki/Simple_linear_regression)

            // f(x) = y, where x is a vector of low gain pixels, y is a vector of high gain pixels
            // and that f(x) is the linear least square fit with offset o and gain c,
            // so that f(x) = cx + o.
            // The offset o and gain c are the output of the regression hg(x) = b * lg(x) + a,
            // where x is old (low gain pixels) and y is new (high gain pixels) 'basis', or
            // hg = b * lg + a, where hg is the the high gain image pixels and lg is the low gain image pixels.
            // Once we obtain the coefficients a and b (see calculations below), we can apply the equations
            // to the pixels from the low gain image. Hence, f(lg(x)) = c * lg(x) + o.
            // The new calculated low gain image pixels are combination of the 'overflow mask' low gain image pixels
            // f(lg(x)) = c * lg(x) + o and high gain image pixels (non 'overflow mask').
            // The statistics of greater than L-3-sigma in the low gain image, indicate that the high gain image may
            // not have any pixels within L-3-sigma and should be re-acquired with shorter exposure time
            // (depends on the scene and temperature and noise levels). Other statistics are for overall information
            // and debugging.
            // A hypothesis states that given enough sample, the coefficients a and b will be valid for the rest of
            // the image pixels.

            int lg_pix_G3sigma = 0;
            int ow_count = 0;

            long Exg1 = 0;
            long Eyg1 = 0;
            int cntOk1_ = 0;

            // Product of two uint values, which wraps for images above about 4 billion pixels.
            uint count = width * height;

            // determine Exg1, Eyg1, cntOk1_
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int lgImagePixelValue = finalBuf[x, y];
                    // Only pixels in range in both images feed the offset estimate. High gain
                    // pixels above the threshold are counted instead: at 4095 they add to
                    // ow_count, below it they add to lg_pix_G3sigma.
                    if (lgImagePixelValue <= overflow)
                    {
                        int hgImagePixelValue = hgBuf[x, y];
                        if (hgImagePixelValue > overflow)
                        {
                            // 4095 is the largest value a 12-bit pixel can hold, so such a pixel
                            // is saturated.
                            if (hgImagePixelValue >= 4095)
                            {
                                ++ow_count;
                            }
                            else
                            {
                                ++lg_pix_G3sigma;
                            }
                            continue;
                        }

                        Exg1 += lgImagePixelValue;
                        Eyg1 += hgImagePixelValue;
                        ++cntOk1_;
                    }
                }
            }

            // This offset comes from the means passed in. The +0.5 makes Math.Floor round to
            // nearest in the fallback below.
            double c2_1 = gainRatio * lgMean - hgMean + 0.5;

            // Do normal image if there is not enough stats to merge images
            if (cntOk1_ < 0.03 * count)
            {
                for (Int32 y = 0; y < height; ++y)
                {
                    for (Int32 x = 0; x < width; ++x)
                    {
                        double f = gainRatio * finalBuf[x, y] + c2_1;
                        if (f < 0)
                        {
                            f = 0;
                        }
                        else if (f > UInt16.MaxValue)
                        {
                            f = UInt16.MaxValue;
                        }
                        finalBuf[x, y] = (UInt16)Math.Floor(f);
                    }
                }
                return new double[] { gainRatio, lgMean, hgMean, 0, lg_pix_G3sigma, ow_count };
            }

            // c2 is the mean residual of high gain against the scaled low gain. c1 is how far that
            // differs from the offset given by the means, and it is returned as the error.
            double c1 = (Eyg1 - gainRatio * Exg1) / cntOk1_ - c2_1;
            double c2 = (Eyg1 - gainRatio * Exg1) / cntOk1_;

            for (Int32 y = 0; y < height; ++y)
            {
                for (Int32 x = 0; x < width; ++x)
                {
                    Int32 hgImagePixelValue = hgBuf[x, y];
                    if (hgImagePixelValue > overflow)
                    {
                        double f = gainRatio * finalBuf[x, y] + c2;
                        if (f < 0)
                        {
                            f = 0;
                        }
                        else if (f > UInt16.MaxValue)
                        {
                            f = UInt16.MaxValue;
                        }

                        // Overflowed pixels take the larger of the high gain value and the scaled
                        // low gain, so the result never falls below the saturated reading.
                        finalBuf[x, y] = (UInt16)Math.Max(hgImagePixelValue, Math.Floor(f));
                    }
                    else
                    {
                        finalBuf[x, y] = hgBuf[x, y];
                    }
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, c1, lg_pix_G3sigma, ow_count };
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <param name="lgMean">low gain offset</param>
        /// <param name="hgMean">high gain offset</param>
        /// <param name="gainRatio">constant ratio multiplied with each pixel value of the low gain image to bring to the high gain values</param>
        /// <returns>returns array of double to indicate the gainRatio, low gain offset, high gain offset, offset error and pixel counts for the merged frame</returns>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, uint width, uint height, float overflow, double lgMean, double hgMean, double gainRatio)
        {
            int lg_pix_G3sigma = 0;
            int ow_count = 0;

            double Exg1 = 0;
            double Eyg1 = 0;
            int cntOk1_ = 0;

            uint count = width * height;

            // determine Exg1, Eyg1, cntOk1_
            for (int index = 0; index < count; ++index)
            {
                float lgImagePixelValue = finalBuf[index];
                if (lgImagePixelValue <= overflow)
                {
                    float hgImagePixelValue = hgBuf[index];
                    if (hgImagePixelValue > overflow)
                    {
                        if (hgImagePixelValue >= 4095f)
                        {
                            ++ow_count;
                        }
                        else
                        {
                            ++lg_pix_G3sigma;
                        }
                        continue;
                    }

                    Exg1 += lgImagePixelValue;
                    Eyg1 += hgImagePixelValue;
                    ++cntOk1_;
                }
            }
            // Unlike the int version, there is no +0.5 here, because float output is not floored.
            double c2_1 = gainRatio * lgMean - hgMean;

            if (cntOk1_ < 0.03* count)
            {
                // No clamping is done, so float results may be negative.
                for (int index = 0; index < count; ++index)
                    finalBuf[index] = (float)(gainRatio * finalBuf[index] + c2_1);

                return new double[] { gainRatio, lgMean, hgMean, 0, lg_pix_G3sigma, ow_count };
            }

            double c1 = (Eyg1 - gainRatio * Exg1) / cntOk1_ - c2_1;
            double c2 = (Eyg1 - gainRatio * Exg1) / cntOk1_;

            for (int index = 0; index < count; ++index)
            {
                float hgImagePixelValue = hgBuf[index];
                // The high gain value is kept wherever it is in range. Elsewhere the fit is used,
                // but never below the high gain value.
                if (hgImagePixelValue <= overflow)
                {
                    finalBuf[index] = hgImagePixelValue;
                }
                else
                {
                    double f = gainRatio * finalBuf[index] + c2;
                    finalBuf[index] = (float)Math.Max(hgImagePixelValue, f);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, c1, lg_pix_G3sigma, ow_count };
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="overflowMask">byte array with 0 and 1</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <param name="lgMean">low gain offset</param>
        /// <param name="hgMean">high gain offset</param>
        /// <param name="gainRatio">constant ratio multiplied with each pixel value of the low gain image to bring to the high gain values</param>
        /// <returns>returns array of double to indicate the gainRatio, low gain offset, high gain offset, offset error and pixel counts for the merged frame</returns>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, byte[] overflowMask, uint width, uint height, double overflow, double lgMean, double hgMean, double gainRatio)
        {
            int lg_pix_G3sigma = 0;
            int ow_count = 0;

            double Exg1 = 0;
            double Eyg1 = 0;
            int cntOk1_ = 0;

            // The mask must hold at least width × height entries.
            uint count = width * height;

            // determine Exg1, Eyg1, cntOk1_
            for (int index = 0; index < count; ++index)
            {
                float lgImagePixelValue = finalBuf[index];
                if (lgImagePixelValue <= overflow)
                {
                    float hgImagePixelValue = hgBuf[index];

                    // The mask marks which pixels are usable. Pixels marked 0 are counted as high
                    // gain overflow, and only nonzero ones feed the fit.
                    if (overflowMask[index] == 0)
                    {
                        if (hgImagePixelValue >= 4095f)
                        {
                            ++ow_count;
                        }
                        else
                        {
                            ++lg_pix_G3sigma;
                        }
                        continue;
                    }

                    Exg1 += lgImagePixelValue;
                    Eyg1 += hgImagePixelValue;
                    ++cntOk1_;
                }
            }

            double c2_1 = gainRatio * lgMean - hgMean;

            if (cntOk1_ < 0.03 * count)
            {
                for (int index = 0; index < count; ++index)
                    finalBuf[index] = (float)(gainRatio * finalBuf[index] + c2_1);

                return new double[] { gainRatio, lgMean, hgMean, 0, lg_pix_G3sigma, ow_count };
            }

            double c1 = (Eyg1 - gainRatio * Exg1) / cntOk1_ - c2_1;
            double c2 = (Eyg1 - gainRatio * Exg1) / cntOk1_;

            for (int index = 0; index < count; ++index)
            {
                float hgImagePixelValue = hgBuf[index];
                // Nonzero mask entries keep the high gain value. Zero entries take the larger of
                // the high gain value and the fit.
                if (overflowMask[index] != 0)
                {
                    finalBuf[index] = hgImagePixelValue;
                }
                else
                {
                    double f = gainRatio * finalBuf[index] + c2;
                    finalBuf[index] = (float)Math.Max(hgImagePixelValue, f);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, c1, lg_pix_G3sigma, ow_count };
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="lgBuf">a low gain image to be merged with the existing content of finalBuf</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <param name="lgMean">low gain offset</param>
        /// <param name="hgMean">high gain offset</param>
        /// <param name="gainRatio">constant ratio multiplied with each pixel value of the low gain image to bring to the high gain values</param>
        /// <returns>returns array of double to indicate the gainRatio, low gain offset, high gain offset, offset error for the merged frame i.e. 4 double's</returns>
        unsafe public static double[] MergeFrames(UInt16* lgBuf, UInt16* hgBuf, UInt16* finalBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            long Exg1 = 0;
            long Eyg1 = 0;
            int cntOk1_ = 0;

            uint count = width * height;

            for (int index = 0; index < count; ++index)
            {
                // This version reads the low gain image from lgBuf, so finalBuf need not hold it
                // beforehand. It also gathers no overflow statistics.
                UInt16 lgImagePixelValue = lgBuf[index];
                if (lgImagePixelValue <= overflow)
                {
                    UInt16 hgImagePixelValue = hgBuf[index];
                    if (hgImagePixelValue > overflow)
                    {
                        continue;
                    }
                    Exg1 += lgImagePixelValue;
                    Eyg1 += hgImagePixelValue;
                    ++cntOk1_;
                }
            }

            // The sign is the reverse of the other merges: hgMean − gainRatio·lgMean. That is the
            // offset that maps low gain onto high gain.
            double c2_1 = -gainRatio * lgMean + hgMean + 0.5;

            if (cntOk1_ < 0.03 * count)
            {
                for (Int32 index = 0; index < count; ++index)
                {
                    double f = gainRatio * lgBuf[index] + c2_1;
                    if (f < 0)
                    {
                        f = 0;
                    }
                    else if (f > UInt16.MaxValue)
                    {
                        f = UInt16.MaxValue;
                    }
                    finalBuf[index] = (UInt16)Math.Floor(f);
                }
                return new double[] { gainRatio, lgMean, hgMean, 0 };
            }

            double c1 = ((Eyg1 - gainRatio * Exg1) / cntOk1_) - c2_1;
            double c2 = ((Eyg1 - gainRatio * Exg1) / cntOk1_);

            for (Int32 index = 0; index < count; ++index)
            {
                UInt16 hgImagePixelValue = hgBuf[index];
                if (hgImagePixelValue <= overflow)
                {
                    finalBuf[index] = hgImagePixelValue;
                }
                else
                {
                    // Overflowed pixels take only the clamped fit here, with no maximum against
                    // the high gain value.
                    double f = gainRatio * lgBuf[index] + c2;
                    if (f < 0)
                    {
                        f = 0;
                    }
                    else if (f > UInt16.MaxValue)
                    {
                        f = UInt16.MaxValue;
                    }
                    finalBuf[index] = (UInt16)Math.Floor(f);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, c1 };
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="lgBuf">a low gain image to be merged with the existing content of finalBuf</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <param name="lgMean">low gain offset</param>
        /// <param name="hgMean">high gain offset</param>
        /// <param name="gainRatio">constant ratio multiplied with each pixel value of the low gain image to bring to the high gain values</param>
        /// <returns>returns array of double to indicate the gainRatio, low gain offset, high gain offset, offset error for the merged frame i.e. 4 double's</returns>
        unsafe public static double[] MergeFrames(UInt16[] lgBuf, UInt16[] hgBuf, UInt16[] finalBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            // All three arrays are pinned for the pointer version. Each must hold at least width ×
            // height elements.
            fixed (UInt16* pLowGainBuffer = lgBuf)
            fixed (UInt16* pHighGainBuffer = hgBuf)
            fixed (UInt16* pFinalBuffer = finalBuf)
            {
                return MergeFrames(pLowGainBuffer, pHighGainBuffer, pFinalBuffer, width, height, overflow, lgMean, hgMean, gainRatio);
            }
        }


        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <returns>returns array of double to indicate the estimated scale.</returns>
        public static double[] MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow)
        {
            // Weighted least-squares fit of the high gain values against the low gain values. Each
            // pixel is weighted by hg², giving ratio and offset such that hg ≈ ratio·lg + offset.
            double Exg0 = 0;
            double Exg1 = 0;
            double Eyg0 = 0;
            double Eyg1 = 0;
            double Exxgg = 0;

            long sum_ = 0;

            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    double hgImagePixelValue = hgBuf[x, y];
                    // Only pixels with high gain below the threshold are used, which is >= here,
                    // unlike the > in the merge step.
                    if (hgImagePixelValue >= overflow)
                    {
                        continue;
                    }

                    double lgImagePixelValue = finalBuf[x, y];
                    double f1 = (hgImagePixelValue * hgImagePixelValue);
                    double f2 = f1 * hgImagePixelValue;

                    Exg0 += f1 * lgImagePixelValue;
                    Eyg0 += f2 * lgImagePixelValue;
                    Exxgg += f1 * lgImagePixelValue * lgImagePixelValue;
                    Exg1 += f1;
                    Eyg1 += f2;
                    ++sum_;
                }
            }
            // A zero determinant means the fit is singular. Fewer than 10% usable pixels also
            // makes it unreliable, and null is returned in both cases with finalBuf left
            // unchanged.
            double denominator = Exg0 * Exg0 - Exg1 * Exxgg;
            var count = width * height;
            if (sum_ < 0.1 * count || 0.0 == denominator)
            {
                return null;
            }

            double gainRatio = (Eyg1 * Exg0 - Exg1 * Eyg0) / denominator;
            // The fitted offset is passed on as the offset to the merge below.
            double fittedOffset = (Eyg0 * Exg0 - Eyg1 * Exxgg) / denominator;
            double[] ret = { gainRatio, fittedOffset };
            // When every pixel is in range, the high gain image is copied as is and no merge is
            // needed.
            if (count == sum_)
            {
                // Array.Copy over rectangular int arrays copies in row-major order, which works
                // because both arrays have the same shape.
                Array.Copy(hgBuf, finalBuf, count);
                return ret;
            }
            MergeFrames(finalBuf, hgBuf, width, height, overflow, gainRatio, fittedOffset);
            return ret;
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <returns>returns array of double to indicate the estimated scale.</returns>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, uint width, uint height, uint overflow)
        {
            double Exg0 = 0;
            double Exg1 = 0;
            double Eyg0 = 0;
            double Eyg1 = 0;
            double Exxgg = 0;

            long sum_ = 0;
            uint pixelCount = width * height;

            for (int index = 0; index < pixelCount; ++index)
            {
                double hgImagePixelValue = hgBuf[index];
                if (hgImagePixelValue >= overflow)
                {
                    continue;
                }

                double lgImagePixelValue = finalBuf[index];
                double f1 = (hgImagePixelValue * hgImagePixelValue);
                double f2 = f1 * hgImagePixelValue;

                Exg0 += f1 * lgImagePixelValue;
                Eyg0 += f2 * lgImagePixelValue;
                Exxgg += f1 * lgImagePixelValue * lgImagePixelValue;
                Exg1 += f1;
                Eyg1 += f2;
                ++sum_;
            }
            double denominator = Exg0 * Exg0 - Exg1 * Exxgg;
            if (sum_ < 0.1 * pixelCount || 0.0 == denominator)
            {
                return null;
            }

            double gainRatio = (Eyg1 * Exg0 - Exg1 * Eyg0) / denominator;
            double fittedOffset = (Eyg0 * Exg0 - Eyg1 * Exxgg) / denominator;

            double[] ret = { gainRatio, fittedOffset };
            if (pixelCount == sum_)
            {
                Array.Copy(hgBuf, finalBuf, pixelCount);
                return ret;
            }

            MergeFrames(finalBuf, hgBuf, width, height, overflow, gainRatio, fittedOffset);
            return ret;
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hgBuf">a high gain image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <returns>returns array of double to indicate the estimated scale.</returns>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, byte[] overflowMask, uint width, uint height)
        {
            double Exg0 = 0;
            double Exg1 = 0;
            double Eyg0 = 0;
            double Eyg1 = 0;
            double Exxgg = 0;

            long sum_ = 0;
            uint pixelCount = width * height;

            for (int index = 0; index < pixelCount; ++index)
            {
                // Only pixels marked nonzero in the mask feed the fit.
                if (overflowMask[index] == 0)
                {
                    continue;
                }

                double hgImagePixelValue = hgBuf[index];
                double lgImagePixelValue = finalBuf[index];
                double f1 = (hgImagePixelValue * hgImagePixelValue);
                double f2 = f1 * hgImagePixelValue;

                Exg0 += f1 * lgImagePixelValue;
                Eyg0 += f2 * lgImagePixelValue;
                Exxgg += f1 * lgImagePixelValue * lgImagePixelValue;
                Exg1 += f1;
                Eyg1 += f2;
                ++sum_;
            }
            double denominator = Exg0 * Exg0 - Exg1 * Exxgg;
            if (sum_ < 0.1 * pixelCount || 0.0 == denominator)
            {
                return null;
            }

            double gainRatio = (Eyg1 * Exg0 - Exg1 * Eyg0) / denominator;
            double fittedOffset = (Eyg0 * Exg0 - Eyg1 * Exxgg) / denominator;

            double[] ret = { gainRatio, fittedOffset };
            if (pixelCount == sum_)
            {
                Array.Copy(hgBuf, finalBuf, pixelCount);
                return ret;
            }

            MergeFrames(finalBuf, hgBuf, overflowMask, width, height, gainRatio, fittedOffset);
            return ret;
        }

        /// <summary>
        ///  Merges low and high gain images into one by selectively using pixel values
        ///  from each image. In case a pixel in low gain image exceeds a certain threshold
        ///  determined by downstream electronics the corresponding pixel from high gain
        ///  image is used, which prevents loss of information due to sensor transfer
        ///  function saturation.
        /// </summary>
        /// <param name="finalBuf">destination buffer, must be prepopulated with a low gain image; to be returned merged</param>
        /// <param name="hdrBuf">a high dynamic range image to be merged with the existing content of finalBuf</param>
        /// <param name="width">width of the images</param>
        /// <param name="height">height of the images</param>
        /// <param name="overflow">threshold to be applied to the pixel values in the input low gain images for switching to the pixel values in high gain image.</param>
        /// <returns>returns array of double to indicate the estimated scale.</returns>
        public static double[] MergeFrames(UInt16[] finalBuf, UInt16[] hdrBuf, uint width, uint height, uint overflow)
        {
            double Exg0 = 0;
            double Exg1 = 0;
            double Eyg0 = 0;
            double Eyg1 = 0;
            double Exxgg = 0;

            long sum_ = 0;

            uint count = width * height;

            for (int index = 0; index < count; ++index)
            {
                double hgImagePixelValue = hdrBuf[index];
                if (hgImagePixelValue >= overflow)
                {
                    continue;
                }

                double lgImagePixelValue = finalBuf[index];
                double f1 = (hgImagePixelValue * hgImagePixelValue);
                double f2 = f1 * hgImagePixelValue;

                Exg0 += f1 * lgImagePixelValue;
                Eyg0 += f2 * lgImagePixelValue;
                Exxgg += f1 * lgImagePixelValue * lgImagePixelValue;
                Exg1 += f1;
                Eyg1 += f2;
                ++sum_;
            }
            double denominator = Exg0 * Exg0 - Exg1 * Exxgg;
            if (sum_ < 0.1 * count || 0.0 == denominator)
            {
                return null;
            }

            double gainRatio = (Eyg1 * Exg0 - Exg1 * Eyg0) / denominator;
            double fittedOffset = (Eyg0 * Exg0 - Eyg1 * Exxgg) / denominator;
            // When every pixel is in range, the HDR image replaces finalBuf directly.
            if (count == sum_)
            {
                Array.Copy(hdrBuf, finalBuf, count);
                return new double[] { gainRatio, fittedOffset };
            }


            MergeFrames(finalBuf, hdrBuf, width, height, overflow, gainRatio, fittedOffset);
            return new double[] { gainRatio, fittedOffset };
        }

        /// <summary>
        /// Applies a known ratio and offset. Pixels whose high gain value exceeds overflow are
        /// rebuilt from low gain and rounded half up. All results are clamped to the ushort range.
        /// </summary>
        public static void MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int pixelValue = hgBuf[x, y];
                    if (pixelValue > overflow)
                    {
                        pixelValue = (Int32)Math.Floor((ratio * finalBuf[x, y] + offset) + 0.5);
                    }
                    if (pixelValue < 0)
                    {
                        pixelValue = 0;
                    }
                    if (pixelValue > UInt16.MaxValue)
                    {
                        pixelValue = UInt16.MaxValue;
                    }
                    finalBuf[x, y] = pixelValue;
                }
            }
        }

        public static void MergeFrames(UInt16[] finalBuf, UInt16[] hdrBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            uint imageSize = width * height;
            for (int index = 0; index < imageSize; ++index)
            {
                int pixelValue = hdrBuf[index];
                if (pixelValue > overflow)
                {
                    pixelValue = (Int32)Math.Floor((ratio * finalBuf[index] + offset) + 0.5);
                }
                if (pixelValue < 0)
                {
                    pixelValue = 0;
                }
                if (pixelValue > UInt16.MaxValue)
                {
                    pixelValue = UInt16.MaxValue;
                }
                finalBuf[index] = (UInt16)pixelValue;
            }
        }

        public static void MergeFrames(float[] finalBuf, float[] hdrBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            uint imageSize = width * height;
            for (int index = 0; index < imageSize; ++index)
            {
                float pixelValue = hdrBuf[index];
                if (pixelValue > overflow)
                {
                    // No rounding or clamping is done for float output.
                    pixelValue = (float)(ratio * finalBuf[index] + offset);
                }
                finalBuf[index] = pixelValue;
            }
        }

        public static void MergeFrames(float[] finalBuf, float[] hdrBuf, byte[] overflowMask, uint width, uint height, double ratio, double offset)
        {
            uint imageSize = width * height;
            for (int index = 0; index < imageSize; ++index)
            {
                // Zero mask entries take the fit and nonzero ones keep the HDR value, matching the
                // masked statistics above.
                float pixelValue = overflowMask[index] == 0 ? (float)(ratio * finalBuf[index] + offset) : hdrBuf[index];
                finalBuf[index] = pixelValue;
            }
        }

        /// <summary>
        /// Unpacks 12-bit pairs: 3 bytes hold 2 pixels. For example, bytes AB CD EF give ABC and
        /// DEF. Each pair is written as one UInt32 with the first pixel in the low half, which
        /// assumes a little-endian host.
        /// </summary>
        public static unsafe void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, byte[] finalBuf, UInt32 width, UInt32 height, UInt32 skipRows = 0, UInt32 finalBufOffsetBytes = 0)
        {
            UInt32 frameIdx = metaData;
            // Each skipped row advances one packed row of width * 3 / 2 bytes.
            frameIdx += skipRows * width * 3 / 2;
            fixed (byte* fFinalBuf = finalBuf)
            {
                UInt32* pFinalBuf = (UInt32*)(fFinalBuf + finalBufOffsetBytes);
                // An odd pixel count still writes a full pair, so the last word runs one pixel
                // past the count.
                for (Int32 index = 0; index < width * height; index += 2)
                {
                    byte byteTemp = frameBuf[frameIdx + 1];
                    UInt32 nibble0 = (UInt32)((UInt32)frameBuf[frameIdx + 0] << 4 | (UInt32)(byteTemp >> 4));
                    UInt32 nibble1 = (UInt32)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                    *pFinalBuf = (UInt32)((UInt32)((UInt32)nibble1 << 16) | nibble0);
                    frameIdx += 3;
                    ++pFinalBuf;
                }
            }
        }

        /// <summary>
        /// Same unpacking into ushorts, with no row skip. finalBuf must have even length, because
        /// pairs are written as 32-bit words.
        /// </summary>
        public static unsafe void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, UInt16[] finalBuf, UInt32 width, UInt32 height)
        {
            UInt32 frameIdx = metaData;
            fixed (UInt16* fFinalBuf = finalBuf)
            {
                UInt32* pFinalBuf = (UInt32*)fFinalBuf;
                for (Int32 index = 0; index < width * height; index += 2)
                {
                    byte byteTemp = frameBuf[frameIdx + 1];
                    UInt32 nibble0 = (UInt32)((UInt32)frameBuf[frameIdx + 0] << 4 | (UInt32)(byteTemp >> 4));
                    UInt32 nibble1 = (UInt32)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                    *pFinalBuf = (UInt32)((UInt32)((UInt32)nibble1 << 16) | nibble0);
                    frameIdx += 3;
                    ++pFinalBuf;
                }
            }
        }

        /// <summary>
        /// An HDR frame interleaves rows: even source rows go to finalBuf and odd rows to hdrBuf.
        /// The skipRows and offset arguments are not applied here.
        /// </summary>
        public static unsafe void UnpackVideoFrameHdr(UInt32 metaData, byte[] frameBuf, byte[] finalBuf, byte[] hdrBuf, UInt32 width, UInt32 height, UInt32 skipRows = 0, UInt32 finalBufOffsetBytes = 0)
        {
            UInt32 frameIdx = metaData;
            fixed (byte* fFinalBuf = finalBuf)
            fixed (byte* fHdrBuf = hdrBuf)
            {
                UInt16*[] pBuffers = new UInt16*[2] { (UInt16*)fFinalBuf, (UInt16*)fHdrBuf };
                for (UInt32 index = 0; index < (2 * height); index++)
                {
                    // index & 1 alternates the two images row by row. index / 2 is the output row
                    // within each image.
                    UInt16* dest = pBuffers[(index & 1)];
                    UInt32 destIdx = (index / 2) * width;
                    for (Int32 pixIdx = 0; pixIdx < width; pixIdx += 2)
                    {
                        byte byteTemp = frameBuf[frameIdx + 1];
                        *(UInt16*)((byte*)dest + (destIdx + 0) * 2) = (UInt16)((UInt32)frameBuf[frameIdx + 0] << 4 | ((UInt32)byteTemp) >> 4);
                        *(UInt16*)((byte*)dest + (destIdx + 1) * 2) = (UInt16)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                        destIdx += 2;
                    }
                }
            }
        }

        public static void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, UInt16[] finalBuf, UInt16[] hdrBuf, UInt32 width, UInt32 height, bool hdrFrame = false, UInt32 skipRows = 0, UInt32 finalBufOffsetBytes = 0)
        {
            UInt32 frameIdx = metaData;
            if (hdrFrame)
            {
                UInt16[][] buffers = new UInt16[2][] { finalBuf, hdrBuf };
                for (UInt32 index = 0; index < (2 * height); index++)
                {
                    UInt16[] dest = buffers[(index & 1)];
                    UInt32 destIdx = (index / 2) * width;
                    for (Int32 pixIdx = 0; pixIdx < width; pixIdx += 2)
                    {
                        byte byteTemp = frameBuf[frameIdx + 1];
                        dest[destIdx + 0] = (UInt16)((UInt32)frameBuf[frameIdx + 0] << 4 | ((UInt32)byteTemp) >> 4);
                        dest[destIdx + 1] = (UInt16)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                        destIdx += 2;
                    }
                }
            }
            else
            {
                UInt32 destIdx = 0;
                for (UInt32 rowNum = 0; rowNum < height; rowNum++)
                {
                    for (Int32 pixIdx = 0; pixIdx < width; pixIdx += 2)
                    {
                        byte byteTemp = frameBuf[frameIdx + 1];
                        finalBuf[destIdx + 0] = (UInt16)((UInt32)frameBuf[frameIdx + 0] << 4 | ((UInt32)byteTemp) >> 4);
                        finalBuf[destIdx + 1] = (UInt16)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                        destIdx += 2;
                    }
                }
            }
        }

        /// <summary>
        /// In this overload the HDR rows fill one 2-D array, with low gain in the top half and high
        /// gain in the bottom half. height is the total of both halves.
        /// </summary>
        public static void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, int[,] finalBuf, UInt32 width, UInt32 height, bool hdrFrame = false)
        {
            UInt32 frameIdx = metaData;
            if (hdrFrame)
            {
                // Every source row pair writes row r in the top half and then row r + height/2.
                uint[] offset = { 0, (height / 2) };
                for (Int32 rowNum = 0; rowNum < height / 2; rowNum++)
                {
                    for (Int32 i = 0; i < 2; i++)
                    {
                        Int32 destIdx = rowNum + (Int32)offset[i];
                        for (Int32 pixIdx = 0; pixIdx < width; pixIdx += 2)
                        {
                            byte byteTemp = frameBuf[frameIdx + 1];
                            // The 2-D arrays are indexed [column, row].
                            finalBuf[pixIdx + 0, destIdx] = (UInt16)((UInt32)frameBuf[frameIdx + 0] << 4 | ((UInt32)byteTemp) >> 4);
                            finalBuf[pixIdx + 1, destIdx] = (UInt16)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                            frameIdx += 3;
                        }
                    }
                }
            }
            else
            {
                for (Int32 rowNum = 0; rowNum < height; rowNum++)
                {
                    for (Int32 pixIdx = 0; pixIdx < width; pixIdx += 2)
                    {
                        byte byteTemp = frameBuf[frameIdx + 1];
                        finalBuf[pixIdx + 0, rowNum] = (UInt16)((UInt32)frameBuf[frameIdx + 0] << 4 | ((UInt32)byteTemp) >> 4);
                        finalBuf[pixIdx + 1, rowNum] = (UInt16)(((byteTemp & 0xf) << 8) | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                }
            }
        }

        public static void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, ushort[] finalBuf, ushort[] hdrBuf, uint width, uint height, bool hdrFrame, uint skipRows, uint skipPrePixels, uint skipPostPixels)
        {
            UInt32 frameIdx = metaData;
            // Dummy pixels take 1.5 bytes each in packed data. For example, 6 pixels take 9 bytes.
            // An odd count rounds down.
            UInt32 skipPrePixelsAdj = skipPrePixels * 3 / 2;
            UInt32 skipPostPixelsAdj = skipPostPixels * 3 / 2;

            if (hdrFrame)
            {
                // HDR skips use 3 bytes per pixel because each skipped row comes in two packed
                // copies. Plain frames below use 1.5.
                frameIdx += skipRows * width * 3;
                ushort[][] buffers = { finalBuf, hdrBuf };

                for (Int32 row = 0; row < 2 * height; row++)
                {
                    ushort[] dest = buffers[row & 1];
                    long row_offs = row / 2 * width;
                    // Pre-dummy and post-dummy pixels are skipped on every source row, once for
                    // each gain image.
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 col = 0; col < (Int32)width; col += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        dest[row_offs + col] = (ushort)(frameBuf[frameIdx] << 4 | byteTmp >> 4);
                        dest[row_offs + col + 1] = (ushort)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                }
            }
            else
            {
                frameIdx += skipRows * width * 3 / 2;
                UInt32 row_offs = 0;
                for (Int32 row = 0; row < height; row++)
                {
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 col = 0; col < (Int32)width; col += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        finalBuf[row_offs + col] = (ushort)(frameBuf[frameIdx] << 4 | byteTmp >> 4);
                        finalBuf[row_offs + col + 1] = (ushort)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                    row_offs += width;
                }
            }
        }

        public static void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, float[] finalBuf, float[] hdrBuf, uint width, uint height, bool hdrFrame, uint skipRows, uint skipPrePixels, uint skipPostPixels)
        {
            UInt32 frameIdx = metaData;
            UInt32 skipPrePixelsAdj = skipPrePixels * 3 / 2;
            UInt32 skipPostPixelsAdj = skipPostPixels * 3 / 2;

            if (hdrFrame)
            {
                frameIdx += skipRows * width * 3;
                float[][] buffers = { finalBuf, hdrBuf };

                for (Int32 row = 0; row < 2 * height; row++)
                {
                    float[] dest = buffers[row & 1];
                    long row_offs = row / 2 * width;
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 col = 0; col < (Int32)width; col += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        dest[row_offs + col] = frameBuf[frameIdx] << 4 | byteTmp >> 4;
                        dest[row_offs + col + 1] = (float)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                }
            }
            else
            {
                frameIdx += skipRows * width * 3 / 2;
                UInt32 row_offs = 0;
                for (Int32 row = 0; row < height; row++)
                {
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 col = 0; col < (Int32)width; col += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        finalBuf[row_offs + col] = frameBuf[frameIdx] << 4 | byteTmp >> 4;
                        finalBuf[row_offs + col + 1] = (float)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                    row_offs += width;
                }
            }
        }

        public static void UnpackVideoFrame(UInt32 metaData, byte[] frameBuf, int[,] finalBuf, int[,] hdrBuf, uint width, uint height, bool hdrFrame = false, uint skipRows = 0, uint skipPrePixels = 0, uint skipPostPixels = 0)
        {
            UInt32 frameIdx = metaData;
            UInt32 skipPrePixelsAdj = skipPrePixels * 3 / 2;
            UInt32 skipPostPixelsAdj = skipPostPixels * 3 / 2;

            if (hdrFrame)
            {
                frameIdx += skipRows * width * 3;
                int[][,] buffers = { finalBuf, hdrBuf };

                for (Int32 row = 0; row < 2 * height; row++)
                {
                    int[,] dest = buffers[row & 1];
                    Int32 rowIdx = row / 2;
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 colIdx = 0; colIdx < (Int32)width; colIdx += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        dest[colIdx, rowIdx] = frameBuf[frameIdx] << 4 | byteTmp >> 4;
                        dest[colIdx + 1, rowIdx] = (int)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                }
            }
            else
            {
                frameIdx += skipRows * width * 3 / 2;
                for (Int32 rowCount = 0; rowCount < height; rowCount++)
                {
                    frameIdx += skipPrePixelsAdj;
                    for (Int32 colIdx = 0; colIdx < (Int32)width; colIdx += 2)
                    {
                        byte byteTmp;
                        byteTmp = frameBuf[frameIdx + 1];
                        finalBuf[colIdx, rowCount] = frameBuf[frameIdx] << 4 | byteTmp >> 4;
                        finalBuf[colIdx + 1, rowCount] = (int)((byteTmp & 0xF) << 8 | frameBuf[frameIdx + 2]);
                        frameIdx += 3;
                    }
                    frameIdx += skipPostPixelsAdj;
                }
            }
        }

        /// <summary>
        /// Obtains a enumeration of available temperatures.
        /// </summary>
        public enum TemperatureType
        {
            Cooler,
            Base,
            Ambient,
        }
    }
}
