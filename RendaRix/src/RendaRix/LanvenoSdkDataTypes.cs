using System;

namespace RendaRix
{
    /// <summary>Denotes a type of device.</summary>
    public enum Device
    {
        /// <summary>Denotes no defined device type.</summary>
        None = 0,

        /// <summary>Denotes a simple camera device.</summary>
        Camera = 0x0100,

        /// <summary>Denotes a simple filter wheel device.</summary>
        FilterWheel = 0x0200,

        /// <summary>Denotes a simple focuser device.</summary>
        Focuser = 0x0300,

        /// <summary>
        /// Denotes a HS filter wheel device.
        /// This is not supported with the C# SDK.
        /// </summary>
        HsFilterWheel = 0x0400,

        /// <summary>
        /// Mask value to denote a no enumerate by name device.
        /// This is not supported with the C# SDK.
        /// </summary>
        Raw = 0x0F00,

        /// <summary>
        /// Enumerate devices by connection.
        /// This is not supported with the C# SDK.
        /// </summary>
        EnumerateByConnection = (1 << 15)
    }

    /// <summary>Denotes a device domain in which it is connected.</summary>
    public enum Domain
    {
        /// <summary>Denotes not connected or not defined.</summary>
        None = 0,

        /// <summary>Denotes a connection on a locally connected parallel port.</summary>
        ParallelPort = 1,

        /// <summary>Denotes a connection via USB.</summary>
        Usb = 2,

        /// <summary>Denotes a locally connected serial device.</summary>
        Serial = 3,

        /// <summary>Denotes a connection via TCP/IP.</summary>
        Inet = 4,

        /// <summary>Denotes a connection via a locally connected serial device with a baud rate of 19200.</summary>
        Serial19200 = 5,

        /// <summary>Denotes a connection via a locally connected serial device with a baud rate of 1200.</summary>
        Serial1200 = 6
    }

    /// <summary>
    /// Denotes the status of the device driver.
    /// </summary>
    [Flags]
    public enum DeviceStatus : uint
    {
		/// <summary>
		/// Denotes that the device is ready for a new exposure.
        /// </summary>
		Idle = 0x0000,

		/// <summary>
		/// Denotes that the device is waiting for an external trigger in order to begin the exposure.
        /// </summary>
		WaitingForTrigger = 0x0001,

		/// <summary>
		/// Denotes that the device is in its exposure period.
        /// </summary>
		Exposing = 0x0002,

		/// <summary>
		/// Denotes that the device is reading out an exposed frame.
        /// </summary>
		ReadingCcd = 0x0003,

		/// <summary>
		/// Denotes the status mask to be applied.
        /// </summary>
        Mask = 0x0003,

		/// <summary>
		/// Denotes that the status is unknown.  This status may also be returned if the device driver is waiting to flush bad rows.
        /// </summary>
        Unknown = 0xFFFFFFFF,

        /// <summary>
        /// Denotes that image data is ready in the buffer.  This flag will be set when an image is exposed and ready for transfer to the host.  This status is cleared as soon as image data is read.
        /// </summary>
        DataReady = 0x80000000,
    };

    /// <summary>
    /// Denotes the status of the device driver.
    /// </summary>
    [Flags]
    public enum LanvenoFilterWheelStatus : long
    {
		/// <summary>
		/// Denotes that the device is moving in a counter-clockwise direction.
		/// </summary>
		MovingCcw	= 0x00000001L,

		/// <summary>
		/// Denotes that the device is moving in a clockwise direction.
		/// </summary>
		MovingCw	= 0x00000002L,

		/// <summary>
		/// Denotes that the device is moving to its home position.
		/// </summary>
		Homing		= 0x00000004L,

		/// <summary>
		/// Denotes that the device was successful at moving to its home position.
		/// </summary>
		HomeSucceeded	= 0x00000008L,

		/// <summary>
		/// Denotes how CW is defined.
		/// </summary>
		Right		= 0x00000040L,

		/// <summary>
		/// Denotes that the device is at its home position.
		/// </summary>
		Home		= 0x00000080L,

		/// <summary>
		/// Denotes the status mask to be applied.
        /// </summary>
        MovingMask  = (MovingCcw | MovingCw | Homing)
    };

    /// <summary>
    /// Denotes the status of the device.
    /// </summary>
    [Flags]
    public enum LanvenoFocuserStatus : long
    {
        /// <summary>
        /// Device is moving the reflector in.
        /// </summary>
        MovingIn = 0x00000001L,

        /// <summary>
        /// Device is moving the reflector out.
        /// </summary>
        MovingOut = 0x00000002L,

        /// <summary>
        /// Device is homing.
        /// </summary>
        Homing = 0x00000004L,

        /// <summary>
        /// Device has not been homed since power-up, so its home state is unknown.
        /// </summary>
        UnknownHoming = 0x00000008L,

        /// <summary>
        /// Denotes how increasing position reported reflects movement of the reflector is defined.
        /// </summary>
        Right = 0x00000040L,

        /// <summary>
        /// Device is at the home position.
        /// </summary>
        Home = 0x00000080L,

        /// <summary>
        /// Denotes the status mask to be applied.
        /// </summary>
        MovingMask = (MovingIn | MovingOut | Homing),

        /// <summary>
        /// Device is a limited camera focuser.
        /// </summary>
        Legacy = 0x10000000L,

        /// <summary>
        /// Denotes that the status is unknown.
        /// </summary>
        Unknown = 0xFFFFFFFF
    };
}
