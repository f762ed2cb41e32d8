/*
 * Declares Windows calls that set the process's DPI awareness, through three entry points:
 * SetProcessDPIAware, SetProcessDpiAwareness and SetProcessDpiAwarenessContext. The context call
 * takes a handle, so a managed wrapper turns the enum value into an IntPtr before calling the
 * private native import.
 */
using System.Runtime.InteropServices;

namespace ASCOM.LANVENO {
    public static class Win32 {
        /// <summary>
        /// Values match the Windows PROCESS_DPI_AWARENESS constants passed to
        /// SetProcessDpiAwareness.
        /// </summary>
        public enum PROCESS_DPI_AWARENESS {
            PROCESS_DPI_UNINITIALIZED = -1,
            PROCESS_DPI_UNAWARE = 0,
            PROCESS_SYSTEM_DPI_AWARE = 1,
            PROCESS_PER_MONITOR_DPI_AWARE = 2
        }

        /// <summary>
        /// Windows defines these contexts as handles with negative values.
        /// </summary>
        public enum DPI_AWARENESS_CONTEXT {
            DPI_AWARENESS_CONTEXT_DEFAULT = 0,
            DPI_AWARENESS_CONTEXT_UNAWARE = -1,
            DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2,
            DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = -3
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// Returns an HRESULT rather than a bool, so zero means success and any other value is an
        /// error code.
        /// </summary>
        [DllImport("shcore.dll", SetLastError = true)]
        public static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetProcessDpiAwarenessContext")]
        private static extern bool SetProcessDpiAwarenessContextNative(System.IntPtr dpiFlag);

        public static bool SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT dpiFlag) {
            // Casting to int before building the IntPtr keeps the sign, so PER_MONITOR_AWARE (-3)
            // becomes the handle value -3 in both 32-bit and 64-bit processes.
            return SetProcessDpiAwarenessContextNative(new System.IntPtr((int)dpiFlag));
        }
    }

}
