/*
 * Vod browsing view with a category list and rows of poster cards. It recomputes the grid's column
 * count and card width on load, resize and data context change, and passes them to VodViewModel.
 * Wheel and key handlers scroll both lists line by line and move keyboard focus between categories
 * and posters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVSAREL.Presentation.ViewModels.Settings;
using EVSAREL.Presentation.ViewModels.Vod;

namespace EVSAREL.Presentation.Views.Vod;

public partial class VodView : UserControl
{
    public VodView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            UpdateGridColumns();
        };
        SizeChanged += (_, _) =>
        {
            UpdateGridColumns();
        };
        DataContextChanged += (_, _) =>
        {
            UpdateGridColumns();
        };
    }

    private void UpdateGridColumns()
    {
        if (DataContext is not VodViewModel vm)
            return;

        // The fixed 304 is subtracted and the result is floored at 1, so the width stays positive
        // while ActualWidth is 0 before layout.
        double contentWidth = Math.Max(1.0, ActualWidth - 304);
        const double targetCardWidth = 200.0;
        // The column count is taken between 2 and 12 and then truncated, and the width is split
        // evenly. For example, ActualWidth 1304 gives 1000 / 200 = 5 columns of width 200, while
        // 1204 gives 4.5, which becomes 4 columns of width 225.
        int columns = (int)Math.Clamp(contentWidth / targetCardWidth, 2, 12);
        double cardWidth = contentWidth / columns;
        vm.SetGridLayout(columns, cardWidth);
    }

    /// <summary>
    /// Scrolls the categories list one line per wheel event. Marking the event handled stops the
    /// default scrolling from also running.
    /// </summary>
    private void MovieCategoriesListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ListBox listBox)
            return;

        ScrollViewer? scrollViewer = FindVisualChild<ScrollViewer>(listBox);
        if (scrollViewer == null)
            return;

        if (e.Delta < 0)
            scrollViewer.LineDown();
        else
            scrollViewer.LineUp();

        e.Handled = true;
    }

    /// <summary>
    /// Right, Enter or Space hands focus to the first poster. This is queued at Input priority so
    /// it runs after the current key event.
    /// </summary>
    private void MovieCategoriesListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Right and not Key.Enter and not Key.Space)
            return;

        Dispatcher.BeginInvoke(new Action(FocusFirstMoviePoster), System.Windows.Threading.DispatcherPriority.Input);
        e.Handled = true;
    }

    /// <summary>
    /// A first left press on an unfocused card only focuses it and swallows the press, so its Click
    /// does not fire until the card already has focus.
    /// </summary>
    private void MovieCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button btn || e.ChangedButton != MouseButton.Left)
            return;

        if (!btn.IsKeyboardFocusWithin)
        {
            btn.Focus();
            Keyboard.Focus(btn);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Failures while searching or focusing are ignored, so focus stays where it was.
    /// </summary>
    private void FocusFirstMoviePoster()
    {
        try
        {
            Button? poster = FindPosterButton(MovieRowsListBox);
            if (poster != null)
            {
                poster.Focus();
                Keyboard.Focus(poster);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Depth-first search for the first Button whose Tag equals "PosterCard" by ordinal comparison,
    /// or null.
    /// </summary>
    private static Button? FindPosterButton(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button btn && string.Equals(btn.Tag?.ToString(), "PosterCard", StringComparison.Ordinal))
                return btn;

            Button? result = FindPosterButton(child);
            if (result != null)
                return result;
        }

        return null;
    }

    private void MovieRowsListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scrolls the first ScrollViewer found under the rows list, one line per wheel event.
        ScrollViewer? scrollViewer = FindVisualChild<ScrollViewer>(MovieRowsListBox);
        if (scrollViewer == null)
            return;

        if (e.Delta < 0)
            scrollViewer.LineDown();
        else
            scrollViewer.LineUp();

        e.Handled = true;
    }

    private void MovieRowsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        FocusNavigationDirection? dir = e.Key switch
        {
            Key.Left => FocusNavigationDirection.Left,
            Key.Right => FocusNavigationDirection.Right,
            Key.Up => FocusNavigationDirection.Up,
            Key.Down => FocusNavigationDirection.Down,
            _ => null
        };
        if (dir == null)
            return;

        if (Keyboard.FocusedElement is not UIElement element)
            return;

        if (element.MoveFocus(new TraversalRequest(dir.Value)))
        {
            e.Handled = true;
            return;
        }

        // If the arrow move fails, Left returns focus to the categories list. Other failed moves
        // stay unhandled, so the list's default handling runs.
        if (e.Key == Key.Left)
        {
            MovieCategoriesListBox.Focus();
            Keyboard.Focus(MovieCategoriesListBox);
            e.Handled = true;
        }
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            T? result = FindVisualChild<T>(child);
            if (result != null)
                return result;
        }

        return null;
    }
}
