/*
 * Keeps the list scrolled to the view model's NowItem and selects it. The view re-attaches to the
 * view model whenever the DataContext changes or the control loads, and scrolls right away. After
 * that, changes to NowItem or IsOpen trigger the scroll again.
 */
using System.Windows.Controls;
using EVSAREL.Presentation.ViewModels.Live;

namespace EVSAREL.Presentation.Views.Live
{
    public partial class EpgPopupView : UserControl
    {
        private EpgPopupViewModel? _vm;

        public EpgPopupView()
        {
            InitializeComponent();

            DataContextChanged += (_, __) => HookVm();

            Loaded += (_, __) =>
            {
                HookVm();
            };
        }

        private void HookVm()
        {
            // The handler is detached from the previous view model before the new one is taken, so
            // repeated calls from DataContextChanged and Loaded leave at most one subscription.
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
            }

            _vm = DataContext as EpgPopupViewModel;

            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
            }

            ScrollToNow();
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EpgPopupViewModel.NowItem) ||
                e.PropertyName == nameof(EpgPopupViewModel.IsOpen))
            {
                ScrollToNow();
            }
        }

        private void ScrollToNow()
        {
            // Scrolling happens only when a view model is attached, IsOpen is true and NowItem is
            // set.
            if (_vm == null) return;
            if (!_vm.IsOpen) return;
            if (_vm.NowItem == null) return;

            try
            {
                EpgList.ScrollIntoView(_vm.NowItem);
                EpgList.SelectedItem = _vm.NowItem;
            }
            catch
            {
                // п.у. — без падения UI
            }
        }
    }
}
