/*
 * Wraps one camera connection, USB or Fibre as chosen by a driver factory, behind methods that
 * send small command packets and poll for the reply. Most public methods take _mutexSync, return
 * -1 when no driver is open, and call a Do* helper that builds an I2C-style packet for the FPGA or
 * 8051 controller, sends it, waits for a response up to a time limit and decodes it. OpenNewDevice
 * must run first: it creates and opens the driver, reads the capability block, binning table, gain
 * tables and FPGA version, then resets the image endpoint. Frame size, exposure, binning and image
 * area are decoded from FPGA register fields on each call. Image data is received under a separate
 * mutex, which Dispose and the driver replacement in OpenNewDevice also take.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Dispose closes the driver and drops the gain tables but leaves _camCap and _devInfo as they
    /// are, so a later OpenNewDevice refills them.
    /// </summary>
    internal class CLanvenoCamDevice : IDisposable
    {
        /// <summary>
        /// Filled by GetCameraCapabilities; device type, row scan time, maximum image size, dummy
        /// pixel counts, metadata size and the binning table are all read from here, so before a
        /// successful open these reads return whatever the new object holds.
        /// </summary>
        protected readonly CCamCapabilities _camCap = new CCamCapabilities();
        /// <summary>
        /// Taken by most public methods so that one thread's command and its polled response are
        /// not interleaved with another thread's command on the same driver; protected so derived
        /// types can share it.
        /// </summary>
        protected readonly object _mutexSync = new object();
        /// <summary>
        /// Held by RecvImageData, Dispose and the driver replacement in OpenNewDevice; it is
        /// separate from _mutexSync, so a long image receive does not hold up register access.
        /// </summary>
        private readonly CMutexAL _mutexImageRecv = new CMutexAL();
        /// <summary>
        /// Used only by DeviceReserve and DeviceRelease; no other method here checks it.
        /// </summary>
        private readonly CMutexAL _mutexReserved = new CMutexAL();
        private const uint FPRO_USB_IN_IMAGE_XFER_CHUNK = 16384; /* 16K; USB image transfer granularity. */

        /// <summary>
        /// Length limit passed to GetCamFriendlyName and GetCamSerialNumber; a reported length
        /// above 256 makes them return -1.
        /// </summary>
        private const uint FPRO_CMD_RESPONSE_BUFFER_SIZE_DEFAULT = 256;

        /// <summary>
        /// Allocated and cleared only by SetResponseBufferSize; it grows when asked for more room
        /// but is never shrunk.
        /// </summary>
        byte[] _responseBuffer;

        /// <summary>
        /// Transport driver for the open connection; it is null before OpenNewDevice, after a
        /// failed open and after Dispose, which is why public methods test it before use.
        /// </summary>
        protected ICamDriverInterface _camDevice;

        /// <summary>
        /// Handle given to OpenNewDevice; IsHandle compares against it, and it is 0 before any
        /// open.
        /// </summary>
        int _devHandle;

        /// <summary>
        /// Byte count returned by ParseBuffer for the last capability read; reset to 0 at the start
        /// of GetCameraCapabilities.
        /// </summary>
        uint _camCapSize;

        /// <summary>
        /// Copy of the device description from a successful OpenNewDevice; reset to a default value
        /// whenever a new open begins, and returned by GetDeviceInfo.
        /// </summary>
        FPRODEVICEINFO _devInfo;

        /// <summary>
        /// Value of FPGA register 0x00, read at the end of GetCameraCapabilities; OpenNewDevice
        /// masks off bit 31 and picks a minimum USB transfer block of 4 when the rest is below
        /// 0x000A, otherwise 16.
        /// </summary>
        uint _fpgaVersion;

        /// <summary>
        /// Gain tables built for the capability device type; null until capabilities are read, and
        /// the gain methods return -1 or 0 while it is null.
        /// </summary>
        IDeviceGainTables _gainTables;

        /// <summary>
        /// Device id of the FPGA; the register helpers shift it left one bit and set bit 0 for a
        /// read (0x31 becomes 0x63) or leave it clear for a write (0x62).
        /// </summary>
        public const byte FPRO_I2C_FPGA_DEVICE_ID = 0x31; /* Talk to the FPGA == 49 */
        /* I2C IO expander on the main board */
        public const byte FPRO_I2C_DAC1_DEVICE_ID = 0x4c; /* 76 */
        public const byte FPRO_I2C_DAC2_DEVICE_ID = 0x4d; /* 77 */

        public const byte FPRO_I2C_FX3_EEPROM_DEVICE_ID = 0x50; /* FX3 EEPROM */
        public const byte FPRO_I2C_FX3_EEPROM_IDPAGE_DEVICE_ID = 0x58; /* FX3 EEPROM ID PAGE */

        /* 8051 Ctlr is a tri-state I2C device */
        public const byte FPRO_I2C_8051_DEVICE_ID = 0x62; /* Talk to 8051, 98 */

        /// <summary>
        /// First byte of a host command packet, SET or GET; the second byte is one of the
        /// FLIUSBDEV_CMDPARAM values below, and any argument follows from byte 2.
        /// </summary>
        public const byte FLIUSBDEV_CMD_SET = 0x01;
        public const byte FLIUSBDEV_CMD_GET = 0x02;

        /// <summary>
        /// GET CAPABILITIES_SIZE returns a 4-byte length, and GET CAPABILITIES then fills a buffer
        /// of that length; GetCameraCapabilities sends them in that order.
        /// </summary>
        public const byte FLIUSBDEV_CMDPARAM_CAPABILITIES_SIZE = 0x02;
        public const byte FLIUSBDEV_CMDPARAM_CAPABILITIES = 0x03;

        public const byte FLIUSBDEV_CMDPARAM_MODECOUNT = 0x04;
        public const byte FLIUSBDEV_CMDPARAM_MODEINFO = 0x05;

        public const byte FLIUSBDEV_CMDPARAM_GAINTABLE_LDR = 0x6;
        public const byte FLIUSBDEV_CMDPARAM_GAINTABLE_HDR = 0x7;
        public const byte FLIUSBDEV_CMDPARAM_GAINTABLE_GLOBAL = 0x8;
        public const byte FLIUSBDEV_CMDPARAM_GAINTABLE_SIZE = 0x9;

        public const byte FLIUSBDEV_CMDPARAM_FIRMWARE_VERSION = 0x0A;
        /// <summary>
        /// Sent as a SET by DoResetImageDataEndpoint after it pulses the FPGA image-path bits.
        /// </summary>
        public const byte FLIUSBDEV_CMDPARAM_RESET_IMAGE_PIPES = 0x0B;

        public const byte FLIUSBDEV_CMDPARAM_MODE_NUMSETTINGS = 0x0B;
        public const byte FLIUSBDEV_CMDPARAM_MODE_SETTING = 0x0C;

        public const byte FLIUSBDEV_CMDPARAM_STARTUP_NUMSETTINGS = 0x0D;
        public const byte FLIUSBDEV_CMDPARAM_STARTUP_SETTING = 0x0E;
        public const byte FLIUSBDEV_CMDPARAM_CONFIG_SIZE = 0x0F;

        public const byte FLIUSBDEV_CMDPARAM_NV_STORAGE_INFO = 0x10;
        public const byte FLIUSBDEV_CMDPARAM_NV_STORAGE_WRITE = 0x11;
        public const byte FLIUSBDEV_CMDPARAM_NV_STORAGE_READ = 0x12;

        public const byte FLIUSBDEV_CMDPARAM_BINNING_TABLE_SIZE = 0x13;
        public const byte FLIUSBDEV_CMDPARAM_BINNING_TABLE = 0x14;
        /// <summary>
        /// Each length GET is sent before its string GET so the reported size can be checked
        /// against the caller's limit.
        /// </summary>
        public const byte FLIUSBDEV_CMDPARAM_FRIENDLY_NAME_LENGTH = 0x15;
        public const byte FLIUSBDEV_CMDPARAM_FRIENDLY_NAME = 0x16;
        public const byte FLIUSBDEV_CMDPARAM_SERIAL_NUMBER_LENGTH = 0x17;
        public const byte FLIUSBDEV_CMDPARAM_SERIAL_NUMBER = 0x18;
        public const byte FLIUSBDEV_CMDPARAM_SET_DACS_BY_GAIN_INDEX = 0x19;
        public const byte FLIUSBDEV_CMDPARAM_GET_GPS_STATUS = 0x1A;
        public const byte FLIUSBDEV_CMDPARAM_GET_FONFIG_EE_OFFSET = 0x1B;

        /* These are reserved command parameters for dev and factory use only. */
        public const byte FLIUSBDEV_CMDPARAM_SOFT_REBOOT = 0xFE;
        public const byte FLIUSBDEV_CMDPARAM_DEBUG_LEVEL = 0xFF;

        /// <summary>
        /// Byte lengths of the replies to the GET commands with matching names.
        /// </summary>
        public const uint FLIUSBDEV_CMDPARAM_CONFIG_SIZE_RESP_SIZE = 0x4;
        public const uint FLIUSBDEV_CMDPARAM_MODECOUNT_RESP_SIZE = 0x8;
        public const uint FLIUSBDEV_CMDPARAM_MODEINFO_RESP_SIZE = 40;
        public const uint FLIUSBDEV_CMDPARAM_MODE_NUMSETTINGS_RESP_SIZE = 0x4;
        public const uint FLIUSBDEV_CMDPARAM_MODE_SETTING_RESP_SIZE = 16;
        public const uint FLIUSBDEV_CMDPARAM_STARTUP_NUMSETTINGS_RESP_SIZE = 0x4;
        public const uint FLIUSBDEV_CMDPARAM_STARTUP_SETTING_RESP_SIZE = 16;

        public const uint FLIUSBDEV_CMDPARAM_GPS_STATUS_SIZE = 4;
        /// <summary>
        /// Register addresses in the 8051 controller's space; DoRead8051Reg and DoWrite8051Reg send
        /// them as two bytes, high byte first.
        /// </summary>
        public const uint FPRO_I2C_8051_REG_COOLERTEMP = 0x00;

        public const uint FPRO_I2C_8051_REG_BASETEMP = 0x02;

        public const uint FPRO_I2C_8051_REG_COOLER_DUTYCYCLE = 0x04;

        /* 0-4095 */ /* dutyCycle for cooler1, where cooler drivers have PWM control capabilities.  Sign indicates cycle direction (forward or reverse). */

        public const uint FPRO_I2C_8051_REG_AMBIENTTEMP = 0x06;

        public const uint FPRO_I2C_8051_REG_COOLER_DUTY = 0x08;

        public const uint FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU = 0x0A;

        public const uint FPRO_I2C_8051_REG_FIRMWARE_REV = 0x0E;

        /* Raw Temperature values */
        public const uint FPRO_I2C_8051_REG_XTM = 0x10;    /* External Thermistor */

        public const uint FPRO_I2C_8051_REG_XERRINT = 0x14;

        public const uint FPRO_I2C_8051_REG_XREF = 0x18;    /* Reference Voltage */

        public const uint FPRO_I2C_8051_REG_XR = 0x1C;    /* Reference Resistance */

        /* External A/D Readings */
        public const uint FPRO_I2C_8051_REG_ADC_0 = 0x20;

        public const uint FPRO_I2C_8051_REG_ADC_1 = 0x24;

        public const uint FPRO_I2C_8051_REG_ADC_2 = 0x28;

        public const uint FPRO_I2C_8051_REG_ADC_3 = 0x2C;

        public const uint FPRO_I2C_8051_REG_ADC_4 = 0x30;

        public const uint FPRO_I2C_8051_REG_ADC_5 = 0x34;

        public const uint FPRO_I2C_8051_REG_ADC_6 = 0x38;

        public const uint FPRO_I2C_8051_REG_ADC_7 = 0x3C;

        public const uint I2C_8051_REG_TEMP_SETPOINT = 0x040;

        public const uint FPRO_I2C_8051_REG_FAN_ENABLE = 0x42;

        public const uint FPRO_I2C_8051_REG_FAN_SPEED = 0x43;

        public const uint FPRO_I2C_8051_REG_HEATER_PERCENT = 0x44;

        public const uint FPRO_I2C_8051_REG_FAN_RESEREVED = 0x45;

        /* 0 to 4095 - dutyCycle value for cooler1, where cooler drivers have PWM control capabilities. Sign is used to indicate cycle direction (forward or reverse). */
        public const uint FPRO_I2C_8051_REG_OVERRIDE_COOLER_DUTY = 0x46;

        /* Only lower 8 bits used. Enable/Disable for overriding cooler duty readback value. */
        public const uint FPRO_I2C_8051_REG_OVERRIDE_COOLER_DUTY_ENABLE = 0x48;

        public const uint FPRO_I2C_8051_REG_COOLER_DAC = 0x4A;

        public const uint FPRO_I2C_8051_REG_TRATE = 0x4B;

        public const uint FPRO_I2C_8051_REG_UPDATE_EECOUNT = 0x5F;

        public const uint FPRO_I2C_8051_REG_UPDATE_EEDATA = 0x60;

        public const uint FPRO_I2C_8051_REG_OVERRIDE_COOLER_DUTY_ENABLE_VALUE = 0xAA;



        /// <summary>
        /// A mask equal to this value makes DoRMWDeviceReg skip the read and write the value whole.
        /// </summary>
        public const uint FLIUSBDEV_CMDPARAM_INVALID_INDEX = 0xFFFFFFFF;

        /// <summary>
        /// Row scan time in nanoseconds, used when the capability block reports 0; GetFrameInterval
        /// and SetFrameInterval always convert with it.
        /// </summary>
        public const uint FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS = 10260;

        /// <summary>
        /// Read address byte: the device id shifted left with bit 0 set, e.g. 0x62 gives 0xC5.
        /// </summary>
        private static uint DEVICE_ID_TO_I2CREAD(uint devId)
            => (((devId << 1)) | 1);

        /// <summary>
        /// Write address byte: the shifted id with bit 0 clear, e.g. 0x31 gives 0x62.
        /// </summary>
        private static uint DEVICE_ID_TO_I2CWRITE(uint devId)
            => (((devId << 1)));

        /// <summary>
        /// Returns the field itself, so callers write into the same array that
        /// SetResponseBufferSize clears.
        /// </summary>
        public byte[] ResponseBuffer => _responseBuffer;

        #region Dispose
        /// <summary>
        /// Closes the driver and releases the gain tables while holding the image-receive mutex, so
        /// a RecvImageData call already inside the driver finishes first; the references are then
        /// null, so later public calls return -1.
        /// </summary>
        public void Dispose()
        {
            Utils.FPRODebug_Trace("ENTERED", "Dispose");

            using (new MutexUse(_mutexImageRecv))
            {
                _camDevice?.CloseDevice();

                _camDevice = null;

                _gainTables?.Dispose();
                _gainTables = null;
            }
            Utils.FPRODebug_Trace("LEAVING", "Dispose");
        }
        #endregion

        #region static initializers
        /// <summary>
        /// Asks a temporary USB driver and then a temporary Fibre driver for their devices and
        /// joins the results, USB entries first; each driver is disposed when its using block ends.
        /// </summary>
        public static FPRODEVICEINFO[] GetAvailableDeviceList()
        {
            var retList = new List<FPRODEVICEINFO>();

            using (var device = CCamDriverInterfaceFactory.Create(FProConnection.USB))
            {
                var deviceList = device.GetAvailableDeviceList();

                retList.AddRange(deviceList);
            }

            using  (var device = CCamDriverInterfaceFactory.Create(FProConnection.Fibre))
            {
                var devList = device.GetAvailableDeviceList();

                retList.AddRange(devList);
            }

            return retList.ToArray();
        }

        /// <summary>
        /// numDevices is the array capacity on entry and the number of entries filled on exit; USB
        /// devices go from index 0 and Fibre devices after them. A null array returns -1 and a
        /// capacity of 0 returns 0 without creating any driver.
        /// </summary>
        public static int GetAvailableDeviceList(FPRODEVICEINFO[] deviceInfo, ref uint numDevices)
        {
            uint usbDevices = 0;
            uint fibreDevices = 0;

            if (deviceInfo == null)
                return -1;

            if (numDevices <= 0)
                return 0;

            using (var device = CCamDriverInterfaceFactory.Create(FProConnection.USB))
            {
                // The USB driver may use the whole capacity; on success its count is subtracted to
                // leave room for Fibre. Example: capacity 8 with 3 USB devices found leaves 5 for
                // Fibre.
                usbDevices = numDevices;

                if (device.GetAvailableDeviceList(deviceInfo, ref usbDevices) < 0)
                {
                    // A USB failure counts as zero devices and leaves the whole capacity to Fibre.
                    usbDevices = 0;
                }
                else
                {
                    numDevices -= usbDevices;
                }
            }

            fibreDevices = numDevices;

            using (var device = CCamDriverInterfaceFactory.Create(FProConnection.Fibre))
            {
                if (fibreDevices > 0)
                {
                    // Fibre results go into a copy made by Skip/ToArray and are copied back into
                    // the caller's array after the USB entries.
                    var fibreDeviceInfo = deviceInfo.Skip((int)usbDevices).ToArray();

                    // Only a positive Fibre count goes on; each entry is then opened by
                    // GetCamDeviceInfo, and the first entry that fails ends the Fibre list at that
                    // index.
                    if (device.GetAvailableDeviceList(fibreDeviceInfo, ref fibreDevices) > 0)
                    {
                        for (uint i = 0; i < fibreDevices; i++)
                        {
                            if (device.GetAvailableDeviceList(fibreDeviceInfo, ref fibreDevices) < 0)
                            {
                                break;
                            }

                            if (GetCamDeviceInfo(ref fibreDeviceInfo[i]) < 0)
                            {
                                fibreDevices = i;
                                break;
                            }
                        }

                        // Copies back only the Fibre entries that passed the loop, placing them
                        // right after the USB entries.
                        Array.Copy(fibreDeviceInfo, 0, deviceInfo, (int)usbDevices, (int)fibreDevices);
                    }
                    else
                    {
                        fibreDevices = 0;
                    }
                }
            }

            // The return value is the same total that is written back to numDevices.
            numDevices = fibreDevices + usbDevices;
            return (int)numDevices;
        }

        /// <summary>
        /// Replaces any open driver with a new one for device.eConnType, opens it, reads
        /// capabilities and resets the image endpoint. Returns false if the factory gives null, the
        /// open fails or reading capabilities fails; in the last case the driver is closed.
        /// </summary>
        public bool OpenNewDevice(ref FPRODEVICEINFO device, uint handle)
        {
            lock (_mutexSync)
            {
                // Closing and replacing the driver happen under the image-receive mutex, so
                // RecvImageData cannot be using the old driver while it is swapped.
                using (new MutexUse(_mutexImageRecv))
                {
                    _camDevice?.CloseDevice();
                    _camDevice?.Dispose();

                    _camDevice = CCamDriverInterfaceFactory.Create(device.eConnType);

                    // Cleared before the open, so a failed open leaves no description of an
                    // earlier device.
                    _devInfo = new FPRODEVICEINFO();
                }

                if (_camDevice == null) { return false; }

                var openResult = _camDevice.OpenNewDevice(ref device, handle);

                // A failed open disposes the new driver and sets the field to null, so later calls
                // see no device.
                if (!openResult)
                {
                    _camDevice.Dispose();
                    _camDevice = null;

                    return false;
                }

                _devInfo = device;
                _devHandle = (int)handle;

                // Reading capabilities also loads the gain tables and _fpgaVersion, on which the
                // transfer block choice below depends.
                if (GetCameraCapabilities() >= 0)
                {
                    // Bit 31 is masked off before the comparison; e.g. 0x80000009 becomes 9, below
                    // 0x000A, so the minimum block is 4.
                    if ((_fpgaVersion & 0x7FFFFFFF) < 0x000A)
                    {
                        _camDevice.SetImageUSBTransferBlockMin(4);
                    }
                    else
                    {
                        _camDevice.SetImageUSBTransferBlockMin(16);
                    }

                    // Clears the FPGA image path and the host image pipes before the first
                    // capture; its result does not change the return value.
                    DoResetImageDataEndpoint();
                }
                else
                {
                    Utils.FPRODebug_Error("Failed to get Camera Capabilities. Make sure Camera Firmware and API revisions are compatible.", "OpenNewDevice");
                    _camDevice.CloseDevice();

                    openResult = false;
                }

                return openResult;
            }
        }

        #endregion
        /// <summary>
        /// Returns the expected byte size of one frame plus the metadata size, or -1 when no driver
        /// is open or any register read fails. The geometry comes from FPGA registers read now, so
        /// it follows the current image area, binning and mode rather than the capability maxima.
        /// </summary>
        public virtual int ComputeFrameSize()
        {
            if (_camDevice == null)
                return -1;

            lock (_mutexSync)
            {
                uint iFrameSize;
                uint uiPreRowDummyPixels, uiPostRowDummyPixels;
                uint uiRefTopRows, uiRefBottomRows;
                uint uiXBin = 0, uiYBin = 0;
                uint uiPixelSize;
                bool bHDR;

                // The device type chooses between the two layout formulas below.
                var deviceType = (FPRODEVICETYPE)_camCap.DeviceType;

                (uint width, uint height, uint roiWidth, uint roiHeight, int result) = DoGetImageArea();

                // Each field read ends the computation at the first failure, so a partial size is
                // never returned.
                if (result < 0)
                {
                    return -1;
                }

                (uiRefTopRows, uiRefBottomRows, result) = DoGetRefRows();

                if (result < 0)
                    return -1;

                (uiPreRowDummyPixels, uiPostRowDummyPixels, result) = DoGetDummyPixels();

                if (result < 0)
                    return -1;

                (uiXBin, uiYBin, result) = DoGetBinning();

                if (result < 0)
                    return -1;

                (uiPixelSize, result) = DoGetPixelSize();

                if (result < 0)
                    return -1;

                (bHDR, result) = DoGetHDRMode();
                if (result < 0)
                    return -1;

                // For these two sensors the row count is the ROI height plus reference rows, held
                // in uiWidth; dummy pixels are added once per pair of rows on the GSENSE400 and
                // once per row on the GSENSE4040. Example: pixel size 12 with a 2048 by 2048 ROI
                // and no reference rows gives 12*2048*2048/8 = 6291456 bytes before the dummy
                // pixels are added.
                if (deviceType == FPRODEVICETYPE.GSENSE400
                    || deviceType == FPRODEVICETYPE.GSENSE4040)
                {
                    var uiWidth = roiHeight + uiRefTopRows + uiRefBottomRows;

                    iFrameSize = DoComputeFrameSizeFromPixelSize(uiPixelSize, roiWidth, uiWidth);

                    if (FPRODEVICETYPE.GSENSE400 == deviceType)
                        iFrameSize += WrapperPro.FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(uiPostRowDummyPixels + uiPreRowDummyPixels) * (uiWidth >> 1);
                    else
                        iFrameSize += WrapperPro.FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(uiPostRowDummyPixels + uiPreRowDummyPixels) * uiWidth;

                    // Doubled in HDR mode, and always on the GSENSE4040, before binning divides
                    // it.
                    if (bHDR || FPRODEVICETYPE.GSENSE4040 == deviceType)
                        iFrameSize <<= 1;

                    // Binning divides the byte count by the product of the two factors; e.g. 2x2
                    // binning divides by 4.
                    iFrameSize /= uiXBin * uiYBin;
                }
                else
                {
                    // Other sensors add the dummy pixels to the row width and the reference rows
                    // to the height, then divide by binning. Example: 16-bit pixels, a 1000 by 500
                    // ROI, 8 dummy pixels and 4 reference rows give 16*1008*504/8 = 1016064 bytes,
                    // and 2x2 binning gives 254016.
                    iFrameSize = DoComputeFrameSizeFromPixelSize(uiPixelSize, roiWidth + uiPreRowDummyPixels + uiPostRowDummyPixels, roiHeight + uiRefTopRows + uiRefBottomRows);

                    iFrameSize /= uiXBin * uiYBin;

                    // On this path only the GSENSE6060 doubles for HDR, and it does so after
                    // binning.
                    if (FPRODEVICETYPE.GSENSE6060 == deviceType)
                    {
                        if (bHDR)
                            iFrameSize <<= 1;
                    }
                }

                // Metadata bytes are added once per frame and are not divided by binning.
                return (int)(iFrameSize + _camCap.MetaDataSize);
            }
        }

        /// <summary>
        /// Follows the same layout rules as ComputeFrameSize but counts pixels instead of bytes and
        /// adds no metadata; it also returns the row width including dummy pixels and the row count
        /// including reference rows. Both outputs are set before the HDR read, so they hold values
        /// even when that read makes the method return -1.
        /// </summary>
        public virtual int ComputeFrameSizePixels(out uint pTotalWidth, out uint pTotalHeight)
        {
            pTotalHeight = pTotalWidth = 0;

            if (_camDevice == null)
                return -1;

            lock (_mutexSync)
            {
                uint uiFrameSize;
                uint uiPreRowDummyPixels, uiPostRowDummyPixels;
                uint uiRefTopRows, uiRefBottomRows;
                uint uiXBin = 0, uiYBin = 0;
                uint totalHeight;


                var deviceType = (FPRODEVICETYPE)_camCap.DeviceType;

                (_, _, uint roiWidth, uint roiHeight, int result) = DoGetImageArea();

                if (result < 0)
                    return -1;

                (uiRefTopRows, uiRefBottomRows, result) = DoGetRefRows();

                if (result < 0)
                    return -1;

                (uiPreRowDummyPixels, uiPostRowDummyPixels, result) = DoGetDummyPixels();

                if (result < 0)
                    return -1;

                (uiXBin, uiYBin, result) = DoGetBinning();

                if (result < 0)
                    return -1;

                totalHeight = roiHeight + uiRefTopRows + uiRefBottomRows;
                pTotalWidth = roiWidth + uiPostRowDummyPixels + uiPreRowDummyPixels;
                pTotalHeight = totalHeight;

                var (bHDR, hdrResult) = DoGetHDRMode();

                if (hdrResult < 0) { return -1; }

                if (deviceType == FPRODEVICETYPE.GSENSE400
                    || deviceType == FPRODEVICETYPE.GSENSE4040)
                {
                    // Example GSENSE4040: a 2048 by 2048 ROI with no dummy pixels or reference
                    // rows gives 4194304, doubled to 8388608 because this sensor always doubles.
                    uiFrameSize = roiWidth * totalHeight;

                    if (FPRODEVICETYPE.GSENSE400 == deviceType)
                        uiFrameSize += (uiPostRowDummyPixels + uiPreRowDummyPixels) * (totalHeight >> 1);
                    else
                        uiFrameSize += (uiPostRowDummyPixels + uiPreRowDummyPixels) * totalHeight;

                    if (bHDR || FPRODEVICETYPE.GSENSE4040 == deviceType)
                        uiFrameSize <<= 1;

                    uiFrameSize /= uiXBin * uiYBin;
                }
                else
                {
                    uiFrameSize = (roiWidth + uiPreRowDummyPixels + uiPostRowDummyPixels) * (roiHeight + uiRefTopRows + uiRefBottomRows);

                    uiFrameSize /= uiXBin * uiYBin;

                    if (FPRODEVICETYPE.GSENSE6060 == deviceType)
                    {
                        if (bHDR)
                            uiFrameSize <<= 1;
                    }
                }

                return (int)uiFrameSize;
            }
        }

        /// <summary>
        /// Both factors start at 1 and stay 1 when no driver is open; a failed register read also
        /// yields 1 and 1 with -1 from DoGetBinning.
        /// </summary>
        public int GetBinning(out uint pXBin, out uint pYBin)
        {
            pXBin = 1;
            pYBin = 1;
            int retVal;
            lock (_mutexSync)
            {
                if (_camDevice == null) return -1;

                (pXBin, pYBin, retVal) = DoGetBinning();
            }

            return retVal;
        }

        /// <summary>
        /// capLength starts as the marshalled size of CAMERACAP, and CopyTo receives it by
        /// reference along with the struct to fill.
        /// </summary>
        public int GetDeviceCapabilities(out CAMERACAP caps, out uint capLength)
        {
            caps = new CAMERACAP();
            capLength = 0;

            lock (_mutexSync)
            {
                if (_camDevice == null)
                    return -1;

                capLength = (uint)Marshal.SizeOf(typeof(CAMERACAP));

                return _camCap.CopyTo(out caps, ref capLength);
            }
        }

        public (CAMERACAP caps, uint capLength, int retVal) GetDeviceCapabilities()
        {
            lock (_mutexSync)
            {
                if (_camDevice == null)
                    return (new CAMERACAP(), 0, -1);

                // Returns the capability struct and length that _camCap exposes, with 0 as the
                // result.
                var (caps, capLength) = _camCap.Caps;

                return (caps, capLength, 0);
            }
        }

        /// <summary>
        /// Returns the stored copy without locking or checking the driver, so before a successful
        /// open it gives a default value.
        /// </summary>
        public void GetDeviceInfo(out FPRODEVICEINFO pDevice) => pDevice = _devInfo;

        /// <summary>
        /// Picks the row scan time, reads the exposure in rows and converts it to nanoseconds, then
        /// reports bit 21 of FPGA register 0x09 as the immediate flag.
        /// </summary>
        int GetExposure(out ulong pExposureTime, out bool pImmediate)
        {
            pExposureTime = 0;
            pImmediate = true;

            lock (_mutexSync)
            {
                var rowScanTime = _camCap.RowScanTime;

                // Every branch, including the default, falls back to the same row scan time when
                // the capability reports 0.
                switch ((FPRODEVICETYPE)_camCap.DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;
                    case FPRODEVICETYPE.GSENSE4040:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;

                    default:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;
                }

                int iResult;

                (pExposureTime, iResult) = DoGetExposure(rowScanTime);

                if (iResult >= 0)
                {
                    uint uiValue;

                    (uiValue, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09);

                    // A failed read of register 0x09 leaves uiValue at 0, so pImmediate becomes
                    // false and the read's error is returned.
                    pImmediate = (uiValue & (1 << 21)) != 0;
                }

                return iResult;
            }
        }

        /// <summary>
        /// Reads FPGA register 0x0D, keeps the low 31 bits and multiplies by the default row scan
        /// time. Example: 1000 gives 10,260,000 ns.
        /// </summary>
        int GetFrameInterval(out ulong pFrameIntervalTime)
        {
            pFrameIntervalTime = 0;

            lock (_mutexSync)
            {
                (uint reg11, int iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0D);

                if (iResult < 0)
                    return iResult;

                reg11 &= 0x7fffffff;
                uint value = reg11;

                pFrameIntervalTime = (ulong)value * FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;

                return iResult;
            }

        }

        /// <summary>
        /// Returns 0 when no driver is open.
        /// </summary>
        public uint GetHostHardwareVersion()
        {
            lock (_mutexSync)
            {
                return _camDevice?.GetHostHardwareVersion() ?? 0;
            }
        }

        /// <summary>
        /// Polls the driver once; with no driver it returns -1 and false.
        /// </summary>
        public int IsCommandDataAvailable(out bool isAvailable)
        {
            lock (_mutexSync)
            {
                isAvailable = false;

                return _camDevice != null ? _camDevice.IsCommandDataAvailable(out isAvailable) : -1;
            }
        }

        public (bool isAvailable, int iResult) IsCommandDataAvailable()
        {
            lock (_mutexSync)
            {
                return _camDevice?.IsCommandDataAvailable() ?? (false, -1);
            }
        }

        /// <summary>
        /// Returns the start column, start row, width and height in that order, as DoGetImageArea
        /// decodes them from registers 0x34 and 0x35.
        /// </summary>
        int GetImageArea(out uint pColOffset, out uint pRowOffset, out uint pWidth, out uint pHeight)
        {
            pHeight = pWidth = pRowOffset = pColOffset = 0;

            int iResult;
            lock (_mutexSync)
            {
                if (_camDevice == null)
                    return -1;

                (pColOffset, pRowOffset, pWidth, pHeight, iResult) = DoGetImageArea();
            }

            return iResult;

        }

        /// <summary>
        /// Returns 10000 when no driver is open.
        /// </summary>
        public uint GetImagePipeTransferTimeout()
        {
            lock (_mutexSync)
            {
                return _camDevice?.GetImagePipeTransferTimeout() ?? 10000;
            }
        }

        int GetSensorReadoutConfiguration(FPROSENSREADCFG pReadCfg)
        {
            return 0;
        }

        public int IsFrameDataAvailable(out bool isAvailable)
        {
            lock (_mutexSync)
            {
                isAvailable = false;

                return _camDevice?.IsFrameDataAvailable(out isAvailable) ?? -1;
            }
        }

        public (bool isAvailable, int retVal) IsFrameDataAvailable()
        {
            lock (_mutexSync)
            {
                return _camDevice?.IsFrameDataAvailable() ?? (false, -1);
            }
        }

        /// <summary>
        /// Compares against the handle saved by OpenNewDevice; before any open that is 0.
        /// </summary>
        public bool IsHandle(int iDevHandle)
        {
            return iDevHandle == _devHandle;
        }

        int RecvResponse(byte[] pData, ref uint pLength)
        {
            lock (_mutexSync)
            {
                return _camDevice?.RecvResponse(pData, ref pLength) ?? -1;
            }
        }

        /// <summary>
        /// Pulses the FPGA image-path bits and then resets the host image channel; see
        /// DoResetImageDataPath.
        /// </summary>
        int ResetImageDataPath()
        {
            lock (_mutexSync)
            {
                return _camDevice == null ? -1 : DoResetImageDataPath();
            }
        }

        /// <summary>
        /// Signals waiters with Cancelled before resetting, so a thread blocked on the wait object
        /// is released, then runs the same endpoint reset used after opening.
        /// </summary>
        public int ImageCaptureAbort()
        {
            lock (_mutexSync)
            {
                if (_camDevice == null)
                    return -1;

                WaitObject?.Signal(EIOSSIGNAL.Cancelled);

                return DoResetImageDataEndpoint();
            }
        }

        /// <summary>
        /// Signals Ended, then in FPGA register 0x09 sets bit 11 and clears bit 0 (value 0x800
        /// under mask 0x801), leaving the other bits as they were.
        /// </summary>
        public int ImageCaptureEnd()
        {
            lock (_mutexSync)
            {
                if (_camDevice == null)
                    return -1;

                WaitObject?.Signal(EIOSSIGNAL.Ended);
                return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, 0x00000800, 0x00000801);
            }
        }

        /// <summary>
        /// Sets bit 0 of FPGA register 0x09; ImageCaptureStop clears it.
        /// </summary>
        public int ImageCaptureStart()
        {
            lock (_mutexSync)
            {
                return _camDevice == null ? -1 : DoImageCaptureStart();
            }
        }

        public int ImageCaptureStop()
        {
            lock (_mutexSync)
            {
                return _camDevice != null ? DoImageCaptureStop() : -1;
            }
        }

        /// <summary>
        /// Pairs that CapValidateBinning rejects return -1 without touching the register.
        /// </summary>
        public virtual int SetBinning(uint uiXBin, uint uiYBin)
        {
            lock (_mutexSync)
            {
                return CapValidateBinning(uiXBin, uiYBin) ? DoSetBinning(uiXBin, uiYBin) : -1;
            }
        }

        /// <summary>
        /// Converts nanoseconds to rows through DoSetExposure, then sets or clears bit 21 of FPGA
        /// register 0x09 for the immediate flag; the flag is written only when the exposure write
        /// succeeded.
        /// </summary>
        int SetExposure(ulong uiExposureTime, bool bImmediate)
        {
            lock (_mutexSync)
            {
                var rowScanTime = _camCap.RowScanTime;

                switch ((FPRODEVICETYPE)_camCap.DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;

                    case FPRODEVICETYPE.GSENSE4040:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;

                    default:
                        if (rowScanTime == 0)
                            rowScanTime = FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;
                        break;
                }

                var iResult = DoSetExposure(uiExposureTime, rowScanTime);

                if (iResult >= 0)
                {
                    uint uiBits = 0;

                    if (bImmediate)
                        uiBits = (uint)(1 << 21);

                    // The mask 1<<21 limits the read-modify-write to that single bit.
                    iResult = DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, uiBits, 1 << 21);
                }

                return iResult;
            }
        }
        int SetFrameInterval(ulong uiFrameIntervalTime)
        {
            lock (_mutexSync)
            {
                // The interval is turned into a count of default row scan times, the same unit
                // GetFrameInterval multiplies by when reading it back.
                uiFrameIntervalTime /= FLIUSBDEV_CAP_ROWSCANTIME_DEFAULT_NSECS;

                // The division truncates: 100000 ns becomes 9, which reads back as 92340 ns. The
                // mask 0x7fffffff keeps bit 31 of the register as it was.
                var uiValue = (uint)uiFrameIntervalTime;

                return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID,
                            0x0D, uiValue, 0x7fffffff);
            }
        }

        /// <summary>
        /// Range checks against the capability maxima and the register encoding happen in
        /// DoSetImageArea.
        /// </summary>
        public virtual int SetImageArea(uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight)
        {
            lock (_mutexSync)
            {
                return DoSetImageArea(uiColOffset, uiRowOffset, uiWidth, uiHeight);
            }
        }

        /// <summary>
        /// Sends SET MODEINFO with the mode index; if the change flips the HDR bit (bit 27 of FPGA
        /// register 0x0A), register 0x0F is halved when HDR turns on and doubled when it turns off,
        /// in line with DoGetExposure and DoSetExposure, which count HDR rows as double on the
        /// GSENSE4040.
        /// </summary>
        public virtual int SetMode(uint uiModeIndex)
        {
            var buffer = new byte[4];

            if (_camDevice == null)
                return (-1);

            lock (_mutexSync)
            {
                bool bOldHDR = false;

                // The HDR bit is read before the mode change so it can be compared afterwards; a
                // failed read counts as not HDR.
                var (uiValue, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

                if (iResult >= 0 && (uiValue & (1 << 27)) != 0)
                    bOldHDR = true;

                // Packet: byte 0 SET, byte 1 MODEINFO, bytes 2 to 5 the index; 6 of the 8 bytes
                // are sent.
                var cmd = Utils.MakeBuffer(8, new byte[] { FLIUSBDEV_CMD_SET, FLIUSBDEV_CMDPARAM_MODEINFO });

                Utils.Uint32ToBuf(uiModeIndex, cmd, 2, 4);

                // Room for a 4-byte reply; the reply content is not inspected.
                uiValue = 4;

                iResult = _camDevice.SendRecvCommand(cmd, 6, buffer, ref uiValue);

                if (iResult < 0)
                    return (iResult);

                bool bNewHDR = false;

                (uiValue, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

                if (iResult >= 0 && (uiValue & (1 << 27)) != 0)
                    bNewHDR = true;

                // Example: register 0x0F holds 1000 and the new mode turns HDR on, so 500 is
                // written back.
                if (bOldHDR != bNewHDR)
                {
                    (uiValue, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0F);

                    if (iResult >= 0)
                    {
                        if (bNewHDR)
                        {
                            uiValue >>= 1;
                        }
                        else
                        {
                            uiValue <<= 1;
                        }

                        iResult = DoWriteDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0F, uiValue);
                    }
                }

                return (iResult);
            }
        }

        public virtual int SetSensorReadoutConfiguration(FPROSENSREADCFG eReadCfg)
        {
            return 0;
        }

        /// <summary>
        /// Bit 1 of FPGA register 0x0C enables the test image and bit 2 selects the contiguous
        /// scrolling gradient; the mask 0x06 leaves all other bits alone, so disabling with any
        /// other format clears both bits.
        /// </summary>
        public virtual int SetTestImageEnable(bool bEnable, FPROTESTIMAGETYPE eFormat)
        {
            uint uiValue = 0;

            if (bEnable)
                uiValue |= 2;

            if (FPROTESTIMAGETYPE.eTIT_SCROLLING_GRADIENT_CONTIGUOUS == eFormat)
                uiValue |= 4;

            return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0C, uiValue, 0x06);

        }

        public int ResetImageDataEndpoint()
        {
            lock (_mutexSync)
            {
                return _camDevice != null ? DoResetImageDataEndpoint() : -1;
            }
        }

        /// <summary>
        /// Takes only the image-receive mutex, not _mutexSync, so register commands can run while
        /// image data is being read.
        /// </summary>
        public int RecvImageData(byte[] pData, ref uint pLength)
        {
            using (new MutexUse(_mutexImageRecv))
            {
                if (_camDevice != null)
                    return _camDevice.RecvImageData(pData, ref pLength);
            }

            return -1;
        }

        /// <summary>
        /// Returns -1 for null data or when no driver is open.
        /// </summary>
        public int SendCommand(byte[] pData, uint uiLength)
        {
            lock (_mutexSync)
            {
                if (pData != null && _camDevice != null)
                    return _camDevice.SendCommand(pData, uiLength);
            }

            return -1;
        }

        /// <summary>
        /// Sends, then waits up to 5000 ms for the reply; see DoSendRecvCommand.
        /// </summary>
        public int SendRecvCommand(byte[] pTxData, uint uiTxLength, byte[] pRxData, ref uint pRxLength)
        {
            lock (_mutexSync)
            {
                return DoSendRecvCommand(pTxData, uiTxLength, pRxData, ref pRxLength);
            }
        }

        /// <summary>
        /// Reads one byte from the 8051 controller and returns it in the low 8 bits of pValue; with
        /// no driver it returns -1 and 0.
        /// </summary>
        public int Read8051Reg(uint uiReg, out uint pValue)
        {
            pValue = 0;

            lock (_mutexSync)
            {
                if (_camDevice != null)
                    return DoRead8051Reg(uiReg, out pValue);
            }

            return -1;
        }

        public (uint value, int retVal) Read8051Reg(uint uiReg)
        {
            lock (_mutexSync)
            {
                return _camDevice != null ? DoRead8051Reg(uiReg) : (0, -1);
            }
        }

        /// <summary>
        /// Reads two consecutive 8051 registers as a signed 8.8 fixed-point value, uiReg+1 as the
        /// high byte and uiReg as the low byte. Example: uiReg gives 0x80 and uiReg+1 gives 0x19,
        /// so temp = 0x1980 = 6528 and 6528/256 = 25.5.
        /// </summary>
        public int Read8051Temperature(uint uiReg, out double pValue)
        {
            uint lsb = 0;
            var iResult = -1;

            pValue = 0;

            lock (_mutexSync)
            {
                if (_camDevice != null)
                {
                    iResult = DoRead8051Reg(uiReg, out var msb);
                    if (iResult >= 0)
                    {
                        // The second read runs only when the first succeeded, and pValue stays 0
                        // unless both succeed.
                        iResult = DoRead8051Reg(uiReg + 1, out lsb);
                    }

                    if (iResult >= 0)
                    {
                        uint temp = lsb << 8;

                        // Sign-extends from bit 7 of the high byte: 0xFF then 0x00 give
                        // 0xFFFFFF00, which is -256, so -1.0.
                        if (((lsb & 0x80) != 0))
                            temp |= 0xFFFF0000;

                        temp |= msb & 0xFF;

                        pValue = ((int)temp) / 256.0;
                    }
                }
            }

            return iResult;
        }

        /// <summary>
        /// Uses the same 8.8 decoding as Read8051Temperature but takes uiReg as the high byte and
        /// uiReg+1 as the low byte. Example: 0x01 then 0x40 give 0x0140 = 320, so 1.25.
        /// </summary>
        public int Read8051Word16(uint uiReg, out double pValue)
        {
            var iResult = -1;

            pValue = 0;

            lock (_mutexSync)
            {
                if (_camDevice != null)
                {
                    iResult = DoRead8051Reg(uiReg, out var msb);

                    uint lsb = 0;

                    if (iResult >= 0)
                    {
                        iResult = DoRead8051Reg(uiReg + 1, out lsb);
                    }

                    if (iResult >= 0)
                    {
                        uint temp = msb << 8;

                        if (((msb & 0x80) != 0))
                            temp |= 0xFFFF0000;

                        temp |= lsb & 0xFF;

                        pValue = ((int)temp) / 256.0;
                    }
                }
            }

            return iResult;
        }

        /// <summary>
        /// Runs the given write under the lock only when a driver is open, otherwise returns -1.
        /// </summary>
        private int WriteRegister(Func<uint, uint, int> action, uint reg, uint value)
        {
            lock (_mutexSync)
            {
                return _camDevice != null ? action(reg, value) : -1;
            }
        }

        /// <summary>
        /// One byte of data is sent, so bits above bit 7 of value are dropped.
        /// </summary>
        public int Write8051Reg(uint reg, uint value)
            => WriteRegister(DoWrite8051Reg, reg, value);

        public int ReadFpgaReg(uint uiReg, out uint pValue)
        {
            pValue = 0;

            lock (_mutexSync)
            {
                if (_camDevice != null)
                    return DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg, out pValue);
            }

            return -1;
        }

        public (uint value, int retVal) ReadFpgaReg(uint uiReg)
        {
            lock (_mutexSync)
            {
                return _camDevice != null
                   ? DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg)
                   : (0, -1);
            }
        }

        /// <summary>
        /// Only the bits set in uiMask change; a mask of 0xFFFFFFFF writes uiValue directly without
        /// a read.
        /// </summary>
        public int RMWFpgaReg(uint uiReg, uint uiValue, uint uiMask)
        {
            lock (_mutexSync)
            {
                if (_camDevice != null)
                    return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg, uiValue, uiMask);

                return -1;
            }
        }

        public int WriteFpgaReg(uint uiReg, uint uiValue)
        {
            lock (_mutexSync)
            {
                if (_camDevice != null)
                    return DoWriteDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg, uiValue);

                return -1;
            }
        }

        /// <summary>
        /// Sets uiBits in an FPGA register and then clears them to form a pulse, calling
        /// WaitForDeviceI2CComplete(1000) before each step. Registers above 255 are rejected
        /// because only one byte of the register number is sent. The set step's result is not
        /// checked; only the clear step's result is returned.
        /// </summary>
        public int ToggleRegisterBits(uint uiReg, uint uiBits)
        {
            lock (_mutexSync)
            {
                if (_camDevice == null || uiReg > 255)
                    return -1;

                _camDevice.WaitForDeviceI2CComplete(1000);

                DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg, uiBits, uiBits);

                _camDevice.WaitForDeviceI2CComplete(1000);

                // ~uiBits masked by uiBits is 0, so this clears exactly those bits.
                return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, uiReg, ~uiBits, uiBits);
            }

        }
        /// <summary>
        /// Returns the real buffer length, which can exceed uiBytes. Example: a call with 512 and
        /// then one with 128 both return 512.
        /// </summary>
        public int SetResponseBufferSize(uint uiBytes)
        {
            lock (_mutexSync)
            {
                if (_responseBuffer == null || uiBytes > _responseBuffer.Length)
                {
                    _responseBuffer = new byte[uiBytes];
                }
                // Zeroes the whole array on every call, including when the existing buffer is
                // kept.
                Array.Clear(_responseBuffer, 0, _responseBuffer.Length);

                return _responseBuffer.Length;
            }
        }

        /// <summary>
        /// These read the parsed capability block without taking the lock.
        /// </summary>
        public uint CapGetDeviceType => _camCap.DeviceType;
        public uint CapGetRowScanTime => _camCap.RowScanTime;
        public uint CapGetMaxImageHeight => _camCap.MaxImageHeight;
        public uint CapGetMaxImageWidth => _camCap.MaxImageWidth;
        public uint CapGetBinningTableSize => _camCap.BinningTableSize;
        public byte[] CapGetBinningTableBuffer => _camCap.BinningBuffer;

        public bool CapValidateBinning(uint uiXBin, uint uiYBin) => _camCap.CapValidateBinning(uiXBin, uiYBin);

        /// <summary>
        /// Returns 0 when no gain tables are loaded.
        /// </summary>
        public uint GetGainSettingsNum(GainTable eTable) => _gainTables?.GetNumEntries(eTable) ?? 0;

        /// <summary>
        /// Returns -1 with an empty array when no gain tables are loaded; otherwise the table
        /// object fills pTable.
        /// </summary>
        public int GetGainTable(GainTable eTable, out GainValue[] pTable)
        {
            pTable = new GainValue[0];
            if (_gainTables != null)
                return _gainTables.GetTable(eTable, out pTable, true);

            return -1;
        }

        public int GetGainTable(GainTable eTable, GainValue[] pTable, uint uiSize)
        {
            if (_gainTables != null)
                return _gainTables.GetTable(eTable, pTable, uiSize, true);

            return -1;
        }

        /// <summary>
        /// Returns 0 with all outputs 0 when no gain tables are loaded, unlike GetGainTable, which
        /// returns -1.
        /// </summary>
        public int MapGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            pMask = pShift = pReg = 0;
            if (_gainTables != null)
                return _gainTables.GetGainRegs(eTable, out pReg, out pShift, out pMask);

            return 0;
        }

        /// <summary>
        /// Builds a temporary gain-table object for the given device type, so it needs no open
        /// device.
        /// </summary>
        public static int MapGainRegsByDeviceType(FPRODEVICETYPE eDevType, GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            pMask = pShift = pReg = 0;
            var gainTables = CDeviceGainTablesFactory.Create(eDevType);

            if (gainTables != null)
                return gainTables.GetGainRegs(eTable, out pReg, out pShift, out pMask);

            return 0;
        }

        public bool DeviceReserve() => _mutexReserved.LockNoWait();

        public bool DeviceRelease() => _mutexReserved.Unlock();

        /// <summary>
        /// Null when no driver is open; ImageCaptureAbort and ImageCaptureEnd signal through it.
        /// </summary>
        public IOSWaitObject WaitObject => _camDevice?.GetWaitObject;

        /// <summary>
        /// Converts a pixel count at uiPixelSize bits each into bytes, rounding up when the bit
        /// total is not a multiple of 8. Example: 12 bits over 3 by 1 pixels is 36 bits, 36+8 = 44,
        /// and 44/8 = 5 bytes.
        /// </summary>
        protected static uint DoComputeFrameSizeFromPixelSize(uint uiPixelSize, uint uiWidth, uint uiHeight)
        {
            var uiResult = uiPixelSize * uiWidth * uiHeight;

            if ((uiResult % 8) != 0)
                uiResult += 8;

            return uiResult / 8;
        }

        /// <summary>
        /// X binning is bits 19 to 22 and Y binning is bits 23 to 26 of FPGA register 0x0A.
        /// Example: 0x01100000 gives X=2 and Y=2. A failed read returns 1, 1 and -1.
        /// </summary>
        protected virtual (uint binX, uint binY, int iResult) DoGetBinning()
        {
            var (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

            if (iResult >= 0)
            {
                return ((uiRegVal & 0x00780000) >> 19, (uiRegVal & 0x07800000) >> 23, iResult);
            }

            return (1, 1, -1);
        }

        /// <summary>
        /// On the GSENSE400 and GSENSE4040 there are no pre-row dummy pixels, and post-row pixels
        /// count only when bit 8 of FPGA register 0x0A is set; other types take both counts from
        /// the capabilities with result 0 and read no register.
        /// </summary>
        protected virtual (uint iPreRowDummyPixels, uint uiPostRowDummyPixels, int iResult) DoGetDummyPixels()
        {
            switch ((FPRODEVICETYPE)_camCap.DeviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                case FPRODEVICETYPE.GSENSE4040:
                    var (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

                    if (iResult >= 0 && (uiRegVal & (1 << 8)) != 0)
                    {
                        return (0, _camCap.PostRowDummyPixels, iResult);
                    }
                    else
                    {
                        return (0, 0, iResult);
                    }

                default:
                    return (_camCap.PreRowDummyPixels, _camCap.PostRowDummyPixels, 0);
            }
        }

        /// <summary>
        /// Only the four GSENSE types listed read bit 27 of FPGA register 0x0A; any other type is
        /// reported as not HDR with result 0 and no register access.
        /// </summary>
        private (bool hdrResult,int retVal) DoGetHDRMode()
        {
            switch ((FPRODEVICETYPE)_camCap.DeviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                case FPRODEVICETYPE.GSENSE2020:
                case FPRODEVICETYPE.GSENSE4040:
                case FPRODEVICETYPE.GSENSE6060:
                    var (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

                    if (iResult >= 0 && (uiRegVal & (1 << 27)) != 0)
                    {
                        return (true, iResult);
                    }

                    return (false, iResult);
            }


            return (false, 0);
        }
        /// <summary>
        /// Register 0x34 holds the start column in bits 0 to 13 and the start row in bits 14 to 27;
        /// register 0x35 holds the last column and row in the same layout. The first two returned
        /// fields are those start values, and the sizes are last minus start plus one. Example:
        /// 0x34 = 0 and 0x35 = 1023 | 767&lt;&lt;14 give 1024 by 768.
        /// </summary>
        protected (uint width, uint height, uint roiWidth, uint roiHeight, int iResult) DoGetImageArea()
        {
            var (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_ADC_5);

            uint uiRegVal2;

            if (iResult < 0)
                return (0, 0, 0, 0, -1);

            (uiRegVal2, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x35);

            if (iResult < 0)
                return ((0, 0, 0, 0, -1));

            var pWidth = uiRegVal & 0x3FFF;
            var pHeight = (uiRegVal >> 14) & 0x3FFF;

            var pRoiWidth = ((uiRegVal2 & 0x3FFF) - pWidth + 1);
            var pROiHeight = (((uiRegVal2 >> 14) & 0x3FFF) - pHeight + 1);

            return (pWidth, pHeight, pRoiWidth, pROiHeight, iResult);
        }

        /// <summary>
        /// Bits 0 to 3 of FPGA register 0x0A hold the pixel size minus one, so 0xB means 12 bits;
        /// on the GSENSE4040 the answer is 12 whenever the read succeeds.
        /// </summary>
        protected (uint pixelSize, int iResult) DoGetPixelSize()
        {
            var (value, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU);

            if (iResult < 0)
            {
                return (0, iResult);
            }

            if (_camCap.DeviceType == (uint)FPRODEVICETYPE.GSENSE4040)
            {
                return (12, iResult);
            }

            return ((value & 0xF) + 1, iResult);
        }

        /// <summary>
        /// Top reference rows are bits 0 to 11 and bottom rows are bits 12 to 23 of FPGA register
        /// 0xA2; the register is read once for each field.
        /// </summary>
        protected (uint refTopRows, uint refBottomRows, int iResult) DoGetRefRows()
        {
            var (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0xA2);

            if (iResult < 0)
                return (0, 0, iResult);

            var uiRefTopRows = uiRegVal & 0xFFF;

            (uiRegVal, iResult) = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0xA2);

            if (iResult < 0)
                return (uiRefTopRows, 0, iResult);

            var uiRefBottomRows = (uiRegVal & 0xFFF000) >> 12;

            return (uiRefTopRows, uiRefBottomRows, iResult);
        }

        /// <summary>
        /// Sets bit 0 of FPGA register 0x09 under a single-bit mask.
        /// </summary>
        int DoImageCaptureStart()
        {
            uint uiRegValue = 1;
            uiRegValue |= 1;
            return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, uiRegValue, 0x0001);
        }

        /// <summary>
        /// Clears only bit 0 of FPGA register 0x09.
        /// </summary>
        int DoImageCaptureStop()
        {
            uint uiRegValue = 0;
            uiRegValue &= 0xfffffffe;
            return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, uiRegValue, 0x0001);
        }

        /// <summary>
        /// Exposure in nanoseconds is register 0x0F times the row scan time, doubled on the
        /// GSENSE4040 when the HDR bit of register 0x0A is set. Example: 1000 at 10260 ns is
        /// 10,260,000 ns, or 20,520,000 ns with HDR on a GSENSE4040.
        /// </summary>
        private (ulong uiExposure, int iResult) DoGetExposure(ulong uiRowScanTime)
        {
            uint uiValue;
            var iResult = 0;
            ulong uiExposureTime = 0;

            if (FPRODEVICETYPE.GSENSE4040 == (FPRODEVICETYPE)_camCap.DeviceType)
            {
                iResult = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID,
                    FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU, out uiValue);

                if (iResult >= 0)
                {
                    var hdr = ((uiValue & (1 << 27)) == (1 << 27));
                    iResult = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID,
                        0x0F, out uiValue);

                    if (iResult >= 0)
                    {
                        uiExposureTime = uiValue * uiRowScanTime;
                        if (hdr)
                        {
                            uiExposureTime <<= 1;
                        }
                    }
                }
            }
            else
            {
                // A failed read leaves uiValue at 0, so the exposure is 0 and the error is
                // returned with it.
                iResult = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0F, out uiValue);
                uiExposureTime = uiValue * uiRowScanTime;

            }

            return (uiExposureTime, iResult);
        }

        /// <summary>
        /// Packs X into bits 19 to 22 and Y into bits 23 to 26, so factors above 15 lose their
        /// upper bits to the masks; the mask 0xFF&lt;&lt;19 covers bits 19 to 26, so both fields
        /// are replaced in one write.
        /// </summary>
        private int DoSetBinning(uint uiXBin, uint uiYBin)
        {
            uint uiRegValue = (uiXBin << 19) & 0x00780000;
            uiRegValue |= (uiYBin << 23) & 0x07800000;

            return DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU, uiRegValue, (0xFFu << 19));
        }

        /// <summary>
        /// Divides the nanosecond time by the row scan time, halving it again for HDR on the
        /// GSENSE4040, and writes at least 2 to register 0x0F. Example: 15000 ns at 10260 ns per
        /// row gives 1, which is raised to 2.
        /// </summary>
        private int DoSetExposure(ulong uiExposureTime, ulong uiRowScanTime)
        {
            uint uiValue;
            int iResult = 0;

            if ((FPRODEVICETYPE)_camCap.DeviceType == FPRODEVICETYPE.GSENSE4040)
            {
                iResult = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID,
                FPRO_I2C_8051_REG_TEMP_SETPOINT_ADU, out uiValue);

                if (iResult >= 0)
                {
                    var hdr = ((uiValue & (1 << 27)) == (1 << 27));
                    uiExposureTime /= uiRowScanTime;
                    if (hdr)
                    {
                        uiExposureTime >>= 1;
                    }
                    // The cast keeps the low 32 bits of the row count.
                    uiValue = (uint)uiExposureTime;
                }
            }
            else
            {
                uiValue = (uint)(uiExposureTime / uiRowScanTime);
            }

            if (iResult >= 0)
            {
                if (uiValue < 2)
                    uiValue = 2;

                iResult = DoWriteDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x0F, uiValue);
            }

            return iResult;
        }

        /// <summary>
        /// Checks that the area fits inside the capability maxima, then writes the start column and
        /// row to register 0x34 and the last column and row to 0x35, row from bit 14. Example:
        /// offset 100,50 with size 200 by 100 writes 100|50&lt;&lt;14 and 299|149&lt;&lt;14. Input
        /// outside the maxima returns -1 with no write.
        /// </summary>
        protected int DoSetImageArea(uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight)
        {
            uint uiRegValue1 = 0;
            uint uiRegValue2 = 0;
            int iResult = -1;

            uint uiMaxWidthPixels = _camCap.MaxImageWidth;
            uint uiMaxHeightPixels = _camCap.MaxImageHeight;

            if ((uiColOffset <= uiMaxWidthPixels) && (uiWidth <= uiMaxWidthPixels) &&
                (uiRowOffset <= uiMaxHeightPixels) && (uiHeight <= uiMaxHeightPixels) &&
                (uiColOffset + uiWidth <= uiMaxWidthPixels) &&
                (uiRowOffset + uiHeight <= uiMaxHeightPixels))
            {
                // The end register holds the last pixel rather than one past it, so the sizes drop
                // by one before being added to the offsets.
                uiWidth--;
                uiHeight--;
                uiRegValue1 = uiColOffset;
                uiRegValue1 |= uiRowOffset << 14;

                uiRegValue2 = uiColOffset + uiWidth;
                uiRegValue2 |= (uiRowOffset + uiHeight) << 14;

                iResult = 0;
            }

            if (iResult >= 0)
            {
                // The start register is written first; if that write fails, register 0x35 is not
                // written.
                iResult = DoWriteDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, FPRO_I2C_8051_REG_ADC_5, uiRegValue1);
                if (iResult >= 0)
                {
                    iResult = DoWriteDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x35, uiRegValue2);
                }
            }

            return iResult;
        }

        /// <summary>
        /// Sends three bytes, the 8051 read address (0xC5), then the register high and low bytes,
        /// polls for up to 2000 ms and receives a single byte.
        /// </summary>
        private int DoRead8051Reg(uint uiReg, out uint pValue)
        {
            pValue = 0;

            var iValue = DEVICE_ID_TO_I2CREAD(FPRO_I2C_8051_DEVICE_ID);

            byte[] buffer1 = new byte[] { (byte)iValue, (byte)((uiReg >> 8) & 0xFF), (byte)(uiReg & 0xFF), 0 },
                   buffer2 = new byte[4];

            if (_camDevice.SendCommand(buffer1, 3) < 0)
                return -1;

            var tickCount = DateTime.Now;
            var responseReceived = false;
            var result = 0;
            var uiRxLength = 1u;

            // Polling stops on a reply, on a poll error or after 2000 ms; an error or a timeout
            // leaves responseReceived false, so -1 is returned.
            while (!responseReceived && ((DateTime.Now - tickCount).TotalMilliseconds < 2000) && result >= 0)
            {
                result = _camDevice.IsCommandDataAvailable(out responseReceived);
            }

            if (!responseReceived)
                return -1;

            result = _camDevice.RecvResponse(buffer2, ref uiRxLength);

            if (result >= 0)
            {
                pValue = (uint)(buffer2[0] & 0xFF);
            }

            return result;
        }

        /// <summary>
        /// Same exchange as the out form, but a failed receive returns 0 and -1 instead of the
        /// driver's result.
        /// </summary>
        private (uint value, int result) DoRead8051Reg(uint uiReg)
        {
            var iValue = DEVICE_ID_TO_I2CREAD(FPRO_I2C_8051_DEVICE_ID);

            byte[] buffer1 = new byte[] { (byte)iValue, (byte)((uiReg >> 8) & 0xFF), (byte)(uiReg & 0xFF), 0 },
                buffer2 = new byte[4];

            if (_camDevice.SendCommand(buffer1, 3) < 0)
                return (0, -1);

            var tickCount = DateTime.Now;
            var responseReceived = false;
            var result = 0;

            while (!responseReceived && ((DateTime.Now - tickCount).TotalMilliseconds < 2000) && result >= 0)
            {
                result = _camDevice.IsCommandDataAvailable(out responseReceived);
            }

            if (!responseReceived)
                return (0, -1);

            uint uiRxLength = 1;

            result = _camDevice.RecvResponse(buffer2, ref uiRxLength);

            if (result >= 0)
            {
                return ((uint)(buffer2[0] & 0xFF), result);
            }

            return (0, -1);
        }

        /// <summary>
        /// Sends the write address, the register number high byte first, and the low byte of the
        /// value; 4 of the 8 bytes go out and no reply is awaited.
        /// </summary>
        private int DoWrite8051Reg(uint uiReg, uint uiValue)
        {
            var iValue = DEVICE_ID_TO_I2CWRITE(FPRO_I2C_8051_DEVICE_ID);

            byte[] buffer = new byte[] { (byte)iValue, (byte)((uiReg >> 8) & 0xFF), (byte)(uiReg & 0xFF), (byte)uiValue, 0, 0, 0, 0 };

            return _camDevice.SendCommand(buffer, 4);
        }

        /// <summary>
        /// Sends the read address and one register byte, so only the low 8 bits of uiReg reach the
        /// device, then polls up to 2000 ms and receives 4 bytes decoded by BufToUint32. A send
        /// failure returns -1 with value 0.
        /// </summary>
        private int DoReadDeviceReg(uint uiDeviceId, uint uiReg, out uint value)
        {
            int iResult = -1;

            Utils.FPRODebug_Trace($"ENTERED: uiReg= {uiReg}", "DoReadDeviceReg");

            var uiValue = Utils.MakeBuffer(4, new byte[]
                { (byte)DEVICE_ID_TO_I2CREAD(uiDeviceId), (byte)uiReg });

            value = 0;

            uint uiRxLength = 4;

            if (_camDevice.SendCommand(uiValue, 2) >= 0)
            {
                Stopwatch watch = Stopwatch.StartNew();

                var responseReceived = false;
                iResult = 0;
                while (!responseReceived && (watch.ElapsedMilliseconds < 2000) && iResult >= 0)
                {
                    (responseReceived, iResult) = _camDevice.IsCommandDataAvailable();
                }

                if (responseReceived)
                {

                    byte[] val = new byte[4];
                    iResult = _camDevice.RecvResponse(val, ref uiRxLength);

                    if (iResult >= 0)
                    {
                        // Decoded with the same BufToUint32 call as the tuple overload, so both
                        // forms give the same value for the same reply.
                        value = Utils.BufToUint32(val, 0, false);
                    }
                }
                else
                {
                    iResult = -1;
                }
            }

            Utils.FPRODebug_Trace($"LEAVING: pValue= 0x{value:x8}, iResult= {iResult}", "DoReadDeviceReg");

            return iResult;
        }
        /// <summary>
        /// Same exchange as the out form but waits up to 6000 ms, logs a timeout and records the
        /// value read in the debug trace.
        /// </summary>
        protected (uint value, int iResult) DoReadDeviceReg(uint uiDeviceId, uint uiReg)
        {
            using (var debugTrace = new Utils.DebugTraceB(new[] { "Value" }, "uiReg", uiReg, "DoReadDeviceReg"))
            {
                var iResult = -1;

                var uiValue = Utils.MakeBuffer(4, new byte[]
                    { (byte)DEVICE_ID_TO_I2CREAD(uiDeviceId), (byte)uiReg });

                uint value = 0;

                if (_camDevice.SendCommand(uiValue, 2) >= 0)
                {
                    Stopwatch watch = Stopwatch.StartNew();

                    var responseReceived = false;
                    iResult = 0;
                    while (!responseReceived && (watch.ElapsedMilliseconds < 6000) && iResult >= 0)
                    {
                        (responseReceived, iResult) = _camDevice.IsCommandDataAvailable();
                    }

                    if (responseReceived)
                    {

                        byte[] val = new byte[4];

                        uint uiRxLength = 4u;

                        iResult = _camDevice.RecvResponse(val, ref uiRxLength);

                        if (iResult >= 0)
                        {
                            value = Utils.BufToUint32(val, 0, false);
                        }
                    }
                    else
                    {
                        Utils.FPRODebug_Error("Read Timed Out!!!", "DoReadDeviceReg");
                        iResult = -1;
                    }

                }

                debugTrace.Values = new object[] { value };

                return (value, iResult);
            }
        }



        /// <summary>
        /// The packet is the write address, the register byte, then the value most significant byte
        /// first; 6 bytes are sent and no reply is awaited. Example: 0x12345678 to FPGA register
        /// 0x0F sends 0x62 0x0F 0x12 0x34 0x56 0x78.
        /// </summary>
        protected int DoWriteDeviceReg(uint uiDeviceId, uint uiReg, uint uiValue)
        {
            using (var debugTrace = new Utils.DebugTraceB("uiReg", uiReg, "uiValue", uiValue, "DoWriteDeviceReg"))
            {
                var buffer = new byte[] { (byte)DEVICE_ID_TO_I2CWRITE(uiDeviceId), (byte)uiReg, (byte)(uiValue >> 24), (byte)((uiValue >> 16) & 0xFF), (byte)((uiValue >> 8) & 0xFF), (byte)(uiValue & 0xFF), 0, 0 };

                return debugTrace.Result = _camDevice.SendCommand(buffer, 6);
            }
        }

        /// <summary>
        /// In register 0x09 under mask 0x9 it sets bit 3 and clears bit 0, waits 30 ms, clears
        /// both, waits 50 ms, then resets the host image channel; only that last step's result is
        /// returned.
        /// </summary>
        private int DoResetImageDataPath()
        {
            Utils.FPRODebug_Trace($"ENTERED...", "DoResetImageDataPath");

            DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, 0x8, 0x9);

            Thread.Sleep(30);

            DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, 0x0, 0x9);

            Thread.Sleep(50);

            var iResult = _camDevice.ResetImageChannelHardware();

            Utils.FPRODebug_Trace($"LEAVING: iResult= {iResult}", "DoResetImageDataPath");

            return iResult;
        }

        /// <summary>
        /// Reads the capability length, sizes the buffer, reads and parses the block, reads the
        /// binning table when its size is nonzero, creates gain tables for the reported device type
        /// and finally reads FPGA register 0x00 into _fpgaVersion. A failure skips the later device
        /// reads, but gain tables are still built from the device type _camCap holds; having no
        /// tables for that type makes the call fail.
        /// </summary>
        private int GetCameraCapabilities()
        {
            var buffer = new byte[4]; /* Size of a uint32 */
            _camCapSize = 0;

            var uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_CAPABILITIES_SIZE });

            uint uiLength = 4;

            var iResult = DoSendRecvCommand(uiValue, 2, buffer, ref uiLength);

            if (iResult >= 0)
            {
                // The reply to the size request is the capability block length in bytes, which is
                // used next as the receive length.
                uiLength = Utils.BufToUint32(buffer, 0);

                Utils.FPRODebug_Debug($"Got capabilities length {uiLength}.", "GetCameraCapabilities");

                // Goes on only if the buffer could be made at least the reported length.
                if (_camCap.SetCapBufferSize(uiLength) >= uiLength)
                {
                    uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_CAPABILITIES });
                    iResult = DoSendRecvCommand(uiValue, 2, _camCap.CapBuffer, ref uiLength);

                    if (iResult >= 0)
                    {
                        _camCapSize = (uint)_camCap.ParseBuffer(uiLength);
                    }
                    else
                    {
                        Utils.FPRODebug_Error($"SendRecv on get capabilities of length {uiLength}.",
                           "GetCameraCapabilities");
                    }
                }
                else
                {
                    iResult = -1;
                    Utils.FPRODebug_Error($"Setting cap buffer to {uiLength}?", "GetCameraCapabilities");
                }
            }

            if (iResult >= 0)
            {
                // A binning table size of 0 means there is no table to fetch, which is not treated
                // as an error.
                if (_camCap.SetBinningTableBufferSize() > 0)
                {
                    uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_BINNING_TABLE });
                    uiLength = _camCap.BinningTableSize;

                    iResult = DoSendRecvCommand(uiValue, 2, _camCap.BinningBuffer, ref uiLength);
                    if (iResult < 0)
                    {
                        Utils.FPRODebug_Error("Obtaining Binning Table?", "GetCameraCapabilities");
                    }
                }
            }
            else
            {
                Utils.FPRODebug_Error("Obtaining capabilities?", "GetCameraCapabilities");
            }

            // Built even after an earlier failure, so the gain methods work from whatever device
            // type was parsed.
            _gainTables = CDeviceGainTablesFactory.Create((FPRODEVICETYPE)_camCap.DeviceType);

            if (_gainTables != null)
            {
                _camCap.CapAdjustGainTableSize(_gainTables);
            }
            else
            {
                Utils.FPRODebug_Error($"Unable to create gain tables for device type 0x{_camCap.DeviceType:X8}. Is it supported?", "GetCameraCapabilities");
                iResult = -1;
            }

            if (iResult >= 0)
            {
                // Reading the FPGA version last means it is skipped if any earlier step failed.
                iResult = DoReadDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x00, out _fpgaVersion);
            }

            Utils.FPRODebug_Trace($"LEAVING: iResult= {iResult}", "GetCameraCapabilities");

            return iResult;
        }

        /// <summary>
        /// Opens a listed device on a temporary driver, runs GetCamFriendlyName and
        /// GetCamSerialNumber, logs the host hardware status and closes it. A failed status read is
        /// only logged. Early failures return before CloseDevice, and the using block still
        /// disposes the driver.
        /// </summary>
        private static int GetCamDeviceInfo(ref FPRODEVICEINFO deviceInfo)
        {
            using (var device = CCamDriverInterfaceFactory.Create(deviceInfo.eConnType))
            {
                if (device.OpenNewDevice(ref deviceInfo, 0) == false)
                {
                    Utils.FPRODebug_Error($"Unable to open device {deviceInfo.cDevicePath}.", "GetCamDeviceInfo");
                    return -1;
                }

                int iResult = GetCamFriendlyName(device, deviceInfo.cFriendlyName, FPRO_CMD_RESPONSE_BUFFER_SIZE_DEFAULT);

                if (iResult < 0)
                {
                    Utils.FPRODebug_Error($"Unable to retrieve Friendly Name for device {deviceInfo.cDevicePath}.", "GetCamDeviceInfo");
                    return iResult;
                }

                iResult = GetCamSerialNumber(device, deviceInfo.cSerialNo, FPRO_CMD_RESPONSE_BUFFER_SIZE_DEFAULT);

                if (iResult < 0)
                {
                    Utils.FPRODebug_Error($"Unable to retrieve Serial Number for device {deviceInfo.cDevicePath}.", "GetCamDeviceInfo");
                    return iResult;
                }

                var hostHardwareResult = device.GetHostHardwareStatus(out var uiStatus);

                if (hostHardwareResult >= 0)
                {
                    Utils.FPRODebug_Trace($"Hardware Status= 0x{uiStatus:x}.", "GetCamDeviceInfo");
                }
                else
                {
                    Utils.FPRODebug_Error($"Unable to retrieve host hardware status.", "GetCamDeviceInfo");
                }



                device.CloseDevice();

                return iResult;
            }

        }

        /// <summary>
        /// Requests the friendly-name length and returns -1 when it exceeds uiMaxLen or the request
        /// fails; the result is that of the length request.
        /// </summary>
        private static int GetCamFriendlyName(ICamDriverInterface device, string pName, uint uiMaxLen)
        {
            byte[] buffer = new byte[4]; /* Size of a uint32 */
            var uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_FRIENDLY_NAME_LENGTH });

            uint uiLength = 4;

            Utils.FPRODebug_Trace($"Getting Friendly Name Length (uiRxLength= {uiLength})", "GetCamFriendlyName");

            int iResult = device.SendRecvCommand(uiValue, 2, buffer, ref uiLength);

            if (iResult >= 0)
            {
                var uiRequiredBufferSize = Utils.BufToUint32(buffer);

                Utils.FPRODebug_Trace($"Got Friendly Name Length {uiRequiredBufferSize}", "GetCamFriendlyName");

                if (uiRequiredBufferSize <= uiMaxLen)
                {
                    uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_FRIENDLY_NAME });
                    uiLength = uiRequiredBufferSize;
                }
                else
                {
                    Utils.FPRODebug_Error($"buffer not large enough for Friendly Name: got {uiMaxLen}, need {uiRequiredBufferSize}", "GetCamFriendlyName");
                    iResult = -1;
                }
            }
            else
            {
                Utils.FPRODebug_Error($"Unable to get Friendly Name length!", "GetCamFriendlyName");
            }

            return iResult;
        }

        /// <summary>
        /// Requests the serial-number length and returns -1 when it exceeds uiMaxLen or the request
        /// fails.
        /// </summary>
        private static int GetCamSerialNumber(ICamDriverInterface device, string pSerialNum, uint uiMaxLen)
        {
            byte[] buffer = new byte[4]; /* Size of a uint32 */
            var uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_SERIAL_NUMBER_LENGTH });

            uint uiLength = 4;

            var iResult = device.SendRecvCommand(uiValue, 2, buffer, ref uiLength);

            if (iResult >= 0)
            {
                var uiRequiredBufferSize = Utils.BufToUint32(buffer);

                if (uiRequiredBufferSize <= uiMaxLen)
                {
                    uiValue = Utils.MakeBuffer(4, new byte[] { FLIUSBDEV_CMD_GET, FLIUSBDEV_CMDPARAM_SERIAL_NUMBER });
                    uiLength = uiRequiredBufferSize;
                }
                else
                {
                    Utils.FPRODebug_Error($"Buffer not large enough for Serial Number: got {uiMaxLen}, need {uiRequiredBufferSize}",
                        "GetCamSerialNumber");
                    iResult = -1;
                }
            }
            else
            {
                Utils.FPRODebug_Error($"Unable to get Serial Number length!", "GetCamSerialNumber");
            }

            return iResult;
        }

        /// <summary>
        /// Reads the register, replaces only the bits in uiMask with those of uiValue, and writes
        /// back only when the result differs, so an unchanged register costs one read and no write.
        /// Example: register 0xF00F, value 0x800 and mask 0x801 give 0xF80E. A failed read returns
        /// -2 rather than -1.
        /// </summary>
        protected int DoRMWDeviceReg(uint uiDeviceId, uint uiReg, uint uiValue, uint uiMask)
        {
            using (var debugTrace = new Utils.DebugTraceB("uiReg", uiReg, "uiValue", uiValue, "uiMask", uiMask, "DoRMWDeviceReg"))
            {
                int iResult;
                if (FLIUSBDEV_CMDPARAM_INVALID_INDEX == uiMask)
                {
                    iResult = DoWriteDeviceReg(uiDeviceId, uiReg, uiValue);
                }
                else
                {

                    (uint uiRegValue, int result) = DoReadDeviceReg(uiDeviceId, uiReg);
                    iResult = result;
                    if (iResult >= 0)
                    {
                        var newVal = uiRegValue;

                        newVal &= ~uiMask;
                        uiValue &= uiMask;
                        newVal |= uiValue;

                        // Skipping an identical write also means the write result is not needed,
                        // and the read result is returned as it is.
                        if (newVal != uiRegValue)
                        {
                            iResult = DoWriteDeviceReg(uiDeviceId, uiReg, newVal);
                        }
                    }
                    else
                    {
                        iResult = -2;
                    }
                }


                return debugTrace.Result = iResult;
            }
        }

        /// <summary>
        /// Sends the command, polls for up to 5000 ms, then receives into pRxData with pRxLength
        /// passed by reference. Returns -1 for null buffers, no driver, a send or poll error, or a
        /// timeout; a failed send skips polling because the loop needs result &gt;= 0.
        /// </summary>
        private int DoSendRecvCommand(byte[] pTxData, uint uiTxLength, byte[] pRxData, ref uint pRxLength)
        {
            if (pTxData == null || pRxData == null)
                return -1;

            if (_camDevice == null)
                return -1;

            var responseReceived = false;

            var result = _camDevice.SendCommand(pTxData, uiTxLength);

            Stopwatch watch = Stopwatch.StartNew();

            while (!responseReceived && watch.ElapsedMilliseconds < 5000 && result >= 0)
            {
                result = _camDevice.IsCommandDataAvailable(out responseReceived);
            }

            if (result >= 0 && responseReceived)
            {
                result = _camDevice.RecvResponse(pRxData, ref pRxLength);
            }
            else
            {
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Pulses the same bits of register 0x09 as DoResetImageDataPath, waits 30 ms, then sends
        /// SET RESET_IMAGE_PIPES and allows a reply of up to 4 bytes; only that command's result is
        /// returned.
        /// </summary>
        private int DoResetImageDataEndpoint()
        {
            DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, 0x8, 0x9);

            Thread.Sleep(30);

            DoRMWDeviceReg(FPRO_I2C_FPGA_DEVICE_ID, 0x09, 0x0, 0x9);

            var buffer = Utils.MakeBuffer(8, new byte[] { FLIUSBDEV_CMD_SET, FLIUSBDEV_CMDPARAM_RESET_IMAGE_PIPES });

            var resBuffer = new byte[8];

            uint responseLength = 4;

            return DoSendRecvCommand(buffer, 2, resBuffer, ref responseLength);
        }

        private void GetCobaltCalculatedImageDimensions(out uint ruiWidth, out uint ruiHeight)
        {
            ruiWidth = _camCap.MaxImageWidth >> 1;

            uint colOffset, rowOffset;
            int iResult;

            (colOffset, rowOffset, ruiWidth, ruiHeight, iResult) = DoGetImageArea();
            var maxImageHeight = _camCap.MaxImageHeight;
            var boundaryBottomPixel = rowOffset + ruiHeight;

            if (iResult < 0)
                    return;

            if (colOffset > 0 || rowOffset > 0)
            {
                if (rowOffset < (maxImageHeight >> 1) &&
                    rowOffset + ruiHeight > (maxImageHeight >> 1))
                {
                    if (((maxImageHeight >> 1) - rowOffset) >=
                        (maxImageHeight - (rowOffset + ruiHeight)))
                    {
                        ruiHeight = (maxImageHeight >> 1) - rowOffset;
                    }
                    else
                    {
                        ruiHeight = boundaryBottomPixel - (maxImageHeight - (rowOffset + ruiHeight));
                    }
                    ruiHeight = ruiHeight >> 1;
                    return;
                }
            }
            else if (ruiHeight < maxImageHeight)
            {
                if (ruiHeight >= (maxImageHeight >> 1))
                {
                    ruiHeight = maxImageHeight >> 1;
                    return;
                }
            }
            else
            {
                ruiHeight = maxImageHeight >> 1;
            }
        }

        #region Non-Volatile Memory Storage
        /// <summary>
        /// Creates an NvStorage over the current driver on each call and holds the lock for the
        /// whole transfer, so no register command interleaves with it.
        /// </summary>
        public int SaveNvData(uint uiOffset, byte[] pData, uint uiLength)
        {
            lock (_mutexSync)
            {
                var iResult = -1;

                if (_camDevice == null) return iResult;

                var nvStorage = new NvStorage(_camDevice);

                iResult = nvStorage.SaveNvData(uiOffset, pData, uiLength);

                return iResult;
            }
        }
        /// <summary>
        /// Same pattern as SaveNvData: a new NvStorage for each call, under the lock, and -1 when
        /// no driver is open.
        /// </summary>
        public int ReadNvData(uint uiOffset, byte[] pData, uint uiLength)
        {
            lock (_mutexSync)
            {
                var iResult = -1;

                if (_camDevice == null) return iResult;

                var nvStorage = new NvStorage(_camDevice);

                iResult = nvStorage.ReadNvData(uiOffset, pData, uiLength);

                return iResult;
            }
        }
        #endregion
    }
}
