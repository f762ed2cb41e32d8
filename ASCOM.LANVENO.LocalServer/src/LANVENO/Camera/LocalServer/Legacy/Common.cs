/*
 * Two best-effort startup helpers: one loads the Aero2 and AeroLite WPF theme assemblies from the
 * executing assembly's directory, and the other asks Win32 to mark the process as DPI-unaware.
 * Both swallow every exception, so a missing DLL or a failed API call never stops startup.
 */
using System;
using System.Reflection;
using System.IO;

namespace ASCOM.LANVENO.Camera.LocalServer.Legacy
{
    internal static class Common
    {
        public static void LoadThemes()
        {
            try
            {
                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // A blank directory skips both loads, and a failure on the first load also skips
                // the second.
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    Assembly.LoadFile(Path.Combine(exePath, "PresentationFramework.Aero2.dll"));
                    Assembly.LoadFile(Path.Combine(exePath, "PresentationFramework.AeroLite.dll"));
                }
            }
            catch (Exception) { }
        }

        public static void SetDpiAware()
        {
            try
            {
                Win32.SetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.PROCESS_DPI_UNAWARE);
            }
            catch (Exception) { }
        }
    }
}
