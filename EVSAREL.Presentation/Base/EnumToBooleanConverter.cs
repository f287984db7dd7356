/*
 * Turns a bound enum value into true when it equals the converter parameter, and turns a checked
 * state back into that parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EVSAREL.Presentation.Base;

public sealed class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        return value != null && value.Equals(parameter);
    }

    public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        // A false value, as when a radio button is unchecked, leaves the source as it is, so only
        // the checked option writes its value back.
        if (!(bool)value!)
            return System.Windows.Data.Binding.DoNothing;

        return parameter;
    }
}
