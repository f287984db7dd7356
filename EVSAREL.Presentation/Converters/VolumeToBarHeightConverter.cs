/*
 * Maps a 0 to 100 volume onto a bar height from 2 to 10. For example, 50 gives 2 + 0.5 × 8 = 6 and
 * 150 is clamped to 10.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EVSAREL.Presentation.Converters;

public sealed class VolumeToBarHeightConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        var v = 0;
        // A value that cannot be converted leaves v at 0, which gives the minimum height of 2.
        try { v = System.Convert.ToInt32(value); } catch { }
        // 2..10
        var h = 2 + (v / 100.0) * 8.0;
        if (h < 2) h = 2;
        if (h > 10) h = 10;
        return h;
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        => Binding.DoNothing;
}
