/*
 * Chooses the device class by product ID: ID 15 gets the Cobalt variant, and every other ID gets
 * CLanvenoCamDevice.
 */
namespace RendaRix.Lib
{
    internal static class CLanvenoCamDeviceFactory
    {
        private const uint CobaltProductId = 15;

        public static CLanvenoCamDevice Create(uint uiPID)
        {
            return (CobaltProductId == uiPID) ? new CLanvenoCamDeviceCobalt() : new CLanvenoCamDevice();
        }
    }
}
