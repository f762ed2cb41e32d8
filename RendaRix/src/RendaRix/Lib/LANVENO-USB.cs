/*
 * P/Invoke declarations for Windows SetupAPI device enumeration and WinUSB pipe I/O. The usual
 * flow is to get a device info set from SetupDiGetClassDevs, walk it with
 * SetupDiEnumDeviceInterfaces, and read each device path with SetupDiGetDeviceInterfaceDetail. A
 * handle opened on that path then goes to WinUsb_Initialize, which yields the interface handle
 * that every WinUsb_* call takes. Finally WinUsb_Free releases the interface, and
 * SetupDiDestroyDeviceInfoList releases the set.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace RendaRix.Lib
{
	internal static class SetupApi
	{
		private const string SETUPAPI_DLL = "setupapi.dll";

		/// <summary>
		/// Returns the info-set handle, or INVALID_HANDLE_VALUE (-1) on failure, and the set must
		/// be freed with SetupDiDestroyDeviceInfoList. This import lacks SetLastError, so
		/// Marshal.GetLastWin32Error is not reliable after it.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto)]
		public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, Int32 flags);

		/// <summary>
		/// Before the call, the detail struct's cbSize must hold the size of its fixed header, not
		/// Marshal.SizeOf of the whole struct; in a 64-bit process that size is 8. DevicePath holds
		/// at most 256 characters.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true), SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
		public extern static bool SetupDiGetDeviceInterfaceDetail(
		 IntPtr hDevInfo,
		 ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
		 ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData,
		 UInt32 deviceInterfaceDetailDataSize,
		 ref UInt32 requiredSize,
		 ref SP_DEVINFO_DATA deviceInfoData);

		/// <summary>
		/// Passing IntPtr.Zero with size 0 makes the call fail with ERROR_INSUFFICIENT_BUFFER (122)
		/// while filling requiredSize, which is the usual first pass before allocating.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true), SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
		public extern static bool SetupDiGetDeviceInterfaceDetail(
			IntPtr hDevInfo,
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
			IntPtr deviceInterfaceDetailData,
			UInt32 deviceInterfaceDetailDataSize,
			ref UInt32 requiredSize,
			IntPtr deviceInfoData);

		/// <summary>
		/// Enumerate with memberIndex 0, 1, 2 and onward until this returns false with
		/// ERROR_NO_MORE_ITEMS (259). Set cbSize to Marshal.SizeOf of the struct first.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true), SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
		public static extern bool SetupDiEnumDeviceInfo(
			IntPtr deviceInfoSet,
			UInt32 memberIndex,
			ref SP_DEVINFO_DATA deviceInfoData);

		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true), SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
		public static extern bool SetupDiDestroyDeviceInfoList(
			IntPtr deviceInfoSet);

		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiEnumDeviceInterfaces", CharSet = CharSet.Auto, SetLastError = true)]
		// Pass in a reference to the SP_DEVINFO_DATA
		public extern static bool SetupDiEnumDeviceInterfaces(
			IntPtr hDevInfo,
			ref SP_DEVINFO_DATA devInfo,
			ref Guid interfaceClassGuid,
			uint memberIndex,
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

		/// <summary>
		/// Passing IntPtr.Zero enumerates matching interfaces across every device in the set, not
		/// just one device.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiEnumDeviceInterfaces", CharSet = CharSet.Auto, SetLastError = true)]
		// Null SP_DEVINFO_DATA type parameter
		public extern static bool SetupDiEnumDeviceInterfaces(
			IntPtr hDevInfo,
			IntPtr devInfo,
			ref Guid interfaceClassGuid,
			uint memberIndex,
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

		/// <summary>
		/// Binds the W entry point explicitly. Calling with a null buffer and size 0 reports the
		/// size needed through requiredSize.
		/// </summary>
		[DllImport(SETUPAPI_DLL, EntryPoint = "SetupDiGetDevicePropertyW", SetLastError = true), SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
		public static extern bool SetupDiGetDevicePropertyW(
			IntPtr deviceInfoSet,
			ref SP_DEVINFO_DATA deviceInfoData,
			ref DEVPROPKEY propertyKey,
			out Int32 propertyType,
			Byte[] propertyBuffer,
			Int32 propertyBufferSize,
			out UInt32 requiredSize,
			UInt32 flags);

		/// <summary>
		/// cbSize must equal Marshal.SizeOf of this struct: 32 bytes on x64 (4 + 16 + 4 + 8) and 28
		/// on x86. The private pointer-sized field exists only to keep that layout.
		/// </summary>
		public struct SP_DEVICE_INTERFACE_DATA
		{
			public Int32 cbSize;
			public Guid interfaceClassGuid;
			public Int32 flags;
			private UIntPtr reserved;
		}

		/// <summary>
		/// A 16-byte GUID plus a 4-byte id gives 20 bytes, the layout SetupDiGetDevicePropertyW
		/// reads.
		/// </summary>
		public struct DEVPROPKEY
		{
			public Guid fmtid;   /* format identifier */
			public UInt32 pid;            /* property identifier */
		}

		/// <summary>
		/// ByValTStr stores DevicePath inline as a fixed 256-character array. With CharSet.Auto on
		/// Windows these are 2-byte characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
#pragma warning disable CA1815 // Override equals and operator equals on value types
		public struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			public Int32 cbSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string DevicePath;
		}
#pragma warning restore CA1815 // Override equals and operator equals on value types

		/// <summary>
		/// This struct is also 32 bytes on x64 and 28 on x86 because of the pointer-sized Reserved
		/// field.
		/// </summary>
		public struct SP_DEVINFO_DATA
		{
			public UInt32 cbSize;
			public Guid ClassGuid;
			public UInt32 DevInst;
			public IntPtr Reserved;
		}
	}

	/// <summary>
	/// 1 + 1 + 2 + 2 + 2 gives the 8-byte USB setup packet, which WinUsb_ControlTransfer takes by
	/// value.
	/// </summary>
	internal struct WINUSB_SETUP_PACKET
	{
#pragma warning disable CA1051 // Do not declare visible instance fields
		public byte RequestType;
		public byte Request;
		public UInt16 Value;
		public UInt16 Index;
		public UInt16 Length;
#pragma warning restore CA1051 // Do not declare visible instance fields
	}

	// WinUSB driver API
	internal static class WinUsb
	{
		private const string WIN_USB_DLL = "winusb.dll";

		/// <summary>
		/// The numbers are the WinUSB pipe policy codes, so they must not be renumbered.
		/// </summary>
		public enum PipePolicyType : int
		{
			SHORT_PACKET_TERMINATE = 1,
			AUTO_CLEAR_STALL = 2,
			PIPE_TRANSFER_TIMEOUT = 3,
			IGNORE_SHORT_PACKETS = 4,
			ALLOW_PARTIAL_READS = 5,
			AUTO_FLUSH = 6,
			RAW_IO = 7,
			MAXIMUM_TRANSFER_SIZE = 8,
			RESET_PIPE_ON_RESUME = 9,
			ISO_START_LATENCY = 0x20,
			ISO_ALWAYS_START_ASAP = 0x21,
			ISO_NUM_FIXED_PACKETS = 0x22,
			SIMUL_PARALLEL_REQUESTS = 0x30,
		};

		/// <summary>
		/// valueLength goes in as the buffer size and comes back as the size written. value points
		/// to a buffer of that size, for example 4 bytes for PIPE_TRANSFER_TIMEOUT.
		/// </summary>
		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public unsafe static extern bool WinUsb_GetPipePolicy(
			[In]
			IntPtr interfaceHandle,
			byte pipeId,
			PipePolicyType policyType,
			ref uint valueLength,
			void* value
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public unsafe static extern bool WinUsb_SetPipePolicy(
			[In]
			IntPtr interfaceHandle,
			byte pipeId,
			PipePolicyType policyType,
			uint valueLength,
			void* Value
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_AbortPipe(
			[In]
			IntPtr interfaceHandle,
		   byte pipeId
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_FlushPipe(
			[In]
			IntPtr interfaceHandle,
			byte pipeId
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_ResetPipe(
			[In]
			IntPtr interfaceHandle,
			byte pipeId
			);

		/// <summary>
		/// With pOverlapped set to IntPtr.Zero the read blocks. lengthTransferred can be less than
		/// bufferLength.
		/// </summary>
		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_ReadPipe(
			[In]
			IntPtr interfaceHandle,
			byte pipeId,
			[Out]
			byte[] buffer,
			uint bufferLength,
			out uint lengthTransferred,
			IntPtr pOverlapped
			);

		/// <summary>
		/// Takes a raw pointer, so the caller must keep the memory pinned or unmanaged for the
		/// whole call.
		/// </summary>
		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public unsafe static extern bool WinUsb_ReadPipe(
			[In]
			IntPtr interfaceHandle,
			byte pipeId,
			[Out]
			byte* buffer,
			uint bufferLength,
			out uint lengthTransferred,
			IntPtr pOverlapped
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_WritePipe(
			[In]
			IntPtr interfaceHandle,
			byte pipeId,
			byte[] buffer,
			uint bufferLength,
			out uint lengthTransferred,
			IntPtr pOverlapped
			);

		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_ControlTransfer(
			[In]
			IntPtr interfaceHandle,
			[In]
			WINUSB_SETUP_PACKET setupPacket,
			[Out]
			byte[] buffer,
			int bufferLength,
			out uint lengthTransferred,
			IntPtr pOverlapped
			);

		/// <summary>
		/// Reads up to 4 bytes straight into a uint, so bufferLength must not exceed 4.
		/// </summary>
		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_ControlTransfer(
			[In]
			IntPtr interfaceHandle,
			[In]
			WINUSB_SETUP_PACKET setupPacket,
			[Out]
			out uint buffer,
			int bufferLength,
			out uint lengthTransferred,
			IntPtr pOverlapped
			);

		/// <summary>
		/// Returns the Win32 BOOL as an int, so nonzero means success. The interface handle it
		/// writes must later be released with WinUsb_Free.
		/// </summary>
		[DllImport(WIN_USB_DLL, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int WinUsb_Initialize(
			IntPtr deviceHandle,
			out IntPtr interfaceHandle
			);

		/// <summary>
		/// lengthTransferred is passed by ref and receives how many descriptor bytes were written
		/// into the array.
		/// </summary>
		[DllImport(WIN_USB_DLL, SetLastError = true)]
		public static extern bool WinUsb_GetDescriptor(
			IntPtr interfaceHandle,
			byte descriptorType,
			byte index,
			UInt16 languageId,
			[MarshalAs(UnmanagedType.LPArray)]
			byte[] usbAltDeviceDescriptor,
			uint bufferLength,
			ref uint lengthTransferred
			);

		/// <summary>
		/// Releases only the interface handle. The device handle given to WinUsb_Initialize is
		/// closed separately.
		/// </summary>
		[DllImport(WIN_USB_DLL, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool WinUsb_Free(
			IntPtr interfaceHandle
			);
	}
}
