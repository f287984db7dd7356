/*
 * Turns a bound string into a bitmap loaded from an absolute URI, decoded at a reduced width.
 * Blank text, text that is not an absolute URI, and load setup that throws all give null, so the
 * bound image simply shows nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace EVSAREL.Presentation.Converters;

public sealed class RemoteImageConverter : IValueConverter
{
    public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        var s = value?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(s))
            return null;

        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri))
            return null;

        // TV guide thumbnails are small; decode smaller to reduce UI/RAM and huge GC churn.
        // ConverterParameter can override, but 260px is a good default for EPG/Catch-up.
        var decodeW = 260;
        // The parameter is read through its text form; a non-integer or non-positive value keeps
        // the 260 pixel default.
        if (parameter != null && int.TryParse(parameter.ToString(), out var p) && p > 0)
            decodeW = p;

        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = uri;
            // Only the width is set, so WPF scales the decoded height to keep the image's aspect
            // ratio.
            img.DecodePixelWidth = decodeW;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.CacheOption = BitmapCacheOption.OnDemand;
            img.EndInit();
            return img;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}
