/*
 * Binds an enum property to a boolean, with an enum member name passed as the converter parameter.
 * Convert yields whether the value equals that member, and ConvertBack yields that member when the
 * boolean is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

// ReSharper disable once CheckNamespace

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    /// <summary>
    /// Implements a Converter for bool and enum converting
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string parameterString) || value == null)
                return DependencyProperty.UnsetValue;

            if (!Enum.IsDefined(value.GetType(), value))
                return DependencyProperty.UnsetValue;

            // The parameter is parsed into the value's own enum type, and a parameter that names
            // no member makes Enum.Parse throw.
            var parameterValue = Enum.Parse(value.GetType(), parameterString);

            return parameterValue.Equals(value);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A false value leaves the source untouched, so only the true side writes back.
            if (value is bool b && !b)
                return Binding.DoNothing;

            if (!(parameter is string parameterString))
                return DependencyProperty.UnsetValue;

            return Enum.Parse(targetType, parameterString);
        }
    }
}
