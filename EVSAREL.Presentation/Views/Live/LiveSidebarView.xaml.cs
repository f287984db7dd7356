/*
 * Drives a custom overlay scrollbar for the channel list, with a rail and a thumb that mirror the
 * list's inner ScrollViewer. The ScrollViewer is found in the visual tree on load. Its scroll and
 * size events, and the list's and rail's size events, all route to UpdateThumb. Wheel turns, rail
 * presses and thumb drags turn pointer positions into vertical offsets, call
 * ScrollToVerticalOffset and then refresh the thumb. Rail and thumb drags each keep their own flag
 * and mouse capture, set on MouseDown and cleared on MouseUp.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVSAREL.Presentation.Views.Live
{
    public partial class LiveSidebarView : UserControl
    {
        /// <summary>
        /// The ScrollViewer inside ChannelsListBox is null until it is found on load or on the
        /// first wheel turn. While it is null, input handlers return early and UpdateThumb
        /// collapses the thumb.
        /// </summary>
        private ScrollViewer? _channelsSv;

        /// <summary>
        /// True from a rail press until its release; the rail MouseMove handler acts only while
        /// this is set.
        /// </summary>
        private bool _dragRail;
        /// <summary>
        /// True from a thumb press until its release; the thumb MouseMove handler acts only while
        /// this is set.
        /// </summary>
        private bool _dragThumb;
        private Point _railDownPos;
        private double _startOffset;
        /// <summary>
        /// Distance from the thumb's top to the press point, so dragging keeps the thumb under the
        /// cursor where it was grabbed instead of snapping its top to the pointer.
        /// </summary>
        private double _thumbGrabOffsetY;

        public LiveSidebarView()
        {
            InitializeComponent();
        }

        private void ChannelsListBox_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _channelsSv = FindDescendant<ScrollViewer>(ChannelsListBox);
                if (_channelsSv != null)
                {
                    // Each handler is removed before it is added, so a repeated Loaded event does
                    // not attach duplicate handlers.
                    _channelsSv.ScrollChanged -= ChannelsSv_ScrollChanged;
                    _channelsSv.ScrollChanged += ChannelsSv_ScrollChanged;

                    _channelsSv.SizeChanged -= ChannelsSv_SizeChanged;
                    _channelsSv.SizeChanged += ChannelsSv_SizeChanged;
                }

                // Queued at Loaded priority so the thumb is computed after pending layout work has
                // set ActualHeight and ScrollableHeight.
                Dispatcher.BeginInvoke(new Action(UpdateThumb), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        private void ChannelsListBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateThumb();
        }

        private void OverlayRail_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateThumb();
        }

        private void ChannelsSv_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateThumb();
        }

        private void ChannelsSv_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateThumb();
        }

        private void ChannelsListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (_channelsSv == null)
                    _channelsSv = FindDescendant<ScrollViewer>(ChannelsListBox);
                if (_channelsSv == null) return;

                // One notch up gives Delta 120, so delta is 1 and target is the current offset
                // minus 28; the result is clamped to the range from 0 to ScrollableHeight.
                double delta = e.Delta / 120.0;
                double target = _channelsSv.VerticalOffset - (delta * 28);

                if (target < 0) target = 0;
                if (target > _channelsSv.ScrollableHeight) target = _channelsSv.ScrollableHeight;

                _channelsSv.ScrollToVerticalOffset(target);
                UpdateThumb();
                // Marking the preview event handled stops the ListBox's own wheel scrolling, so
                // only this step size applies.
                e.Handled = true;
            }
            catch { }
        }

        private void OverlayRail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_channelsSv == null) return;

            _dragRail = true;
            _railDownPos = e.GetPosition(OverlayRail);
            // Rail drags are measured from the press point relative to the offset after the jump;
            // JumpToRailY replaces this baseline with the offset it jumps to.
            _startOffset = _channelsSv.VerticalOffset;

            OverlayRail.CaptureMouse();
            JumpToRailY(_railDownPos.Y);
            e.Handled = true;
        }

        private void OverlayRail_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragRail) return;
            if (_channelsSv == null) return;

            var p = e.GetPosition(OverlayRail);
            // The drag distance is measured from the press point. For example, with a rail 400
            // high and a scrollable height of 1200, dragging 100 down gives a ratio of 0.25 and a
            // target of baseline plus 300.
            var dy = p.Y - _railDownPos.Y;

            var scrollH = _channelsSv.ScrollableHeight;
            if (scrollH <= 0) return;

            double railH = Math.Max(1, OverlayRail.ActualHeight);
            double ratio = dy / railH;

            double target = _startOffset + (ratio * scrollH);
            target = Math.Max(0, Math.Min(scrollH, target));

            _channelsSv.ScrollToVerticalOffset(target);
            UpdateThumb();
            e.Handled = true;
        }

        private void OverlayRail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragRail) return;
            _dragRail = false;

            try { OverlayRail.ReleaseMouseCapture(); } catch { }
            e.Handled = true;
        }

        private void JumpToRailY(double y)
        {
            // Maps the press position proportionally onto the scroll range. For example, y 200 on
            // a rail 400 high with a scrollable height of 1200 gives an offset of 600.
            if (_channelsSv == null) return;

            var scrollH = _channelsSv.ScrollableHeight;
            if (scrollH <= 0) return;

            double railH = Math.Max(1, OverlayRail.ActualHeight);
            double ratio = y / railH;

            ratio = Math.Max(0, Math.Min(1, ratio));
            // The ScrollViewer applies the offset later, so the target is kept as the baseline.
            _startOffset = ratio * scrollH;
            _channelsSv.ScrollToVerticalOffset(_startOffset);
            UpdateThumb();
        }

        private void OverlayThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_channelsSv == null) return;

            _dragThumb = true;
            var p = e.GetPosition(OverlayThumb);
            _thumbGrabOffsetY = p.Y;

            OverlayThumb.CaptureMouse();
            e.Handled = true;
        }

        private void OverlayThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragThumb) return;
            if (_channelsSv == null) return;

            var scrollH = _channelsSv.ScrollableHeight;
            if (scrollH <= 0) return;

            double railH = Math.Max(1, OverlayRail.ActualHeight);
            double thumbH = Math.Max(1, OverlayThumb.ActualHeight);

            var p = e.GetPosition(OverlayRail);
            // Subtracting the grab offset turns the pointer position into the thumb's top edge in
            // rail coordinates.
            double y = p.Y - _thumbGrabOffsetY;

            // The thumb's top is clamped to its travel range so the ratio runs from 0 to 1. For
            // example, with a rail of 400 and a thumb of 100, a top of 150 gives 0.5, which is
            // half the scrollable height.
            y = Math.Max(0, Math.Min(railH - thumbH, y));
            double ratio = y / Math.Max(1, (railH - thumbH));

            double target = ratio * scrollH;
            _channelsSv.ScrollToVerticalOffset(target);
            UpdateThumb();
            e.Handled = true;
        }

        private void OverlayThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragThumb) return;
            _dragThumb = false;

            try { OverlayThumb.ReleaseMouseCapture(); } catch { }
            e.Handled = true;
        }

        private void UpdateThumb()
        {
            try
            {
                // The rail always stays visible; only the thumb collapses when there is no
                // ScrollViewer or nothing to scroll.
                OverlayRail.Visibility = Visibility.Visible;

                if (_channelsSv == null)
                {
                    OverlayThumb.Visibility = Visibility.Collapsed;
                    return;
                }

                var scrollH = _channelsSv.ScrollableHeight;
                if (scrollH <= 0)
                {
                    OverlayThumb.Visibility = Visibility.Collapsed;
                    return;
                }

                OverlayThumb.Visibility = Visibility.Visible;

                double railH = Math.Max(1, OverlayRail.ActualHeight);
                double viewportH = _channelsSv.ViewportHeight;
                double totalH = viewportH + scrollH;

                // ratioView is the visible share of the content, with 0.25 used when the total
                // height is not positive.
                double ratioView = totalH <= 0 ? 0.25 : viewportH / totalH;

                double thumbH = railH * ratioView;
                // The thumb's height is clamped between 50 and 150. For example, a viewport of 400
                // out of 1600 on a rail 400 high gives 100.
                if (thumbH < 50) thumbH = 50;
                if (thumbH > 150) thumbH = 150;

                OverlayThumb.Height = thumbH;

                double ratioScroll = _channelsSv.VerticalOffset / scrollH;
                ratioScroll = Math.Max(0, Math.Min(1, ratioScroll));

                double y = ratioScroll * Math.Max(1, (railH - thumbH));
                // The top margin is 10 plus a travel that runs from 0 to railH minus thumbH, in
                // proportion to the current offset.
                OverlayThumb.Margin = new Thickness(0, 10 + y, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Searches depth-first and checks each child before descending into it, so it returns the
        /// first match in that order, or null when there is none.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T t) return t;

                var sub = FindDescendant<T>(child);
                if (sub != null) return sub;
            }

            return null;
        }
    }
}
