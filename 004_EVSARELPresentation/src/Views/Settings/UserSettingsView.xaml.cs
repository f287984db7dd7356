// TEMPORARY PLACEHOLDER - to be replaced
using System.Windows.Controls;
namespace EVSAREL.Presentation.Views.Settings;
public partial class UserSettingsView : UserControl
{
    public UserSettingsView() { }
}
