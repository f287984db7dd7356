/*
 * Drives keyboard navigation across the category, channel, day and program lists. Up and Down move
 * through a list and wrap at its ends via WrapSelection. ChangeDay moves to or re-selects a day
 * and focuses it, and both the day buttons and the Left/Right keys call it. At list edges, keys
 * hand focus on: Right from channels and Up from the top program go to days, Down or Enter from
 * days goes to the first program, and Up from days goes to channels.
 */
namespace EVSAREL.Presentation.Views.CatchUp;

public partial class CatchUpView : System.Windows.Controls.UserControl {
    public CatchUpView() {
        InitializeComponent();
    }

    private static void WrapSelection(System.Windows.Controls.ListBox list, System.Windows.Input.KeyEventArgs e, System.Windows.Input.Key previous, System.Windows.Input.Key next) {
        if (e.Key != previous && e.Key != next) {
            return;
        }
        int count = list.Items.Count;
        if (count == 0) {
            return;
        }
        int current = list.SelectedIndex;
        // With nothing selected, Down starts from the last index so it lands on 0, and Up starts
        // from 0 so it lands on the last.
        if (current < 0) {
            current = e.Key == next
                ? (count - 1)
                : 0;
        }
        int delta = e.Key == next ? 1 : -1;
        // Adding count keeps the sum non-negative before the modulo: with 5 items, Up at 0 gives
        // (0-1+5)%5=4 and Down at 4 gives (4+1+5)%5=0.
        int target = (current + delta + count) % count;
        list.SelectedIndex = target;
        list.ScrollIntoView(list.Items[target]);
        // Forces layout after scrolling so the item's container exists; if it is still not
        // generated, the selection changes but focus stays put.
        list.UpdateLayout();
        if (list.ItemContainerGenerator.ContainerFromIndex(target) is System.Windows.Controls.ListBoxItem item) {
            item.Focus();
        }
        e.Handled = true;
    }

    private void Categories_PreviewKeyDown(object sender,
                                           System.Windows.Input.KeyEventArgs e) {
        WrapSelection((System.Windows.Controls.ListBox)sender,
                      e,
                      System.Windows.Input.Key.Up,
                      System.Windows.Input.Key.Down);
    }

    private void Channels_PreviewKeyDown(object sender,
                                         System.Windows.Input.KeyEventArgs e) {
        // Right leaves the channel list: ChangeDay(0) keeps the current day, or picks the first
        // one, and focuses it.
        if (e.Key == System.Windows.Input.Key.Right) {
            ChangeDay(0);
            e.Handled = true;
            return;
        }

        WrapSelection((System.Windows.Controls.ListBox)sender,
                      e,
                      System.Windows.Input.Key.Up,
                      System.Windows.Input.Key.Down);
    }
    private void ChangeDay(int delta) {
        int count = DaysList.Items.Count;
        if (count == 0) {
            return;
        }

        int current = DaysList.SelectedIndex;
        if (current < 0) {
            current = 0;
        }

        // A delta of 0 re-selects the same day; ±1 wraps, so Right on the last day goes to the
        // first.
        int target = (current + delta + count) % count;
        DaysList.SelectedIndex = target;
        DaysList.ScrollIntoView(DaysList.Items[target]);
        DaysList.UpdateLayout();

        if (DaysList.ItemContainerGenerator.ContainerFromIndex(target) is System.Windows.Controls.ListBoxItem item)
        {
            item.Focus();
        }
        else
        {
            // Falls back to focusing the list itself when the item container is not generated.
            DaysList.Focus();
        }
    }
    private void PreviousDay_Click(object sender,
                                   System.Windows.RoutedEventArgs e) {
        ChangeDay(-1);
    }

    private void NextDay_Click(object sender,
                               System.Windows.RoutedEventArgs e) {
        ChangeDay(1);
    }

    private void Days_PreviewKeyDown(object sender,
                                     System.Windows.Input.KeyEventArgs e) {
        if (e.Key == System.Windows.Input.Key.Down ||
            e.Key == System.Windows.Input.Key.Enter) {
            if (ProgramsList.Items.Count > 0) {
                ProgramsList.SelectedIndex = 0;
                ProgramsList.ScrollIntoView(ProgramsList.Items[0]);
                ProgramsList.UpdateLayout();

                if (ProgramsList.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem item) {
                    item.Focus();
                }
            }

            // Handled even when there are no programs, so Down and Enter never reach the day
            // list's default handling.
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Up) {
            ChannelsList.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key != System.Windows.Input.Key.Left &&
            e.Key != System.Windows.Input.Key.Right) {
            return;
        }

        ChangeDay(e.Key == System.Windows.Input.Key.Right ? 1 : -1);
        e.Handled = true;
    }

    private void Programs_PreviewKeyDown(object sender,
                                         System.Windows.Input.KeyEventArgs e) {
        // SelectedIndex ≤ 0 covers both the first program and no selection, and either sends focus
        // back to the day list.
        if (e.Key == System.Windows.Input.Key.Up &&
            ProgramsList.SelectedIndex <= 0) {
            ChangeDay(0);
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Left ||
            e.Key == System.Windows.Input.Key.Right) {
            ChangeDay(e.Key == System.Windows.Input.Key.Right ? 1 : -1);
            e.Handled = true;
            return;
        }

        WrapSelection((System.Windows.Controls.ListBox)sender,
                      e,
                      System.Windows.Input.Key.Up,
                      System.Windows.Input.Key.Down);
    }
}
