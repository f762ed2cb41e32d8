/*
 * Best-effort process setup: one method loads two WPF theme assemblies from the folder of the
 * executing assembly, and the other sets the process DPI awareness to unaware. Each method ignores
 * any exception it throws.
 */
using System;
using System.IO;
using System.Reflection;

namespace ASCOM.LANVENO {
    internal static class Common {
        public static void LoadThemes()
        {
            try {
                string pathAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // A null or blank folder skips both loads. A failure loading the first file stops
                // the second from loading.
                if (!string.IsNullOrWhiteSpace(pathAssemblyFolder)) {
                    Assembly.LoadFile(Path.Combine(pathAssemblyFolder, "PresentationFramework.Aero2.dll"));
                    Assembly.LoadFile(Path.Combine(pathAssemblyFolder, "PresentationFramework.AeroLite.dll"));
                }

            } catch (Exception) {
            }
        }

        public static void SetDpiAware()
        {
            try {
                Win32.SetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.PROCESS_DPI_UNAWARE);
            } catch (Exception) {
            }
        }

    }
}
