/*
 * Reports whether the process is 64-bit, from the native pointer size.
 */
using System;

namespace ElvoLor
{
    internal static class EnvironmentExt
    {
        public static bool Is64BitProcess { get; } = IntPtr.Size == 8;
    }
}
