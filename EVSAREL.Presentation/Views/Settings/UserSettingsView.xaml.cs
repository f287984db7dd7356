using System.Windows.Controls;

namespace EVSAREL.Presentation.Views.Settings;

/// <summary>
/// Device activation, profiles and the selected profile's playlist source. The host sets the
/// DataContext to the SettingsViewModel.
/// </summary>
public partial class UserSettingsView : UserControl
{
    public UserSettingsView()
    {
        InitializeComponent();
    }
}
