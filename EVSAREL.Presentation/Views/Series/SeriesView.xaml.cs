/*
 * Adapts the series poster grid to the view's width and routes mouse-wheel and arrow-key input
 * between the categories list and the poster rows. The layout is recomputed on load, on resize and
 * when the data context changes, and it is pushed to the SeriesViewModel. Wheel events scroll the
 * inner ScrollViewer one line at a time. Arrow keys move focus spatially among the posters and
 * fall back to the categories list on Left.
 */
using EVSAREL.Presentation.ViewModels.Series;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EVSAREL.Presentation.Views.Series
{
    public partial class SeriesView : UserControl
    {
        public SeriesView()
        {
            InitializeComponent();
            Loaded += (_, __) => UpdateGridColumns();
            SizeChanged += (_, __) => UpdateGridColumns();
            DataContextChanged += (_, __) => UpdateGridColumns();
        }

        private void UpdateGridColumns()
        {
            if (DataContext is not SeriesViewModel viewModel)
                return;

            // Subtracts a fixed 304 and keeps at least 1, so a view that is not measured yet or is
            // narrower still gives a positive width. For example, a width of 1304 leaves 1000,
            // which gives 5 columns of 200. A width of 400 leaves 96, which gives 0 columns,
            // clamped up to 2 columns of 48.
            double availableWidth = Math.Max(1, ActualWidth - 304);
            int columns = Math.Clamp((int)(availableWidth / 200), 2, 12);
            viewModel.SetGridLayout(columns, availableWidth / columns);
        }

        private void SeriesCategoriesListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ListBox list)
                return;

            ScrollViewer? scrollViewer = FindVisualChild<ScrollViewer>(list);
            if (scrollViewer is null)
                return;

            // Scrolls one line per wheel event whatever the size of Delta, and marks the event
            // handled so the default list scrolling does not also run.
            if (e.Delta < 0)
                scrollViewer.LineDown();
            else
                scrollViewer.LineUp();

            e.Handled = true;
        }

        private void SeriesCategoriesListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Right && e.Key != Key.Enter && e.Key != Key.Space)
                return;

            // Input priority runs after pending binding, render and loaded work, so posters that
            // are still being generated exist before focus is searched for.
            Dispatcher.BeginInvoke(new Action(FocusFirstSeriesPoster), DispatcherPriority.Input);
            e.Handled = true;
        }

        private void SeriesCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button button || e.ChangedButton != MouseButton.Left)
                return;

            // The first press on an unfocused card only focuses it and swallows the press, so the
            // button's click needs a second press.
            if (!button.IsKeyboardFocusWithin)
            {
                button.Focus();
                Keyboard.Focus(button);
                e.Handled = true;
            }
        }

        private void FocusFirstSeriesPoster()
        {
            try
            {
                Button? button = FindPosterButton(SeriesRowsListBox);
                if (button is null)
                    return;

                button.Focus();
                Keyboard.Focus(button);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches depth-first and returns the first button tagged "PosterCard" without searching
        /// inside it. It finds only posters whose containers exist.
        /// </summary>
        private static Button? FindPosterButton(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is Button button &&
                    string.Equals(button.Tag?.ToString(), "PosterCard", StringComparison.Ordinal))
                {
                    return button;
                }

                Button? result = FindPosterButton(child);
                if (result is not null)
                    return result;
            }

            return null;
        }

        private void SeriesRowsListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer? scrollViewer = FindVisualChild<ScrollViewer>(SeriesRowsListBox);
            if (scrollViewer is null)
                return;

            if (e.Delta < 0)
                scrollViewer.LineDown();
            else
                scrollViewer.LineUp();

            e.Handled = true;
        }

        private void SeriesRowsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            FocusNavigationDirection? direction = e.Key switch
            {
                Key.Left => FocusNavigationDirection.Left,
                Key.Right => FocusNavigationDirection.Right,
                Key.Up => FocusNavigationDirection.Up,
                Key.Down => FocusNavigationDirection.Down,
                _ => null
            };

            if (direction is null || Keyboard.FocusedElement is not UIElement focusedElement)
                return;

            // Spatial focus movement is tried first, and the event is consumed only when focus
            // actually moved.
            if (focusedElement.MoveFocus(new TraversalRequest(direction.Value)))
            {
                e.Handled = true;
                return;
            }

            // At the left edge focus returns to the categories list; other keys that cannot move
            // focus are left for the list to handle.
            if (e.Key == Key.Left)
            {
                SeriesCategoriesListBox.Focus();
                Keyboard.Focus(SeriesCategoriesListBox);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A pre-order depth-first search: each child is checked before its descendants and before
        /// its later siblings.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T match)
                    return match;

                T? result = FindVisualChild<T>(child);
                if (result is not null)
                    return result;
            }

            return null;
        }
    }
}
