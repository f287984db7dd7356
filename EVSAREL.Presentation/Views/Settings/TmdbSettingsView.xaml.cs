/*
 * Code-behind for a settings control whose click handler clears the TMDB key on the view model it
 * is bound to.
 */
namespace EVSAREL.Presentation.Views.Settings
{
    public partial class TmdbSettingsView : System.Windows.Controls.UserControl
    {
        public TmdbSettingsView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void ClearTmdbKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // When the data context is null or another type, the click does nothing.
            if (DataContext is ViewModels.Settings.SettingsViewModel vm)
            {
                vm.TmdbApiKey = string.Empty;
            }
        }
    }
}
