/*
 * Code-behind for a settings view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace EVSAREL.Presentation.Views.Settings;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        InitializeComponent();
    }
}
