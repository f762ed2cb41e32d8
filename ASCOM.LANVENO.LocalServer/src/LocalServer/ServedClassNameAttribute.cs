using System;

namespace ASCOM.LANVENO.Camera.LocalServer
{
    /// <summary>
    /// Marks a class that the local server serves; the display name is registered with its ProgId.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ServedClassNameAttribute : Attribute
    {
        public ServedClassNameAttribute(string servedClassName)
        {
            DisplayName = servedClassName;
        }

        public string DisplayName { get; }
    }
}
