/*
 * Finds device interfaces of one fixed interface class through the Windows SetupAPI and reports
 * each as a Fibre connection. The array overload of GetAvailableDeviceList opens a device set and
 * walks its interfaces in order. For each interface it asks GetDevicePath for the interface's path
 * and writes that path into the caller's array. The set is released before returning. Every other
 * driver operation throws NotSupportedException, so this class can only list devices, not open or
 * talk to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElvoLor;

namespace RendaRix.Lib
{
    internal class CWinFibreInterface : ICamDriverInterface
    {
        /// <summary>
        /// Parsed into a Guid on each enumeration; it selects which interface class
        /// SetupDiGetClassDevs and SetupDiEnumDeviceInterfaces return.
        /// </summary>
        private const string GUID_DEVINTERFACE_FLIPCIE = "846CE8CD-2BC2-49A4-8024-1E6461F82855";

        public CWinFibreInterface()
        {
            // Each instance gets its own wait object, which in turn owns its own unnamed events.
            _pOSWaitObject = new CWinOSWaitObject();
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// On entry numDevices is the capacity of deviceInfo; on exit it is the number of entries
        /// filled. A null array returns BadArg, and a zero capacity returns 0 without touching the
        /// array. Otherwise ret starts at RetCode.OK and rises by one for each device path found,
        /// so the return value also reflects the count.
        /// </summary>
        public override int GetAvailableDeviceList(FPRODEVICEINFO[] deviceInfo, ref uint numDevices)
        {
            if (deviceInfo == null)
            {
                return RetCode.BadArg;
            }

            if (numDevices == 0)
            {
                return 0;
            }

            int ret = RetCode.OK;
            uint numSpaces = numDevices;
            // Every slot up to the capacity is replaced before enumeration, so slots past the
            // devices found hold fresh empty entries rather than earlier data.
            for (int i = 0; i < numSpaces; i++)
            {
                deviceInfo[i] = new FPRODEVICEINFO();
            }
            numDevices = 0;

            using (Utils.DebugTraceB trace = new Utils.DebugTraceB("GetAvailableDeviceList"))
            {
                Guid guid = new Guid(GUID_DEVINTERFACE_FLIPCIE);
                // DIGCF_PRESENT limits the set to devices currently attached, and
                // DIGCF_DEVICEINTERFACE makes the GUID be read as an interface class.
                IntPtr deviceSet = SetupApi.SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, SetupApi.DIGCF_PRESENT | SetupApi.DIGCF_DEVICEINTERFACE);
                if (IntPtr.Zero != deviceSet)
                {
                    Utils.FPRODebug_Trace("Got WinUSB Device Set", "GetAvailableDeviceList");

                    SetupApi.SP_DEVICE_INTERFACE_DATA deviceInterface = new SetupApi.SP_DEVICE_INTERFACE_DATA();
                    // SetupDiEnumDeviceInterfaces needs cbSize set to the structure size before it
                    // will fill the structure.
                    deviceInterface.cbSize = Marshal.SizeOf(typeof(SetupApi.SP_DEVICE_INTERFACE_DATA));

                    uint idx = 0;
                    bool result;

                    // The enumeration call comes first in the condition, so it runs once more even
                    // after idx reaches numSpaces. In that case result stays true, and the error
                    // check below is skipped. The loop runs only while ret is non-negative.
                    // Example: with a capacity of 2 and three devices attached, slots 0 and 1 are
                    // filled and numDevices ends at 2.
                    while (true == (result = SetupApi.SetupDiEnumDeviceInterfaces(deviceSet, IntPtr.Zero, ref guid, idx, ref deviceInterface)) && idx < numSpaces && ret >= 0)
                    {
                        if (GetDevicePath(deviceSet, ref deviceInterface, out string devPath))
                        {
                            Utils.FPRODebug_Trace($"Extract device (index {idx}) info succeeded", "GetAvailableDeviceList");

                            // Entries are written at idx, which equals the running numDevices as
                            // long as every lookup before it succeeded.
                            deviceInfo[idx].cDevicePath = devPath;
                            deviceInfo[idx].eConnType = FProConnection.Fibre;

                            numDevices++;
                            ret++;
                        }
                        else
                        {
                            Utils.FPRODebug_Error($"Extract device (index {idx}) info FAILED", "GetAvailableDeviceList");
                            ret = RetCode.Unknown;
                        }

                        // reset structure for next iteration
                        deviceInterface = new SetupApi.SP_DEVICE_INTERFACE_DATA();
                        deviceInterface.cbSize = Marshal.SizeOf(typeof(SetupApi.SP_DEVICE_INTERFACE_DATA));
                        idx++;
                    }

                    // A false result means enumeration ended. ERROR_NO_MORE_ITEMS is the normal
                    // end of the list, so only other error codes are logged.
                    if (result == false)
                    {
                        // No more devices reached
                        int err = Marshal.GetLastWin32Error();
                        if (err != Win32.NO_ERROR && err != Win32.ERROR_NO_MORE_ITEMS)
                        {
                            Utils.FPRODebug_Error($"(0x{err:x8}) {err}.", "GetAvailableDeviceList");
                        }
                    }

                    // An idx of 0 means the loop body never ran, because the first enumeration
                    // call returned no interface.
                    if (idx == 0)
                    {
                        Utils.FPRODebug_Warning("No devices found in device set.", "GetAvailableDeviceList");
                    }

                    // The set is released on this path before the method returns.
                    SetupApi.SetupDiDestroyDeviceInfoList(deviceSet);

                }
                else
                {
                    Utils.FPRODebug_Error("Getting WinUSB Device Set", "GetAvailableDeviceList");
                    ret = RetCode.Unknown;
                }
                // Assigning trace.Result lets the trace record the return value when the using
                // block disposes it.
                return trace.Result = ret;
            }
        }

        /// <summary>
        /// Uses the SetupAPI two-call pattern: one call for the size, then one to fill a buffer of
        /// that size. It returns false with an empty path when the set handle is zero or the second
        /// call fails.
        /// </summary>
        private bool GetDevicePath(IntPtr hDevSet, ref SetupApi.SP_DEVICE_INTERFACE_DATA pdiDevInterface, out string pDevPath)
        {
            uint dwRequiredSize = 0;

            pDevPath = String.Empty;
            if (IntPtr.Zero == hDevSet)
            {
                return false;
            }
            bool result = false;
            // Get the required buffer size. Call SetupDiGetDeviceInterfaceDetail with NULL detailData, detailDataSize
            // of 0, and a valid RequiredSize variable. In response to such a call, this function returns the required
            // buffer size at requiredSize and fails with GetLastError returning  ERROR_INSUFFICIENT_BUFFER.
            SetupApi.SetupDiGetDeviceInterfaceDetail(hDevSet, ref pdiDevInterface, IntPtr.Zero, 0/*pass zero (not known yet) */, ref dwRequiredSize, IntPtr.Zero);

            IntPtr mem_ptr = Marshal.AllocHGlobal((int)dwRequiredSize);

            try
            {
                // cbSize is the native header size (8 in 64-bit, 4 + char size in 32-bit), not the marshalled size.
                Marshal.WriteInt32(mem_ptr, IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);

                if (SetupApi.SetupDiGetDeviceInterfaceDetail(hDevSet, ref pdiDevInterface, mem_ptr, dwRequiredSize, ref dwRequiredSize, IntPtr.Zero))
                {
                    // DevicePath follows the 4-byte cbSize DWORD in the detail structure, so the
                    // string is read from offset 4 up to its terminating null.
                    pDevPath = Marshal.PtrToStringAuto(IntPtr.Add(mem_ptr, 4));
                    result = true;
                }
            }
            finally
            {
                // The buffer is freed even if a call inside the try throws; by then the path has
                // been copied into a managed string.
                Marshal.FreeHGlobal(mem_ptr);
            }
            return result;
        }

        /// <summary>
        /// Always returns an empty sequence; only the array overload enumerates devices.
        /// </summary>
        public override IEnumerable<FPRODEVICEINFO> GetAvailableDeviceList()
        {
            return Enumerable.Empty<FPRODEVICEINFO>();
        }

        /// <summary>
        /// From here on, each override throws NotSupportedException on every call.
        /// </summary>
        public override uint GetHostHardwareVersion()
        {
            throw new NotSupportedException();
        }

        public override int GetHostHardwareStatus(out uint ruiStatus)
        {
            throw new NotSupportedException();
        }

        public override bool OpenNewDevice(ref FPRODEVICEINFO pDevice, uint uiUseHandle)
        {
            throw new NotSupportedException();
        }

        public override void CloseDevice()
        {
            throw new NotSupportedException();
        }

        public override int RecvImageData(byte[] pData, ref uint pLength)
        {
            throw new NotSupportedException();
        }

        public override int ClearFeatureEP(uint uiEP)
        {
            throw new NotSupportedException();
        }

        public override int IsCommandDataAvailable(out bool isAvailable)
        {
            throw new NotSupportedException();
        }

        public override (bool isAvailable, int retCode) IsCommandDataAvailable()
        {
            throw new NotSupportedException();
        }

        public override int IsFrameDataAvailable(out bool isAvailable)
        {
            throw new NotSupportedException();
        }

        public override (bool isAvailable, int retCode) IsFrameDataAvailable()
        {
            throw new NotSupportedException();
        }

        public override int RecvResponse(byte[] pData, ref uint pLength)
        {
            throw new NotSupportedException();
        }

        public override int ResetImageChannelHardware()
        {
            throw new NotSupportedException();
        }

        public override int SendCommand(byte[] pData, uint uiLength)
        {
            throw new NotSupportedException();
        }

        public override int SendRecvCommand(byte[] pTxData, uint uiTxLength, byte[] pRxData, ref uint pRxLength)
        {
            throw new NotSupportedException();
        }

        public override void SetImageUSBTransferBlockMin(uint sizeBytes)
        {
            throw new NotSupportedException();
        }
        public override void SetImagePipeTransferTimeout(uint uiTimeoutMs)
        {
            throw new NotSupportedException();
        }

        public override bool WaitForDeviceI2CComplete(ulong timeoutMs)
        {
            throw new NotSupportedException();
        }
    }
}
