/*
 * Main shell window whose data context is the MainViewModel passed to its constructor.
 */
using EVSAREL.Presentation.ViewModels.Shell;

namespace EVSAREL.Presentation.Views.Shell;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
