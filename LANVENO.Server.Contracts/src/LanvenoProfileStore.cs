/*
 * Maps ILanvenoProProfile properties marked with StorePropertyAttribute to ASCOM profile values
 * stored under the Camera device type and a driver ID. A static table, built once by
 * ExtractProfileProperties, drives all three operations: ReadProfile fills a new LanvenoProProfile
 * from stored strings, WriteProfile stores each listed property of any implementation, and
 * WriteProfileValue stores one property by name. Values are written as invariant-culture text,
 * with enums as integers, and read back through Enum.Parse or Convert.ChangeType. Errors are
 * swallowed, both for single properties and when the profile cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ASCOM.Utilities;

namespace LANVENO.Server.Contracts
{
	public static class LanvenoProfileStore
	{
		/// <summary>
		/// Built once per process. It contains only interface properties that carry
		/// StorePropertyAttribute and have a public property of the same name on
		/// LanvenoProProfile.
		/// </summary>
		private static readonly StorePropertyAttribute[] _properties = ExtractProfileProperties(typeof(ILanvenoProProfile));
		/// <summary>
		/// Applied to every Profile opened here, so all values live under the Camera device type.
		/// </summary>
		private const string DeviceType = "Camera";

		public static LanvenoProProfile ReadProfile(string driverId = LanvenoServerConstants.KeplerDriverId)
		{
			var profileData = new LanvenoProProfile();
			try
			{
				using (var profile = new Profile(true) { DeviceType = DeviceType })
				{
					foreach (var prop in _properties)
					{
						try
						{
							// The attribute's resolved DefaultValue is what GetValue falls back to
							// when the entry is absent.
							var value = profile.GetValue(driverId, prop.ProfileName, string.Empty, prop.DefaultValue);
							var profileType = prop.PropertyInfo.PropertyType;
							// Enums parse case-insensitively from either a name or the integer
							// text that FormatProfileValue writes; for example, stored "2" becomes
							// the member whose value is 2.
							var converted = profileType.IsEnum
								? Enum.Parse(profileType, value, true)
								: Convert.ChangeType(value, profileType, CultureInfo.InvariantCulture);
							// A value that fails to convert is skipped, and that property keeps
							// its LanvenoProProfile default.
							prop.PropertyInfo.SetValue(profileData, converted, null);
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
			// If the Profile cannot be opened at all, this is a LanvenoProProfile holding only its
			// own defaults.
			return profileData;
		}

		public static void WriteProfile(ILanvenoProProfile source, string driverId = LanvenoServerConstants.KeplerDriverId)
		{
			// The only failure here that reaches the caller; any later error is swallowed.
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			try
			{
				using (var profile = new Profile(true) { DeviceType = DeviceType })
				{
					// Read from the runtime type, so properties of the concrete class are visible
					// even beyond the interface.
					var allProperties = source.GetType().GetProperties();
					foreach (var prop in _properties)
					{
						try
						{
							// Matched by name, ignoring case, because source may be any
							// ILanvenoProProfile implementation. Properties it lacks leave the
							// stored value untouched.
							var sourceProp = allProperties.FirstOrDefault(p => string.Equals(p.Name, prop.PropertyInfo.Name, StringComparison.OrdinalIgnoreCase));
							if (sourceProp == null)
								continue;
							var value = sourceProp.GetValue(source, null);
							profile.WriteValue(driverId, prop.ProfileName, FormatProfileValue(value));
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns false for a blank name, a name not in the table (matched ignoring case) or a
		/// profile failure, and true once the value is written.
		/// </summary>
		public static bool WriteProfileValue(string propertyName, object value, string driverId = LanvenoServerConstants.KeplerDriverId)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
				return false;

			var prop = _properties.FirstOrDefault(p => string.Equals(p.PropertyInfo.Name, propertyName, StringComparison.OrdinalIgnoreCase));
			if (prop == null)
				return false;

			try
			{
				using (var profile = new Profile(true) { DeviceType = DeviceType })
				{
					profile.WriteValue(driverId, prop.ProfileName, FormatProfileValue(value));
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		private static string FormatProfileValue(object value)
		{
			// Null is stored as empty text.
			if (value == null)
				return string.Empty;
			if (value.GetType().IsEnum)
				return Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
			var formattable = value as IFormattable;
			// Formattable values use the invariant culture, so 1.5 is written as "1.5" whatever
			// the machine's decimal separator is, which matches the invariant Convert.ChangeType
			// on read.
			return formattable?.ToString(null, CultureInfo.InvariantCulture) ?? value.ToString();
		}

		/// <summary>
		/// Creates new attribute instances instead of reusing those on the interface, each carrying
		/// the resolved default and the LanvenoProProfile PropertyInfo; a reflection error stops
		/// the scan and returns what was gathered so far.
		/// </summary>
		private static StorePropertyAttribute[] ExtractProfileProperties(Type interfaceType)
		{
			var properties = new List<StorePropertyAttribute>();
			try
			{
				var interfaceProperties = interfaceType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
				foreach (var prop in interfaceProperties)
				{
					var attribute = prop.GetCustomAttributes(typeof(StorePropertyAttribute), true).FirstOrDefault() as StorePropertyAttribute;
					if (attribute != null)
					{
						var value = attribute.DefaultValue ?? string.Empty;
						// A default such as "Environment:MyDocuments\Sub" becomes the MyDocuments
						// folder path joined with Sub; if the first segment does not name a
						// SpecialFolder, the text is kept as written.
						if (value.StartsWith("Environment:", StringComparison.InvariantCultureIgnoreCase))
						{
							var parts = value.Substring("Environment:".Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
							if (parts.Length != 0 && Enum.TryParse(parts[0], true, out Environment.SpecialFolder folder))
							{
								var rootFolderPath = Environment.GetFolderPath(folder);
								value = Path.Combine(new[] { rootFolderPath }.Concat(parts.Skip(1)).ToArray());
							}
						}
						var propertyInfo = typeof(LanvenoProProfile).GetProperty(prop.Name, BindingFlags.Instance | BindingFlags.Public);
						if (propertyInfo != null)
						{
							attribute = new StorePropertyAttribute(attribute.ProfileName, value)
							{
								PropertyInfo = propertyInfo
							};
							properties.Add(attribute);
						}
					}
				}
			}
			catch
			{
			}
			return properties.ToArray();
		}
	}
}
