using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

// ReSharper disable once CheckNamespace

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    /// <summary>
    /// Implements a general <see cref="IValueConverter"/> for Boolean to some type converting.
    /// </summary>
    public class BooleanConverter<T> : IValueConverter
    {
        /// <summary>
        /// The constructor is protected, so only subclasses that fix both values create instances.
        /// </summary>
        protected BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        /// <summary>
        /// Gets or sets true value
        /// </summary>
        public T True { get; set; }

        /// <summary>
        /// Gets or sets false value
        /// </summary>
        public T False { get; set; }

        /// <inheritdoc />
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and non-bool values map to False, as does false.
            return value is bool b && b
                ? True
                : False;
        }

        /// <inheritdoc />
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This returns true only for a T equal to True. Null, other types and other values all
            // give false.
            return value is T o && EqualityComparer<T>.Default.Equals(o, True);
        }
    }
}
