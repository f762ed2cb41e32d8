/*
 * Marks a property with its ASCOM profile value name and a default kept as text;
 * LanvenoProfileStore copies it, resolving the default and attaching the matching PropertyInfo.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace LANVENO.Server.Contracts
{
    [DebuggerDisplay("{PropertyInfo.Name}, default={DefaultValue}")]
    public class StorePropertyAttribute :Attribute
    {
        public string ProfileName { get; }
        public string DefaultValue { get; }
        /// <summary>
        /// Left unset by attribute usage; LanvenoProfileStore fills it in.
        /// </summary>
        public PropertyInfo PropertyInfo { get; set; }
        public StorePropertyAttribute(string profileName, object defaultValue)
        {
            // A null default stays null; LanvenoProfileStore reads it as empty.
            DefaultValue = defaultValue?.ToString();
            ProfileName = profileName;
        }
    }
}
