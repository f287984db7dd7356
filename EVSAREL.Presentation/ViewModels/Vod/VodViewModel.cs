/*
 * Builds a browsable movie catalog from the current playlist. Items classified as VOD are copied
 * into VodItem objects and grouped into folders: all movies, favorites, and one folder per
 * playlist group. The current folder's items are filtered by search text, sorted, and cut into
 * fixed-width rows for a grid. Selecting a movie switches Level to the details page and fetches
 * metadata once from the optional movie-info service, and playback goes through the player
 * overlay. Data flows from _allItems into _items, then through the items view's filter and custom
 * sort, then into MovieRows. Favorites are keyed by trimmed URL and saved as a JSON string list
 * under the user's application-data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Tmdb;
using EVSAREL.Presentation.Playlists;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Player;

namespace EVSAREL.Presentation.ViewModels.Vod
{
    public sealed class VodViewModel : ViewModelBase
    {
        /// <summary>
        /// Read on every RefreshFromContext, and its PlaylistChanged event triggers a full rebuild.
        /// </summary>
        private readonly IPlaylistContextService _playlistContext;

        private readonly PlayerOverlayViewModel _player;
        /// <summary>
        /// May be null. Opening details then marks the item as fetched and shows no metadata.
        /// </summary>
        private readonly ITmdbService? _tmdb;

        /// <summary>
        /// Holds one entry per distinct normalized group plus the two fixed folders, rebuilt on
        /// each refresh.
        /// </summary>
        private readonly ObservableCollection<FolderItem> _folders = new();
        /// <summary>
        /// Holds the current folder's subset of _allItems and is the source of _itemsView, where
        /// search filtering and sorting happen.
        /// </summary>
        private readonly ObservableCollection<VodItem> _items = new();
        /// <summary>
        /// The master list in playlist order; every folder selection starts from it.
        /// </summary>
        private readonly List<VodItem> _allItems = new();

        /// <summary>
        /// Each row holds up to _moviesPerRow items taken from the filtered, sorted view.
        /// </summary>
        private readonly ObservableCollection<MovieRow> _movieRows = new();
        private int _moviesPerRow = 7;

        private static readonly string _storageDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");
        /// <summary>
        /// Static, so every instance reads and writes the same favorites file.
        /// </summary>
        private static readonly string _favoritesPath = System.IO.Path.Combine(_storageDir, "vod_favorites.json");
        /// <summary>
        /// Case-insensitive, so URLs that differ only in letter case count as one favorite.
        /// </summary>
        private readonly HashSet<string> _favoriteKeys = new(StringComparer.OrdinalIgnoreCase);

        public ICollectionView FoldersView => _foldersView;
        public ICollectionView ItemsView => _itemsView;
        public ObservableCollection<MovieRow> MovieRows => _movieRows;

        // Card slot sizes provided by the View for uniform sizing
        private double _cardSlotWidth = 220;
        private double _cardSlotHeight = 350;
        /// <summary>
        /// Only raises a change when the value moves by at least half a unit, so sub-pixel layout
        /// updates don't re-notify bindings.
        /// </summary>
        public double CardSlotWidth { get => _cardSlotWidth; private set { if (Math.Abs(_cardSlotWidth - value) >= 0.5) { _cardSlotWidth = value; OnPropertyChanged(nameof(CardSlotWidth)); } } }
        public double CardSlotHeight { get => _cardSlotHeight; private set { if (Math.Abs(_cardSlotHeight - value) >= 0.5) { _cardSlotHeight = value; OnPropertyChanged(nameof(CardSlotHeight)); } } }

        /// <summary>
        /// Called with the grid's column count and slot width. Columns are clamped to 2..12 and
        /// width to at least 1, and height is derived as width × 1.22 + 58. For example, width 200
        /// gives height 302, and 15 columns become 12. Rows are rebuilt only when the column count
        /// actually changes.
        /// </summary>
        public void SetGridLayout(int columns, double slotWidth)
        {
            int newCols = Math.Clamp(columns, 2, 12);
            CardSlotWidth = Math.Max(1, slotWidth);
            CardSlotHeight = CardSlotWidth * 1.22d + 58d;
            if (_moviesPerRow != newCols)
            {
                _moviesPerRow = newCols;
                RebuildMovieRows();
            }
        }

        /// <summary>
        /// Newest and Oldest order by playlist position (VodItem.Order), not by any date.
        /// </summary>
        public enum VodSortMode
        {
            Newest,
            Oldest,
            TitleAZ,
            TitleZA
        }

        /// <summary>
        /// Lists the modes in declaration order for the sort picker.
        /// </summary>
        public IReadOnlyList<VodSortMode> SortModes { get; } = Enum.GetValues<VodSortMode>();

        /// <summary>
        /// 0 shows the browser grid and 1 the details page. Only those two values are set.
        /// </summary>
        private int _level;
        private string _searchText = "";
        private VodItem? _selectedMovie;
        private FolderItem? _selectedFolder;
        private VodSortMode _selectedSortMode = VodSortMode.Newest;
        private string _status = "";

        private readonly ICollectionView _foldersView;
        private readonly ICollectionView _itemsView;

        public VodViewModel(
            IPlaylistContextService playlistContext,
            INavigationService navigation,
            PlayerOverlayViewModel player,
            ITmdbService? tmdb = null)
        {
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));

            _player = player ?? throw new ArgumentNullException(nameof(player));

            _tmdb = tmdb;

            _foldersView = CollectionViewSource.GetDefaultView(_folders);
            _itemsView = CollectionViewSource.GetDefaultView(_items);
            // The view calls ItemFilter for each item on every Refresh, so filter changes need an
            // explicit Refresh.
            _itemsView.Filter = ItemFilter;

            // Fire-and-forget: OpenVodDetailsAsync catches metadata errors itself. Null and
            // non-VodItem parameters are rejected by CanExecute.
            PlayVodCommand = new RelayCommand<VodItem>(v => _ = OpenVodDetailsAsync(v!), v => v != null);
            // Plays only the movie shown on the details page. A blank URL is a no-op and any
            // player exception is discarded.
            PlaySelectedMovieCommand = new RelayCommand(() =>
            {
                var m = SelectedMovie;
                if (m == null || string.IsNullOrWhiteSpace(m.Url)) return;
                try
                {
                    _player.OpenSingle(m.Name, m.Url, remember: true);
                }
                catch
                {
                    // ignore
                }
            });

            ToggleFavoriteCommand = new RelayCommand<VodItem>(ToggleFavorite, v => v != null);
            // Clears the selection and returns to the browser grid without touching the folder or
            // search state.
            BackCommand = new RelayCommand(() =>
            {
                SelectedMovie = null;
                Level = 0;
            });

            RefreshCommand = new RelayCommand(RefreshFromContext);

            // Favorites load before the first refresh so IsFavorite flags and the Favorites count
            // are correct from the start.
            LoadFavorites();
            RefreshFromContext();

            // Queues the rebuild on the application dispatcher, the thread that owns the bound
            // collections, since the event may be raised elsewhere.
            _playlistContext.PlaylistChanged += (_, __) =>
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RefreshFromContext));
            };
        }

        private static bool IsVodItem(PlaylistItem item)
        {
            return PlaylistCategorization.ClassifyItem(item) == PlaylistKind.Vod;
        }

        /// <summary>
        /// Discards navigation, selection and all collections, then rebuilds from the playlist. A
        /// null Items list yields an empty catalog. Order numbers 0, 1, 2… follow playlist order
        /// and drive the Newest and Oldest sorts.
        /// </summary>
        private void RefreshFromContext()
        {
            Level = 0;
            SelectedMovie = null;

            _folders.Clear();
            _items.Clear();
            _allItems.Clear();
            _movieRows.Clear();

            var vod = (_playlistContext.Items?.Where(IsVodItem).ToList()) ?? new List<PlaylistItem>();
            int order = 0;
            foreach (var it in vod)
            {
                // Built from the same trimmed URL form that ToggleFavorite uses, so stored keys
                // match.
                var key = FavoriteKey(it.Url);
                var v = new VodItem
                {
                    Order = order++,
                    Group = NormalizeGroup(it.Group, "Movies"),
                    Name = string.IsNullOrWhiteSpace(it.Name) ? "(no name)" : it.Name.Trim(),
                    Url = it.Url?.Trim() ?? "",
                    LogoUrl = NormalizeLogo(it.LogoUrl),
                    IsFavorite = _favoriteKeys.Contains(key)
                };
                _allItems.Add(v);
            }

            BuildCategories(vod);

            Status = $"Movies: {_allItems.Count}";
            // The new "All movies" folder is a fresh object, so the setter's reference check
            // passes and RefreshVisibleItems runs.
            SelectedFolder = _folders.FirstOrDefault();
            if (SelectedFolder == null)
                RefreshVisibleItems();
        }

        /// <summary>
        /// Adds the two fixed folders, then one folder per group in order of first appearance.
        /// Blank groups become "Movies" and groups are compared ignoring case, keeping the
        /// first-seen spelling as the name. For example, groups "Action", "action" and "" give
        /// "group:Action" with count 2 and "group:Movies" with count 1. Counts come from the
        /// playlist items, which map one-to-one onto _allItems.
        /// </summary>
        private void BuildCategories(List<PlaylistItem> source)
        {
            _folders.Add(new FolderItem { Key = "all", Name = "All movies", Count = _allItems.Count });
            _folders.Add(new FolderItem { Key = "favorites", Name = "Favorites", Count = _allItems.Count(x => x.IsFavorite) });

            var categories = source
                .GroupBy(x => NormalizeGroup(x.Group, "Movies"), StringComparer.OrdinalIgnoreCase)
                .Select(g => new FolderItem
                {
                    Key = "group:" + g.Key,
                    Name = g.Key,
                    Count = g.Count()
                });

            foreach (var f in categories)
                _folders.Add(f);

            // The folders view has no filter or sort, so this only makes it re-read the
            // collection.
            _foldersView.Refresh();
        }

        /// <summary>
        /// Picks the subset for the selected folder. "favorites" keeps items whose IsFavorite is
        /// set, and "group:X" keeps items whose Group equals X ignoring case. Any other key, or no
        /// folder, keeps everything. ApplySort then refreshes the view and rebuilds the rows.
        /// </summary>
        private void RefreshVisibleItems()
        {
            _items.Clear();

            IEnumerable<VodItem> selected = _allItems;
            var folderKey = _selectedFolder?.Key ?? "all";

            if (folderKey == "favorites")
            {
                selected = selected.Where(x => x.IsFavorite);
            }
            else if (folderKey.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the six-character "group:" prefix, so "group:Drama" becomes "Drama".
                var group = folderKey[6..];
                selected = selected.Where(x => string.Equals(x.Group, group, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var x in selected)
                _items.Add(x);

            ApplySort();
            OnPropertyChanged(nameof(VisibleItemCount));
        }

        /// <summary>
        /// Search is a case-insensitive substring match on Name with the query trimmed. A blank
        /// query passes every item, and objects that aren't VodItem are hidden.
        /// </summary>
        private bool ItemFilter(object obj)
        {
            if (obj is not VodItem it) return false;
            var q = SearchText.Trim();
            if (q.Length == 0) return true;
            return it.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clearing SortDescriptions leaves the custom comparer as the only ordering. The comparer
        /// is rebuilt each time to capture the current sort mode. Refresh reapplies both filter and
        /// sort before the rows are cut.
        /// </summary>
        private void ApplySort()
        {
            _itemsView.SortDescriptions.Clear();

            if (_itemsView is ListCollectionView lcv)
            {
                lcv.CustomSort = new VodComparer(SelectedSortMode);
            }

            _itemsView.Refresh();
            RebuildMovieRows();
            OnPropertyChanged(nameof(VisibleItemCount));
        }

        /// <summary>
        /// Cuts the view's current filtered and sorted order into rows of _moviesPerRow, so the
        /// last row may be shorter. For example, 17 items at 7 per row give rows of 7, 7 and 3. An
        /// empty view gives no rows.
        /// </summary>
        private void RebuildMovieRows()
        {
            _movieRows.Clear();

            var sortedItems = _itemsView.Cast<VodItem>().ToList();

            for (int i = 0; i < sortedItems.Count; i += _moviesPerRow)
            {
                _movieRows.Add(new MovieRow
                {
                    Items = sortedItems.Skip(i).Take(_moviesPerRow).ToList()
                });
            }
        }

        /// <summary>
        /// One grid row of movie cards.
        /// </summary>
        public sealed class MovieRow
        {
            public List<VodItem> Items { get; set; } = new();
        }

        /// <summary>
        /// Pairs that aren't both VodItem compare equal. Newest is the fallback arm and sorts by
        /// descending Order, while title modes use case-insensitive ordinal comparison.
        /// </summary>
        private sealed class VodComparer : IComparer
        {
            private readonly VodSortMode _mode;

            public VodComparer(VodSortMode mode)
            {
                _mode = mode;
            }

            public int Compare(object? x, object? y)
            {
                if (x is not VodItem a || y is not VodItem b)
                    return 0;

                return _mode switch
                {
                    VodSortMode.Oldest => a.Order.CompareTo(b.Order),
                    VodSortMode.TitleAZ => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                    VodSortMode.TitleZA => string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase),
                    _ => b.Order.CompareTo(a.Order)
                };
            }
        }

        /// <summary>
        /// Items with a blank URL can't be favorited. Flips the key's membership, copies the new
        /// state to every item with the same URL so playlist duplicates stay in step, and saves at
        /// once. The visible list is rebuilt only when viewing Favorites, so an unfavorited movie
        /// disappears from it.
        /// </summary>
        private void ToggleFavorite(VodItem item)
        {
            var key = FavoriteKey(item.Url);
            if (string.IsNullOrWhiteSpace(key)) return;

            if (_favoriteKeys.Contains(key))
            {
                _favoriteKeys.Remove(key);
                item.IsFavorite = false;
            }
            else
            {
                _favoriteKeys.Add(key);
                item.IsFavorite = true;
            }

            foreach (var vm in _allItems.Where(x => string.Equals(FavoriteKey(x.Url), key, StringComparison.OrdinalIgnoreCase)))
                vm.IsFavorite = item.IsFavorite;

            SaveFavorites();

            // The Favorites folder count is updated in place. Its Count setter raises a change, so
            // the folder list needs no refresh.
            var fav = _folders.FirstOrDefault(x => x.Key == "favorites");
            if (fav != null)
                fav.Count = _allItems.Count(x => x.IsFavorite);

            if (_selectedFolder?.Key == "favorites")
                RefreshVisibleItems();
        }

        /// <summary>
        /// Switches to the details page before awaiting so it appears at once with the loading flag
        /// set. ConfigureAwait(true) resumes on the UI context, so later property changes are
        /// raised there.
        /// </summary>
        private async Task OpenVodDetailsAsync(VodItem item)
        {
            if (item is null)
                return;

            SelectedMovie = item;
            Level = 1;

            try
            {
                await EnsureTmdbForVodAsync(item, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                // ignore
            }

            // Raised explicitly because the setter ignores assignments of the same reference, and
            // bindings should re-read the filled-in metadata.
            OnPropertyChanged(nameof(SelectedMovie));
        }

        /// <summary>
        /// Fetches at most once per item. A lookup that throws or finds nothing still sets
        /// TmdbFetched in finally, so it is not retried until a playlist refresh creates new items.
        /// </summary>
        private async Task EnsureTmdbForVodAsync(VodItem item, CancellationToken ct)
        {
            if (item.TmdbFetched)
                return;
            if (_tmdb is null)
            {
                item.TmdbFetched = true;
                return;
            }

            item.IsTmdbLoading = true;
            // The Tmdb properties and IsTmdbLoading don't notify on their own, so RaiseMetadata
            // pushes the loading flag to the view.
            item.RaiseMetadata();
            try
            {
                // The lookup is by display name only.
                TmdbMovieInfo? info = await _tmdb.TryGetMovieAsync(item.Name, ct).ConfigureAwait(true);
                if (info is not null)
                {
                    item.TmdbOverview = info.Overview;
                    item.TmdbYear = info.ReleaseYear;
                    item.TmdbRating = info.Rating;
                    // Lists are joined with ", ". A null or empty list becomes null rather than an
                    // empty string.
                    item.TmdbGenres = info.Genres is { Count: > 0 } ? string.Join(", ", info.Genres) : null;
                    item.TmdbRuntimeMinutes = info.RuntimeMinutes;
                    item.TmdbCast = info.Cast is { Count: > 0 } ? string.Join(", ", info.Cast) : null;
                    item.TmdbDirector = info.Directors is { Count: > 0 } ? string.Join(", ", info.Directors) : null;
                    item.TmdbPosterUrl = info.TmdbPosterUrl;
                    item.TmdbBackdropUrl = info.TmdbBackdropUrl;
                }
            }
            finally
            {
                item.TmdbFetched = true;
                item.IsTmdbLoading = false;
                item.RaiseMetadata();
            }
        }

        /// <summary>
        /// A missing file keeps the set empty, and read or parse errors are discarded. The set is
        /// replaced only when the file parses to a non-null list, and blank keys are skipped.
        /// </summary>
        private void LoadFavorites()
        {
            try
            {
                if (!System.IO.File.Exists(_favoritesPath))
                    return;

                var json = System.IO.File.ReadAllText(_favoritesPath);
                var keys = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                if (keys is null) return;

                _favoriteKeys.Clear();
                foreach (var k in keys.Where(x => !string.IsNullOrWhiteSpace(x)))
                    _favoriteKeys.Add(k);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Rewrites the whole set on every toggle. Failures are discarded, so the file can fall
        /// behind the in-memory set.
        /// </summary>
        private void SaveFavorites()
        {
            try
            {
                System.IO.Directory.CreateDirectory(_storageDir);
                var json = System.Text.Json.JsonSerializer.Serialize(_favoriteKeys.ToList());
                System.IO.File.WriteAllText(_favoritesPath, json);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Only trims. Case-insensitivity comes from the set's comparer and the explicit
        /// comparisons.
        /// </summary>
        private static string FavoriteKey(string? url) => (url ?? "").Trim();

        private static string NormalizeGroup(string? group, string fallback)
            => string.IsNullOrWhiteSpace(group) ? fallback : group.Trim();

        private static string? NormalizeLogo(string? logo)
            => string.IsNullOrWhiteSpace(logo) ? null : logo.Trim();

        /// <summary>
        /// IsBrowser and IsDetails are computed from Level, so they are raised alongside it.
        /// </summary>
        public int Level
        {
            get => _level;
            private set
            {
                if (_level == value) return;
                _level = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsBrowser));
                OnPropertyChanged(nameof(IsDetails));
            }
        }

        public bool IsBrowser => Level == 0;
        public bool IsDetails => Level == 1;

        public VodItem? SelectedMovie
        {
            get => _selectedMovie;
            private set
            {
                if (ReferenceEquals(_selectedMovie, value)) return;
                _selectedMovie = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// IsSelected is maintained by the SelectedFolder setter, which marks at most one folder at
        /// a time.
        /// </summary>
        public sealed class FolderItem : ViewModelBase
        {
            public string Key { get; set; } = "";
            public string Name { get; set; } = "";

            private int _count;
            public int Count
            {
                get => _count;
                set { if (_count != value) { _count = value; OnPropertyChanged(); } }
            }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
            }
        }

        /// <summary>
        /// Only IsFavorite raises change notifications by itself. After assigning the Tmdb
        /// properties or IsTmdbLoading, RaiseMetadata must be called for bindings to update.
        /// </summary>
        public sealed class VodItem : ViewModelBase
        {
            public int Order { get; set; }
            public string Group { get; set; } = "";
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public string? LogoUrl { get; set; }

            private bool _isFavorite;
            public bool IsFavorite
            {
                get => _isFavorite;
                set { if (_isFavorite != value) { _isFavorite = value; OnPropertyChanged(); } }
            }

            // TMDB Metadata
            public string? TmdbOverview { get; set; }
            public int? TmdbYear { get; set; }
            public double? TmdbRating { get; set; }
            public string? TmdbGenres { get; set; }
            public int? TmdbRuntimeMinutes { get; set; }
            public string? TmdbCast { get; set; }
            public string? TmdbDirector { get; set; }
            public string? TmdbPosterUrl { get; set; }
            public string? TmdbBackdropUrl { get; set; }
            /// <summary>
            /// Prefers the metadata poster and falls back to the playlist logo, which may also be
            /// null.
            /// </summary>
            public string? DisplayPosterUrl => string.IsNullOrWhiteSpace(TmdbPosterUrl) ? LogoUrl : TmdbPosterUrl;
            public bool IsTmdbLoading { get; set; }

            /// <summary>
            /// Set once a lookup has been attempted or skipped, which stops EnsureTmdbForVodAsync
            /// from repeating it.
            /// </summary>
            internal bool TmdbFetched { get; set; }

            internal void RaiseMetadata()
            {
                OnPropertyChanged(nameof(TmdbOverview));
                OnPropertyChanged(nameof(TmdbYear));
                OnPropertyChanged(nameof(TmdbRating));
                OnPropertyChanged(nameof(TmdbGenres));
                OnPropertyChanged(nameof(TmdbRuntimeMinutes));
                OnPropertyChanged(nameof(TmdbCast));
                OnPropertyChanged(nameof(TmdbDirector));
                OnPropertyChanged(nameof(TmdbPosterUrl));
                OnPropertyChanged(nameof(TmdbBackdropUrl));
                OnPropertyChanged(nameof(DisplayPosterUrl));
                OnPropertyChanged(nameof(IsTmdbLoading));
            }
        }

        /// <summary>
        /// Null becomes empty. Only the view is refreshed and _items is not reloaded, so search
        /// works within the current folder.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value ?? "";
                OnPropertyChanged();
                _itemsView.Refresh();
                RebuildMovieRows();
                OnPropertyChanged(nameof(VisibleItemCount));
            }
        }

        /// <summary>
        /// Unmarks the old folder, marks the new one, then rebuilds the visible items for it.
        /// </summary>
        public FolderItem? SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                if (ReferenceEquals(_selectedFolder, value)) return;
                if (_selectedFolder != null) _selectedFolder.IsSelected = false;
                _selectedFolder = value;
                if (_selectedFolder != null) _selectedFolder.IsSelected = true;
                OnPropertyChanged();
                RefreshVisibleItems();
            }
        }

        /// <summary>
        /// A changed mode goes through ApplySort, which installs a new comparer and rebuilds the
        /// rows.
        /// </summary>
        public VodSortMode SelectedSortMode
        {
            get => _selectedSortMode;
            set
            {
                if (_selectedSortMode == value) return;
                _selectedSortMode = value;
                OnPropertyChanged();
                ApplySort();
            }
        }

        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Enumerates the view on each read, counting only items that pass the search filter.
        /// </summary>
        public int VisibleItemCount => _itemsView.Cast<object>().Count();

        public ICommand PlayVodCommand { get; }
        public ICommand PlaySelectedMovieCommand { get; }
        public ICommand ToggleFavoriteCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// CanExecute always returns true, and the parameter is ignored.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
            public event EventHandler? CanExecuteChanged;
        }

        /// <summary>
        /// Parameters not of type T are rejected by CanExecute and ignored by Execute. Without a
        /// predicate, any T is accepted.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool>? _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter)
            {
                if (parameter is T t) return _canExecute?.Invoke(t) ?? true;
                return false;
            }

            public void Execute(object? parameter)
            {
                if (parameter is T t)
                    _execute(t);
            }

            public event EventHandler? CanExecuteChanged;
        }
    }
}
