/*
 * Gives the filled width of a volume bar: the first bound value is the full width and the second
 * is a volume clamped to 0 to 100. For example, 200 and 35 give 70.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EVSAREL.Presentation.Converters;

public sealed class VolumeToFillWidthConverter : IMultiValueConverter
{
    public object Convert(object?[]? values, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Length < 2)
            return 0.0;

        double maxWidth = 0;
        int vol = 0;
        try { maxWidth = System.Convert.ToDouble(values[0]); } catch { }
        try { vol = System.Convert.ToInt32(values[1]); } catch { }

        // A missing, unconvertible or non-positive width yields no fill, whatever the volume.
        if (maxWidth <= 0) return 0.0;
        if (vol < 0) vol = 0;
        if (vol > 100) vol = 100;

        return maxWidth * (vol / 100.0);
    }

    public object[]? ConvertBack(object? value, Type?[]? targetTypes, object? parameter, CultureInfo? culture)
        => new object[] { Binding.DoNothing, Binding.DoNothing };
}
