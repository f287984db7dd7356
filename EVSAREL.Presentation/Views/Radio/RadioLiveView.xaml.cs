/*
 * Handles keyboard navigation in the radio view, moving focus between the categories list, the
 * stations list and the play button, and starting playback on Enter.
 */
using EVSAREL.Presentation.ViewModels.Radio;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVSAREL.Presentation.Views.Radio
{
    public partial class RadioLiveView : UserControl
    {
        public RadioLiveView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wraps the index around the list; with 5 items, -1 becomes 4 and 5 becomes 0. The wrap
        /// holds only for indexes not below -Count.
        /// </summary>
        private static void FocusItem(ListBox list, int index)
        {
            if (list.Items.Count == 0)
            {
                list.Focus();
                return;
            }

            index = (index + list.Items.Count) % list.Items.Count;
            list.SelectedIndex = index;
            list.ScrollIntoView(list.Items[index]);
            // Forces layout after scrolling so that ContainerFromIndex can return the item's
            // container and give it focus.
            list.UpdateLayout();

            if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                item.Focus();
        }

        private void Categories_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Right always jumps to the first station, not to the station that was last selected.
            if (e.Key == Key.Right)
                FocusItem(StationsList, 0);
            else if (e.Key == Key.Up || e.Key == Key.Down)
                FocusItem(CategoriesList, CategoriesList.SelectedIndex + (e.Key == Key.Down ? 1 : -1));
            else
                return;

            e.Handled = true;
        }

        private void Stations_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
                FocusItem(CategoriesList, CategoriesList.SelectedIndex);
            else if (e.Key == Key.Right)
                PlayButton.Focus();
            else if (e.Key == Key.Up || e.Key == Key.Down)
                FocusItem(StationsList, StationsList.SelectedIndex + (e.Key == Key.Down ? 1 : -1));
            else if (e.Key == Key.Enter && DataContext is RadioLiveViewModel viewModel)
                viewModel.PlayStationCommand.Execute(StationsList.SelectedItem);
            else
                return;

            e.Handled = true;
        }
    }
}
