/*
 * Code-behind for the analog clock control; it only loads the XAML-defined UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EVSAREL.Presentation.Views.Clock;

public partial class AnalogClockView : UserControl
{
    public AnalogClockView()
    {
        InitializeComponent();
    }
}
