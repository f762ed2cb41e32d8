/*
 * Caches the file version string of this class's assembly, read once on first use.
 */
namespace System.Runtime.CompilerServices {
    internal static class InternalVersion {
        public static string Version { get; }

        static InternalVersion() {
            Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(InternalVersion).Assembly.Location).FileVersion;
        }

    }
}
