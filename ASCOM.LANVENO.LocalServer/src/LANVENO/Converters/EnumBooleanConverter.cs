/*
 * Converts between an enum value and a bool for WPF bindings, with the name of the enum member
 * passed as the binding parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ASCOM.LANVENO.Converters;

public class EnumBooleanConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		string parameterString = parameter as string;

		if(parameterString == null || value == null) return System.Windows.DependencyProperty.UnsetValue;

		// A value with no named member, such as a number cast to the enum, gives UnsetValue
		// instead of a comparison.
		if(!Enum.IsDefined(value.GetType(), value)) return System.Windows.DependencyProperty.UnsetValue;

		// The parameter must name a member of the value's enum type, for example "Calibrated".
		object parameterValue = Enum.Parse(value.GetType(), parameterString);

		return parameterValue.Equals(value);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is bool b)
		{
			bool flag = b;
			// An unchecked control leaves the source as it is, so only a true value writes its
			// enum member back.
			if(!flag) return Binding.DoNothing;
		}

		string parameterString = parameter as string;
		if(parameterString == null) return System.Windows.DependencyProperty.UnsetValue;

		return Enum.Parse(targetType, parameterString);
	}
}
