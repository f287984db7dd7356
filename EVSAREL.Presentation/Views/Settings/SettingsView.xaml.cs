/*
 * Code-behind for a settings control that only builds its markup-defined content.
 */
namespace EVSAREL.Presentation.Views.Settings
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
