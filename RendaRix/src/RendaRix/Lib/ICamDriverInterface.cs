using System;
using System.Collections.Generic;
using static RendaRix.Lib.ICamDriverInterface;
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Interface to define operations between the core SDK and the camera driver.
    /// </summary>
    public abstract class ICamDriverInterface : IDisposable
    {


        #region Constants

        /// <summary>
        /// Values match bit 7 of the USB setup packet request type, where 1 means device to host.
        /// </summary>
        public enum FLIUSB_SETUP_DIRECTION : int
        {
            USBDIR_TO_DEVICE =   (0),
            USBDIR_FROM_DEVICE = (1),
        };
	
        /// <summary>
        /// Values occupy two bits (bits 6..5) once shifted by MakeUSBSetupRequest.
        /// </summary>
        public enum FLIUSB_SETUP_REQTYPE
        {
            USBREQ_STD =    (0),
            USBREQ_CLASS =  (1),
            USBREQ_VENDOR = (2),
        };

        /// <summary>
        /// Values occupy the low five bits of the request type.
        /// </summary>
        public enum FLIUSB_SETUP_TARGET
        {
            USBTGT_DEVICE = (0),
            USBTGT_INTFC =  (1),
            USBTGT_ENDPT =  (2),
            USBTGT_OTHER =  (3),
        };

        public const ushort FLIUSB_CAM_VID =                                0x0F18;  /* VID and PIDs for the LANVENO FX3 based cameras */
        public const ushort FLICAM_VID = 		                            0x0F18;
        public const ushort FLICAM_PID_KEPLER = 		                    14;
        public const ushort FLICAM_PID_COBALT = 		                    15;

        /* LANVENO USB Device String Indexes */
        public const byte FLIUSB_STRING_INDEX_LANG_ID = 		            0;
        public const byte FLIUSB_STRING_INDEX_MANUFACTURE = 		        1;
        public const byte FLIUSB_STRING_INDEX_PRODUCT_ID = 		            2;
        public const byte FLIUSB_STRING_INDEX_SERIAL_NUMBER = 		        3;

        /// <summary>
        /// Cobalt based cameras get twice the Kepler image pipe timeout.
        /// </summary>
        public const uint FLICAM_IMAGE_PIPE_TRANSFER_TIMEOUT_KEPLER_MS =    (10*1000);  /* ms, Set to 10 sec for Kepler based cameras */
        public const uint FLICAM_IMAGE_PIPE_TRANSFER_TIMEOUT_COBALT_MS =    (20*1000);  /* ms, Set to 20 sec for Cobalt based cameras */

        /// <summary>
        /// Lets an image transfer return this many milliseconds before the full pipe timeout
        /// elapses.
        /// </summary>
        public const uint FLICAM_IMAGE_PIPE_TRANSFER_BEFORE_TIMEOUT_MS =    (500);  /* ms, Return before the full timeout has elapsed */

	    public const ulong  FLILIB_USBCTRL_I2C_BUSY_TIMEOUT_MS =            (1000);    /* ms */
        public const ulong  FLILIB_COMMAND_RESPONSE_TIMEOUT_MS =            (5000);    /* ms */

        /// <summary>
        /// Status byte values returned by the device on the control channel.
        /// </summary>
        public const byte FLILIB_USBCTRL_DATA_AVAILABLE =                   (0xF0);	/*  Data Available*/
        public const byte FLILIB_USBCTRL_I2C_BUSY =                         (0xF1);	/*  I2C Busy*/

        /*Endpoint's for BULK transfers*/
        public const uint FPRO_COMMAND_OUT_ENDPOINT =                       0x01;
        /// <summary>
        /// IN endpoints carry bit 7 set (0x80) per USB addressing, so 0x81 pairs with OUT endpoint
        /// 0x01 and 0x82 with 0x02.
        /// </summary>
        public const uint FPRO_COMMAND_IN_ENDPOINT =                        0x81;
        public const uint FPRO_FRAMEDATA_OUT_ENDPOINT =                     0x02;
        public const uint FPRO_FRAMEDATA_IN_ENDPOINT =                      0x82;

        public const uint FLILIB_USB_FULLSPEED_PACKET_SIZE =                256;
        public const uint FLILIB_USB_HIGHSPEED_PACKET_SIZE =                512;
        public const uint FLILIB_USB_SUPERSPEED_PACKET_SIZE =               1024;
	
        public const byte FLILIB_USBCTRL_REQ_CLEAR_FEATURE =                0x01;
        public const ushort FLILIB_USBCTRL_VAL_EP_HALT =                    0x0000;

        #endregion

        /// <summary>
        /// Holds the value handed back by GetImagePipeTransferTimeout; derived classes set it.
        /// </summary>
        protected uint _imagePipeTransferTimeout;

        public virtual uint GetImagePipeTransferTimeout()
        {
            return _imagePipeTransferTimeout;
        }

        public abstract void Dispose();
        /// <summary>
        /// Fills the caller's array and reports the count through numDevices; returns an int
        /// status.
        /// </summary>
        public abstract int GetAvailableDeviceList(FPRODEVICEINFO[] deviceInfo, ref uint numDevices);
        public abstract IEnumerable<FPRODEVICEINFO> GetAvailableDeviceList();
        public abstract uint GetHostHardwareVersion();
        public abstract int GetHostHardwareStatus(out uint ruiStatus);
        public abstract bool OpenNewDevice(ref FPRODEVICEINFO pDevice, uint uiUseHandle);
        public abstract void CloseDevice();
        public abstract int RecvImageData(byte[] pData, ref uint pLength);
        public abstract int ClearFeatureEP(uint uiEP);
        public abstract int IsCommandDataAvailable(out bool isAvailable);
        /// <summary>
        /// Tuple form returns the flag and the status code together instead of through an out
        /// parameter.
        /// </summary>
        public abstract (bool, int) IsCommandDataAvailable();
        public abstract int IsFrameDataAvailable(out bool isAvailable);
        public abstract (bool, int) IsFrameDataAvailable();
        public abstract int RecvResponse(byte[] pData, ref uint pLength);
        public abstract int ResetImageChannelHardware();
        public abstract int SendCommand(byte[] pData, uint uiLength);
        public abstract int SendRecvCommand(byte[] pTxData, uint uiTxLength, byte[] pRxData, ref uint pRxLength);
        public abstract void SetImageUSBTransferBlockMin(uint sizeBytes);
        public abstract void SetImagePipeTransferTimeout(uint uiTimeoutMs);

        /// <summary>
        /// Wait for the device I2C bus to complete any operations
        /// </summary> 
        /// <param name="timeoutMs">read timeout in ms</param>
        /// <returns>Boolean indication (true indicates the device I2C bus is complete and not busy</returns>
        public abstract bool WaitForDeviceI2CComplete(ulong timeoutMs);

        /// <summary>
        /// Construct the request type to use in a USB ctrl transfer setup packet
        /// </summary>
        /// <param name="eDir">Request type direction</param>
        /// <param name="eType">Request type</param>
        /// <param name="eTarget">Request target type</param>
        /// <returns>The constructed request type</returns>
        public static byte MakeUSBSetupRequest(FLIUSB_SETUP_DIRECTION eDir, FLIUSB_SETUP_REQTYPE eType, FLIUSB_SETUP_TARGET eTarget)
        {
            byte request_type;
            // The masks keep an out-of-range type or target from spilling into neighbouring
            // fields; the direction is not masked, so only 0 or 1 keeps bit 7 meaningful.
            request_type = ((byte)((((byte)eDir) << 7) |
                                   (((byte)eType & 3) << 5) |
                                   ((byte)eTarget & 0x1F)));

            return request_type;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ICamDriverInterface()
        {
            // The wait object stays null until a derived driver assigns one, so GetWaitObject may
            // return null.
            _pOSWaitObject = null;
        }

        /// <summary>
        /// OS independent wait object
        /// </summary>
        public IOSWaitObject GetWaitObject
        {
            get { return _pOSWaitObject; }
        }

        /// <summary>
        /// OS independent synchro objects.
        /// Can be used to wait for different events
        /// in a multitask application.
        /// </summary>
        protected IOSWaitObject _pOSWaitObject;
    }
}
