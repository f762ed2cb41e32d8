/*
 * A data-less marker for classes only, not inherited.
 */
using System;

namespace ASCOM.LocalServer
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class HardwareClassAttribute : Attribute
    {
    }
}
