/*
 * Draws a set of line-art icons chosen by the Kind string, with a coloured glow around the
 * strokes. Every shape is laid out on a 48-by-48 design grid, and OnRender scales that grid
 * uniformly to fit the element. The Line, Dot, Rounded and Curve helpers all draw with the current
 * Foreground brush. The glow is a shadow effect rebuilt whenever Foreground changes, so its colour
 * tracks the brush. A Kind that matches no case renders nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EVSAREL.Presentation.Controls;

public sealed class TvNeonIcon : FrameworkElement
{
    /// <summary>
    /// AffectsRender on both properties makes a new Kind or Foreground trigger OnRender again.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(TvNeonIcon),
            new FrameworkPropertyMetadata("liveTv", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(TvNeonIcon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender, OnForegroundChanged));

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public TvNeonIcon()
    {
        // The Foreground change callback does not fire for the default value, so the constructor
        // applies the white glow that matches the default white brush.
        ApplyGlow(Colors.White);
    }

    private static void OnForegroundChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        // Only a SolidColorBrush has a single colour to copy; gradients, other brushes and null
        // all fall back to a white glow.
        var color = (e.NewValue as SolidColorBrush)?.Color ?? Colors.White;
        ((TvNeonIcon)source).ApplyGlow(color);
    }

    private void ApplyGlow(Color color)
    {
        // With ShadowDepth 0 the shadow sits directly under the shape, so it shows as a soft halo
        // on every side rather than an offset drop shadow.
        Effect = new DropShadowEffect
        {
            Color = color,
            BlurRadius = 9,
            ShadowDepth = 0,
            Opacity = .58
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        const double source = 48;
        // The smaller side decides the scale so the square design fits in both directions; for
        // example, a 24-by-32 element gives 24/48 = 0.5.
        var scale = Math.Min(ActualWidth, ActualHeight) / source;
        // Before layout ActualWidth and ActualHeight are 0, giving a scale of 0; returning here,
        // before the push, means there is no transform to pop.
        if (scale <= 0) return;

        dc.PushTransform(new ScaleTransform(scale, scale));
        switch (Kind)
        {
            case "radio":
                Rounded(7, 19, 32, 22, 4, 2, dc);
                Line(12, 19, 29, 10, 2, dc);
                Dot(17, 30, 3, 2, false, dc);
                Line(27, 28, 35, 28, 2, dc);
                Line(27, 33, 35, 33, 2, dc);
                Curve("M39,12 C43,16 43,23 39,27", 2, false, dc);
                break;
            case "liveTv":
                Rounded(6, 11, 36, 27, 4, 2.1, dc);
                Line(18, 42, 30, 42, 2.1, dc);
                Line(24, 38, 24, 42, 2.1, dc);
                Line(18, 7, 24, 11, 1.8, dc);
                Line(30, 7, 24, 11, 1.8, dc);
                Curve("M20,19 L31,24.5 20,30 Z", 2, true, dc);
                break;
            case "movies":
                Dot(21.5, 21.5, 14.5, 2.1, false, dc);
                Dot(21.5, 21.5, 3.1, 1.6, false, dc);
                // Five holes spaced 72 degrees apart, starting straight up at -90 degrees, placed
                // 8.2 units from the reel's centre.
                double[] angles = [-Math.PI / 2, -Math.PI / 10, 3 * Math.PI / 10, 7 * Math.PI / 10, 11 * Math.PI / 10];
                foreach (var a in angles)
                    Dot(21.5 + Math.Cos(a) * 8.2, 21.5 + Math.Sin(a) * 8.2, 2.65, 1.2, false, dc);
                Curve("M31.5,31 C35,33.5 36.5,35 40.5,34.5 C43.2,34.2 44.6,35.6 44.5,38.2 L44.2,42 C38.5,42.2 35.4,39.8 32.7,36.6 C30.8,34.3 29.4,33.4 27.7,32.7", 2, false, dc);
                break;
            case "series":
                Rounded(8.5, 18, 31, 21, 3.2, 2, dc);
                Curve("M8.8,17.4 L11.4,8.7 42,8.7 39.2,17.4 Z", 2, false, dc);
                double[] xs = [14.6, 23.5, 32.4, 40.4];
                // Each stripe slants 4 units left over 6 units down across the clapper top.
                foreach (var x in xs)
                    Line(x, 10, x - 4, 16, 1.25, dc);
                Line(10.6, 24.4, 37.5, 24.4, 1.35, dc);
                Curve("M20,27.2 L29.8,32.5 20,37.8 Z", 2, true, dc);
                break;
            case "guide":
                Rounded(7, 9, 34, 31, 4, 2, dc);
                Line(7, 17, 41, 17, 1.8, dc);
                int[] cols = [16, 25, 34];
                foreach (var x in cols)
                    Line(x, 22, x, 34, 1.3, dc);
                Line(11, 27, 37, 27, 1.3, dc);
                Dot(35, 35, 7, 1.8, false, dc);
                Line(35, 35, 35, 31, 1.5, dc);
                Line(35, 35, 39, 37, 1.5, dc);
                break;
            case "multiScreen":
                Rounded(6, 7, 16, 15, 2.5, 1.8, dc);
                Rounded(26, 7, 16, 15, 2.5, 1.8, dc);
                Rounded(6, 26, 16, 15, 2.5, 1.8, dc);
                Rounded(26, 26, 16, 15, 2.5, 1.8, dc);
                break;
            case "catchUp":
                Curve("M11,18 C15,8 30,6 38,15 C46,24 39,39 27,41 C17,43 8,36 8,27", 2.2, false, dc);
                Curve("M8,12 L12,19 19,15", 2.2, false, dc);
                Curve("M21,20 L31,26 21,32 Z", 2, true, dc);
                break;
            case "recordings":
                Rounded(7, 10, 34, 28, 4, 2, dc);
                Dot(20, 24, 7, 1.8, false, dc);
                Dot(20, 24, 3.2, 2, true, dc);
                Rounded(31, 20, 5, 8, 1, 1.5, dc);
                break;
            case "update":
                Curve("M12,18 C17,9 32,8 38,18 M36,30 C31,39 16,40 10,30", 2.2, false, dc);
                Line(38, 18, 38, 11, 2.2, dc);
                Line(38, 18, 31, 18, 2.2, dc);
                Line(10, 30, 10, 37, 2.2, dc);
                Line(10, 30, 17, 30, 2.2, dc);
                break;
            case "account":
                Dot(24, 17, 7, 2, false, dc);
                Curve("M11,39 C13,29 19,27 24,27 C29,27 35,29 37,39", 2.2, false, dc);
                break;
            case "settings":
                Dot(24, 24, 7, 2, false, dc);
                // Eight spokes, one every 45 degrees, each running from radius 11 to radius 17
                // around the centre.
                for (var i = 0; i < 8; i++)
                {
                    var angle = i * Math.PI / 4;
                    Line(24 + Math.Cos(angle) * 11, 24 + Math.Sin(angle) * 11, 24 + Math.Cos(angle) * 17, 24 + Math.Sin(angle) * 17, 2.4, dc);
                }
                Dot(24, 24, 15, 1.5, false, dc);
                break;
            case "playlist":
                int[] lines = [14, 23, 32];
                foreach (var y in lines)
                {
                    Line(8, y, 27, y, 2, dc);
                    Dot(5, y, 1.8, 2, true, dc);
                }
                Curve("M31,18 L42,24 31,30 Z", 2, true, dc);
                break;
            case "exit":
                Rounded(8, 8, 20, 32, 3, 2, dc);
                Line(20, 24, 42, 24, 2.2, dc);
                Line(42, 24, 35, 18, 2.2, dc);
                Line(42, 24, 35, 30, 2.2, dc);
                break;
        }
        // Pops the scale transform pushed above; this runs even when Kind matched no case, so the
        // push and pop stay paired.
        dc.Pop();
    }

    /// <summary>
    /// A new pen is built for each shape from the current Foreground, and round caps and joins keep
    /// stroke ends and corners soft at any scale.
    /// </summary>
    private Pen Stroke(double width) => new(Foreground, width)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round
    };

    private void Line(double x, double y, double xx, double yy, double width, DrawingContext dc)
        => dc.DrawLine(Stroke(width), new Point(x, y), new Point(xx, yy));

    /// <summary>
    /// A filled dot gets the Foreground brush and no outline; an unfilled one gets only the
    /// outline, so the width argument matters only when fill is false.
    /// </summary>
    private void Dot(double x, double y, double radius, double width, bool fill, DrawingContext dc)
        => dc.DrawEllipse(fill ? Foreground : null, fill ? null : Stroke(width), new Point(x, y), radius, radius);

    private void Rounded(double x, double y, double w, double h, double radius, double width, DrawingContext dc)
        => dc.DrawRoundedRectangle(null, Stroke(width), new Rect(x, y, w, h), radius, radius);

    /// <summary>
    /// The geometry is parsed from WPF path markup on every render, and fill works as in Dot.
    /// </summary>
    private void Curve(string data, double width, bool fill, DrawingContext dc)
        => dc.DrawGeometry(fill ? Foreground : null, fill ? null : Stroke(width), Geometry.Parse(data));
}
