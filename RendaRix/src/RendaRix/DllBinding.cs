/*
 * P/Invoke declarations for a native 64-bit device library that drives a camera, a focuser, a
 * filter wheel and a stepper, plus two enums passed through it. Each call returns an int status.
 * Most calls take the int handle that LANVENOOpen writes to its out parameter, and that handle is
 * later given to LANVENOClose. Text comes back through a caller-owned StringBuilder, with a length
 * argument giving its capacity. Device discovery runs LANVENOCreateList, then LANVENOListFirst and
 * LANVENOListNext, then LANVENODeleteList.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;

namespace RendaRix
{
	/// <summary>
	/// Internal and CCD share 0, and External and Base share 1, so a comparison cannot tell the
	/// paired names apart, and Enum.ToString on either value may return either name.
	/// </summary>
	public enum TemperatureType
	{
		Internal = 0,
		External = 1,
		CCD = 0,
		Base = 1
	}

	/// <summary>
	/// Marshalled as an int to LANVENOControlShutter. ExternalTrigger and ExternalTriggerLow are one
	/// value, while the High and exposure-control values are separate powers of two.
	/// </summary>
	public enum Shutter
	{
		Close = 0,
		Open = 1,
		ExternalTrigger = 2,
		/// <summary>
		/// This name is an alias of ExternalTrigger, so a switch over Shutter cannot have case
		/// labels for both, because that would be a duplicate case.
		/// </summary>
		ExternalTriggerLow = 2,
		ExternalTriggerHigh = 4,
		ExternalExposureControl = 8
	}

	/// <summary>
	/// Every declaration uses StdCall and is internal, so code outside this assembly reaches the
	/// library only through wrappers.
	/// </summary>
	public static class Native64
	{
		/// <summary>
		/// Windows resolves this bare file name through its DLL search path on the first call to
		/// any import, not when the class loads. A missing file therefore shows up as
		/// DllNotFoundException at that first call.
		/// </summary>
		public const string DllName = "libfli.x64.dll";

		/// <summary>
		/// Only LANVENOOpen declares the ANSI charset. The others that take strings use the DllImport
		/// default, which is also ANSI on the .NET Framework.
		/// </summary>
		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOOpen(out int dev, string name, int domain);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetDebugLevel(string host, LanvenoDebug level);

		/// <summary>
		/// Takes the handle written by LANVENOOpen.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOClose(int dev);

		/// <summary>
		/// This is the only call here that needs no open device, so it can run before LANVENOOpen.
		/// Pass the builder's capacity as len, for example new StringBuilder(64) with len 64.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetLibVersion(StringBuilder ver, int len);

		/// <summary>
		/// Follows the same buffer and length pattern as LANVENOGetLibVersion, but for an open
		/// device.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetModel(int dev, StringBuilder model, int len);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetPixelSize(int dev, out double pixelX, out double pixelY);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetHWRevision(int dev, out int hwrev);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetFWRevision(int dev, out int fwrev);

		/// <summary>
		/// Writes the same four-value order that LANVENOSetImageArea takes, so values read here can
		/// be passed straight back there.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetArrayArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetVisibleArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetExposureTime(int dev, int exptime);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetImageArea(int dev, int ulX, int ulY, int lrX, int lrY);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetHBin(int dev, int hbin);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetVBin(int dev, int vbin);

		/// <summary>
		/// frametype is a plain int; no enum for it is declared here.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetFrameType(int dev, int frametype);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOCancelExposure(int dev);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetExposureStatus(int dev, out int timeLeft);

		// Temperate controls
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetTemperature(int dev, double temperature);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetTemperature(int dev, out double temperature);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetCoolerPower(int dev, out double power);

		// Readout controls
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal unsafe static extern int LANVENOGrabRow(int dev, void* buff, int width);

		/// <summary>
		/// The four LANVENOGrabRow overloads differ only in how the buffer is marshalled. width is a
		/// pixel count, so the buffer must hold at least width pixels.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabRow(int dev, IntPtr buff, int width);

		/// <summary>
		/// The marshaler pins the array and passes only a pointer. It does not compare the array's
		/// length with width.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabRow(int dev, byte[] buff, int width);

		/// <summary>
		/// A ushort[] gives one element per 16-bit sample, which makes the pixel count and the
		/// element count the same.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabRow(int dev, ushort[] buff, int width);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOExposeFrame(int dev);

		// Dev enumeration
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOCreateList(int domain);

		/// <summary>
		/// Releases the list built by LANVENOCreateList. Call it once LANVENOListFirst/LANVENOListNext
		/// iteration is finished.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENODeleteList();

		/// <summary>
		/// fnlen and namelen give the capacity of each StringBuilder. Iteration continues through
		/// LANVENOListNext until it returns a non-zero status.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOListFirst(out int domain, StringBuilder filename, int fnlen, StringBuilder name, int namelen);

		/// <summary>
		/// Has the same signature as LANVENOListFirst, so the same two StringBuilders and lengths
		/// can be reused on every step, and domain is rewritten on each call.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOListNext(out int domain, StringBuilder filename, int fnlen, StringBuilder name, int namelen);

		// CFI Controls

		// Temp
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOReadTemperature(int dev, int channel, out double temperature);
			
		// Focuser

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetFocuserExtent(int dev, out int extent);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetDeviceStatus(int dev, out int status);
		// Filter Wheel
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOHomeDevice(int dev);

		/// <summary>
		/// filter is an index. LANVENOGetFilterCount reports how many there are.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetFilterName(int dev, int filter, StringBuilder name, int len);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetActiveWheel(int dev, int wheel);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetActiveWheel(int dev, out int wheel);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetFilterPos(int dev, int filter);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetFilterPos(int dev, out int filter);

		/// <summary>
		/// Despite its name, the out value here is the number of filters, not a position.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetFilterCount(int dev, out int filter);
		// Unified

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOStepMotor(int dev, int steps);

		/// <summary>
		/// Returns without waiting for the move to finish. Poll LANVENOGetStepsRemaining until it
		/// reaches zero.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOStepMotorAsync(int dev, int steps);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetStepperPosition(int dev, out int position);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetStepsRemaining(int dev, out int steps);

		/// <summary>
		/// Pair every LANVENOLockDevice with LANVENOUnlockDevice, even on error paths, or other users of
		/// the device stay blocked.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOLockDevice(int dev);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOUnlockDevice(int dev);

		/// <summary>
		/// The Shutter value is marshalled as its underlying int, so aliases such as
		/// ExternalTriggerLow arrive as the same number as ExternalTrigger.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOControlShutter(int dev, Shutter shutter);

		/// <summary>
		/// This is the only import whose dev and arguments are long. An int handle widens
		/// implicitly at the call site.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetTDI(long dev, long tdiRate, long flags);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabVideoFrame(int dev, IntPtr buff, int size);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabVideoFrame(int dev, byte[] buff, int size);

		/// <summary>
		/// The Int16 and UInt16 overloads receive the same bits and differ only in whether managed
		/// code reads them as signed or unsigned.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabVideoFrame(int dev, Int16[] buff, int size);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGrabVideoFrame(int dev, UInt16[] buff, int size);

		/// <summary>
		/// Ends the streaming begun by LANVENOStartVideoMode.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOStopVideoMode(int dev);

		/// <summary>
		/// Starts streaming for LANVENOGrabVideoFrame. LANVENOStopVideoMode ends it.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOStartVideoMode(int dev);

		/// <summary>
		/// Uses the same StringBuilder and capacity pattern as LANVENOGetModel.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetSerialString(int dev, StringBuilder serial, int len);

		// Cam controls

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOEndExposure(int dev);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOTriggerExposure(int dev);

		// Camera modes
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetCameraModeString(int dev, int index, StringBuilder ver, int size);

		/// <summary>
		/// The index written here is the same kind of value that LANVENOGetCameraModeString reads
		/// and LANVENOSetCameraMode accepts.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOGetCameraMode(int dev, out int modeIndex);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		internal static extern int LANVENOSetCameraMode(int dev, int modeIndex);
	}
}
