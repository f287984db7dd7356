/*
 * Code-behind for the favorites list that plays a favorite on double-click through the view
 * model's command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Favorites;

namespace EVSAREL.Presentation.Views.Favorites
{
    public partial class FavoritesView : UserControl
    {
        public FavoritesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns unless the sender is a list item holding a favorite live item and the view is
        /// bound to the favorites view model; the command runs only when it exists and accepts that
        /// item.
        /// </summary>
        private void FavItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is not ListBoxItem lbi) return;
                if (lbi.DataContext is not FavoritesStore.FavoriteLiveItem fav) return;
                if (DataContext is not FavoritesViewModel vm) return;
                if (vm.PlayFavoriteCommand != null && vm.PlayFavoriteCommand.CanExecute(fav))
                    vm.PlayFavoriteCommand.Execute(fav);
            }
            catch
            {
                // ignore
            }
        }
    }
}
