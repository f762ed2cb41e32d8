/*
 * Wraps an FPRODEVICEINFO value given to the constructor and exposes its name, serial number,
 * vendor and product IDs and USB speed as read-only properties.
 */
namespace ElvoLor
{
    public class DeviceInfo
    {
        private readonly FPRODEVICEINFO _devInfo;

        public string FriendlyName => _devInfo.cFriendlyName;

        public string SerialNo => _devInfo.cSerialNo;

        public uint VendorId => _devInfo.uiVendorId;

        public uint ProdId => _devInfo.uiProdId;

        public FProUSBSpeed USBSpeed => _devInfo.USBSpeed;

        public DeviceInfo(FPRODEVICEINFO devInfo)
        {
            _devInfo = devInfo;
        }
    }
}
