namespace ASCOM.LANVENO
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native Windows functions for DPI awareness support.
    /// </summary>
    public static class Win32
    {
        // Sets the process as DPI Aware -> required to get the correct screen scalling for High DPI displays
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        // Newer Windows version supports different per-monitor DPI scaling
        public enum PROCESS_DPI_AWARENESS
        {
            PROCESS_DPI_UNINITIALIZED = -1,
            PROCESS_DPI_UNAWARE = 0,
            PROCESS_SYSTEM_DPI_AWARE = 1,
            PROCESS_PER_MONITOR_DPI_AWARE = 2,
        }

        [DllImport("shcore.dll", SetLastError = true)]
        public static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetProcessDpiAwarenessContext")]
        private static extern bool SetProcessDpiAwarenessContextNative(IntPtr dpiFlag);

        public static bool SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT dpiFlag)
        {
            return SetProcessDpiAwarenessContextNative(new IntPtr((int)dpiFlag));
        }

        public enum DPI_AWARENESS_CONTEXT
        {
            DPI_AWARENESS_CONTEXT_DEFAULT = 0,
            DPI_AWARENESS_CONTEXT_UNAWARE = -1,
            DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2,
            DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = -3,
        }

    }
}
