/*
 * Exposes the live favorites of the shared FavoritesStore to a view and turns two commands into
 * calls on that store and on the player overlay. Playing a favorite passes its name and URL to the
 * player, and removing one deletes it from the store by key. Status shows the current count and is
 * re-raised whenever the shared collection changes. The nested RelayCommand adapts typed delegates
 * to ICommand.
 */
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Player;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace EVSAREL.Presentation.ViewModels.Favorites
{
    public sealed class FavoritesViewModel : ViewModelBase
    {
        private readonly PlayerOverlayViewModel _player;
        private readonly FavoritesStore _store = FavoritesStore.Instance;

        public FavoritesViewModel(PlayerOverlayViewModel player)
        {
            // A null player is rejected here, so PlayFav can call it without checking.
            _player = player ?? throw new ArgumentNullException(nameof(player));

            PlayFavoriteCommand = new RelayCommand<FavoritesStore.FavoriteLiveItem>(
                execute: PlayFav,
                canExecute: f => f is not null && !string.IsNullOrWhiteSpace(f.Url)
            );

            RemoveFavoriteCommand = new RelayCommand<FavoritesStore.FavoriteLiveItem>(
                execute: RemoveFav,
                canExecute: f => f is not null && !string.IsNullOrWhiteSpace(f.Key)
            );

            // Keep status snappy when list changes
            LiveFavorites.CollectionChanged += (_, __) => OnPropertyChanged(nameof(Status));
        }

        public string Title => "Favorites";

        /// <summary>
        /// The view binds directly to the store's Live collection rather than to a copy kept by
        /// this class.
        /// </summary>
        public ObservableCollection<FavoritesStore.FavoriteLiveItem> LiveFavorites => _store.Live;

        public string Status => $"Live favorites: {LiveFavorites.Count}";

        public ICommand PlayFavoriteCommand { get; }
        public ICommand RemoveFavoriteCommand { get; }

        private void PlayFav(FavoritesStore.FavoriteLiveItem item)
        {
            // These checks repeat the canExecute predicate because Execute can be invoked without
            // CanExecute being consulted first.
            if (item is null) return;
            if (string.IsNullOrWhiteSpace(item.Url)) return;

            // Plays the stream at once; a live channel keeps no watch history, so remember stays off.
            _player.OpenSingle(item.Name, item.Url);
        }

        private void RemoveFav(FavoritesStore.FavoriteLiveItem item)
        {
            if (item is null) return;
            if (string.IsNullOrWhiteSpace(item.Key)) return;

            // Status is raised again here as well as through CollectionChanged, so the count
            // refreshes after removal in either case.
            _store.Remove(item.Key);
            OnPropertyChanged(nameof(Status));
        }

        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool> _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                // A null argument or one of the wrong type disables the command, and with no
                // predicate every T argument is allowed.
                if (parameter is T value)
                    return _canExecute?.Invoke(value) ?? true;
                return false;
            }

            public void Execute(object parameter)
            {
                // A parameter that is not a T is ignored without any error.
                if (parameter is T value)
                    _execute(value);
            }

            /// <summary>
            /// Nothing in this class raises this event.
            /// </summary>
            public event EventHandler CanExecuteChanged;
        }
    }
}
