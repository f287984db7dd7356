using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVSAREL.Presentation.Helpers;

/// <summary>
/// Attached property to speed up or slow down scrolling with the mouse wheel.
/// The wheel delta is multiplied by the factor and applied to the first ScrollViewer
/// at or below the element. 1.0 (default) or a value of 0 or less keeps native WPF scrolling.
/// <code>&lt;ScrollViewer helpers:ScrollWheelSpeedBehavior.WheelFactor="0.4"&gt;</code>
/// </summary>
public static class ScrollWheelSpeedBehavior
{
    public static readonly DependencyProperty WheelFactorProperty =
        DependencyProperty.RegisterAttached(
            "WheelFactor",
            typeof(double),
            typeof(ScrollWheelSpeedBehavior),
            new PropertyMetadata(1.0, OnWheelFactorChanged));

    public static void SetWheelFactor(DependencyObject element, double value) =>
        element.SetValue(WheelFactorProperty, value);

    public static double GetWheelFactor(DependencyObject element) =>
        (double)element.GetValue(WheelFactorProperty);

    private static void OnWheelFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Always unhook first so repeated changes never attach the handler twice.
        element.PreviewMouseWheel -= El_PreviewMouseWheel;
        double f = 1.0;
        try { f = GetWheelFactor(d); } catch { }
        // Only factors above zero and different from 1 install the handler; others keep native
        // scrolling.
        if (f > 0 && Math.Abs(f - 1.0) > double.Epsilon)
        {
            element.PreviewMouseWheel += El_PreviewMouseWheel;
        }
    }

    private static void El_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject d)
        {
            return;
        }

        double f = 1.0;
        try { f = GetWheelFactor(d); } catch { }
        // Re-checked per event because the value can change between attach and scroll.
        if (f <= 0 || Math.Abs(f - 1.0) < 1e-4)
        {
            return;
        }

        // Searches from the element itself, so a ScrollViewer host is used directly.
        var scroller = FindDescendantScrollViewer(sender as DependencyObject);
        if (scroller is null)
        {
            return;
        }

        double delta = e.Delta * f;
        // Delta is usually 120 per notch; with factor 0.4 that moves 120*0.4/3 = 16 units.
        // Up-wheel deltas are positive, so they are subtracted to scroll up.
        scroller.ScrollToVerticalOffset(scroller.VerticalOffset - delta / 3.0);
        // Marking it handled stops the ScrollViewer's own wheel scroll from adding to this one.
        e.Handled = true;
    }

    /// <summary>Find the first ScrollViewer at or below the given element in the visual tree.</summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject? root)
    {
        if (root is null)
        {
            return null;
        }

        if (root is ScrollViewer svRoot)
        {
            return svRoot;
        }

        // Depth-first: the first child subtree holding a ScrollViewer wins over later siblings.
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            var found = FindDescendantScrollViewer(child);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
