/*
 * Lets a marked element pass mouse wheel scrolling to the nearest enclosing ScrollViewer that can
 * still move in the wheel's direction. Setting the attached Enabled property adds or removes a
 * PreviewMouseWheel handler. The handler walks up the visual tree from the event's original
 * source. At each ScrollViewer it either scrolls it by hand and marks the event handled, or passes
 * outward to the next ScrollViewer when this one has no vertical room or is already at the edge
 * the wheel is pushing toward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVSAREL.Presentation.Behaviors;

/// <summary>
/// Attached behavior that forwards mouse wheel events to the nearest ancestor ScrollViewer.
/// </summary>
public static class MouseWheelToScrollViewerBehavior
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(MouseWheelToScrollViewerBehavior),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject element, bool value)
    {
        element.SetValue(EnabledProperty, value);
    }

    public static bool GetEnabled(DependencyObject element)
    {
        return (bool)element.GetValue(EnabledProperty);
    }

    /// <summary>
    /// The change callback runs only when the value actually changes, so setting true twice does
    /// not subscribe the handler twice; non-UIElement targets are ignored.
    /// </summary>
    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;

        if (e.NewValue is true)
            element.PreviewMouseWheel += OnPreviewMouseWheel;
        else
            element.PreviewMouseWheel -= OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Find the nearest parent ScrollViewer
        var source = e.OriginalSource as DependencyObject ?? sender as DependencyObject;
        if (source is null)
            return;

        DependencyObject? current = source;
        while (current is not null)
        {
            // The search includes current itself, so after moving to a ScrollViewer's parent the
            // next ScrollViewer found is strictly further out; running out of ancestors leaves the
            // event unhandled.
            var scrollViewer = FindParentScrollViewer(current);
            if (scrollViewer is null)
                return;

            // If the ScrollViewer can scroll in the direction of the wheel, use it
            if (scrollViewer.ScrollableHeight > 0.0)
            {
                var atTop = scrollViewer.VerticalOffset <= 0.0;
                var atBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

                // A positive Delta means wheel up, which lowers the offset, so being at the top
                // with an upward wheel, or at the bottom with a downward wheel, hands the event to
                // an outer ScrollViewer.
                if ((atTop && e.Delta > 0) || (atBottom && e.Delta < 0))
                {
                    // Cannot scroll further in this direction, look for another ScrollViewer
                    current = VisualTreeHelper.GetParent(scrollViewer);
                    continue;
                }

                var offset = scrollViewer.VerticalOffset;
                // One standard notch of 120 gives 40 units, so an offset of 100 becomes 60 when
                // scrolling up or 140 when scrolling down, clamped to the range from 0 to
                // ScrollableHeight.
                var amount = e.Delta / 3.0;
                var newOffset = offset - amount;

                if (newOffset < 0.0) newOffset = 0.0;
                if (newOffset > scrollViewer.ScrollableHeight) newOffset = scrollViewer.ScrollableHeight;

                // The event is marked handled only when the offset moves by at least 0.1;
                // otherwise it is left for normal wheel handling.
                if (!AreClose(newOffset, offset))
                {
                    scrollViewer.ScrollToVerticalOffset(newOffset);
                    e.Handled = true;
                }

                return;
            }

            // A ScrollViewer with no vertical scroll range is skipped in favour of the next one
            // outward.
            current = VisualTreeHelper.GetParent(scrollViewer);
        }
    }

    private static ScrollViewer? FindParentScrollViewer(DependencyObject start)
    {
        var current = start;
        while (current is not null)
        {
            if (current is ScrollViewer sv)
                return sv;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static bool AreClose(double a, double b)
    {
        return Math.Abs(a - b) < 0.1;
    }
}
