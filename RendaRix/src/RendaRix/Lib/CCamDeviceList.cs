using System;
using System.Threading;
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Shared, reference-counted table of open camera devices, holding up to 256 slots.
    /// </summary>
    internal class CCamDeviceList
    {
        private const uint DeviceHandleIdMax        = (1 << 23) - 1; // 23 bit
        private const ulong DeviceHandleReserveTimeoutMs = 10000;
        private const uint MaxNumDevices            = (1 << 8); 

	    private static CCamDeviceList _instance     = null;
        private static int  _refCount               = 0;
        private static uint _deviceHandle           = 0;
        private static readonly object _mutexCreate = new object();

        private int  _numOpened                     = 0;

        /// <summary>
        /// A handle keeps the slot index in its low 8 bits and a rolling 23-bit counter above them.
        /// Slot 3 with counter 5 gives (5&lt;&lt;8)|3 = 0x503.
        /// </summary>
        private static int LANVENO_DEVHANDLE_TO_INDEX(int devHandle) => devHandle & 0xff;
        /// <summary>
        /// Uses the current counter, so this must be called right after the counter is bumped,
        /// inside the list lock.
        /// </summary>
        private static uint LANVENO_INDEX_TO_DEVHANDLE(int index) => (uint)index | (_deviceHandle << 8);

        private readonly object _mutexList          = new object();
        private readonly CLanvenoCamDevice [] _usbDevices = new CLanvenoCamDevice[MaxNumDevices];
        
        private CCamDeviceList()
        {
            _deviceHandle  = 0;
            _refCount      = 1;
        }

        /// <summary>
        /// Creation and the increment are done under _mutexCreate. The constructor sets the
        /// count to 1, so each GetInstance needs a matching Release.
        /// </summary>
        public static CCamDeviceList GetInstance()
        {
            lock(_mutexCreate)
            {
            if (_instance != null)
            {
                Interlocked.Increment(ref _refCount);
            }
		    else
            {
			    _instance = new CCamDeviceList();
            }

            return _instance;
            }
        }

        public void Release()
        {
            lock(_mutexCreate)
            {
                if (_refCount <= 0)
                {
                    return;
                }

                _refCount--;

                // Release the instance when its reference counting is zero
                if (0 == _refCount)
                {
                    _instance = null;
                }
            }
        }

        public int AddDevice(ref FPRODEVICEINFO pDevice)
        {
            lock(_mutexList)
            {
                var iFreeSlot = -1;
        	
        	    // Search for a free device slot  
                for (var i = 0; i < MaxNumDevices && -1 == iFreeSlot; i++)
                {
                    if (_usbDevices[i] == null)
                    {
                        iFreeSlot = i;
                    }
                }

        	    if (iFreeSlot < 0)
                {
        		    // Device list is full
        		    return -1;
                }

                // Create the device object for the new device for opening
                var pUsbDevice = CLanvenoCamDeviceFactory.Create(pDevice.uiProdId);

                // Increase the handle count. Wrap around if reach max
                _deviceHandle++;
                // The counter wraps to 0 before reaching 2^23-1. A stale handle can then only
                // collide with a new one after about 8 million opens on the same slot.
                if (_deviceHandle >= DeviceHandleIdMax)
                {
                    _deviceHandle = 0; // Wrap around
                }
        	
        	    var iHandle = -1;
        	    // The slot is filled only if the open succeeds. On failure the new object is
        	    // disposed and -1 is returned.
        	    if (pUsbDevice.OpenNewDevice(ref pDevice, LANVENO_INDEX_TO_DEVHANDLE(iFreeSlot)))
                {
                    // Now can use this device slot
        		    iHandle = (int)LANVENO_INDEX_TO_DEVHANDLE(iFreeSlot);
        		    _usbDevices[iFreeSlot] = pUsbDevice;
                }
        	
        	    if (iHandle >= 0)
                {
        		    _numOpened++;
        	    }
                else
                {
        		    // Error, the device could not be opened, delete the newly created object
        		    pUsbDevice.Dispose();
                }
        	
        	    return iHandle;
            }
        }
        
        /// <summary>
        /// Returns the device only after it has been reserved for the caller. Returns null if the
        /// slot is empty, belongs to a different handle, or cannot be reserved within 10 seconds.
        /// </summary>
        public CLanvenoCamDevice GetDevice(int iHandle) 
        {
            CLanvenoCamDevice pDevice;
            lock(_mutexList)
            {
                var uIndex = (uint) LANVENO_DEVHANDLE_TO_INDEX(iHandle);

                // Add a deadline for catching the situation that a device does get deleted because
			    // another device takes over the slot, and we won't get out of the "while" loop
			    // without the deadline...
                var startTime = DateTime.Now;
                pDevice = _usbDevices[uIndex];
                var bReserve = false;

                // The slot is reread on each failed reserve, because the device can be replaced
                // meanwhile. This is why the handle is checked again on every pass.
                while (pDevice != null && !bReserve && (DateTime.Now - startTime).TotalMilliseconds < DeviceHandleReserveTimeoutMs)
                {
                    if (pDevice.IsHandle(iHandle))
                    {
				        bReserve = pDevice.DeviceReserve();
                        
                        if (!bReserve)  
                        {
					        // If the device handle changes (deleted and then added by another device),
					        // then get the new device to try it
                            pDevice = _usbDevices[uIndex];
                        }
                    }
                    else
                    {
				        pDevice = null;
                    }
			    }

                if (!bReserve) 
                {
				    pDevice = null;  // Doesn't own the device, not found
                }
            }

            return pDevice;
        }

        /// <summary>
        /// Waits up to 20 seconds to reserve the device before disposing it. The device in the
        /// slot is removed only if it still belongs to the given handle.
        /// </summary>
        public void RemoveDevice(int iHandle)
        {
            using(new Utils.DebugTraceB(("iHandle", iHandle, "{0:x}")))
            {
                lock(_mutexList)
                {
                    CLanvenoCamDevice pDevice;

                    // Note: device index returned by LANVENO_DEVHANDLE_TO_INDEX in the range 0..255 so doesn't need lower bound test
                    var index = LANVENO_DEVHANDLE_TO_INDEX(iHandle);

                    if (index < 0 || index >= MaxNumDevices)
                    {
                        return;
                    }

                    // Should always timeout, but this is to get out of the deadlock
                    // and trace the resulting cause
                    var startTime = DateTime.Now;
                    pDevice = _usbDevices[index];

                    var bFoundFree = false;
                    while (pDevice != null && !bFoundFree && (DateTime.Now - startTime).TotalMilliseconds < 20000)
                    {
                        if (!pDevice.IsHandle(iHandle))
                        {
                            break;
                        }

                        bFoundFree = pDevice.DeviceReserve();

                        if (bFoundFree)
                        {
                            Utils.FPRODebug_Trace($"Deleting device index {index}\n");
                            _usbDevices[index].Dispose();
                            _usbDevices[index] = null;
                            _numOpened--;
                        }
                        else
                        {
                            pDevice = _usbDevices[index];
                        }
                    }
                }
            }
        }
    }
}
