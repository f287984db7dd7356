/*
 * Lets the user pick one channel: the constructor drops channels without a name or URL, then
 * groups the rest by trimmed group (blank becomes "Other") in first-seen order behind an "All
 * Channels" entry. The category search rebuilds the category list, which settles on a category and
 * then fills the channel list; the channel search only refilters channels. _selectedCategory is
 * the state these steps share. Double-click or Select stores the highlighted channel in
 * SelectedChannel and closes with DialogResult true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EVSAREL.Presentation.ViewModels.Live;

namespace EVSAREL.Presentation.Views.Player
{
    public partial class MultiScreenChannelPickerWindow : Window
    {
        /// <summary>
        /// Every category and channel list is derived from this filtered copy, so items keep their
        /// input order.
        /// </summary>
        private readonly List<LiveViewModel.ChannelItem> _allChannels;

        // Category: show ALL channels
        private const string AllChannelsCategory = "All Channels";

        /// <summary>
        /// Stays null unless SelectAndClose finds a selected channel, which it sets just before
        /// DialogResult becomes true.
        /// </summary>
        public LiveViewModel.ChannelItem? SelectedChannel { get; private set; }

        private readonly List<string> _categoriesInM3uOrder = new();
        /// <summary>
        /// May briefly hold a category not in the shown list; RefreshCategoryList reconciles it.
        /// </summary>
        private string? _selectedCategory;

        public MultiScreenChannelPickerWindow(List<LiveViewModel.ChannelItem> channels, string? title = null, string? subtitle = null)
        {
            InitializeComponent();

            // A null list yields an empty one, so the window shows only "All Channels" with a
            // count of 0.
            _allChannels = (channels ?? new List<LiveViewModel.ChannelItem>())
                .Where(ch => ch != null && !string.IsNullOrWhiteSpace(ch.Name) && !string.IsNullOrWhiteSpace(ch.Url))
                .ToList();

            if (!string.IsNullOrWhiteSpace(title))
                TitleText.Text = title;

            if (!string.IsNullOrWhiteSpace(subtitle))
                SubText.Text = subtitle;

            // Categories must exist before RefreshCategoryList can choose one.
            BuildCategoriesInM3uOrder();
            RefreshCategoryList();
        }

        private void BuildCategoriesInM3uOrder()
        {
            _categoriesInM3uOrder.Clear();

            // First entry is always All Channels
            _categoriesInM3uOrder.Add(AllChannelsCategory);

            // Case-insensitive, so "News" and "news" collapse to whichever spelling comes first,
            // and a group named "all channels" is absorbed by the seeded entry.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                AllChannelsCategory
            };

            foreach (var ch in _allChannels)
            {
                var group = GetChannelGroup(ch);
                if (seen.Add(group))
                    _categoriesInM3uOrder.Add(group);
            }
        }

        private static string GetChannelGroup(LiveViewModel.ChannelItem ch)
        {
            if (ch == null) return "Other";
            // Trimming makes " Sports" and "Sports" the same group.
            if (!string.IsNullOrWhiteSpace(ch.Group)) return ch.Group.Trim();
            return "Other";
        }

        private void RefreshCategoryList()
        {
            var term = (CategorySearchBox.Text ?? string.Empty).Trim();

            IEnumerable<string> cats = _categoriesInM3uOrder;

            if (!string.IsNullOrWhiteSpace(term))
                cats = cats.Where(g => g.Contains(term, StringComparison.OrdinalIgnoreCase));

            var filtered = cats.ToList();

            // Replacing the source clears the selection through SelectionChanged, so the
            // category is put back before it is checked below.
            var previous = _selectedCategory;
            CategoriesListBox.ItemsSource = filtered;
            _selectedCategory = previous;

            if (filtered.Count == 0)
            {
                _selectedCategory = null;
                ChannelsListBox.ItemsSource = null;
                ChannelsTitleText.Text = "Channels";
                CountText.Text = "0";
                return;
            }

            // Example: categories [All Channels, News, Sports] and search "spo" leave [Sports]; a
            // previous choice of News is not present, so Sports becomes selected.
            if (_selectedCategory == null || !filtered.Contains(_selectedCategory, StringComparer.OrdinalIgnoreCase))
                _selectedCategory = filtered[0];

            // Changing SelectedItem can raise SelectionChanged, which also refreshes channels; the
            // explicit call below covers the case where the selection did not change.
            CategoriesListBox.SelectedItem = _selectedCategory;
            RefreshChannelsList();
        }

        private void RefreshChannelsList()
        {
            var category = _selectedCategory;
            // Reached when SelectionChanged reports no selection, which clears the channel list.
            if (string.IsNullOrWhiteSpace(category))
            {
                ChannelsListBox.ItemsSource = null;
                ChannelsTitleText.Text = "Channels";
                CountText.Text = "0";
                return;
            }

            var channelTerm = (ChannelSearchBox.Text ?? string.Empty).Trim();

            // Show all channels under this category, in original M3U order
            IEnumerable<LiveViewModel.ChannelItem> q =
                string.Equals(category, AllChannelsCategory, StringComparison.OrdinalIgnoreCase)
                    ? _allChannels
                    : _allChannels.Where(ch => string.Equals(GetChannelGroup(ch), category, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(channelTerm))
                q = q.Where(ch => !string.IsNullOrWhiteSpace(ch.Name) &&
                                  ch.Name.Contains(channelTerm, StringComparison.OrdinalIgnoreCase));

            var list = q.ToList();

            ChannelsListBox.ItemsSource = list;
            // Example title: "Channels • Sports".
            ChannelsTitleText.Text = "Channels • " + category;
            CountText.Text = list.Count.ToString();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Categories are recomputed from the same _allChannels; the previous category stays
            // selected if it still appears.
            BuildCategoriesInM3uOrder();
            RefreshCategoryList();
        }

        private void CategorySearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => RefreshCategoryList();

        private void ChannelSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => RefreshChannelsList();

        private void CategoriesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The as-cast gives null when nothing is selected, so RefreshChannelsList empties the
            // list.
            _selectedCategory = CategoriesListBox.SelectedItem as string;
            RefreshChannelsList();
        }

        private void ChannelsListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => SelectAndClose();

        private void Select_Click(object sender, RoutedEventArgs e)
            => SelectAndClose();

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SelectAndClose()
        {
            // With no channel highlighted, Select or a double-click does nothing and the window
            // stays open.
            if (ChannelsListBox.SelectedItem is not LiveViewModel.ChannelItem ch) return;
            SelectedChannel = ch;
            DialogResult = true;
            Close();
        }
    }
}
