/*
 * Switches the profile screen into edit mode for the profile whose edit button was clicked and
 * leaves it again when editing is closed.
 */
using EVSAREL.Presentation.ViewModels.Settings;
using EVSAREL.Core.Models.Profiles;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EVSAREL.Presentation.Views.Profiles
{
    public partial class ProfileSelectionView : UserControl
    {
        public ProfileSelectionView()
        {
            InitializeComponent();
        }

        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            if (button.Tag is not UserProfile clickedProfile)
                return;

            EditModeToggle.IsChecked = true;

            if (EditorHost.DataContext is SettingsViewModel viewModel)
            {
                // The Tag may be a different object from the one in the view model's list, so
                // matching by Id selects the list's own instance; otherwise the clicked object is
                // used.
                var match = viewModel.Profiles.FirstOrDefault(p => p.Id == clickedProfile.Id);
                viewModel.SelectedProfile = match ?? clickedProfile;
            }

            // Marking the click handled stops it from bubbling to enclosing elements.
            e.Handled = true;
        }

        private void CloseEdit_Click(object sender, RoutedEventArgs e)
        {
            EditModeToggle.IsChecked = false;
            e.Handled = true;
        }
    }
}
