/*
 * Maps the sort mode names to display labels, giving the two title sorts readable A–Z and Z–A
 * text. Any other value passes through as its own text, and null becomes an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EVSAREL.Presentation.Converters;

public sealed class SortModeDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        return value?.ToString() switch
        {
            "Newest" => "Newest",
            "Oldest" => "Oldest",
            "TitleAZ" => "Title A–Z",
            "TitleZA" => "Title Z–A",
            _ => value?.ToString() ?? ""
        };
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}
