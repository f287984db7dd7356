/*
 * Code-behind for the guide view; it only loads the XAML-defined UI.
 */
using EVSAREL.Presentation.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EVSAREL.Presentation.Views.Guide;

public partial class GuideView : UserControl
{
    public GuideView()
    {
        InitializeComponent();
    }
}
