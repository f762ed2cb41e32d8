using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LANVENO.Server.Contracts
{
    #region ExtractProperties class
    /// <summary>
    /// Utility class to extract list of properties with adjoint StorePropertyAttribute
    /// </summary>
    static class ExtractProperties
    {
        /// <summary>
        /// To extract list of properties with adjoint StorePropertyAttribute
        /// </summary>
        /// <param name="type">Type.</param>
        public static StorePropertyAttribute[] GetProfileProperties(Type type)
        {
            // Collects every instance property, public or not, that carries
            // StorePropertyAttribute. Inherited attributes are included.
            var retVal = new List<StorePropertyAttribute>();
            try
            {
                foreach (var ch in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {

                    if (!(ch.GetCustomAttributes(typeof(StorePropertyAttribute), true).FirstOrDefault() is StorePropertyAttribute proFA))
                    {
                        continue;
                    }
                    
                    string val = proFA.DefaultValue;
                    // A default such as "Environment:MyDocuments\Sub\Dir" is resolved to that
                    // special folder with the rest of the path appended. The prefix match ignores
                    // case.
                    if (val.StartsWith("Environment:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var words = val.Substring("Environment:".Length, val.Length - "Environment:".Length).Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length > 0)
                        {
                            try
                            {
                                // If the first word is not a SpecialFolder name, the default keeps
                                // its raw "Environment:" text.
                                if (Enum.TryParse(words[0], true, out Environment.SpecialFolder folder))
                                {
                                    val = Environment.GetFolderPath(folder);
                                    // Words after the folder name become folders below it. Empty
                                    // segments were already dropped by the split.
                                    val = Path.Combine(new[] { val }.Concat(words.Skip(1)).ToArray());
                                }
                            }
                            catch (Exception)
                            {
                                // not a valid environment folder value
                            }
                        }
                    }

                    // A new attribute is built so that the resolved default and the property it
                    // belongs to are stored together. The attribute instance read from the type is
                    // left as it was.
                    proFA = new StorePropertyAttribute(proFA.ProfileName, val) { PropertyInfo = ch };
                    retVal.Add(proFA);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            // If an exception escapes the loop, the properties gathered before it are still
            // returned.
            return retVal.ToArray();
        }

    }
    #endregion
}
