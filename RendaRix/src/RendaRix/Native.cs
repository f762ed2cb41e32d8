/*
 * Holds the name parts of a native library, with the base name ending in a dot.
 */
namespace RendaRix
{
    internal static class Native
    {
        internal const string DllBaseName = "libfli.";
        internal const string DllDebug = "";
        internal const string DllVsVersionName = "";
        internal const string DllExtension = ".dll";
    }
}
