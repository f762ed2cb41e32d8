namespace RendaRix
{
    /// <summary>
    /// Used to specify a simple filter wheel type when opening a filter wheel device.
    /// When opening a HS filter wheel device use the default constant fliswitch:LIB_ACCESS
    /// </summary>
    public enum FilterWheelDevice
    {
        /// <summary>
        /// Denotes the filter wheel device is a "virtual" filter wheel
        /// connected to the CAM_SERIAL_NEW serial port.
        /// </summary>
        LANVENO_FILTER_WHEEL_VIRTUAL = 0,

        /// <summary>
        /// Denotes the filter wheel device is a "real" device connected to a USB bus.
        /// </summary>
        LANVENO_FILTER_WHEEL_PHYSICAL= 0x100,
    }

    /// <summary>
    /// Levels of debug output.
    /// </summary>
    public enum LanvenoDebug
    {
        /// <summary>Turn off debugging.</summary>
        None = 0,

        /// <summary>Output information messages.</summary>
        Info = (1 << 0),

        /// <summary>Output warning messages.</summary>
        Warn = (1 << 1),

        /// <summary>Output failure messages.</summary>
        Fail = (1 << 2),

        /// <summary>Output operating system I/O messages.</summary>
        IO = (1 << 3),

        /// <summary>Output information, warning and failure messages.</summary>
        All = (Info | Warn | Fail)
    }


    /// <summary>
    /// Used to specify a frame type.
    /// </summary>
    public enum FrameType
    {
        /// <summary>
        /// Denotes a normal frame. Exposure starts immediately after call.
        /// </summary>
        Normal = (0x0000),

        /// <summary>
        ///Denotes that a dark frame is to be taken
        /// </summary>
        Dark = (0x0001),

        /// <summary>
        ///Denotes that a flood fill frame is to be taken
        /// </summary>
        Flood = (0x0002),

        /// <summary>
        /// Identify RBI flush frames. KAF-1600 specific.
        /// </summary>
        RbiFlush = (0x0003)
    };

    /// <summary>
    /// Denotes the default device. To be used instead of a file descriptor.
    /// </summary>
    public static class LanvenoCamera
    {
        /// <summary>
        /// An invalid device.
        /// </summary>
        public const int InvalidDevice = -1;
    }
}
