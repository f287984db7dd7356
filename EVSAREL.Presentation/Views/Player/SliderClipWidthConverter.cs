/*
 * Computes a clip rectangle for a slider fill. It returns a Rect starting at the left edge, whose
 * width is value divided by maximum, scaled to the track width and clamped to the track. The
 * height comes from an optional fourth value and defaults to 14. Missing, unparsable or
 * non-positive inputs give zero width instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using EVSAREL.Presentation.Helpers;

namespace EVSAREL.Presentation.Views.Player
{
    public sealed class SliderClipWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (values == null || values.Length < 3)
                    return new Rect(0, 0, 0, 14);

                // Expected order of values: value, maximum, track width, then an optional height.
                var value = SafeToDouble(values[0]);
                var maximum = SafeToDouble(values[1]);
                var trackWidth = SafeToDouble(values[2]);
                var height = values.Length >= 4 ? SafeToDouble(values[3]) : 14;
                if (height <= 0) height = 14;

                if (maximum <= 0 || trackWidth <= 0)
                    return new Rect(0, 0, 0, height);

                // For example, a value of 30 with a maximum of 120 on a track 200 wide gives a
                // width of 50.
                var width = (value / maximum) * trackWidth;
                if (double.IsNaN(width) || double.IsInfinity(width)) width = 0;
                if (width < 0) width = 0;
                if (width > trackWidth) width = trackWidth;

                return new Rect(0, 0, width, height);
            }
            catch
            {
                return new Rect(0, 0, 0, 14);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static double SafeToDouble(object input)
        {
            if (input == null) return 0;
            // UnsetValue, which a binding yields when it has no resolved value, is treated as 0
            // like null.
            if (input == DependencyProperty.UnsetValue) return 0;

            try
            {
                // Invariant culture makes string inputs parse the same regardless of the UI
                // culture; values that cannot be converted become 0.
                return System.Convert.ToDouble(input, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
    }
}
