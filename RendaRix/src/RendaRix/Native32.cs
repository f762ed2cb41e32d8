using System;
using System.Text;
using System.Drawing.Imaging;

using System.Runtime.InteropServices;
using System.Text;

namespace RendaRix
{
    /// <summary>
    /// Wrapped for libfli in C#
    /// for 32bit (x86) version
    /// </summary>
    public static class Native32
    {
        /// <summary>
        /// corresponding lib name
        /// </summary>
        public const string DllName = "libfli.x86.dll";

        /// <summary>
        /// LANVENOOpen
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, EntryPoint = "LANVENOOpen", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOOpen(out int dev, string name, int domain);
        /// <summary>
        /// LANVENOSetDebugLevel
        /// </summary>

        [DllImport(DllName, EntryPoint = "LANVENOSetDebugLevel", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetDebugLevel(string host, LanvenoDebug level);
        /// <summary>
        /// LANVENOClose
        /// </summary>

        [DllImport(DllName, EntryPoint = "LANVENOClose", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOClose(int dev);
        /// <summary>
        /// LANVENOGetLibVersion
        /// </summary>

        [DllImport(DllName, EntryPoint = "LANVENOGetLibVersion", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetLibVersion(StringBuilder ver, int len);
        /// <summary>
        /// LANVENOGetModel
        /// </summary>

        [DllImport(DllName, EntryPoint = "LANVENOGetModel", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetModel(int dev, StringBuilder model, int len);
        /// <summary>
        /// LANVENOGetPixelSize
        /// </summary>

        [DllImport(DllName, EntryPoint = "LANVENOGetPixelSize", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetPixelSize(int dev, out double pixelX, out double pixelY);
        ///<summary>
        ///LANVENOGetHWRevision
        ///</summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetHWRevision", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetHWRevision(int dev, out int hwrev);
        /// <summary>
        /// LANVENOGetFWRevision
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetFWRevision", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetFWRevision(int dev, out int fwrev);

        /// <summary>
        /// LANVENOGetArrayArea
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetArrayArea", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetArrayArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY);
        /// <summary>
        /// LANVENOGetVisibleArea
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetVisibleArea", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetVisibleArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY);

        /// <summary>
        /// LANVENOSetExposureTime
		/// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetExposureTime", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetExposureTime(int dev, int exptime);

        /// <summary>
        /// LANVENOSetImageArea
		/// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetImageArea", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetImageArea(int dev, int ulX, int ulY, int lrX, int lrY);

        /// <summary>
        /// LANVENOSetHBin
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetHBin", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetHBin(int dev, int hbin);

        /// <summary>
        ///LANVENOSetVBin
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetVBin", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetVBin(int dev, int vbin);
        /// <summary>
        ///LANVENOSetFrameType
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetFrameType", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetFrameType(int dev, int frametype);
        /// <summary>
        ///LANVENOCancelExposure
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOCancelExposure", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOCancelExposure(int dev);
        /// <summary>
        ///LANVENOGetExposureStatus
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetExposureStatus", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetExposureStatus(int dev, out int timeleft);
        /// <summary>
        ///LANVENOSetTemperature
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetTemperature", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetTemperature(int dev, double temperature);
        /// <summary>
        ///LANVENOGetTemperature
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetTemperature", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetTemperature(int dev, out double temperature);
        /// <summary>
        ///LANVENOGetCoolerPower
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetCoolerPower", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetCoolerPower(int dev, out double power);
        /// <summary>
        ///LANVENOGrabRow
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabRow", CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe int LANVENOGrabRow(int dev, void* buff, int width);
        /// <summary>
        ///LANVENOGrabRow
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabRow", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabRow(int dev, IntPtr buff, int width);
        /// <summary>
        ///LANVENOGrabRow
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabRow", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabRow(int dev, byte[] buff, int width);
        /// <summary>
        ///LANVENOGrabRow
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabRow", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabRow(int dev, ushort[] buff, int width);

        /// <summary>
        /// LANVENOExposeFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOExposeFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOExposeFrame(int dev);
        /// <summary>
        /// LANVENOFlushRow
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOFlushRow", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOFlushRow(int dev, int rows, int repeat);
        /// <summary>
        /// LANVENOSetNFlushes
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetNFlushes", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetNFlushes(int dev, int nflushes);
        /// <summary>
        /// LANVENOSetBitDepth
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetBitDepth", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetBitDepth(int dev, int bitdepth);
        /// <summary>
        /// LANVENOReadIOPort
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOReadIOPort", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOReadIOPort(int dev, out int ioportset);
        /// <summary>
        /// LANVENOWriteIOPort
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOWriteIOPort", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOWriteIOPort(int dev, int ioportset);
        /// <summary>
        /// LANVENOConfigureIOPort
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOConfigureIOPort", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOConfigureIOPort(int dev, int ioportset);
        /// <summary>
        /// LANVENOLockDevice
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOLockDevice", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOLockDevice(int dev);
        /// <summary>
        /// LANVENOUnlockDevice
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOUnlockDevice", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOUnlockDevice(int dev);
        /// <summary>
        /// LANVENOControlShutter
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOControlShutter", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOControlShutter(int dev, Shutter shutter);
        /// <summary>
        /// LANVENOControlBackgroundFlush
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOControlBackgroundFlush", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOControlBackgroundFlush(int dev, int bgflush);
        /// <summary>
        /// LANVENOSetDAC
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetDAC", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetDAC(int dev, uint dacset);
        /// <summary>
        /// LANVENOGetFilterName
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetFilterName", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetFilterName(int dev, int filter, StringBuilder name, int len);
        /// <summary>
        /// LANVENOSetActiveWheel
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetActiveWheel", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetActiveWheel(int dev, int wheel);
        /// <summary>
        /// LANVENOGetActiveWheel
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetActiveWheel", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetActiveWheel(int dev, out int wheel);
        /// <summary>
        /// LANVENOSetFilterPos
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetFilterPos", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetFilterPos(int dev, int filter);
        /// <summary>
        /// LANVENOGetFilterPos
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetFilterPos", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetFilterPos(int dev, out int filter);
        /// <summary>
        /// LANVENOGetFilterCount
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetFilterCount", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetFilterCount(int dev, out int filter);
        /// <summary>
        /// LANVENOStepMotor
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOStepMotor", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOStepMotor(int dev, int steps);
        /// <summary>
        /// LANVENOStepMotorAsync
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOStepMotorAsync", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOStepMotorAsync(int dev, int steps);
        /// <summary>
        /// LANVENOGetStepperPosition
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetStepperPosition", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetStepperPosition(int dev, out int position);
        /// <summary>
        /// LANVENOGetStepsRemaining
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetStepsRemaining", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetStepsRemaining(int dev, out int steps);
        /// <summary>
        /// LANVENOHomeFocuser
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOHomeFocuser", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOHomeFocuser(int dev);
        /// <summary>
        /// LANVENOCreateList
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOCreateList", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOCreateList(int domain);
        /// <summary>
        /// LANVENODeleteList
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENODeleteList", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENODeleteList();
        /// <summary>
        /// LANVENOListFirst
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOListFirst", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOListFirst(out int domain, StringBuilder filename, int fnlen, StringBuilder name, int namelen);
        /// <summary>
        /// LANVENOListNext
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOListNext", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOListNext(out int domain, StringBuilder filename, int fnlen, StringBuilder name, int namelen);
        /// <summary>
        ///LANVENOReadTemperature
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOReadTemperature", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOReadTemperature(int dev, int channel, out double temperature);

        ///<summary>
        ///LANVENOGetFocuserExtent
        ///</summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetFocuserExtent", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetFocuserExtent(int dev, out int extent);

        /// <summary>
        /// LANVENOUsbBulkIO
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOUsbBulkIO", CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe int LANVENOUsbBulkIO(int dev, int ep, void* buf, out int len);
        /// <summary>
        /// LANVENOGetDeviceStatus
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetDeviceStatus", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetDeviceStatus(int dev, out int status);
        /// <summary>
        /// LANVENOHomeDevice
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOHomeDevice", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOHomeDevice(int dev);

        /// <summary>
        /// LANVENOGrabFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe int LANVENOGrabFrame(int dev, void* buff, int buffsize, out int bytesgrabbed);
        /// <summary>
        /// LANVENOSetTDI
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetTDI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetTDI(int dev, long tdiRate, long flags);

        /// <summary>
        /// LANVENOGrabVideoFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabVideoFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabVideoFrame(int dev, IntPtr buff, int size);
        /// <summary>
        /// LANVENOGrabVideoFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabVideoFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabVideoFrame(int dev, byte[] buff, int size);
        /// <summary>
        /// LANVENOGrabVideoFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabVideoFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabVideoFrame(int dev, short[] buff, int size);
        /// <summary>
        /// LANVENOGrabVideoFrame
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGrabVideoFrame", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGrabVideoFrame(int dev, ushort[] buff, int size);

        /// <summary>
        /// LANVENOStopVideoMode
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOStopVideoMode", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOStopVideoMode(int dev);
        /// <summary>
        /// LANVENOStartVideoMode
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOStartVideoMode", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOStartVideoMode(int dev);
        /// <summary>
        /// LANVENOGetSerialString
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetSerialString", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetSerialString(int dev, StringBuilder serial, int len);

        /// <summary>
        /// LANVENOEndExposure
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOEndExposure", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOEndExposure(int dev);
        /// <summary>
        /// LANVENOTriggerExposure
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOTriggerExposure", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOTriggerExposure(int dev);
        /// <summary>
        /// LANVENOSetFanSpeed
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetFanSpeed", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetFanSpeed(int dev, int fanSpeed);

        /// <summary>
        /// LANVENOSetVerticalTableEntry
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetVerticalTableEntry", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetVerticalTableEntry(int dev, int index, int height, int bin, int mode);
        /// <summary>
        /// LANVENOGetVerticalTableEntry
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetVerticalTableEntry", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetVerticalTableEntry(int dev, int index, out int height, out int bin, out int mode);
        /// <summary>
        /// LANVENOGetReadoutDimensions
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetReadoutDimensions", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetReadoutDimensions(int dev, out int width, out int hoffset, out int hbin, out int height, out int voffset, out int vbin);
        /// <summary>
        /// LANVENOEnableVerticalTable
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOEnableVerticalTable", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOEnableVerticalTable(int dev, int width, int offset, int flags);


        ///////////////////////////////////////////////////////////////////////
        // Library Functions to Get/Set Operating Modes.
        ///////////////////////////////////////////////////////////////////////
        /// <summary>
        /// LANVENOGetCameraModeString
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetCameraModeString", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetCameraModeString(int dev, int mode_index, StringBuilder mode_string, int siz);
        /// <summary>
        /// LANVENOGetCameraMode
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOGetCameraMode", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOGetCameraMode(int dev, out int mode_index);
        /// <summary>
        /// LANVENOSetCameraMode
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOSetCameraMode", CallingConvention = CallingConvention.StdCall)]
        internal static extern int LANVENOSetCameraMode(int dev, int mode_index);

        ///////////////////////////////////////////////////////////////////////
        // Library Functions to EEPROM.
        ///////////////////////////////////////////////////////////////////////
        /// <summary>
        /// LANVENOReadUserEEPROM
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOReadUserEEPROM", CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe int LANVENOReadUserEEPROM(int dev, int loc,
          int address, int length, void* rbuf);
        /// <summary>
        /// LANVENOWriteUserEEPROM
        /// </summary>
        [DllImport(DllName, EntryPoint = "LANVENOWriteUserEEPROM", CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe int LANVENOWriteUserEEPROM(int dev, int loc,
          int address, int length, void* wbuf);

    }
}
