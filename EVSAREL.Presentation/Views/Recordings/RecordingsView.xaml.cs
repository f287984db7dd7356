/*
 * Code-behind for the recordings view that only loads its XAML layout.
 */
using EVSAREL.Presentation.ViewModels.Recordings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace EVSAREL.Presentation.Views.Recordings
{
    public partial class RecordingsView : UserControl
    {
        public RecordingsView()
        {
            InitializeComponent();
        }
    }
}
