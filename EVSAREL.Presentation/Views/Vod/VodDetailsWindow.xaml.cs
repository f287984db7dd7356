/*
 * Window for Vod details that only loads its XAML-defined content.
 */
using System.Windows;

namespace EVSAREL.Presentation.Views.Vod;

public partial class VodDetailsWindow : Window
{
    public VodDetailsWindow()
    {
        InitializeComponent();
    }
}
