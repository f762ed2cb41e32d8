/*
 * Provides a flat, handle-based control API for opened USB cameras, in which each public call
 * turns a setting or query into FPGA register accesses, 8051 register accesses or short raw byte
 * commands on the device, and returns a negative value on failure. FPROCam_Open registers a device
 * in the shared list held in a static field and hands back an integer handle. Later calls look
 * that handle up with GetDevice and must pair the lookup with DeviceRelease. Most calls route
 * through the ExecuteGet, ExecuteSet and Execute helpers, whose DeviceLocker objects do the
 * lookup, log ENTERED and LEAVING lines and release the device on dispose. Logging uses a static
 * level, an optional CLog instance, System.Diagnostics.Trace and an optional callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ElvoLor;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace RendaRix.Lib
{
	/// <summary>
	/// All state is held in static fields, so the opened-device list, the log instance, the level
	/// and the callback are process-wide. A call that replaces one of them, such as Open,
	/// EnableLevel or SetLogCallBack, affects every later call from any caller.
	/// </summary>
	public static class Utils
	{
		//=========================
		// SOURCE FILE DEFINES
		//=========================
		internal const String Hex = "{0:x}";

		internal const UInt32 FPRO_USB_STRING_MAXLEN = 256;				// Size of USB device string buffers.
		internal const UInt32 FPRO_DEVICE_MAX_PATH_LENGTH = 1024;			// Arbitrary string size (UTF 8).
		const Int32 FPRO_API_VERSION_MAJOR = 1;    // Should be identical to the value in HEADER FILE
		const Int32 FPRO_API_VERSION_MINOR = 10;   // Should be identical to the value in HEADER FILE
		const Int32 FPRO_API_VERSION_BUILD = 15;   // Should be identical to the value in HEADER FILE
		const Int32 FPRO_RAWCMD_MAX_HDRLENGTH = 16;
		const Int32 FPRO_RAWCMD_MAX_DATALENGTH = 256;
		/// <summary>
		/// Works out to 16 + 256 = 272 bytes, which is the largest raw command FPROCmd_SendRaw
		/// accepts and the largest transmit or receive length FPROCmd_SendRecvRaw accepts.
		/// </summary>
		const Int32 FPRO_RAWCMD_MAX_TOTALENGTH = FPRO_RAWCMD_MAX_HDRLENGTH + FPRO_RAWCMD_MAX_DATALENGTH;
		const Int32 FPRO_SENSOR_MODE_NAME_LENGTH = 32;

		//=========================
		// STATIC VARIABLES
		//=========================
		private static CCamDeviceList _camOpenedDevices;        // List of opened USB devices we've created
		/// <summary>
		/// Stays null until FPRODebug_EnableLevel or FPRODebug_SetLogPath runs. The per-level
		/// writers use ?. on it, so before then only System.Diagnostics.Trace receives their
		/// output.
		/// </summary>
		private static CLog _log; // Singleton logger instance
		/// <summary>
		/// FPRODebug_Write and FPRODebug_Write2 drop any message whose level compares greater than
		/// this value, and drop everything when it is NONE. It holds the enum's default value until
		/// FPRODebug_EnableLevel assigns it.
		/// </summary>
		private static DBGLEVEL _logLevel;
		/// <summary>
		/// Only FPRODebug_Write and FPRODebug_Write2 invoke this callback, and they do so before
		/// routing the message to the per-level writers. It receives the message with trailing
		/// newlines trimmed.
		/// </summary>
		private static Action<DBGLEVEL, string, string, Exception> _logCallBack;

		//=========================
		// MSVCRT "versions of the mem functions are much faster (even if you know the 
		// 'common' optimisations for the methods below)
		//=========================
		

		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe IntPtr memcpy(byte* dest, byte* src, UInt32 count);

		//================================================================
		//
		//	GENERAL FUNCTIONS


		/* FPROResult */
		public static Int32 FPROCam_GetCameraList(
		[Out] FPRODEVICEINFO[] devicesInfo,
		[In, Out] ref UInt32 numDevices)
		{
            // The ENTERED line is logged here. The "numDevices" name given to the tracer is paired
            // with the value passed to SetValues below, so the LEAVING line shows the count as
            // updated by the call.
            using var d = new DebugTraceB(new[] { nameof(numDevices) });
            d.Result = CLanvenoCamDevice.GetAvailableDeviceList(devicesInfo, ref numDevices);

			// The count is recorded after GetAvailableDeviceList has rewritten it, so the log
			// shows the number of devices found rather than the capacity passed in.
			d.SetValues(numDevices);
			return d.Result;
		}

		/// <summary>
		/// Nothing assigns d.Result here, so the returned ResultInt always carries 0 as its code.
		/// Only the array length is traced.
		/// </summary>
		public static ResultInt<FPRODEVICEINFO[]> FPROCam_GetCameraList()
		{
			using var d = new DebugTraceB(new[] { "numDevices" });
			FPRODEVICEINFO[] result = CLanvenoCamDevice.GetAvailableDeviceList();

			d.SetValues(result.Length);
			return new ResultInt<FPRODEVICEINFO[]>(result, d.Result);
		}

		/// <summary>
		/// Fetching the list instance into the static field is what lets every handle-based call
		/// below reach the device. Before any Open, the `_camOpenedDevices?.GetDevice` lookups
		/// yield null and those calls fail. The new handle comes back both through the out
		/// parameter and as the return value.
		/// </summary>
		public static Int32 FPROCam_Open(ref FPRODEVICEINFO devInfo, out Int32 handle)
		{
            using var d = new Utils.DebugTraceB(new[] { nameof(handle) }, nameof(devInfo), devInfo);

			//
			// Get an open converter device instance
			//
			_camOpenedDevices = CCamDeviceList.GetInstance();
			handle = _camOpenedDevices.AddDevice(ref devInfo);

			d.SetValues(handle);
			return handle;
		}

		/// <summary>
		/// This overload stores the handle as both the value and the result code of the returned
		/// ResultInt.
		/// </summary>
		public static ResultInt<Int32> FPROCam_Open(ref FPRODEVICEINFO devInfo)
		{
			using var d = new DebugTraceB(nameof(devInfo), devInfo);

			//
			// Get an open converter device instance
			//
			_camOpenedDevices = CCamDeviceList.GetInstance();
			var iHandle = _camOpenedDevices.AddDevice(ref devInfo);
			d.Result = iHandle;
			return new ResultInt<int>(iHandle, iHandle);
		}
       

		/// <summary>
		/// The non-generic DeviceLocker does not throw for an unknown handle, so RemoveDevice still
		/// runs. The locker is disposed at the end of the method, which means DeviceRelease runs
		/// after the device has been removed from the list. The method returns 0 in every case.
		/// </summary>
		public static Int32 FPROCam_Close(Int32 iHandle)
		{
			using var x = new DeviceLocker(iHandle);
			
			_camOpenedDevices?.RemoveDevice(iHandle);

			return 0;
		}

		/// <summary>
		/// Appends the text "1.10.15", built from the three version constants, to whatever pVersion
		/// already holds, and returns 0.
		/// </summary>
		public static Int32 FPROCam_GetAPIVersion(
		StringBuilder pVersion,
		UInt32 uiLength)
		{
			UInt32 uiSize;

			/* Copy the version string to the passed in buffer */
			uiSize = (UInt32)pVersion.Append($"{FPRO_API_VERSION_MAJOR}.{FPRO_API_VERSION_MINOR}.{FPRO_API_VERSION_BUILD}").Length;

			return 0;
		}

		public static ResultInt<String> FPROCam_GetAPIVersion()
		{
			string result = $"{FPRO_API_VERSION_MAJOR}.{FPRO_API_VERSION_MINOR}.{FPRO_API_VERSION_BUILD}";
			return new ResultInt<String>(result, 0);
		}

		/// <summary>
		/// The response size reported by GetDeviceCapabilities is discarded. Only the capability
		/// structure and the result code pass through ExecuteGet into pCap and the return value.
		/// </summary>
		public static Int32 FPROSensor_GetCapabilities(Int32 iHandle, out CAMERACAP pCap) =>
			ExecuteGet<CAMERACAP>(
				iHandle,
				nameof(pCap), out pCap,
				(CLanvenoCamDevice usbDevice) =>
			{
				int iResult = usbDevice.GetDeviceCapabilities(out var caps, out var responseSize);
				return (caps, iResult);
			});

		public static ResultInt<CAMERACAP> FPROSensor_GetCapabilities(Int32 iHandle) =>
			ExecuteGet<CAMERACAP>(
				iHandle,
				"Caps",
				(usbDevice) =>
				{
					var (caps, _, iResult) = usbDevice.GetDeviceCapabilities();
					return (caps, iResult);
				});

		/// <summary>
		/// Read-modify-writes only bit 0x200 of FPGA register 10. FPROFrame_GetImageDataEnable
		/// reads that same bit back. Other fields live in register 10 too: the dummy-pixel bit
		/// 0x100, the pixel configuration byte 0xFF and bit 0x08000000, which the exposure and mode
		/// code test. The mask keeps those fields untouched.
		/// </summary>
		public static Int32 FPROFrame_SetImageDataEnable(Int32 iHandle, Boolean bEnable) =>
			ExecuteSet<bool>(
				iHandle,
				nameof(bEnable), bEnable,
				(usbDevice, enable) =>
				{
					return usbDevice.RMWFpgaReg(10u, (UInt32)(enable ? 0x200 : 0), 0x200u);
				});

		public static Int32 FPROFrame_GetImageDataEnable(Int32 iHandle, out Boolean bEnable) =>
			ExecuteGet<Boolean>(iHandle, nameof(bEnable), out bEnable,
				usbDevice =>
				{
					var (val, iResult) = usbDevice.ReadFpgaReg(10u);
					return (0 != (val & 0x200u), iResult);
				});

		/// <summary>
		/// Bit 0x2 carries the enable flag and bit 0x4 is set only for NORMAL. Enabling with NORMAL
		/// writes 0x6, and disabling with ABNORMAL writes 0. Mask 0x6 leaves the frame-type bits 29
		/// to 31 of register 12, which FPROFrame_SetFrameType writes, unchanged.
		/// </summary>
		public static Int32 FPROFrame_SetTestImageEnable(Int32 iHandle, Boolean bEnable, TESTIMAGEMODE eFormat) =>
			ExecuteSet(
				iHandle,
				nameof(bEnable), bEnable,
				nameof(eFormat), eFormat,
				(usbDevice, enable, format) =>
				{
					UInt32 regVal = 0;

					if (bEnable)
					{
						regVal |= 0x2;
					}

					if (TESTIMAGEMODE.NORMAL == eFormat)
					{
						// Always increment
						regVal |= 0x4;
					}

					return usbDevice.RMWFpgaReg(12u, regVal, 0x6u);
				});

		/// <summary>
		/// Reverses the setter's encoding from register 12: bit 0x2 gives the enable flag, and bit
		/// 0x4 selects NORMAL when set and ABNORMAL when clear.
		/// </summary>
		public static Int32 FPROFrame_GetTestImageEnable(Int32 iHandle, out Boolean bEnable, out TESTIMAGEMODE pFormat) =>
			ExecuteGet(
				iHandle,
				nameof(bEnable), out bEnable,
				nameof(pFormat), out pFormat,
				(usbDevice) =>
				{
					var iResult = usbDevice.ReadFpgaReg(12u, out var regVal);

					bool enable = 0 != (regVal & 0x2u);
					TESTIMAGEMODE format = 0 != (regVal & 0x4u) ? TESTIMAGEMODE.NORMAL : TESTIMAGEMODE.ABNORMAL;
					return (enable, format, iResult);
				});

		/// <summary>
		/// A null buffer returns -1 and a zero size returns 0, and neither case touches the device.
		/// On success the return value is the byte count received. pSize is passed by value to the
		/// receive helper, so the caller's pSize is not updated here.
		/// </summary>
		public static unsafe Int32 FPROFrame_GetVideoFrame(
			Int32 iHandle,
			[Out] byte[] pFrameData,
			ref UInt32 pSize,
			UInt32 uiTimeoutMs)
		{
			if (null == pFrameData)
			{
				return -1;
			}

			if (0 == pSize)
			{
				return 0;
			}

			UInt32 timeoutMs = uiTimeoutMs;
			UInt32 size = pSize;
	
			// The copies into locals are what the expression-based Create captures. Each of the
			// three values is logged in hex through the Hex format.
			using var d = DebugTraceB.Create(() => iHandle, Hex, () => size, Hex, () => timeoutMs, Hex);
			return d.Result = FSTATIC_DoReceiveRawFrame(iHandle, pFrameData, pSize, uiTimeoutMs);
		}

		/// <summary>
		/// Looks up the device, optionally releases it during a long wait, then receives one frame.
		/// It returns the byte count, or a negative value if there is no device or the wait ended
		/// by cancellation or another signal. If the receive fails, it returns whatever
		/// ResetImageDataEndpoint returns.
		/// </summary>
		private static Int32 FSTATIC_DoReceiveRawFrame(
			Int32 iHandle,
			byte[] pFrameData,
			UInt32 pSize,
			UInt32 uiTimeoutMs)
		{
			Int32 iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null == device)
			{
				return -1;
			}

			//
			// Some OSes will not schedule a thread if you block that thread for longer than half the communications 
			// timeout.  To work around this, we will time a non-zero timeout into chunks, and release the mutex
			// for at least one clock tick between each chunk.
			//
			EIOSWAIT eResult = EIOSWAIT.Timeout;
			// The chunked path runs only when the caller's timeout is at least half the pipe
			// transfer timeout. For example, with a 5000 ms transfer timeout the threshold is
			// 2500, so a 3000 ms request takes this path and a 2000 ms request goes straight to
			// the receive.
			if (uiTimeoutMs >= (device.GetImagePipeTransferTimeout() >> 1))
			{
				// 500 ms is taken off the timeout, with a floor of 0. A 3000 ms request waits up
				// to 2500 ms below. An 800 ms request leaves 300, which is under 500, so it skips
				// the wait and receives with eResult still Timeout.
				uiTimeoutMs = uiTimeoutMs >= 500u ? uiTimeoutMs - 500u : 0u;
				if (uiTimeoutMs >= 500u)
				{
					//
					// Must supply a timeout slightly smaller than the transfer timeout so we don't leave the 
					// USB endpoint unprimed.
					//
					IOSWaitObject ioswaitObj = device.WaitObject;
					ioswaitObj?.Reset();

					//
					// Prevent the USB from getting into a bad state
					//
					device.DeviceRelease();

					//
					// Sleep for <= IosDelta milliseconds (default = 500), allowing the host image
					// data thread to progress and/or a user thread to run and
					// cancel this wait if they wish.
					//
					if (null != ioswaitObj)
					{
						// Without a wait object, eResult keeps its initial Timeout value, and the
						// code below treats that the same as Success and goes on to receive.
						eResult = ioswaitObj.Wait(uiTimeoutMs);
					}
					// The device was released above, so it must be looked up again. The lookup is
					// retried up to 50 more times, sleeping 1 ms between tries. If it is still
					// null, nothing is received, no release is made and -1 is returned.
					device = _camOpenedDevices.GetDevice(iHandle);

					for (uint i = 0; null == device && i < 50; i++)
					{
						System.Threading.Thread.Sleep(1);
						device = _camOpenedDevices.GetDevice(iHandle);
					}

				}
			}

			// Only Success and Timeout go on to receive data. Cancelled and any other wait result
			// are traced and leave iResult at -1.
			if (null != device)
			{
				// device re-locked
				if (EIOSWAIT.Success != eResult && EIOSWAIT.Timeout != eResult)
				{
					if (EIOSWAIT.Cancelled == eResult)
					{
						FPRODebug_Trace("Capture aborted by user.");
					}
					else
					{
						FPRODebug_Trace($"Unknown signal {eResult} aborted capture.");
					}
				}
				else
				{
					// RecvImageData writes into pFrameData and updates the local pSize, which
					// becomes the return value on success.
					iResult = device.RecvImageData(pFrameData, ref pSize);
					if (iResult < 0)
					{
						// After a failed receive the endpoint is reset. From then on the method
						// returns the reset's result instead of the receive error.
						FPRODebug_Error($"RecvImageData FAILED with iResult= {iResult}, resetting end point");
						//
						// reset the endpoint to get-him-working-again!
						//
						iResult = device.ResetImageDataEndpoint();
					}
					else
					{
						iResult = (Int32)pSize;
					}
				}

				// This release pairs with the most recent GetDevice, either the first lookup or
				// the one after the wait.
				device.DeviceRelease();
			}

			return iResult;
		}

		/// <summary>
		/// Fills neither the unpacked buffers nor the statistics. It returns -1 for a null device
		/// and 0 otherwise, so a successful unpacked capture reports 0.
		/// </summary>
		internal static int FSTATIC_UnpackRequestedFrames(CLanvenoCamDevice pUSBDevice, byte[] pFrameData, uint uiSize, FPROUNPACKEDIMAGES pUPBuffers, FPROUNPACKEDSTATS pStats)
		{
			// we don't support this.

			if (null == pUSBDevice)
				return -1;
			return 0;
		}

		public static Int32 FPROFrame_IsAvailable(Int32 iHandle, out Boolean pAvailable) =>
			ExecuteGet(iHandle, nameof(pAvailable), out pAvailable,
				usbDevice => {
					var iResult = usbDevice.IsFrameDataAvailable(out var available);
					return (available, iResult);
				});

		/// <summary>
		/// Zero width or height returns -1 before any lookup. Width and height become inclusive end
		/// offsets, the rectangle is checked against the device's maximum image size, and the start
		/// and end corners are written to FPGA registers 52 and 53 as column | row &lt;&lt; 14.
		/// </summary>
		public static Int32 FPROFrame_SetImageArea(
			Int32 iHandle,
			UInt32 uiColOffset,
			UInt32 uiRowOffset,
			UInt32 uiWidth,
			UInt32 uiHeight)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiColOffset= {uiColOffset}, uiRowOffset= {uiRowOffset}, uiWidth= {uiWidth}, uiHeight= {uiHeight}");
			if (0 == uiWidth || 0 == uiHeight)
				return -1;

			Int32 iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				// we got a device
				uiWidth--;
				uiHeight--;

				// The single-pass do/while lets each failed check break out to the shared
				// DeviceRelease below. A failed range check leaves iResult at -1.
				do // never loop.
				{
					// check if within the device capabilities
					if (
						uiColOffset > device.CapGetMaxImageWidth			||
						uiWidth > device.CapGetMaxImageWidth				||
						uiRowOffset > device.CapGetMaxImageHeight			||
						uiHeight > device.CapGetMaxImageHeight				||
						(uiColOffset + uiWidth) > device.CapGetMaxImageWidth	||
						(uiRowOffset + uiHeight) > device.CapGetMaxImageHeight
						)
						break;

					// The column sits in the low 14 bits and the row starts at bit 14. Column 10,
					// row 20 gives 10 | 327680 = 327690.
					var val = uiColOffset | (uiRowOffset << 14);
					iResult = device.WriteFpgaReg(52u, val);
					if (iResult < 0)
						break;

					// Addition binds tighter than |, so this packs the end corner. With the
					// example above that is 109 | (69 << 14) = 109 | 1130496 = 1130605.
					val = uiColOffset + uiWidth | ((uiRowOffset + uiHeight) << 14);
					iResult = device.WriteFpgaReg(53u, val);
					break;

				} while (false);

				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		public static Int32 FPROFrame_CaptureAbort(Int32 iHandle) =>
			Execute(
				iHandle,
				(usbDevice) =>
				{
					return usbDevice.ImageCaptureAbort();
				});

		public static Int32 FPROFrame_CaptureEnd(Int32 iHandle) =>
			Execute(
				iHandle,
				(usbDevice) =>
				{
					return usbDevice.ImageCaptureEnd();
				});

		/// <summary>
		/// The frame count goes to FPGA register 14 first, and the capture starts only if that
		/// write succeeded. Otherwise the write's negative result is returned.
		/// </summary>
		public static Int32 FPROFrame_CaptureStart(Int32 iHandle, UInt32 uiFrameCount) =>
			ExecuteSet(
				iHandle, nameof(uiFrameCount), uiFrameCount,
				(usbDevice, frameCount) =>
				{
					var iResult = usbDevice.WriteFpgaReg(14u, frameCount);
					if (iResult >= 0)
						iResult = usbDevice.ImageCaptureStart();

					return iResult;
				});

		public static Int32 FPROFrame_CaptureStop(Int32 iHandle) =>
			Execute(
				iHandle,
				(usbDevice) =>
				{
					return usbDevice.ImageCaptureStop();
				});

		/// <summary>
		/// Register 9 holds several independent control bits. This file uses 0x400 illumination,
		/// 0x200 shutter open, 0x100 shutter override, 0x80 LED, 0x40 temperature latch, 0x10
		/// training and 0x200000 immediate. Each setter read-modify-writes only its own bit, so the
		/// others are preserved.
		/// </summary>
		public static Int32 FPROCtrl_SetIlluminationOn(Int32 iHandle, Boolean bOn) =>
			ExecuteSet(
				iHandle,
				nameof(bOn), bOn,
				(usbDevice, value) =>
				{
					UInt32 uiValue = (UInt32)(value ? 0x400 : 0);
					return usbDevice.RMWFpgaReg(9u, uiValue, 0x400u);
				});

		/// <summary>
		/// Same pattern as the illumination setter, but on bit 0x80 of register 9.
		/// </summary>
		public static int FPROCtrl_SetLED(int iHandle, bool bOn) =>
			ExecuteSet(
				iHandle,
				nameof(bOn), bOn,
				(usbDevice, on) =>
				{
					uint uiValue = (uint)(on ? 0x80 : 0);
					return usbDevice.RMWFpgaReg(9u, uiValue, 0x80u);
				});

		/// <summary>
		/// Same pattern on bit 0x200 of register 9. FPROCtrl_GetShutterOpen reads this bit back.
		/// </summary>
		public static Int32 FPROCtrl_SetShutterOpen(Int32 iHandle, Boolean bOpen) =>
			ExecuteSet(
				iHandle,
				nameof(bOpen), bOpen,
				(usbDevice, value) =>
				{
					UInt32 uiValue = (UInt32)(value ? 0x200 : 0);
					return usbDevice.RMWFpgaReg(9u, uiValue, 0x200u);
				});

		/// <summary>
		/// Same pattern on bit 0x100 of register 9. FPROCtrl_GetShutterOverride reads this bit
		/// back.
		/// </summary>
		public static Int32 FPROCtrl_SetShutterOverride(Int32 iHandle, Boolean bOverride) =>
			ExecuteSet(
				iHandle,
				nameof(bOverride), bOverride,
				(usbDevice, value) =>
				{
					UInt32 uiValue = (UInt32)(value ? 0x100 : 0);
					return usbDevice.RMWFpgaReg(9u, uiValue, 0x100u);
				});

		/// <summary>
		/// The set point is scaled by 256 and truncated to an int. The high part goes to 8051
		/// register 65 and the low byte to register 64, and the low byte is written only if the
		/// first write succeeded. For example, 25.5 gives 6528 = 0x1980, so 0x19 goes to 65 and
		/// 0x80 to 64.
		/// </summary>
		public static Int32 FPROCtrl_SetTemperatureSetPoint(Int32 iHandle, Double dblSetPoint) =>
			ExecuteSet(
				iHandle,
				nameof(dblSetPoint), dblSetPoint,
				(usbDevice, value )=> 
				{
					var intVal = (int)(value * 256.0);
					var iiResult = usbDevice.Write8051Reg(65u, (uint)intVal >> 8);
					if (iiResult >= 0)
						iiResult = usbDevice.Write8051Reg(64u, (uint)(intVal & 0xff));
					return iiResult;
				} );

		//
		// Builds a zero-padded buffer of at least 'length' bytes, starting with the given values.
		//
		internal static byte[] MakeBuffer(int length, params byte[] values)
		{
			// A null values array yields an empty buffer whatever length is asked for. For
			// example, MakeBuffer(8, 2, 4) gives 2, 4 followed by six zero bytes.
			if (values == null)
				return new byte[0];
			var result = new byte[Math.Max(length, values.Length)];
			values.CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// Commands longer than 272 bytes are rejected with -1 before anything is sent. The length
		/// is logged and passed through as given, without being compared to pData's actual size.
		/// </summary>
		public static Int32 FPROCmd_SendRaw(int iHandle, byte[] pData, uint uiLength) =>
			ExecuteSet(
				iHandle,
				nameof(pData), pData,
				nameof(uiLength), uiLength,
				(usbDevice, data, length) => 
				{
					return length > FPRO_RAWCMD_MAX_TOTALENGTH ? -1 : usbDevice.SendCommand(data, length);
				});

		/// <summary>
		/// Null buffers return -1. Both the transmit length and the receive capacity must be at
		/// most 272. pRxLength is passed in as the receive buffer capacity and comes back from
		/// SendRecvCommand as the number of bytes returned.
		/// </summary>
		public static Int32 FPROCmd_SendRecvRaw(
			Int32 iHandle,
			Byte[] pTxData,
			UInt32 uiTxLength,
			[Out] Byte[] pRxData,
			ref UInt32 pRxLength)	// in: size of prx_data buffer, out: size of returned byte count
		{
			FPRODebug_Trace($"FPROCmd_SendRecvRaw: ENTERED: iHandle= 0x{iHandle:x}");

			if (null == pTxData || null == pRxData)
			{
				return -1;
			}
			if ((uiTxLength > FPRO_RAWCMD_MAX_TOTALENGTH) || (pRxLength > FPRO_RAWCMD_MAX_TOTALENGTH))
			{
				return -1;
			}

			Int32 iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				iResult = device.SendRecvCommand(pTxData, uiTxLength, pRxData, ref pRxLength);

				device.DeviceRelease();
			}


			FPRODebug_Trace($"FPROCmd_SendRecvRaw: LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Register numbers above 0xFF are rejected without touching the hardware, returning 0 as
		/// the value and -1 as the result. Accepted numbers are narrowed to a byte for ReadFpgaReg.
		/// </summary>
		public static Int32 FPROCmd_ReadReg(Int32 iHandle, UInt32 uiReg, out UInt32 pValue)
		{
			var (value, result) = ExecuteGet<UInt32, UInt32>(
				iHandle,
				nameof(pValue), uiReg,
				(usbDevice, reg) => reg <= 0xFF ? usbDevice.ReadFpgaReg((byte)reg) : (0u, -1));
			pValue = value;
			return result;
		}

		/// <summary>
		/// Passes the register, value and mask straight to a read-modify-write, so only the bits
		/// set in uiMask change. This path does no range check on the register number.
		/// </summary>
		public static Int32 FPROCmd_WriteReg(Int32 iHandle, UInt32 uiReg, UInt32 uiValue, UInt32 uiMask) =>
			ExecuteSet(
				iHandle,
				nameof(uiReg), uiReg,
				nameof(uiValue), uiValue,
				nameof(uiMask), uiMask,
			(usbDevice, reg, value, mask) => usbDevice.RMWFpgaReg(reg, value, mask));

		//================================================================
		//
		//	PRIVATE FUNCTIONS
		//
		//*******************************
		// BufToUint32()   
		//*******************************
		public static unsafe UInt32 BufToUint32(byte* pBuf, Boolean bLittleEndian = false)
		{
			UInt32 value;

			// Bytes 01 02 03 04 read as 0x01020304 by default (big-endian) and as 0x04030201 when
			// bLittleEndian is true. Exactly four bytes are read from pBuf.
			if (bLittleEndian)
			{
				value = (UInt32)(*pBuf++ & 0xFF);
				value |= (UInt32)((*pBuf++ & 0xFF) << 8);
				value |= (UInt32)((*pBuf++ & 0xFF) << 16);
				value |= (UInt32)((*pBuf & 0xFF) << 24);
			}
			else
			{

				value = (UInt32)((*pBuf++ & 0xFF) << 24);
				value |= (UInt32)((*pBuf++ & 0xFF) << 16);
				value |= (UInt32)((*pBuf++ & 0xFF) << 8);
				value |= (UInt32)(*pBuf & 0xFF);
			}
			return value;
		}

		/// <summary>
		/// Array form of the reader above, reading four bytes starting at offset.
		/// </summary>
		public static UInt32 BufToUint32(Byte[] pBuf, Int32 offset, Boolean bLittleEndian = false)
		{
			// could try just returning the value without reversing first, but
			// seem to get errant values so reverse it if not LittleEndian.
			if (bLittleEndian)
			{
				// BitConverter reads in the host's byte order, so this branch matches the
				// little-endian pointer version only on a little-endian host.
				return BitConverter.ToUInt32(pBuf, offset);
			}
			else
			{

				// Copying and reversing the four bytes before calling BitConverter gives the
				// big-endian reading on a little-endian host. For example, 01 02 03 04 becomes
				// 0x01020304.
				var temp = new Byte[] { pBuf[offset], pBuf[offset + 1], pBuf[offset + 2], pBuf[offset + 3] };
				Array.Reverse(temp);
				return BitConverter.ToUInt32(temp, 0);
			}
		}

		//*******************************
		// BufToByte() 
		//*******************************
		public static unsafe byte BufToByte(byte* pBuf)
		{
			return *pBuf;
		}

		//*******************************
		// Uint32ToBuf()
		//*******************************
		public static unsafe void Uint32ToBuf(UInt32 uiVal, byte* pBuf, UInt32 uiLength = 4)
		{
			// Anything shorter than four bytes writes nothing. Otherwise the value is stored most
			// significant byte first, so 0x01020304 becomes 01 02 03 04, whatever the host's byte
			// order.
			if (uiLength < 4)
				return;
			// DO endianwise - CAN'T assume processor is of either sort.
			*pBuf++ = (byte)((uiVal >> 24) & 0xff);
			*pBuf++ = (byte)((uiVal >> 16) & 0xff);
			*pBuf++ = (byte)((uiVal >> 8) & 0xff);
			*pBuf = (byte)((uiVal >> 0) & 0xff);
		}

		/// <summary>
		/// Same big-endian layout as the pointer version. The offset parameter is a local copy, so
		/// the caller's offset is not advanced.
		/// </summary>
		public static void Uint32ToBuf(UInt32 uiVal, byte[] pBuf, UInt32 offset, UInt32 uiLength = 4)
		{
			if (uiLength < 4)
				return;
			// DO endianwise - CAN'T assume processor is of either sort.
			pBuf[offset++] = (byte)((uiVal >> 24) & 0xff);
			pBuf[offset++] = (byte)((uiVal >> 16) & 0xff);
			pBuf[offset++] = (byte)((uiVal >> 8) & 0xff);
			pBuf[offset] = (byte)((uiVal >> 0) & 0xff);
		}
		//  *******************************************************
		//  *******************************************************
		//
		//	EXPORTED FUNCTIONS DEFINITION

		public static Int32 FPROFrame_ComputeFrameSize(Int32 iHandle)
		{
			// DeviceLocker<Int32> throws for an unknown handle, so this returns a value only for
			// an opened device. The result is assigned to x.Result so the LEAVING line logs it.
			using var x = new DeviceLocker<Int32>(iHandle, "");
			return x.Result = x.Device.ComputeFrameSize();
		}

		/// <summary>
		/// Both pixel dimensions and the result code pass through the two-out ExecuteGet, which
		/// assigns pixelWidth and pixelHeight from the tuple.
		/// </summary>
		public static Int32 FPROFrame_ComputeFrameSizePixels(Int32 iHandle, out UInt32 pixelWidth, out UInt32 pixelHeight) =>
			ExecuteGet(
				iHandle,
				nameof(pixelWidth), out pixelWidth,
				nameof(pixelHeight), out pixelHeight,
				(usbDevice) =>
				{
					int iResult =
						usbDevice.ComputeFrameSizePixels(
							out uint width,
							out uint height);
					return (width, height, iResult);
				});

		/// <summary>
		/// The body frees nothing. Past the Equals(null) check, it only acquires and releases the
		/// device through DeviceLocker, which logs entry and exit and throws for an unknown handle.
		/// </summary>
		public static void FPROFrame_FreeUnpackedBuffers(
			Int32 iHandle,
			ref FPROUNPACKEDIMAGES buffers)
		{
			if (buffers.Equals(null))
			{
				return;
			}

			using var x = new DeviceLocker<Int32>(iHandle, "");
		}

		/// <summary>
		/// Same shape as FPROFrame_FreeUnpackedBuffers: an Equals(null) check, then a lock and
		/// release with logging, and nothing else.
		/// </summary>
		public static void FPROFrame_FreeUnpackedStatistics(
			Int32 iHandle,
			ref FPROUNPACKEDSTATS buffers)
		{
			if (buffers.Equals(null))
			{
				return;
			}

			using var x = new DeviceLocker<Int32>(iHandle, "");
		}

		/// <summary>
		/// A null buffer returns -1 before the device is looked up. The offset and length go
		/// unchanged to SaveNvData. An unknown handle throws from DeviceLocker&lt;Int32&gt; instead
		/// of returning a code.
		/// </summary>
		public static Int32 FPRONV_WriteNVStorage(
			Int32 iHandle,
			UInt32 uiOffset,
			Byte[] pData,
			UInt32 uiLength)
		
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiOffset={uiOffset}, uiLength={uiLength}");
			if (null == pData)
				return -1;

			using var x = new DeviceLocker<Int32>(iHandle, "");
			Int32 iResult = x.Device.SaveNvData(uiOffset, pData, uiLength);

			FPRODebug_Trace($"FPRONV_WriteNVStorage: LEAVING: iResult={iResult}");
			return iResult;
		}

		/// <summary>
		/// Mirror of FPRONV_WriteNVStorage, filling pData through ReadNvData with the same null
		/// check and the same throwing lookup.
		/// </summary>
		public static Int32 FPRONV_ReadNVStorage(Int32 iHandle,
			UInt32 uiOffset,
			Byte[] pData,
			UInt32 uiLength)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiOffset={uiOffset}, uiLength={uiLength}");
			if (null == pData)
				return -1;

			using var x = new DeviceLocker<Int32>(iHandle, "");
			Int32 iResult = x.Device.ReadNvData(uiOffset, pData, uiLength);

			FPRODebug_Trace($"FPRONV_ReadNVStorage: LEAVING: iResult={iResult}");
			return iResult;
		}

		/// <summary>
		/// Receives a raw frame through the same helper as FPROFrame_GetVideoFrame, then runs the
		/// unpack step. A successful call therefore returns the unpack result, 0, and not the byte
		/// count.
		/// </summary>
		public static Int32 FPROFrame_GetVideoFrameUnpacked(
			Int32 iHandle,
			[Out] Byte[] pFrameData,
			ref UInt32 pSize,
			UInt32 uiTimeoutMS,
			[Out] ref FPROUNPACKEDIMAGES pUPBuffers,
			[Out] ref FPROUNPACKEDSTATS pStats)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:X}, uiTimeoutMS= 0x{uiTimeoutMS}");
			if (null == pFrameData)
			{
				return -1;
			}

			if (0 == pSize)
			{
				return 0;
			}

			Int32 iResult = -1;
			// Fetching the instance here means this call works even if the static field has not
			// been set yet by FPROCam_Open.
			_camOpenedDevices = CCamDeviceList.GetInstance();
			if (null != _camOpenedDevices)
			{
				iResult = FSTATIC_DoReceiveRawFrame(
					iHandle,
					pFrameData,
					pSize,
					uiTimeoutMS);
			}

			// The unpack step runs only after a successful receive. Its DeviceLocker throws if the
			// handle vanished between the two steps.
			if (iResult >= 0)
			{
				using var x = new DeviceLocker<Int32>(iHandle, "");
				iResult = FSTATIC_UnpackRequestedFrames(
					 x.Device,
					 pFrameData,
					 pSize,
					 pUPBuffers,
					 pStats);
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Fills up to four strings: the FPGA version from register 0, the firmware version from a
		/// raw query, the controller version from 8051 registers 14 and 15, and the host hardware
		/// version. A failure in one step sets iResult but does not stop the controller and host
		/// steps.
		/// </summary>
		public static Int32 FPROCam_GetDeviceVersion(
			Int32 iHandle,
			out FPRODEVICEVERSIONS pVersion)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}");
			pVersion = default;
			int iResult = -1;


			_camOpenedDevices = CCamDeviceList.GetInstance();
			var device = _camOpenedDevices.GetDevice(iHandle);
			if (null != device)
			{
				iResult = 0;

				// read fpga version
				int iTemp = device.ReadFpgaReg(0u, out UInt32 uiValue);
				if (iTemp >= 0)
				{
					// Formatted as eight lowercase hex digits, so 0x00010203 becomes "00010203".
					pVersion.FPGAVersion = $"{uiValue:x8}";
				}
				else
				{
					iResult = iTemp;
				}

				// read main processor firmware version
				if (iResult >= 0)
				{
					// Build a version inquiry command and transmit it to the USB controller.
					byte[] szCmdbuf = new byte[8];
					// The query command is two bytes: version 2 and function 10. The remaining six
					// bytes of the 8-byte buffer are not sent.
					byte uiSize = 2;

					// structure of buf:
					//	Byte 0:		Command version
					//	Byte 1:		Query command
					//  Others:		Indeterminate - not written by computer.

					szCmdbuf[0] = 2;
					szCmdbuf[1] = 10;

					// structure of response:
					//	Bytes 0-3:	Firmware version

					byte[] szRespbuf = new byte[8];
					// The caller asks for four response bytes, which are read as the four parts of
					// the firmware version.
					UInt32 cbSize = 8 - 4; 

	
					iTemp = device.SendRecvCommand(szCmdbuf, (UInt32)uiSize, szRespbuf, ref cbSize);
					if (iTemp >= 0)
					{
						pVersion.FirmwareVersion = $"{szRespbuf[0]}.{szRespbuf[1]}.{szRespbuf[2]}.{szRespbuf[3]}";
					}
					else
					{
						iResult = iTemp;
					}
				}
				// read sensor controller firmware version
				iTemp = device.Read8051Reg(14u, out uiValue);
				// This step runs whether or not the FPGA and firmware steps succeeded. Register 14
				// is read and, on success, read again, and that second value supplies the high
				// byte.
				if (iTemp >= 0)
				{
					iTemp = device.Read8051Reg(14u, out uiValue);
					if (iTemp >= 0)
					{
						// Register 14 gives the high byte and register 15 the low byte. For
						// example, 0x03 and 0x12 give "0x312". The result of reading register 15
						// replaces iResult.
						var version = (UInt32)(uiValue & 0xff) << 8;
						iResult = device.Read8051Reg(15u, out uiValue);
						version |= uiValue & 0xff;
						pVersion.ControllerVersion = $"0x{version:x}";
					}
					else
					{
						iResult = iTemp;
					}
				}
				else
				{
					iResult = iTemp;
				}
				// The host hardware version is filled in whenever the device was found, whatever
				// happened in the earlier steps.
				var hostHardwareVersion = device.GetHostHardwareVersion();
				pVersion.HostHardwareVersion = $"0x{hostHardwareVersion:x}";
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// The type occupies bits 29 to 31 of register 12. For example, type 3 becomes 0x60000000,
		/// and values above 7 lose their high bits to the mask.
		/// </summary>
		public static Int32 FPROFrame_SetFrameType(Int32 iHandle, FPRO_FRAME_TYPE eType) =>
			ExecuteSet<FPRO_FRAME_TYPE>(
				iHandle,
				nameof(eType), eType,
				(usbDevice, type) =>
				{
					var uiValue = (UInt32)(((UInt32)eType << 29) & 0xE0000000u);
					return usbDevice.RMWFpgaReg(12u, uiValue, 0xE0000000u);
				});

		/// <summary>
		/// Read-modify-writes bit 0x100 of register 10, next to the image-data enable bit 0x200 and
		/// the pixel configuration byte.
		/// </summary>
		public static Int32 FPROFrame_SetDummyPixelEnable(Int32 iHandle, Boolean bEnable) =>
			ExecuteSet<Boolean>(
				iHandle,
				nameof(bEnable), bEnable,
				(usbDevice, enable) =>
				{
					UInt32 uiValue = (UInt32) (enable ? 0x100 : 0);
					return usbDevice.RMWFpgaReg(10u, uiValue, 0x100u);
				});

		/// <summary>
		/// Each row is shifted to bit 14 and masked to 0x0FFFC000, so the field holds 14 bits. For
		/// example, start row 100 becomes 0x190000. The end-row word is written only if the
		/// start-row write succeeded.
		/// </summary>
		public static Int32 FPROFrame_SetTrackingArea(Int32 iHandle, UInt32 uiStartRow, UInt32 uiEndRow) =>
			ExecuteSet(
				iHandle,
				nameof(uiStartRow), uiStartRow,
				nameof(uiEndRow), uiEndRow,
				(usbDevice, startRow, endRow) =>
				{
					var value = (startRow << 14) & 0x0FFFC000u;
					int result = usbDevice.WriteFpgaReg(50u, value);
					if (result < 0)
						return -1;
					value = (endRow << 14) & 0x0FFFC000u;
					// The end-row register also gets its low bits 0x7FF set on every write.
					value |= 0x7FFu;

					return usbDevice.WriteFpgaReg(51u, value);
				});

		/// <summary>
		/// Depth fills the low nibble and the LSB value the next nibble. For example, depth 12 with
		/// LSB 4 gives 0x4C. Inputs of 16 or more lose their upper bits, and only the low byte of
		/// register 10 changes.
		/// </summary>
		public static Int32 FPROFrame_SetPixelConfig(Int32 iHandle, UInt32 uiPixelDepth, UInt32 uiPixelLsb) =>
			ExecuteSet<UInt32, UInt32>(
				iHandle,
				nameof(uiPixelDepth), uiPixelDepth,
				nameof(uiPixelLsb), uiPixelLsb,
				(usbDevice, pixelDepth, pixelLsb) =>
				{
					UInt32 value = (pixelDepth & 0xFu) | ((pixelLsb << 4) & 0xF0u);
					return usbDevice.RMWFpgaReg(10u, value, 0xFFu);
				});

		/// <summary>
		/// Durations are stored in 10 µs units, so 1000 µs is written as 100 and 15 µs as 1. The
		/// value 0xFFFFFFFF passes through unscaled.
		/// </summary>
		public static Int32 FPROCtrl_SetLEDDuration(Int32 iHandle, UInt32 uiDuration) =>
			ExecuteSet(
				iHandle,
				nameof(uiDuration), uiDuration,
				(usbDevice, duration) =>
				{
					//
					// Divide usec by granularity
					//
					if (duration != 0xffffffff)
						duration = duration / 10u;
					return usbDevice.WriteFpgaReg(60u, duration);
				});

		/// <summary>
		/// Multiplies the stored units by 10, so 100 reads back as 1000 µs, and 15 µs written
		/// earlier reads back as 10. 0xFFFFFFFF is returned unchanged.
		/// </summary>
		public static Int32 FPROCtrl_GetLEDDuration(Int32 iHandle, out UInt32 pDurationUsec) =>
			ExecuteGet<UInt32>(
				iHandle,
				nameof(pDurationUsec), out pDurationUsec,
				(usbDevice) =>
				{
					var (uiValue, iResult) = usbDevice.ReadFpgaReg(60u);
					if (uiValue != 0xffffffff)
						uiValue *= 10u;
					return (uiValue ,iResult);
				});

		/// <summary>
		/// Sends the two-byte query (version 2, function 26) and asks for four response bytes.
		/// Those bytes are read big-endian and cast to the state enum. If the command fails,
		/// NOT_DETECTED is returned alongside the negative result.
		/// </summary>
		public static Int32 FPROCtrl_GetGPSState(Int32 iHandle, out LanvenoGPSState gpsState) =>
			ExecuteGet<LanvenoGPSState>(
				iHandle,
				nameof(gpsState), out gpsState,
				(usbDevice) =>
				{
					byte[] szRespbuf = new byte[8];

					// Build a get gps state command and transmit it to the USB controller.
					//   RAW USB command:
					//
					//	0x02 Version
					//  0x1A Function
					//	0x00 (,0x00(,0x00(,0x00(,0x00(,0x00))))) bytes on the command bus
					//  -------------------------------------------------------------------
					//	Returns 4 bytes

					byte[] szCmdbuf = new byte[] { 2, 26, 0, 0, 0, 0, 0, 0 };

					UInt32 cbSize = 4;

					int iResult = usbDevice.SendRecvCommand(szCmdbuf, 2, szRespbuf, ref cbSize);
					if (iResult >= 0)
					{
						return ((LanvenoGPSState)(int)BufToUint32(szRespbuf, 0), iResult);
					}

					return (LanvenoGPSState.NOT_DETECTED, iResult);
				});

		/// <summary>
		/// The duty cycle read as a double is rounded to the nearest integer. If the read fails,
		/// the result is -1 rather than the read's own code.
		/// </summary>
		public static Int32 FPROCtrl_GetCoolerDutyCycle(Int32 iHandle, out UInt32 pDutyCycle) =>
			ExecuteGet(
				iHandle,
				nameof(pDutyCycle), out pDutyCycle,
				(usbDevice) =>
				{
					var iResult = usbDevice.Read8051Word16(4u, out double dblDutyCycle);
					if (iResult >= 0)
					{
						return ((UInt32)Math.Round(dblDutyCycle),iResult);
					}
					return (0u, -1);
				});

		/// <summary>
		/// Converts a 0–255 raw value to a percentage with round-half-up. For example, raw 128
		/// gives 12800, and 12800 % 255 = 50 is below 128, so the value is 12800 / 255 = 50. Raw
		/// 255 gives 100.
		/// </summary>
		public static Int32 FPROCtrl_GetHeaterPower(Int32 iHandle, out UInt32 pPwrPercentage) =>
			ExecuteGet(
				iHandle,
				nameof(pPwrPercentage), out pPwrPercentage,
				(usbDevice) =>
				{
					var iResult = usbDevice.Read8051Reg(68u, out var uiRawVal);
					uiRawVal *= 100; // Using 100% as base
					if (uiRawVal % 255 >= 128)
					{
						// The rounding kludge rounds up if the remainder of the division is at least 
						// half the full scale
						uiRawVal += 128;
					}
					uiRawVal /= 255;

					return (uiRawVal, iResult);
				});

		/// <summary>
		/// Rebuilds nanosecond values from three registers: exposure rows in 15, period in 13 and
		/// the immediate flag in 9. Each later read happens only if the earlier ones succeeded. The
		/// tuple from the three-value ExecuteGet is then copied to the out parameters.
		/// </summary>
		public static Int32 FPROCtrl_GetExposure(
			Int32 iHandle,
			out ulong pExposureTime,
			out ulong pFrameDelay,
			out bool pImmediate)
		{
			var (_pExposureTime, _pFrameDelay, _pImmediate, result) = 
				ExecuteGet(
				iHandle,
				nameof(pExposureTime), nameof(pFrameDelay), nameof(pImmediate),
				(usbDevice) =>
				{
					ulong exposureTime = 0;
					ulong frameDelay = 0;
					bool immediate = false;

					var iRowPeriodNS = usbDevice.CapGetRowScanTime;

					var iResult = usbDevice.ReadFpgaReg(10u, out var uiRegVal);
					if (iResult >= 0)
					{
						// Bit 0x08000000 of register 10 is the same bit that
						// FPROSensor_GetHDREnable reports and that FPROSensor_SetMode checks when
						// it rescales register 15.
						bool bContinuous = ((uiRegVal & 0x08000000u) == 0x08000000u) ? true : false;

						// Read in exposure time
						iResult = usbDevice.ReadFpgaReg(15u, out uiRegVal);
						if (iResult >= 0)
						{
							// Rows times row time. For example, 50 rows at 10260 ns is 513000 ns,
							// which doubles to 1026000 ns when the bit is set.
							exposureTime = (ulong)uiRegVal * iRowPeriodNS;
							if (bContinuous)
							{
								// For continuous rolling shutter, the exposure time is twice as long
								exposureTime = exposureTime << 1;
							}
						}
					}

					if (iResult >= 0)
					{
						// Register 13 stores the total period in 10 µs units, with its top bit
						// masked off. The delay is that period minus the exposure, clamped at 0.
						// For example, 102 units is 1020000 ns, which is below 1026000, so the
						// delay reads as 0.
						iResult = usbDevice.ReadFpgaReg(13u, out uiRegVal);
						if (iResult >= 0)
						{
							// Mask off top 'enable' bit
							uiRegVal &= 0x7FFFFFFFu;

							// Convert to nsecs
							frameDelay = uiRegVal * 10000ul;

							// Frame delay is the difference between the exposure time and the sum of frame
							// delay and exposure time.
							if (frameDelay >= exposureTime)
								frameDelay -= exposureTime;
							else
								frameDelay = 0;
						}
					}

					if (iResult >= 0)
					{
						iResult = usbDevice.ReadFpgaReg(9u, out uiRegVal);
		
						// Only bit 0x200000 of register 9 is examined. This is the same bit
						// FPROCtrl_SetExposure writes from bImmediate.
						immediate = 0 != (uiRegVal & 0x200000u);	// True -> Effective on next frame
					}

					return (exposureTime, frameDelay, immediate, iResult);
				});

			pExposureTime = _pExposureTime;
			pFrameDelay = _pFrameDelay;
			pImmediate = _pImmediate;

			return result;
		}	

		/// <summary>
		/// Any non-zero value in 8051 register 66 counts as on. FPROCtrl_SetFanEnable writes 1 or 0
		/// there.
		/// </summary>
		public static Int32 FPROCtrl_GetFanEnable(Int32 iHandle, out Boolean pOn) =>
			ExecuteGet(
				iHandle,
				nameof(pOn), out pOn,
				(usbDevice) =>
				{
					var iResult = usbDevice.Read8051Reg(66u, out uint value);
					return (value != 0, iResult);
				});

		/// <summary>
		/// Reports false when the read fails, whatever the register bits hold.
		/// </summary>
		public static Int32 FPROCtrl_GetIlluminationOn(Int32 iHandle, out Boolean pOn) =>
			ExecuteGet(
				iHandle,
				nameof(pOn), out pOn,
				(usbDevice) =>
				{
					var iResult = usbDevice.ReadFpgaReg(9u, out uint value);
					return (iResult >= 0 && ((value & 0x400u) != 0), iResult);
				});

		/// <summary>
		/// Bit 0x40 of register 9 is toggled first, and register 127 is read only if that succeeds.
		/// The low 16 bits are read as signed, so 0x0001FFF6 gives -10.
		/// </summary>
		public static Int32 FPROCtrl_GetSensorTemperature(Int32 iHandle, out Int32 pTemp) =>
			ExecuteGet(
				iHandle,
				nameof(pTemp), out pTemp,
				(usbDevice) =>
				{
					// Latch the register
					var iResult = usbDevice.ToggleRegisterBits(9u, 0x40u);

					Int32 iSensorTemp = 0;
					if (iResult >= 0)
					{
						// Read latched temperature
						iResult = usbDevice.ReadFpgaReg(127u, out uint uiValue);
						if (iResult >= 0)
						{
							// Throw away the sign bit beyond 16 bits.
							iSensorTemp = (Int16)(uiValue & 0xffff);
						}
					}

					return (iSensorTemp, iResult);
				});

		public static Int32 FPROCtrl_GetShutterOpen(Int32 iHandle, out Boolean pOpen) =>
			ExecuteGet(
				iHandle,
				nameof(pOpen), out pOpen,
				(usbDevice) =>
				{
					var iResult = usbDevice.ReadFpgaReg(9u, out var value);
					return (iResult >= 0 && ((value & 0x200u) != 0), iResult);
				});

		public static Int32 FPROCtrl_GetShutterOverride(Int32 iHandle, out Boolean pOverride) =>
			ExecuteGet(
				iHandle,
				nameof(pOverride), out pOverride,
				(usbDevice) =>
				{
					var iResult = usbDevice.ReadFpgaReg(9u, out var value);
					return (iResult >= 0 && ((value & 0x100u) != 0), iResult);
				});

		/// <summary>
		/// Reads the ambient, base and cooler temperatures in that order from 8051 addresses 6, 2
		/// and 0. Each read runs only if the previous one succeeded, so after a failure the later
		/// outputs stay 0.0.
		/// </summary>
		public static Int32 FPROCtrl_GetTemperatures(
			Int32 iHandle,
			out double pAmbientTemp,
			out double pBaseTemp,
			out double pCoolerTemp)
		{
			//
			// Read Ambient
			//
			var (_pAmbientTemp, _pBaseTemp, _pCoolerTemp, result) = 
			ExecuteGet(
				iHandle,
				nameof(pAmbientTemp), nameof(pBaseTemp), nameof(pCoolerTemp),
				(usbDevice) =>
				{
					double ambientTemp = 0.0;
					double baseTemp = 0.0;
					double coolerTemp = 0.0;

					var iResult = usbDevice.Read8051Temperature(6u, out ambientTemp);
					if (iResult >= 0)
					{

						//
						// Read Base
						//
						iResult = usbDevice.Read8051Temperature(2u, out baseTemp);
					}

					if (iResult >= 0)
					{
						//
						// Read Cooler
						//
						iResult = usbDevice.Read8051Temperature(0u, out coolerTemp);
					}
					return (ambientTemp, baseTemp, coolerTemp, iResult);
				});

			pAmbientTemp = _pAmbientTemp;
			pBaseTemp = _pBaseTemp;
			pCoolerTemp = _pCoolerTemp;

			return result;
		}

		/// <summary>
		/// Reads 8051 address 0 alone, the same source FPROCtrl_GetTemperatures uses for the cooler
		/// value.
		/// </summary>
		public static Int32 FPROCtrl_GetCoolerTemperature(Int32 iHandle, out double pCoolerTemp) =>
		    ExecuteGet(
				iHandle,
				nameof(pCoolerTemp), out pCoolerTemp,
				usbDevice =>
				{
					var iResult = usbDevice.Read8051Temperature(0u, out double temp);
					return (temp, iResult);
				});

		/// <summary>
		/// Reads through Read8051Temperature starting at address 64, the low-byte address that
		/// FPROCtrl_SetTemperatureSetPoint writes.
		/// </summary>
		public static Int32 FPROCtrl_GetTemperatureSetPoint(Int32 iHandle, out double pSetPoint) =>
			ExecuteGet(
				iHandle,
				nameof(pSetPoint), out pSetPoint,
				usbDevice =>
				{
					var iResult = usbDevice.Read8051Temperature(64u, out double setPoint);
					return (setPoint, iResult);
				});

		/// <summary>
		/// Converts nanosecond inputs into the register encodings that FPROCtrl_GetExposure
		/// decodes: exposure rows in register 15, total period in 10 µs units in register 13, and
		/// the immediate bit in register 9. Each write runs only if the previous step succeeded.
		/// </summary>
		public static Int32 FPROCtrl_SetExposure(
			Int32 iHandle,
			ulong uiExposureTime,
			ulong uiFrameDelay,
			bool bImmediate)
		{
			return ExecuteSet(
				iHandle,
				nameof(uiExposureTime), uiExposureTime,
				nameof(uiFrameDelay), uiFrameDelay,
				nameof(bImmediate), bImmediate,
				(usbDevice, exposureTime, frameDelay, immediate) =>
				{
					ulong uiPeriod = 0;
					uiPeriod = uiFrameDelay + uiExposureTime;
					uint uiRowPeriodNS = usbDevice.CapGetRowScanTime;
					// A row time of 0 is replaced by 10260 ns before the division below, which
					// keeps the division from being by zero.
					if (uiRowPeriodNS == 0)
						uiRowPeriodNS = 10260u;

					int iResult = usbDevice.ReadFpgaReg(10u, out var uiRegVal);
					if (iResult >= 0)
					{
						Boolean bContinuous = ((uiRegVal & 0x08000000u) == 0x08000000u) ? true : false;

						// For example, 1026000 ns divided by 10260 gives 100 rows, and halving for
						// continuous mode stores 50. The getter then doubles 50 × 10260 back to
						// 1026000.
						uiExposureTime /= uiRowPeriodNS;
						if (bContinuous)
						{
							// For continuous rolling shutter, the exposure time is twice as long
							uiExposureTime >>= 1;
						}

						iResult = usbDevice.WriteFpgaReg(15u, (uint)uiExposureTime);
					}

					if (iResult >= 0)
					{
						// The period is the exposure plus the delay, truncated to 10 µs units. For
						// example, 1026000 ns becomes 102. Bit 31 of register 13 lies outside the
						// mask and is preserved.
						uiPeriod /= 10000ul;
						iResult = usbDevice.RMWFpgaReg(13u, (uint)uiPeriod, 0x7FFFFFFFu);
					}

					if (iResult >= 0)
					{
						// The value read here is overwritten before the write. The read only
						// decides whether the write is attempted.
						iResult = usbDevice.ReadFpgaReg(9u, out var uiValue);

						if (iResult >= 0)
						{
							uiValue = (UInt32)(immediate ? 0x200000 : 0);
							iResult = usbDevice.RMWFpgaReg(9u, uiValue, 0x200000u);
						}
					}

					return iResult;
				});
		}

		/// <summary>
		/// Writes 1 or 0 to 8051 register 66, which FPROCtrl_GetFanEnable reads back.
		/// </summary>
		public static Int32 FPROCtrl_SetFanEnable(
			Int32 iHandle,
			Boolean bOn) =>
			 ExecuteSet(
				 iHandle,
				 nameof(bOn), bOn,
				 (usbDevice, value) =>
				 {
					 return usbDevice.Write8051Reg(66u, (UInt32)(value ? 1 : 0));
				 });

		/// <summary>
		/// Clamps to 100, then scales to 0–255 with round-half-up. For example, 50 gives 12750, and
		/// 12750 % 100 = 50, so 50 is added and 12800 / 100 = 128 is written.
		/// FPROCtrl_GetHeaterPower maps 128 back to 50.
		/// </summary>
		public static Int32 FPROCtrl_SetHeaterPower(
			Int32 iHandle,
			UInt32 uiPwrPercentage) =>
			 ExecuteSet(
				 iHandle,
				 nameof(uiPwrPercentage), uiPwrPercentage,
				 (usbDevice, value) =>
				 {
					 if (value > 100)
					 {
						 value = 100;
					 }
					 value *= 255;

					 //
					 // The rounding kludge rounds up if the remainder of the division is at least 
					 // half of 100
					 //
					 if (value % 100 >= 50)
						 value += 50;
					 value /= 100;
					 return usbDevice.Write8051Reg(68u, value);
				 });

		/// <summary>
		/// Creates or fetches the CLog instance so the per-level writers start writing to it. When
		/// bEnable is false, the level becomes NONE, which silences FPRODebug_Write and
		/// FPRODebug_Write2.
		/// </summary>
		public static Int32 FPRODebug_EnableLevel(
			Boolean bEnable,
			DBGLEVEL eLevel)
		{
			_log = CLog.getInstance();
			_logLevel = bEnable ? eLevel : DBGLEVEL.NONE;

			return 0;
		}

		/// <summary>
		/// Also makes sure _log is set, so file logging starts even if FPRODebug_EnableLevel was
		/// never called.
		/// </summary>
		public static Int32 FPRODebug_SetLogPath(String pPath)
		{
			_log = CLog.getInstance();
			_log.setLogPath(pPath);

			return 0;
		}


		/// <summary>
		/// Passing null removes the callback, since both callers invoke it with ?.
		/// </summary>
		public static Int32 FPRODebug_SetLogCallBack(Action<DBGLEVEL, string, string, Exception> callBack)
		{
			_logCallBack = callBack;
			return 0;
		}

		/// <summary>
		/// Filtered entry point: messages above the configured level are dropped, and so is
		/// everything while the level is NONE. The message is prefixed with the caller's name, sent
		/// to the callback, then handed to the matching per-level writer.
		/// </summary>
		public static void FPRODebug_Write(
			DBGLEVEL level,
			String message,
			[CallerMemberName] string funcName = "")
		{
			if (level > _logLevel || _logLevel == DBGLEVEL.NONE)
			{
				return;
			}

			message = $"{funcName}(): {message}";

			_logCallBack?.Invoke(level, funcName, message.TrimEnd('\n'), null);
			// The per-level writers add their own prefix taken from their caller, which here is
			// this method. A routed line therefore reads "FPRODebug_Write(): Caller(): text".
			// Levels without a case are passed to the callback only.
			switch (level)
			{
				case DBGLEVEL.ERROR:
					FPRODebug_Error(message);
					break;

				case DBGLEVEL.WARNING:

					FPRODebug_Warning(message);
					break;

				case DBGLEVEL.INFO:

					FPRODebug_Info(message);
					break;

				case DBGLEVEL.TRACE:
					FPRODebug_Trace(message);
					break;

				case DBGLEVEL.DEBUG:
					FPRODebug_Debug(message);
					break;
				default:
					break;
			}

		}

		/// <summary>
		/// This family is not filtered by _logLevel. Direct calls, including those from DebugTraceB
		/// and the ENTERED and LEAVING traces in the hand-written methods, always reach Trace and,
		/// once set, _log.
		/// </summary>
		public static void FPRODebug_Error(string message, [CallerMemberName] string funcName = "")
		{
			FPRODebug_Error2($"{funcName}(): ERROR: {message}");
		}

		public static void FPRODebug_Warning(String message, [CallerMemberName] string funcName = "")
		{
			FPRODebug_Warning2($"{funcName}(): {message}");
		}

		public static void FPRODebug_Info(String message, [CallerMemberName] string funcName = "")
		{

			FPRODebug_Info2($"{funcName}(): {message}");
		}

		public static void FPRODebug_Trace(String message, [CallerMemberName] string funcName = "")
		{
			FPRODebug_Trace2($"{funcName}(): {message}");
		}

		public static void FPRODebug_Debug(string message, [CallerMemberName] string funcName = "")
		{
			FPRODebug_Debug2($"{funcName}(): {message}");
		}

		/// <summary>
		/// Same filtering as FPRODebug_Write, but the message is not prefixed and the callback gets
		/// a null function name. DEBUG has no case here and goes only to the callback. The
		/// DeviceLocker classes log through this method at TRACE level.
		/// </summary>
		public static void FPRODebug_Write2(DBGLEVEL level, String message)
		{
			if (level > _logLevel || _logLevel == DBGLEVEL.NONE)
			{
				return;
			}

			_logCallBack?.Invoke(level, null, message.TrimEnd('\n'), null);
			switch (level)
			{
				case DBGLEVEL.ERROR:
					FPRODebug_Error2(message);
					break;

				case DBGLEVEL.WARNING:

					FPRODebug_Warning2(message);
					break;

				case DBGLEVEL.INFO:

					FPRODebug_Info2(message);
					break;

				case DBGLEVEL.TRACE:
					FPRODebug_Trace2(message);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// _log receives the message with any trailing newline, while System.Diagnostics.Trace
		/// receives it trimmed.
		/// </summary>
		public static void FPRODebug_Error2(string message)
		{
			_log?.LogError(message);
			Trace.TraceError(message.TrimEnd('\n'));
		}

		public static void FPRODebug_Warning2(String message)
		{
			_log?.LogWarning(message);
			Trace.TraceWarning(message.TrimEnd('\n'));

		}

		public static void FPRODebug_Info2(string message)
		{
			_log?.LogInfo(message);
			Trace.TraceInformation(message.TrimEnd('\n'));
		}
		public static void FPRODebug_Trace2(String message)
		{
			_log?.LogTrace(message);
			Trace.WriteLine(message.TrimEnd('\n'));
		}

		/// <summary>
		/// Debug output goes only to the log file, through LogTrace, and never to
		/// System.Diagnostics.Trace.
		/// </summary>
		public static void FPRODebug_Debug2(string message)
		{
			_log?.LogTrace(message);
		}


		/// <summary>
		/// The argument is given as an expression: its member name is read for the log and the
		/// compiled expression is invoked for its value. The action gets the locked device and that
		/// value, and its tuple is stored on the locker so the LEAVING line and the caller see the
		/// same result.
		/// </summary>
		private static (TRet ret, int iResult) ExecuteGet<TRet, TArg>(
			Int32 iHandle,
			Expression<Func<TArg>> value,
			Func<CLanvenoCamDevice, TArg, (TRet ret, int iResult)> action,
			[CallerMemberName] string funcName = "")
			{
				var valueName = ExpressionExt.GetMemberInfo(value).Name;
				var v = value.Compile().Invoke();
				using var x = new DeviceLocker<TRet>(iHandle, valueName, funcName: funcName);
				var result = action.Invoke(x.Device, v);
				x.Value = result.ret;
				x.Result = result.iResult;
				return result;
			}

		/// <summary>
		/// Same flow as the expression form, but with the name and argument given directly.
		/// FPROCmd_ReadReg and FPROSensor_GetBlackSunAdjustEx use this form.
		/// </summary>
		private static (TRet ret, int iResult) ExecuteGet<TRet, TArg>(
		   Int32 iHandle,
		   string valueName, TArg arg,
		   Func<CLanvenoCamDevice, TArg, (TRet ret, int iResult)> action,
		   [CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<TRet>(iHandle, valueName, funcName: funcName);
			var result = action.Invoke(x.Device, arg);
			x.Value = result.ret;
			x.Result = result.iResult;
			return result;
		}
		/// <summary>
		/// Returns the two values and the code as a tuple rather than through out parameters, so
		/// callers such as FPROSensor_GetBinning copy them out themselves.
		/// </summary>
		private static (T1 ret1, T2 ret2, int iResult) ExecuteGet<T1, T2>(
		   Int32 iHandle,
		   string valueName1, string valueName2,
		   Func<CLanvenoCamDevice, (T1 ret1, T2 ret2, int iResult)> action,
		   [CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T1, T2>(iHandle, valueName1, valueName2, funcName: funcName);
			var result = action.Invoke(x.Device);
			x.Value = result.ret1;
			x.Value2 = result.ret2;
			x.Result = result.iResult;
			return result;
		}

		/// <summary>
		/// Three-value tuple form used by FPROCtrl_GetExposure and FPROCtrl_GetTemperatures. The
		/// locker's three-name constructor puts no values on the ENTERED line.
		/// </summary>
		private static (T1 ret1, T2 ret2, T3 ret3, int iResult) ExecuteGet<T1, T2, T3>(
			Int32 iHandle,
			string valueName1, string valueName2, string valueName3,
			Func<CLanvenoCamDevice, (T1 ret1, T2 ret2, T3 ret3, int iResult)> action,
			[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T1, T2, T3>(iHandle, valueName1, valueName2, valueName3, funcName: funcName);
			var result = action.Invoke(x.Device);
			x.Value = result.ret1;
			x.Value2 = result.ret2;
			x.Value3 = result.ret3;
			x.Result = result.iResult;
			return result;
		}

		/// <summary>
		/// Uses the non-throwing DeviceLocker, so for an unknown handle the action receives a null
		/// device.
		/// </summary>
		private static int Execute(
		Int32 iHandle,
		Func<CLanvenoCamDevice, int> action,
		[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker(iHandle, funcName: funcName);

			int result = action.Invoke(x.Device);
			x.Result = result;
			return result;
		}

		/// <summary>
		/// Returns the locker's value and result packed by AsResult. Like every
		/// DeviceLocker&lt;T&gt; path, it throws if the handle is unknown.
		/// </summary>
		private static ResultInt<T> ExecuteGet<T>(
			Int32 iHandle,
			string valueName,
			Func<CLanvenoCamDevice, (T ret, int iResult)> action,
			[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T>(iHandle, valueName, funcName: funcName);
			var result = action.Invoke(x.Device);
			x.Value = result.ret;
			x.Result = result.iResult;
			return x.AsResult();
		}
		/// <summary>
		/// Out-parameter form: GetValue copies the stored value out and returns the stored result
		/// code.
		/// </summary>
		private static int ExecuteGet<T>(
		   Int32 iHandle,
		   string valueName, out T value,
		   Func<CLanvenoCamDevice, (T ret, int iResult)> action,
		   [CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T>(iHandle, valueName, funcName: funcName);
			var result = action.Invoke(x.Device);
			x.Value = result.ret;
			x.Result = result.iResult;
			return x.GetValue(out value);
		}
		private static int ExecuteGet<T1, T2>(
			Int32 iHandle,
			string valueName1, out T1 value1,
			string valueName2, out T2 value2,
			Func<CLanvenoCamDevice, (T1 ret1, T2 ret2, int iResult)> action,
			[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T1, T2>(iHandle, valueName1, valueName2, funcName: funcName);
			var result = action.Invoke(x.Device);
			x.Value = result.ret1;
			x.Value2 = result.ret2;
			x.Result = result.iResult;
			return x.GetValues(out value1, out value2);
		}

		/// <summary>
		/// Each expression is compiled and invoked here, and again inside the DeviceLocker
		/// constructor for the log line, so each one is evaluated twice.
		/// </summary>
		private static int ExecuteSet<T1, T2>(
			Int32 iHandle,
			Expression<Func<T1>> var1, Expression<Func<T2>> var2,
			Func<CLanvenoCamDevice, T1, T2, int> action,
			[CallerMemberName] string funcName = "")
		{
			var v1 = var1.Compile().Invoke();
			var v2 = var2.Compile().Invoke();

			using var x = new DeviceLocker<T1, T2>(iHandle, var1, var2, funcName: funcName);
			int result = action.Invoke(x.Device, v1, v2);
			x.Result = result;
			return result;
		}
		/// <summary>
		/// The value is logged on the ENTERED line, then passed to the action with the locked
		/// device. The action's code becomes both the logged and the returned result.
		/// </summary>
		private static int ExecuteSet<T>(
			Int32 iHandle,
			string valueName, T value,
			Func<CLanvenoCamDevice, T, int> action,
			[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T>(iHandle, valueName, value, funcName: funcName);
			int result = action.Invoke(x.Device, value);
			x.Result = result;
			return result;
		}
		/// <summary>
		/// Both names and values appear on the ENTERED line through the two-value locker
		/// constructor.
		/// </summary>
		private static int ExecuteSet<T1, T2>(
	Int32 iHandle,
	string valueName1, T1 value1,
	string valueName2, T2 value2,
	Func<CLanvenoCamDevice, T1, T2, int> action,
	[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T1, T2>(iHandle, valueName1, valueName2, value1, value2, funcName: funcName);
			var result = action.Invoke(x.Device, value1, value2);
			x.Result = result;
			return result;
		}
		/// <summary>
		/// The three-value locker logs all three names and values on entry. FPROCtrl_SetExposure
		/// and FPROCmd_WriteReg use this form.
		/// </summary>
		private static int ExecuteSet<T1, T2, T3>(
			Int32 iHandle,
			string valueName1, T1 value1,
			string valueName2, T2 value2,
			string valueName3, T3 value3,
			Func<CLanvenoCamDevice, T1, T2, T3, int> action,
			[CallerMemberName] string funcName = "")
		{
			using var x = new DeviceLocker<T1, T2, T3>(iHandle, valueName1, valueName2, valueName3, value1, value2, value3, funcName: funcName);
			var result = action.Invoke(x.Device, value1, value2, value3);
			x.Result = result;
			return result;
		}

		/// <summary>
		/// Unpacks the tuple from the two-value ExecuteGet into the out parameters.
		/// </summary>
		public static Int32 FPROSensor_GetBinning(
			Int32 iHandle,
			out UInt32 pXBin,
			out UInt32 pYBin)
		{
			var (xBin, yBin, result) = ExecuteGet(
				iHandle,
				nameof(pXBin), nameof(pYBin),
				(usbDevice) =>
				{
					int iResult = usbDevice.GetBinning(out uint binX, out uint binY);
					return (binX, binY, iResult);
				});
			pXBin = xBin;
			pYBin = yBin;
			return result;
		}

		/// <summary>
		/// pTableSizeBytes is a size in bytes both ways. A buffer smaller than the device's table
		/// returns -1 with the required size. When the device has no table buffer, the size comes
		/// back as 0 with result 0. A null array gives size 0 and -1.
		/// </summary>
		public static unsafe Int32 FPROSensor_GetBinningTable(
			Int32 iHandle,
			UInt32[] pBinTable,
			ref UInt32 pTableSizeBytes)	// in bytes
		{
			if (null == pBinTable)
			{
				pTableSizeBytes = 0;
				return -1;
			}

			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, pTableSizeBytes= {pTableSizeBytes}\n");
			Int32 iResult = 0;
			UInt32 uiBufSize = pTableSizeBytes;
			pTableSizeBytes = 0;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				// For example, a caller passing 16 bytes for a 24-byte table gets -1 and 24 back,
				// and can retry with a buffer of at least 24 bytes.
				if (uiBufSize >= device.CapGetBinningTableSize)
				{
					if (null != device.CapGetBinningTableBuffer)
					{
						// Copies CapGetBinningTableSize bytes from the device's table buffer into
						// the caller's array. The byte size given by the caller is the only bound
						// checked.
						fixed (byte* pdest = device.CapGetBinningTableBuffer)
						fixed (UInt32* psrc = pBinTable)
							memcpy((byte*)psrc, pdest, device.CapGetBinningTableSize);
						pTableSizeBytes = device.CapGetBinningTableSize;
					}
					else {
						pTableSizeBytes = 0;
					}
				}
				else
				{
					pTableSizeBytes = device.CapGetBinningTableSize;
					iResult = -1;
				}
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: pTableSizeBytes= {pTableSizeBytes}, iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// The register layout depends on the device type. One type combines registers 5 and 6
		/// through CFPGADevice's converter. The other two take the 16-bit field in bits 5 to 20 of
		/// register 5. Device types without a case return value 0 with -1.
		/// </summary>
		public static Int32 FPROSensor_GetBlackLevelAdjust(
			Int32 iHandle,
			out UInt32 pAdjustValue) =>
			ExecuteGet(
				iHandle, 
				nameof(pAdjustValue), out pAdjustValue,
				(usbDevice) =>
				{
					Int32 iResult = -1;
					UInt32 adjustValue = 0;
					UInt32 uiValue;

					switch ((FPRODEVICETYPE)usbDevice.CapGetDeviceType)
					{
						case FPRODEVICETYPE.GSENSE400:

							// handle LDR
							(uiValue, iResult) = usbDevice.ReadFpgaReg(5u);
							if (iResult < 0)
								return (0u, -1);
							UInt32 uiTemp = uiValue;
							(uiValue, iResult) = usbDevice.ReadFpgaReg(6u);
							if (iResult < 0)
								return (0u, -1);

							adjustValue = CFPGADevice.BlackLevelRegisterToValue400(uiTemp, uiValue);
							break;

						case FPRODEVICETYPE.GSENSE4040:
							(uiValue, iResult) = usbDevice.ReadFpgaReg(5u);
							if (iResult < 0)
								return (0u, -1);

							// Masking with 0x1FFFE0 and shifting by 5 isolates 16 bits. For
							// example, a register holding 0x24680 yields 0x1234 before conversion.
							adjustValue = CFPGADevice.BlackLevelRegisterToValue4040((uiValue & 0x1FFFE0u) >> 5);
							break;

						case FPRODEVICETYPE.GSENSE6060:

							(uiValue, iResult) = usbDevice.ReadFpgaReg(5u);
							if (iResult < 0)
								return (0u, -1);

							adjustValue = CFPGADevice.BlackLevelRegisterToValue6060((uiValue & 0x1FFFE0u) >> 5);
							break;
					}
					return (adjustValue, iResult);
				});
        
		/// <summary>
		/// Only two device types have a case: one reads bits 0 to 5 of register 5, the other bits 7
		/// to 12 of register 4. Any other type returns -1 with value 0.
		/// </summary>
		public static Int32 FPROSensor_GetBlackSunAdjust(
			Int32 iHandle,
			out UInt32 pAdjustValue)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}\n");
			Int32 iResult = -1;
			pAdjustValue = 0;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				UInt32 uiValue;

				if ((uint)FPRODEVICETYPE.GSENSE400 == device.CapGetDeviceType)
				{
					iResult = device.ReadFpgaReg(5u, out uiValue);

					if (iResult >= 0)
					{
						pAdjustValue = uiValue & 0x3Fu;
					}
				}
				else if ((uint)FPRODEVICETYPE.GSENSE4040 == device.CapGetDeviceType)
				{
					iResult = device.ReadFpgaReg(4u, out uiValue);

					if (iResult >= 0)
					{
						pAdjustValue = (uiValue & 0x1F80u) >> 7;
					}
				}
				else
				{
					iResult = -1;
				}
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: pAdjustValue= {pAdjustValue}, iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// MapGainRegs gives the register, shift and mask for the table, and the index is (register
		/// &amp; mask) &gt;&gt; shift. For example, with mask 0x70 and shift 4, a register value of
		/// 0x35 yields 3. LDR and HDR decode the same way, and any other table returns -1.
		/// </summary>
		public static Int32 FPROSensor_GetGainIndex(
			Int32 iHandle,
			GainTable eTable,
			out UInt32 pGainIndex)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, eTable= {eTable}\n");
			pGainIndex = 0;
			Int32 iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				device.MapGainRegs(
					eTable,
					out uint uiGainReg,
					out uint uiGainShift,
					out uint uiGainMask);

				iResult = device.ReadFpgaReg(uiGainReg, out uint uiGainIndex);
				if (iResult >= 0)
				{
					switch (eTable)
					{
						case GainTable.LDR:
							uiGainIndex &= uiGainMask;
							uiGainIndex >>= (Int32)uiGainShift;
							pGainIndex = uiGainIndex;
							break;

						case GainTable.HDR:
							uiGainIndex &= uiGainMask;
							uiGainIndex >>= (Int32)uiGainShift;
							pGainIndex = uiGainIndex;
							break;

						default:
							iResult = -1;
							break;
					}
				}
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: pGainIndex= {pGainIndex}, iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Tables at or beyond LIMIT are rejected before any device access. pGainValues starts as
		/// an empty array, so it is never null on return.
		/// </summary>
		public static Int32 FPROSensor_GetGainTable(
			Int32 iHandle,
			GainTable eTable,
			out GainValue[] pGainValues)
		{
			pGainValues = new GainValue[0];
			if (eTable >= GainTable.LIMIT)
			{
				return -1;
			}

			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, eTable= {eTable}");
			int iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				iResult  = device.GetGainTable(eTable, out pGainValues);
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");

			return iResult;
		}

		/// <summary>
		/// Reports true only when the read succeeds and bit 0x08000000 of register 10 is set.
		/// </summary>
		public static Int32 FPROSensor_GetHDREnable(
			Int32 iHandle,
			out Boolean pEnable)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}\n");
			Int32 iResult = -1;
			pEnable = false;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				iResult = device.ReadFpgaReg(10u, out UInt32 uiRegVal);
				if ((iResult >= 0) && (0 != (uiRegVal & 0x08000000u))) // HDR Mode
				{
					pEnable = true;
				}
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING, pEnable= {pEnable}, iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Asks the device for the name of one mode. The index uint.MaxValue is reserved and
		/// returns -1 at once. pMode keeps index uint.MaxValue and an empty name unless a reply
		/// arrives.
		/// </summary>
		public static unsafe Int32 FPROSensor_GetMode(
			Int32 iHandle,
			UInt32 uiModeIndex,
			out SENSEMODE pMode)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiModeIndex= {uiModeIndex}\n");
			pMode = new SENSEMODE(uint.MaxValue, "");
			if (uint.MaxValue == uiModeIndex) {
				return -1;
			}

			int iResult = -1;


			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{

				// Build a "get sensor mode spec" command and transmit it to the USB controller.
				//   RAW USB command:

				//
				//	0x02 Version
				//  0x05 Function
				//	(4 bytes) Mode index 
				//  ------------------------------------------
				// See below for a discussion of the response.
				byte[] buf = new byte[8];
				// Command layout: version 2, function 5, then the mode index as four big-endian
				// bytes, six bytes in total.
				buf[0] = 2;
				buf[1] = 5;
				fixed(byte* pbuf = buf)
					Uint32ToBuf(uiModeIndex, pbuf+2);

				// Room for 40 bytes is requested. The device response buffer is sized the same, and
				// the reply lands in that buffer.
				uint cbSize = 8 * 5;
				// Sizes the device's own response buffer to 40 bytes before borrowing it as the
				// receive buffer.
				device.SetResponseBufferSize(cbSize);
				// Response looks like this:
				//	4 bytes - number of bytes in string (N)
				//  4 bytes - mode index
				//  N bytes - Mode string
				var respbuf = device.ResponseBuffer;
				iResult = device.SendRecvCommand(buf, 2 + 4, respbuf, ref cbSize);
				if (iResult >= 0) {
					fixed (byte* presp = respbuf)
					{
						// The first word is read as N, and the name length is taken as N - 4
						// starting at offset 8. For example, N = 12 gives an 8-byte name after the
						// index word. N below 4 returns -1.
						cbSize = BufToUint32(presp);
						if (cbSize >= 4)
						{
							pMode.Index = BufToUint32(presp + 4);
							if (pMode.Index == uiModeIndex)
							{
								// The name is filled in only when the echoed index matches the one
								// requested. Otherwise it stays empty while the result stays
								// non-negative.
								pMode.Name = Encoding.UTF8.GetString(respbuf, 8, (int)cbSize - 4);
							}
						}
						else
						{
							iResult = -1;
						}
					}

				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;

		}

		/// <summary>
		/// Sends the two-byte query (version 2, function 4) and reads two big-endian words back:
		/// the mode count, then the current mode. Both outputs stay 0 if the device is unknown or
		/// the command fails.
		/// </summary>
		public static Int32 FPROSensor_GetModeCount(
			Int32 iHandle,
			out UInt32 pCount,
			out UInt32 pCurrentMode)
		{
			byte[] szRespbuf = new byte[8]; 
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}\n");
			Int32 iResult = -1;
			pCount = 0;
			pCurrentMode = 0;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{

				// Build a "get sensor spec count" command and transmit it to the USB controller.
				//   RAW USB command:
				//
				//	0x02 Version
				//  0x04 Function
				//	Note: no bytes on the cmd bus
				//  -----------------------------
				// RESULT:
				//	4 bytes: count of mode specs
				//	4 bytes: current mode
				byte[] szCmdbuf = MakeBuffer(8, 2, 4);
			
				// Requests eight response bytes, one 32-bit word for each output.
				UInt32 cbSize = 2 * 4;

				iResult = device.SendRecvCommand(szCmdbuf, 2, szRespbuf, ref cbSize);
				if (iResult >= 0)
				{
					pCount = BufToUint32(szRespbuf, 0);
					pCurrentMode = BufToUint32(szRespbuf, 4);
				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: pCount= {pCount}, pCurrentMode={pCurrentMode}, iResult= {iResult} \n");
			return iResult;
		}

		/// <summary>
		/// The values logged on entry and those handed to SetBinning are the same two parameters,
		/// so the trace shows exactly what was sent.
		/// </summary>
		public static Int32 FPROSensor_SetBinning(
			Int32 iHandle,
			UInt32 uiXBin,
			UInt32 uiYBin) =>
			ExecuteSet(
				iHandle,
				nameof(uiXBin), uiXBin,
				nameof(uiYBin), uiYBin,
				(usbDevice, binX, binY) =>
				{
					return usbDevice.SetBinning(uiXBin, uiYBin);
				});

		/// <summary>
		/// Handles two device types. One converts the value into a pair of register parts written
		/// to register 5 (mask 0xFF000000) and then register 6 (mask 0x3F). The other converts it
		/// and places the 16-bit result at bits 5 to 20 of register 5. Any other type returns -1.
		/// </summary>
		public static Int32 FPROSensor_SetBlackLevelAdjust(
			Int32 iHandle,
			UInt32 uiAdjustValue)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiAdjustValue= {uiAdjustValue}\n");
			int iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				UInt32 uiRegVal; 

				if ((uint)FPRODEVICETYPE.GSENSE400 == device.CapGetDeviceType)
				{
					CFPGADevice.BlackLevelValueToRegister400(uiAdjustValue, out var uiLSReg, out var uiMSReg);

					iResult = device.RMWFpgaReg(5u, uiLSReg, 0xFF000000u);
					if (iResult >= 0)
					{
						iResult = device.RMWFpgaReg(6u, uiMSReg, 0x3Fu);
					}
				}
				else if ((uint)FPRODEVICETYPE.GSENSE4040 == device.CapGetDeviceType)
				{
					uiAdjustValue = CFPGADevice.BlackLevelValueToRegister4040(uiAdjustValue);
					uiRegVal = (uiAdjustValue << 5) & 0x1FFFE0u;

					iResult = device.RMWFpgaReg(5u, uiRegVal, 0x1FFFE0u);
				}
				else
				{
					iResult = -1;
				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}


		/// <summary>
		/// The value is placed in bits 0 to 5 of register 5 for one device type and in bits 7 to 12
		/// of register 4 for another. Any other type returns -1. For example, 0x25 becomes 0x1280
		/// in the second layout.
		/// </summary>
		public static Int32 FPROSensor_SetBlackSunAdjust(
			Int32 iHandle,
			UInt32 uiAdjustValue)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiAdjustValue= {uiAdjustValue}\n");
			int iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				UInt32 uiRegVal;

				switch ((FPRODEVICETYPE)device.CapGetDeviceType)
				{
					case FPRODEVICETYPE.GSENSE400:
						uiRegVal = (uiAdjustValue << 0) & 0x3F;

						iResult = device.RMWFpgaReg(5u, uiRegVal, 0x3Fu);
						break;

					case FPRODEVICETYPE.GSENSE4040:
						{
							uiRegVal = (uiAdjustValue << 7) & 0x1F80;
							// HDR black level adjust is 6 bits
							iResult = device.RMWFpgaReg(4u, uiRegVal, 0x1F80u);
						}
						break;

					default:
						iResult = -1;
						break;
				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Writes a gain index into the mapped register field and, in some cases, also sends it as
		/// a raw command. LDR writes are always allowed. HDR writes require HDR mode, meaning bit
		/// 0x08000000 of register 10 is set, and otherwise return -1. Tables at LIMIT or beyond are
		/// rejected up front.
		/// </summary>
		public static unsafe Int32 FPROSensor_SetGainIndex(
			Int32 iHandle,
			GainTable eTable,
			UInt32 uiGainIndex)
		{
			UInt32 uiTemp = 0;
			byte[] szCmdbuf = new byte[8];

			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, eTable= {eTable}, uiGainIndex= {uiGainIndex}\n");

			if (GainTable.LIMIT <= eTable)
			{
				return -1;
			}

			Int32 iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices?.GetDevice(iHandle);
			if (null != device)
			{
				iResult = 0;

				UInt32 uiValue = uiGainIndex;
				bool bHDRMode = false;

				if (iResult >= 0)
				{
					iResult = device.ReadFpgaReg(10u, out uiTemp);
				}

				if (iResult >= 0)
				{
					// The mode bit is sampled once, before any write, and decides which branch
					// below mirrors the index.
					bHDRMode = (uiTemp & 0x08000000u) == 0x08000000u; // HDR Mode
				}

				device.MapGainRegs(
					eTable,
					out uint uiGainReg,
					out uint uiGainShift,
					out uint uiGainMask);


				if (iResult >= 0)
				{
					fixed (byte* pbuf = szCmdbuf)
					switch (eTable)
						{
							case GainTable.LDR:
								// The index is shifted into place and masked, so bits that fall
								// outside the field are dropped.
								uiTemp = uiValue << (int)uiGainShift & uiGainMask;

								if (iResult >= 0)
									iResult = device.RMWFpgaReg(uiGainReg, uiTemp, uiGainMask);

								if (iResult >= 0)
								{
									// Outside HDR mode, the same index is also written to the HDR
									// field and then sent as a six-byte command: version 1,
									// function 25, then the index as big-endian bytes.
									if (!bHDRMode)
									{
										device.MapGainRegs(
											GainTable.HDR,
											out uiGainReg,
											out uiGainShift,
											out uiGainMask);
										uiTemp = uiValue << (int)uiGainShift & uiGainMask;
										iResult = device.RMWFpgaReg(uiGainReg, uiTemp, uiGainMask);

										if (iResult >= 0)
										{
											szCmdbuf[0] = 1;
											szCmdbuf[1] = 25;
											Uint32ToBuf(uiValue, pbuf+2);	// Use max int bytes
											iResult = device.SendCommand(szCmdbuf, 2 + 4);
										}
									}
								}
								break;

							case GainTable.HDR:

								// In HDR mode, only the HDR field is written, followed by the same
								// six-byte command. Outside HDR mode, the call fails without
								// writing anything.
								if (bHDRMode)
								{
									uiTemp = uiValue << (int)uiGainShift & uiGainMask;
									iResult = device.RMWFpgaReg(uiGainReg, uiTemp, uiGainMask);
									if (iResult >= 0)
									{
										szCmdbuf[0] = 1;
										szCmdbuf[1] = 25;
										Uint32ToBuf(uiValue, pbuf+2);   // Use max int bytes
										iResult = device.SendCommand(szCmdbuf, 2 + 4);
									}
								}
								else
								{
									iResult = -1;
								}
								break;

							default:
								iResult = -1;
								break;
						}
				}

				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Sends the six-byte set-mode command: version 1, function 5, then the index as big-endian
		/// bytes. If the mode bit 0x08000000 of register 10 flips because of the switch, exposure
		/// register 15 is rescaled so that FPROCtrl_GetExposure keeps reporting the same time.
		/// </summary>
		public static unsafe Int32 FPROSensor_SetMode(
			Int32 iHandle,
			UInt32 uiModeIndex)
		{
			byte[] szCmdbuf = new byte[8];
			byte[] szRespbuf = new byte[4];
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, uiModeIndex= {uiModeIndex}\n");
			int iResult = -1;

			CLanvenoCamDevice device = _camOpenedDevices.GetDevice(iHandle);
			if (null != device)
			{
				bool bHDRMode = false;
				// Samples the mode bit before the switch so it can be compared with the value
				// afterwards.
				iResult = device.ReadFpgaReg(10u, out uint uiValue);
				if ((iResult >= 0) && (0 != (uiValue & 0x08000000u))) // HDR Mode
				{
					bHDRMode = true;
				}

				// Build a "set sensor mode" command and transmit it to the USB controller.
				//   RAW USB command:
				//
				//	0x01 Version
				//  0x05 Function
				//	(4 bytes) Mode index
				szCmdbuf[0] = 1;
				szCmdbuf[1] = 5;
				
				fixed(byte* pCmdbuf = szCmdbuf)
					Uint32ToBuf(uiModeIndex, pCmdbuf+2);
				

				UInt32 cbSize = 4;

				iResult = device.SendRecvCommand(szCmdbuf, 2 + 4, szRespbuf, ref cbSize);
				if (iResult >= 0)
				{

					bool cbHDRMode = false;
					iResult = device.ReadFpgaReg(10u, out uint uiRegVal);
					if ((iResult >= 0) && (0 != (uiRegVal & 0x08000000u))) // HDR Mode
					{
						cbHDRMode = true;
					}

					// Entering the mode halves the stored rows and leaving it doubles them. For
					// example, 100 rows become 50 on entry, and the getter's doubling still gives
					// 100 × row time.
					if (bHDRMode != cbHDRMode)
					{
						// Change exposure time
						iResult = device.ReadFpgaReg(15u, out uiRegVal);
						if (iResult >= 0)
						{
							if (cbHDRMode)
							{
								uiRegVal >>= 1;
							}
							else
							{
								uiRegVal <<= 1;
							}

							iResult = device.WriteFpgaReg(15u, uiRegVal);
						}
					}
				}
				device.DeviceRelease();
			}

			FPRODebug_Trace($"LEAVING: iResult= {iResult}");
			return iResult;
		}

		/// <summary>
		/// Read-modify-writes bit 0x10 of register 9, leaving the other control bits in that
		/// register alone.
		/// </summary>
		public static Int32 FPROSensor_SetTrainingEnable(
			Int32 iHandle,
			Boolean bEnable) =>
			ExecuteSet(
				iHandle,
				nameof(bEnable), bEnable,
				(usbDevice, enable) =>
				{
					uint uiValue = (uint)(enable ? 0x00000010 : 0);
					return usbDevice.RMWFpgaReg(9u, uiValue, 0x00000010u);
				});
		
		/// <summary>
		/// One device type ignores the channel and combines registers 5 and 6. The other two read
		/// the LDR field from bits 5 to 20 of register 5 and the HDR field from bits 3 to 18 of
		/// register 6, each 16 bits wide. Unknown types or channels return -1 with value 0.
		/// </summary>
		public static Int32 FPROSensor_GetBlackLevelAdjustEx(
			Int32 iHandle,
			FPROBLACKADJUSTCHAN eChan,
			out UInt32 pAdjustValue)
		{
			UInt32 uiValue = 0;

			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, eChan= {eChan}\n");
			Int32 iResult = -1;
			pAdjustValue = 0;

			_camOpenedDevices = CCamDeviceList.GetInstance();
			CLanvenoCamDevice device = _camOpenedDevices.GetDevice(iHandle);
			if (null != device)
			{
				UInt32 uiRegVal;
				switch ((FPRODEVICETYPE)(int)device.CapGetDeviceType)
				{
					case FPRODEVICETYPE.GSENSE400:
						iResult = device.ReadFpgaReg(5u, out uiValue);
						if (iResult >= 0)
						{
							iResult = device.ReadFpgaReg(6u, out uiRegVal);
						}
						else
						{
							uiRegVal = 0;
						}

						if (iResult >= 0)
						{
							pAdjustValue = CFPGADevice.BlackLevelRegisterToValue400(uiValue, uiRegVal);
						}
						break;

					case FPRODEVICETYPE.GSENSE4040:
						switch (eChan)
						{
							case FPROBLACKADJUSTCHAN.LDR:
								iResult = device.ReadFpgaReg(5u, out uiValue);
								if (iResult >= 0)
								{
									pAdjustValue = CFPGADevice.BlackLevelRegisterToValue4040((uiValue & 0x1FFFE0u) >> 5);
								}
								break;

							case FPROBLACKADJUSTCHAN.HDR:
								iResult = device.ReadFpgaReg(6u, out uiValue);
								if (iResult >= 0)
								{
									pAdjustValue = CFPGADevice.BlackLevelRegisterToValue4040((uiValue & 0x7FFF8u) >> 3);
								}
								break;

							default:
								iResult = -1;
								break;
						}
						break;

					case FPRODEVICETYPE.GSENSE6060:
						switch (eChan)
						{
							case FPROBLACKADJUSTCHAN.LDR:
								iResult = device.ReadFpgaReg(5u, out uiValue);
								if (iResult >= 0)
								{
									pAdjustValue = CFPGADevice.BlackLevelRegisterToValue6060((uiValue & 0x1FFFE0u) >> 5);
								}
								break;

							case FPROBLACKADJUSTCHAN.HDR:
								iResult = device.ReadFpgaReg(6u, out uiValue);
								if (iResult >= 0)
								{
									pAdjustValue = CFPGADevice.BlackLevelRegisterToValue6060((uiValue & 0x7FFF8u) >> 3);
								}
								break;

							default:
								iResult = -1;
								break;
						}
						break;

					default:
						iResult = -1;
						break;
				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: pAdjustValue= 0x{pAdjustValue:x}, iResult= {iResult}\n");
			return iResult;
		}
        
		/// <summary>
		/// Inverse of FPROSensor_GetBlackLevelAdjustEx. The value is converted per device type,
		/// then shifted into the same per-channel fields. For example, a converted 0x1234 becomes
		/// 0x24680 in the LDR field. One type ignores the channel and splits the value across
		/// registers 5 and 6.
		/// </summary>
		public static Int32 FPROSensor_SetBlackLevelAdjustEx(
			Int32 iHandle,
			FPROBLACKADJUSTCHAN eChan,
			UInt32 uiAdjustValue)
		{
			FPRODebug_Trace($"ENTERED: iHandle= 0x{iHandle:x}, eChan= {eChan}, uiAdjustValue= 0x{uiAdjustValue:x}\n");
			int iResult = -1;

			_camOpenedDevices = CCamDeviceList.GetInstance();
			CLanvenoCamDevice device = _camOpenedDevices.GetDevice(iHandle);
			
			if (null != device)
			{
				UInt32 uiRegVal;
				switch ((FPRODEVICETYPE)(int)device.CapGetDeviceType)
				{
					case FPRODEVICETYPE.GSENSE400:
						CFPGADevice.BlackLevelValueToRegister400(uiAdjustValue, out var uiLSReg, out var uiMSReg);

						
						iResult = device.RMWFpgaReg(5u, uiLSReg, 0xFF000000u);
						if (iResult >= 0)
						{
							iResult = device.RMWFpgaReg(6u, uiMSReg, 0x3Fu);
						}
						break;

					case FPRODEVICETYPE.GSENSE4040:
						uiAdjustValue = CFPGADevice.BlackLevelValueToRegister4040(uiAdjustValue);
						switch (eChan)
						{
							case FPROBLACKADJUSTCHAN.LDR:
								uiRegVal = (uiAdjustValue << 5) & 0x1FFFE0u;

								iResult = device.RMWFpgaReg(5u, uiRegVal, 0x1FFFE0u);
								break;

							case FPROBLACKADJUSTCHAN.HDR:
								uiRegVal = (uiAdjustValue << 3) & 0x7FFF8u;

								iResult = device.RMWFpgaReg(6u, uiRegVal, 0x7FFF8u);
								break;

							default:
								iResult = -1;
								break;
						}
						break;

					case FPRODEVICETYPE.GSENSE6060:
						uiAdjustValue = CFPGADevice.BlackLevelValueToRegister6060(uiAdjustValue);
						switch (eChan)
						{
							case FPROBLACKADJUSTCHAN.LDR:
								uiRegVal = (uiAdjustValue << 5) & 0x1FFFE0u;

								iResult = device.RMWFpgaReg(5u, uiRegVal, 0x1FFFE0u);
								break;

							case FPROBLACKADJUSTCHAN.HDR:
								uiRegVal = (uiAdjustValue << 3) & 0x7FFF8u;

								iResult = device.RMWFpgaReg(6u, uiRegVal, 0x7FFF8u);
								break;

							default:
								iResult = -1;
								break;
						}
						break;

					default:
						iResult = -1;
						break;
				}
				device.DeviceRelease();
			}
			FPRODebug_Trace($"LEAVING: iResult= {iResult}\n");

			return iResult;
		}
        

		/// <summary>
		/// The channel is logged and passed to the per-type helper call. Each case supplies its own
		/// register, mask and shift for LDR and for HDR, and unknown device types return (0, -1).
		/// </summary>
		public static Int32 FPROSensor_GetBlackSunAdjustEx(
        	Int32 iHandle,
			FPROBLACKADJUSTCHAN eChan,
			out UInt32 pAdjustValue)
		{
			var (adjustValue, result) = ExecuteGet(
				iHandle,
				nameof(eChan), eChan,
				(usbDevice, chan) => 
				{
					switch ((FPRODEVICETYPE)(int)usbDevice.CapGetDeviceType)
					{
						case FPRODEVICETYPE.GSENSE400:

							return GetBlackSunAdjust(usbDevice, chan, 
								5u, 0x3Fu, 0, 
								5u, 0x3Fu, 0);

						case FPRODEVICETYPE.GSENSE4040:
							return GetBlackSunAdjust(usbDevice, chan, 
								4u, 0x1F80u, 7, 
								165u, 0x1F80u, 7);

						case FPRODEVICETYPE.GSENSE6060:
							return GetBlackSunAdjust(usbDevice, chan, 
								4u, 0x1F80u, 7, 
								11u, 0x1F80u, 7);

						default:			
							return (0u, -1);
					}
				});
			pAdjustValue = adjustValue;
			return result;
		}

		/// <summary>
		/// Reads the channel's register and returns the masked field shifted down. For example,
		/// with mask 0x1F80 and shift 7, a register value of 0x1280 gives 0x25. An unknown channel
		/// or a failed read returns 0 with -1.
		/// </summary>
		static (uint, int) GetBlackSunAdjust(
			CLanvenoCamDevice usbDevice, 
			FPROBLACKADJUSTCHAN eChan,
			uint ldrReg, uint ldrMask, int ldrShift,
			uint hdrReg, uint hdrMask, int hdrShift)
		{
			
			switch (eChan)
			{
				case FPROBLACKADJUSTCHAN.LDR:
					int iResult = usbDevice.ReadFpgaReg(ldrReg, out var uiValue);
					if (iResult >= 0)
					{
						return ((uiValue & ldrMask) >> ldrShift, iResult);
					}
					break;

				case FPROBLACKADJUSTCHAN.HDR:
					iResult = usbDevice.ReadFpgaReg(hdrReg, out uiValue);
					if (iResult >= 0)
					{
						return ((uiValue & hdrMask) >> hdrShift, iResult);
					}
					break;
			}
			return (0, -1);
		}

		/// <summary>
		/// The arguments to SetBlackSunAdjust are ordered shift, mask, register, which is the
		/// reverse of the register, mask, shift order used by GetBlackSunAdjust. A table edited in
		/// one method must be reordered for the other.
		/// </summary>
		public static Int32 FPROSensor_SetBlackSunAdjustEx(
			Int32 iHandle,
			FPROBLACKADJUSTCHAN eChan,
			UInt32 uiAdjustValue) =>
			ExecuteSet(
				iHandle,
				nameof(eChan), eChan,
				nameof(uiAdjustValue), uiAdjustValue,
				(usbDevice, chan, adjustValue) =>
				{
					switch ((FPRODEVICETYPE)(int)usbDevice.CapGetDeviceType)
					{
						case FPRODEVICETYPE.GSENSE400:
							return SetBlackSunAdjust(usbDevice, chan, adjustValue,
								0, 0x3Fu, 5u,
								0, 0x3Fu, 5u);
						case FPRODEVICETYPE.GSENSE4040:
							return SetBlackSunAdjust(usbDevice, chan, adjustValue,
								7, 0x1F80u, 4u, 
								7, 0x1F80u, 165u);

						case FPRODEVICETYPE.GSENSE6060:
							return SetBlackSunAdjust(usbDevice, chan, adjustValue,
								7, 0x1F80u, 4u, 
								7, 0x1F80u, 11u);
						default:
							return -1;
					}
				});

		/// <summary>
		/// Shifts the value into place, masks it so that bits beyond the field are dropped, and
		/// read-modify-writes only the masked bits.
		/// </summary>
		static int SetBlackSunAdjust(
			CLanvenoCamDevice usbDevice, 
			FPROBLACKADJUSTCHAN eChan, 
			uint uiAdjustValue, 
			int ldrShift, uint ldrMask, uint ldrReg,
			int hdrShift, uint hdrMask, uint hdrReg)
		{
			switch (eChan)
			{
				case FPROBLACKADJUSTCHAN.LDR:
					return usbDevice.RMWFpgaReg(ldrReg, uiAdjustValue << ldrShift & ldrMask, ldrMask);
				case FPROBLACKADJUSTCHAN.HDR:
					return usbDevice.RMWFpgaReg(hdrReg, uiAdjustValue << hdrShift & hdrMask, hdrMask); 
				default: 
					return -1;
			}
		}

		/// <summary>
		/// Pairs a device lookup with its release through using. This non-generic form keeps Device
		/// null for an unknown handle instead of throwing, and it logs through FPRODebug_Write2, so
		/// its lines obey _logLevel.
		/// </summary>
		internal class DeviceLocker : IDisposable
		{
			private readonly string _funcName;

			public int Result { get; set; }

			public CLanvenoCamDevice Device {get; }

			/// <summary>
			/// The ENTERED line is written at construction time, so the log shows it before the
			/// caller's action runs.
			/// </summary>
			public DeviceLocker(int iHandle, string extraValues = "", [CallerMemberName] string funcName = "")
			{
				Device = _camOpenedDevices?.GetDevice(iHandle);
				_funcName = funcName;

				FPRODebug_Write2(
					DBGLEVEL.TRACE,
					$"{_funcName}: ENTERED: iHandle= 0x{iHandle:x}{extraValues}\n");
			}

			public void Dispose()
			{
				DisposeImpl();
			}

			/// <summary>
			/// Releases the device, if one was found, before writing the LEAVING line with the
			/// final Result.
			/// </summary>
			protected void DisposeImpl(string extraValues = "")
			{
				Device?.DeviceRelease();

				var str = $"{_funcName}: LEAVING: Result= {Result}{extraValues}\n";

				FPRODebug_Write2(
					DBGLEVEL.TRACE,
					str);
			}
		}

		/// <summary>
		/// Typed form of the lock-and-log wrapper that also carries one value of type T for its
		/// caller. Unlike the non-generic form, it throws when the handle is unknown, so Device is
		/// never null inside a using block built on it.
		/// </summary>
		internal class DeviceLocker<T> : IDisposable
		{
			private readonly string _funcName;
			private readonly String _valueName;
			private readonly bool _printValues;

			public int Result { get; set; }
			public T Value { get; set; }

			public CLanvenoCamDevice Device { get; }

			public DeviceLocker(int iHandle, string valueName, string extraValues = "", [CallerMemberName] string funcName = "")
			{
				Device = _camOpenedDevices?.GetDevice(iHandle);
				// The throw leaves the constructor before anything is logged. No using block is
				// entered, so no Dispose and no release follow.
				if (null == Device)
				{
					throw new Exception("Failed to get access to LANVENO Camera device");
				}

				_funcName = funcName;
				_valueName = valueName;
				FPRODebug_Write2(
					DBGLEVEL.TRACE,
					$"{funcName}: ENTERED: iHandle= 0x{iHandle:x}{extraValues}\n");
			}

			/// <summary>
			/// The expression is compiled and invoked twice, once by GetValueString for the ENTERED
			/// line and once here to set Value.
			/// </summary>
			public DeviceLocker(int iHandle, Expression<Func<T>> variable, string extraValues = "", [CallerMemberName] string funcName = "")
				: this(iHandle, GetValueName(variable), GetValueString(variable, extraValues), funcName)
			{
				_printValues = false;
				Value = variable.Compile().Invoke();
			}

			private static string GetValueName(Expression<Func<T>> variable)
			{
				return ExpressionExt.GetMemberInfo(variable).Name;
			}

			/// <summary>
			/// Puts ", name= value" on the ENTERED line and stores the value, so the setter helpers
			/// log their inputs.
			/// </summary>
			public DeviceLocker(int iHandle, string valueName, T value, string extraValues = "", [CallerMemberName] string funcName = "")
					: this(iHandle, valueName, $", {valueName}= {value}{extraValues}", funcName)
			{
				_printValues = false;
				Value = value;
			}

			public virtual void Dispose()
			{
				DisposeImpl();
			}

			protected static string GetValueString<TIn>(Expression<Func<TIn>> variable, string extraValues = "")
			{
				var valueName = ExpressionExt.GetMemberInfo(variable).Name;
				var value = variable.Compile().Invoke();
				return $", {valueName}= {value}{extraValues}";
			}

			/// <summary>
			/// Each constructor shown leaves _printValues false, so the LEAVING line carries only
			/// the Result. Any extraValues passed by subclasses is appended only when _printValues
			/// is true.
			/// </summary>
			protected void DisposeImpl(string extraValues = "")
			{
				Device?.DeviceRelease();
				var str = $"{_funcName}: LEAVING: Result= {Result}";
				if (_printValues)
				{
					str += $", {_valueName}= {Value}{extraValues}\n";
				}
				else
				{
					str += "\n";
				}

				FPRODebug_Write2(
					DBGLEVEL.TRACE,
					str);
			}

			/// <summary>
			/// Lets the out-parameter helpers copy the stored value and return the stored code in
			/// one call.
			/// </summary>
			public int GetValue(out T value)
			{
				value = Value;
				return Result;
			}

			public ResultInt<T> AsResult()
			{
				return new ResultInt<T>(Value, Result);
			}
		}

		/// <summary>
		/// Adds a second value and its name on top of the one-value locker. The value-taking
		/// constructors put both values on the ENTERED line.
		/// </summary>
		internal class DeviceLocker<T1, T2> : DeviceLocker<T1>
		{

			protected readonly String ValueName2;
			public T2 Value2 { get; set; }

			public DeviceLocker(int iHandle, string valueName1, string valueName2, string extraValues = "", [CallerMemberName] string funcName = "")
				: base(iHandle, valueName1, extraValues, funcName)
			{
				this.ValueName2 = valueName2;
			}

			public DeviceLocker(int iHandle, string valueName1, string valueName2, T1 value1, T2 value2, string extraValues = "", [CallerMemberName] string funcName = "")
				: base(iHandle, valueName1, value1, $", {valueName2}= {value2}{extraValues}", funcName)
			{
				Value2 = value2;
			}

			/// <summary>
			/// Each expression is compiled once for the ENTERED text and once for the stored value.
			/// </summary>
			public DeviceLocker(int iHandle, Expression<Func<T1>> var1, Expression<Func<T2>> var2, string extraValues = "", [CallerMemberName] string funcName = "")
				: base(iHandle, var1, GetValueString(var2, extraValues), funcName)
			{
				Value2 = var2.Compile().Invoke();
			}

			/// <summary>
			/// Passes the second name and value to DisposeImpl, which appends them only when
			/// _printValues is set.
			/// </summary>
			public override void Dispose()
			{
				DisposeImpl($", {ValueName2}= {Value2}");
			}

			public int GetValues(out T1 value1, out T2 value2)
			{
				value1 = Value;
				value2 = Value2;
				return Result;
			}
		}

		/// <summary>
		/// Adds a third value and name. The name-only constructor logs no values on entry, and the
		/// value-taking one logs all three.
		/// </summary>
		internal class DeviceLocker<T1, T2, T3> : DeviceLocker<T1, T2>
		{
			readonly string ValueName3;
			public T3 Value3 { get; set; }

			public DeviceLocker(int iHandle, string valueName1, string valueName2, string valueName3, [CallerMemberName] string funcName = "")
				: base(iHandle, valueName1, valueName2, "", funcName)
			{
				this.ValueName3 = valueName3;
			}

			public DeviceLocker(int iHandle, string valueName1, string valueName2, string valueName3, T1 value1, T2 value2, T3 value3, [CallerMemberName] string funcName = "")
				: base(iHandle, valueName1, valueName2, value1, value2, $", {valueName3}= {value3}", funcName)
			{
				Value3 = value3;
			}

			public override void Dispose()
			{
				DisposeImpl($", {ValueName2}= {Value2}, {ValueName3}= {Value3}");
			}
		}
		/// <summary>
		/// Scoped trace object for the hand-written entry points. Construction logs an ENTERED line
		/// with name = value pairs, and Dispose logs LEAVING with Result and any values set through
		/// SetValues. It writes through FPRODebug_Trace, so its output is not filtered by
		/// _logLevel.
		/// </summary>
		internal class DebugTraceB : IDisposable
		{
			readonly string _funcName;
			readonly string[]? _valueNames;
			public int Result { get; set; }

			public object[] Values { get; set; }

			public void SetValues(params object[] values)
			{
				Values = values;
			}

			/// <summary>
			/// Takes each value's name from the expression and its value by invoking the compiled
			/// expression, then formats the value with the format string supplied, such as Hex.
			/// </summary>
			public static DebugTraceB Create<TProperty>(Expression<Func<TProperty>> variable, string format, [CallerMemberName] string funcName = "")
			{
				var valueName = ExpressionExt.GetMemberInfo(variable).Name;
				var value = variable.Compile().Invoke();
				return new DebugTraceB((valueName, value!, format), funcName: funcName);
			}

			public static DebugTraceB Create<TProperty1, TProperty2>(
				Expression<Func<TProperty1>> variable1, string format1,
				Expression<Func<TProperty2>> variable2, string format2,
			[CallerMemberName] string funcName = "")
			{
				var valueName1 = ExpressionExt.GetMemberInfo(variable1).Name;
				var value1 = variable1.Compile().Invoke();
				var valueName2 = ExpressionExt.GetMemberInfo(variable2).Name;
				var value2 = variable2.Compile().Invoke();

				return new DebugTraceB((valueName1, value1!, format1), (valueName2, value2!,format2), funcName: funcName);
			}

			public static DebugTraceB Create<TProperty1, TProperty2, TProperty3>(
				Expression<Func<TProperty1>> variable1, string format1,
				Expression<Func<TProperty2>> variable2, string format2,
				Expression<Func<TProperty3>> variable3, string format3,
			[CallerMemberName] string funcName = "")
			{
				var valueName1 = ExpressionExt.GetMemberInfo(variable1).Name;
				var value1 = variable1.Compile().Invoke();
				var valueName2 = ExpressionExt.GetMemberInfo(variable2).Name;
				var value2 = variable2.Compile().Invoke();
				var valueName3 = ExpressionExt.GetMemberInfo(variable3).Name;
				var value3 = variable3.Compile().Invoke();

				return new DebugTraceB((valueName1, value1!, format1), (valueName2, value2!, format2), (valueName3, value3!, format3), funcName: funcName);
			}


			/// <summary>
			/// Every shorthand constructor forwards to one of the two full constructors below.
			/// Those differ only in whether each logged value carries its own format string.
			/// </summary>
			public DebugTraceB([CallerMemberName] string funcName = "") : this(Enumerable.Empty<string>(), "", Enumerable.Empty<(string, object, string)>(), funcName)
			{

			}

			public DebugTraceB((string name, object value, string format) value, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { value },  funcName) 
			{
			}

			public DebugTraceB((string name, object value, string format) value1, (string name, object value, string format) value2, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { value1, value2 },  funcName) 
			{
			}
            
			public DebugTraceB((string name, object value, string format) value1, (string name, object value, string format) value2, (string name, object value, string format) value3, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { value1, value2, value3 }, funcName)
			{
			}

			public DebugTraceB(string name, object value, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { (name, value) }, funcName) 
			{
			}
			public DebugTraceB(string name1, object value1, string name2, object value2, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { (name1, value1), (name2, value2) }, funcName)
			{
			}

			public DebugTraceB(string name1, object value1, string name2, object value2, string name3, object value3, [CallerMemberName] string funcName = "") 
				: this(Enumerable.Empty<string>(), "", new[] { (name1, value1), (name2, value2), (name3, value3) },  funcName) 
			{
			}
            
			public DebugTraceB(IEnumerable<string> valueNames,  [CallerMemberName] string funcName = "") 
				: this(valueNames, "", Enumerable.Empty<(string, object)>(),  funcName) 
			{
			}
			public DebugTraceB(IEnumerable<string> valueNames, string name1, object value1, [CallerMemberName] string funcName = "") 
				: this(valueNames, "", new[] { (name1, value1) }, funcName) 
			{
			}
			public DebugTraceB(IEnumerable<string> valueNames, string name1, object value1, string name2, object value2, [CallerMemberName] string funcName = "") 
				: this(valueNames, "", new[] { (name1, value1), (name2, value2) }, funcName) 
			{
			}

			/// <summary>
			/// Values are joined as "name = value", separated by commas, and extraValues is
			/// appended after them. The function name comes from the caller through
			/// CallerMemberName.
			/// </summary>
			public DebugTraceB(IEnumerable<string> valueNames, string extraValues, IEnumerable<(string name, object value)> values, [CallerMemberName] string funcName = "")
			{
				_funcName = funcName;
				_valueNames = valueNames.ToArray();
				var str = string.Join(", ", values.Select(x => $"{x.name} = {x.value}"));
				FPRODebug_Trace("ENTERED: " + str + extraValues + "\n", funcName);
			}

			/// <summary>
			/// Each value is formatted with string.Format using its own format. For example, with
			/// "{0:x}", 26 is shown as 1a.
			/// </summary>
			public DebugTraceB(IEnumerable<string> valueNames, string extraValues, IEnumerable<(string name, object value, string format)> values, [CallerMemberName] string funcName = "")
			{
				_funcName = funcName;
				_valueNames = valueNames.ToArray();
				var str = string.Join(", ", values.Select(x => $"{x.name} = {string.Format(x.format,x.value)}"));
				FPRODebug_Trace("ENTERED: " + str + extraValues + "\n", funcName);
			}

			/// <summary>
			/// Values set through SetValues are paired by index with the names given at
			/// construction. There must be no more values than names, or the name lookup indexes
			/// past the end of the array.
			/// </summary>
			public void Dispose()
			{
				var extraValuesString = string.Empty;
				if (Values != null && _valueNames != null) 
				{
					extraValuesString = ", " + string.Join(", ", Enumerable.Range(0, Values.Length).Select(i => $"{_valueNames![i]}= {Values[i]}"));
				}

				FPRODebug_Trace($"LEAVING: Result= {Result}{extraValuesString}\n", _funcName);
			}
		}
	}
}
