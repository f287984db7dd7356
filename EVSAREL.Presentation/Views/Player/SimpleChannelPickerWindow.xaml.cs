/*
 * Dialog for choosing a channel. It lists only non-null channels with a non-blank Url and filters
 * them by the search text. Select or a double-click stores the chosen item in SelectedChannel and
 * closes with DialogResult true, while Cancel closes with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVSAREL.Presentation.ViewModels.Live;

namespace EVSAREL.Presentation.Views.Player
{
    public partial class SimpleChannelPickerWindow : Window
    {
        private readonly List<LiveViewModel.ChannelItem> _all;

        public LiveViewModel.ChannelItem? SelectedChannel { get; private set; }

        public SimpleChannelPickerWindow(IEnumerable<LiveViewModel.ChannelItem> channels, string title)
        {
            InitializeComponent();

            HeaderText.Text = title;

            // A null sequence gives an empty list. _all stays the unfiltered source and is
            // restored when the search box is cleared.
            _all = channels?
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Url))
                .ToList() ?? new List<LiveViewModel.ChannelItem>();

            List.ItemsSource = _all;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var q = (SearchBox.Text ?? "").Trim();
            if (q.Length == 0)
            {
                List.ItemsSource = _all;
                return;
            }

            // Matches a case-insensitive substring in either Name or Url, so "news" matches a name
            // containing "NEWS".
            List.ItemsSource = _all
                .Where(c =>
                    (c.Name ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Url ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            SelectedChannel = List.SelectedItem as LiveViewModel.ChannelItem;
            // With no selection the button does nothing and the window stays open.
            if (SelectedChannel == null) return;

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (List.SelectedItem is LiveViewModel.ChannelItem ch)
            {
                SelectedChannel = ch;
                DialogResult = true;
            }
        }
    }
}
