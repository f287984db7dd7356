/*
 * Builds the browse, season and episode views for the series part of the playlist. Playlist items
 * that look like episodes are copied into a source list, grouped into series folders by parsing
 * episode markers out of each name, and offered through group filters: all, favourites, or one
 * playlist group. A collection view over Series applies the search filter and the chosen sort, and
 * RebuildSeriesRows chunks that view into fixed-width rows. Opening a series fetches optional TMDB
 * metadata, then splits its items into seasons and episodes. The Level property moves between the
 * three screens. Favourites persist as a JSON list of lower-cased names under the user's
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Tmdb;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Player;

namespace EVSAREL.Presentation.ViewModels.Series
{
    public sealed class SeriesViewModel : ViewModelBase
    {
        /// <summary>
        /// Sort orders for the series grid. Newest and Oldest use each folder's first-appearance
        /// index in the playlist, not a date.
        /// </summary>
        public enum SeriesSortMode { Newest, Oldest, TitleAZ, TitleZA }

        /// <summary>
        /// One visual row of series cards, cut from the sorted and filtered view by
        /// RebuildSeriesRows.
        /// </summary>
        public sealed class SeriesRow
        {
            public List<SeriesFolder> Items { get; set; } = new();
        }

        /// <summary>
        /// Number of cards per row used to chunk SeriesRows, kept between 2 and 12 by
        /// SetGridLayout.
        /// </summary>
        private int _seriesPerRow = 7;
        private double _cardSlotWidth = 220;
        private double _cardSlotHeight = 350;

        public ICollectionView SeriesView => _seriesView;

        public double CardSlotWidth
        {
            get => _cardSlotWidth;
            private set
            {
                // Changes under half a unit are ignored, so small layout jitter raises no
                // notification.
                if (Math.Abs(_cardSlotWidth - value) < 0.5) return;
                _cardSlotWidth = value;
                OnPropertyChanged(nameof(CardSlotWidth));
            }
        }

        public double CardSlotHeight
        {
            get => _cardSlotHeight;
            private set
            {
                if (Math.Abs(_cardSlotHeight - value) < 0.5) return;
                _cardSlotHeight = value;
                OnPropertyChanged(nameof(CardSlotHeight));
            }
        }

        /// <summary>
        /// Called by the view with its measured column count and slot width. The height follows
        /// from the width: a width of 200 gives 200 * 1.22 + 58 = 302. The rows are rebuilt only
        /// when the clamped column count changes, so 15 columns becomes 12, and a second call with
        /// 12 skips the rebuild.
        /// </summary>
        public void SetGridLayout(int columns, double slotWidth)
        {
            var c = Math.Clamp(columns, 2, 12);
            CardSlotWidth = Math.Max(1, slotWidth);
            CardSlotHeight = CardSlotWidth * 1.22 + 58;
            if (_seriesPerRow == c)
                return;
            _seriesPerRow = c;
            RebuildSeriesRows();
        }

        public ObservableCollection<GroupFolder> Groups { get; } = new();
        public ObservableCollection<SeriesFolder> Series { get; } = new();
        public ObservableCollection<SeriesRow> SeriesRows { get; } = new();
        public ObservableCollection<SeasonFolder> Seasons { get; } = new();
        public ObservableCollection<EpisodeItem> Episodes { get; } = new();
        public IReadOnlyList<SeriesSortMode> SortModes { get; } = Enum.GetValues<SeriesSortMode>();

        private int _level; // 0 browser, 1 seasons/details, 2 episodes
        private GroupFolder? _selectedGroup;
        private SeriesFolder? _selectedSeries;
        private SeasonFolder? _selectedSeason;
        private string _searchText = "";
        private SeriesSortMode _selectedSortMode;
        private string _status = "";

        private readonly IPlaylistContextService _playlistContext;
        private readonly PlayerOverlayViewModel _player;
        private readonly ITmdbService? _tmdb;

        /// <summary>
        /// Every series item from the last refresh. Group and favourite filters always start from
        /// this list, not from the Series collection.
        /// </summary>
        private readonly List<PlaylistItem> _seriesSource = new();
        /// <summary>
        /// Lower-cased, trimmed series names (see FavoriteSeriesKey), compared without case.
        /// </summary>
        private readonly HashSet<string> _favoriteSeriesKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The default view over Series. The search filter and the custom sort act on it, not on
        /// the collection itself.
        /// </summary>
        private readonly ICollectionView _seriesView;

        private static readonly string _storageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");
        private static readonly string _favoritesPath = Path.Combine(_storageDir, "series_favorites.json");

        /// <summary>
        /// Patterns for the episode marker, tried in this order by ParseEpisodeInfo: "S02E05"
        /// style, then "2x05" style, then "Season 2 ... Episode 5" style. Each fills the named
        /// groups s and e.
        /// </summary>
        private static readonly Regex EpisodeRegex1 = new(@"(?i)\bS(?<s>\d{1,2})\s*E(?<e>\d{1,3})\b", RegexOptions.Compiled);
        private static readonly Regex EpisodeRegex2 = new(@"\b(?<s>\d{1,2})\s*x\s*(?<e>\d{1,3})\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex EpisodeRegex3 = new(@"(?i)\bSeason\s*(?<s>\d{1,2})\b.*\bEpisode\s*(?<e>\d{1,3})\b", RegexOptions.Compiled);

        public SeriesViewModel(
            IPlaylistContextService playlistContext,
            INavigationService navigation,
            PlayerOverlayViewModel player,
            ITmdbService? tmdb = null)
        {
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            // The TMDB service is optional. When it is null, folders are marked as fetched and no
            // metadata is shown.
            _tmdb = tmdb;

            // The default view of an ObservableCollection is a ListCollectionView, which ApplySort
            // relies on to set CustomSort.
            _seriesView = CollectionViewSource.GetDefaultView(Series);
            _seriesView.Filter = SeriesFilter;

            OpenSeriesCommand = new RelayCommand<SeriesFolder>(series => { _ = OpenSeriesAsync(series); }, s => s != null);
            OpenSeasonCommand = new RelayCommand<SeasonFolder>(OpenSeason, s => s != null);
            BackCommand = new RelayCommand(Back);
            PlayEpisodeCommand = new RelayCommand<EpisodeItem>(PlayEpisode, e => e != null && !string.IsNullOrWhiteSpace(e.Url));
            ToggleFavoriteCommand = new RelayCommand<SeriesFolder>(ToggleFavorite, s => s != null);
            RefreshCommand = new RelayCommand(RefreshFromContext);

            // Favourites must be loaded before the first refresh, because BuildSeriesFolders reads
            // the key set to set IsFavorite and the favourites count.
            LoadFavorites();
            RefreshFromContext();

            // The refresh is posted to the UI dispatcher, so the bound collections change on the
            // dispatcher thread whatever thread raises PlaylistChanged.
            _playlistContext.PlaylistChanged += (_, _) =>
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RefreshFromContext));
            };
        }

        public int Level
        {
            get => _level;
            private set
            {
                // The three Is* flags are computed from Level, so they are raised along with it
                // and the view can switch screens.
                if (_level == value) return;
                _level = value;
                OnPropertyChanged(nameof(Level));
                OnPropertyChanged(nameof(IsBrowser));
                OnPropertyChanged(nameof(IsDetails));
                OnPropertyChanged(nameof(IsEpisodes));
            }
        }

        public bool IsBrowser => Level == 0;
        public bool IsDetails => Level == 1;
        public bool IsEpisodes => Level == 2;

        public GroupFolder? SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                // The old group is deselected and the new one selected before the series list is
                // rebuilt for the new key.
                if (ReferenceEquals(_selectedGroup, value)) return;
                if (_selectedGroup != null) _selectedGroup.IsSelected = false;
                _selectedGroup = value;
                if (_selectedGroup != null) _selectedGroup.IsSelected = true;
                OnPropertyChanged(nameof(SelectedGroup));
                BuildSeriesForSelectedGroup();
            }
        }

        public SeriesFolder? SelectedSeries
        {
            get => _selectedSeries;
            private set
            {
                if (ReferenceEquals(_selectedSeries, value)) return;
                _selectedSeries = value;
                OnPropertyChanged(nameof(SelectedSeries));
            }
        }

        public SeasonFolder? SelectedSeason
        {
            get => _selectedSeason;
            private set
            {
                if (ReferenceEquals(_selectedSeason, value)) return;
                _selectedSeason = value;
                OnPropertyChanged(nameof(SelectedSeason));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Clearing or typing search text refilters the view and re-chunks the rows, since
                // rows are snapshots of the view.
                if (_searchText == value) return;
                _searchText = value ?? "";
                OnPropertyChanged(nameof(SearchText));
                _seriesView.Refresh();
                RebuildSeriesRows();
                OnPropertyChanged(nameof(VisibleSeriesCount));
            }
        }

        public SeriesSortMode SelectedSortMode
        {
            get => _selectedSortMode;
            set
            {
                if (_selectedSortMode == value) return;
                _selectedSortMode = value;
                OnPropertyChanged(nameof(SelectedSortMode));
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
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Counts the items that pass the current filter by walking the view.
        /// </summary>
        public int VisibleSeriesCount => _seriesView.Cast<object>().Count();

        public ICommand OpenSeriesCommand { get; }
        public ICommand OpenSeasonCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand PlayEpisodeCommand { get; }
        public ICommand ToggleFavoriteCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Throws away every navigation state and every derived collection, then rebuilds the
        /// groups from the context's items. Setting SearchText first clears the filter before the
        /// new folders arrive.
        /// </summary>
        private void RefreshFromContext()
        {
            Level = 0;
            SelectedSeries = null;
            SelectedSeason = null;
            SearchText = "";

            Groups.Clear();
            Series.Clear();
            SeriesRows.Clear();
            Seasons.Clear();
            Episodes.Clear();
            _seriesSource.Clear();

            // A null item list from the context is treated as empty, leaving only the two fixed
            // groups, each with a count of 0.
            var all = _playlistContext.Items
                ?.Where(IsSeriesItem)
                .ToList() ?? new List<PlaylistItem>();

            _seriesSource.AddRange(all);

            var allCount = BuildSeriesFolders(all).Count;
            var favCount = BuildSeriesFolders(all).Count(x => x.IsFavorite);

            // The groups are listed as the two fixed entries first, then one entry per playlist
            // group. Keys are "all", "favorites" and "group:" plus the trimmed group name.
            Groups.Add(new GroupFolder { Key = "all", Name = "All series", Count = allCount });
            Groups.Add(new GroupFolder { Key = "favorites", Name = "Favorites", Count = favCount });

            // Items with a blank group fall under "Series". Names that differ only in case share
            // one group, and that group is named after the first spelling seen. Each count is the
            // number of distinct series in the group, so a series spread over two groups counts in
            // both.
            foreach (var g in all.GroupBy(x => NormalizeGroup(x.Group, "Series"), StringComparer.OrdinalIgnoreCase))
                Groups.Add(new GroupFolder { Key = "group:" + g.Key, Name = g.Key, Count = BuildSeriesFolders(g).Count });

            Status = $"Series: {allCount}";
            // The group objects are new, so the setter always runs and builds the series list. The
            // explicit call covers the case where nothing is selected.
            SelectedGroup = Groups.FirstOrDefault();
            if (SelectedGroup == null) BuildSeriesForSelectedGroup();
        }

        /// <summary>
        /// Returns to the browser screen and rebuilds Series from _seriesSource, using only the
        /// items the selected group's key admits. Then it reapplies the sort, which also rebuilds
        /// the rows.
        /// </summary>
        private void BuildSeriesForSelectedGroup()
        {
            if (!IsBrowser) Level = 0;
            SelectedSeries = null;
            SelectedSeason = null;
            Seasons.Clear();
            Episodes.Clear();

            Series.Clear();

            IEnumerable<PlaylistItem> source = _seriesSource;
            var key = SelectedGroup?.Key ?? "all";
            // Favourites are matched on the folder name BuildSeriesFolders gives, so empty-name
            // items count under a favourited "(unknown series)" folder.
            if (key == "favorites")
            {
                source = source.Where(item =>
                {
                    var info = ParseEpisodeInfo(item.Name);
                    var seriesName = string.IsNullOrWhiteSpace(info.SeriesName) ? "(unknown series)" : info.SeriesName;
                    return _favoriteSeriesKeys.Contains(FavoriteSeriesKey(seriesName));
                });
            }
            else if (key.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "group:Drama" gives "Drama", which is matched without case against
                // each item's normalized group.
                var groupName = key["group:".Length..];
                source = source.Where(item => string.Equals(NormalizeGroup(item.Group, "Series"), groupName, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var folder in BuildSeriesFolders(source))
                Series.Add(folder);

            ApplySort();
            OnPropertyChanged(nameof(VisibleSeriesCount));
        }

        /// <summary>
        /// Groups the items into folders by the parsed series name, without case, keeping the order
        /// in which each name first appears. Order is that index: items named "A S01E01", "B
        /// S01E01", "a S01E02" give folders A (Order 0, 2 items) and B (Order 1, 1 item). The
        /// folder takes its name spelling from its first item. Its logo comes from the first item
        /// with a non-blank logo.
        /// </summary>
        private List<SeriesFolder> BuildSeriesFolders(IEnumerable<PlaylistItem> source)
        {
            var map = new Dictionary<string, SeriesFolder>(StringComparer.OrdinalIgnoreCase);
            var idx = 0;

            foreach (var item in source)
            {
                var info = ParseEpisodeInfo(item.Name);
                var seriesName = string.IsNullOrWhiteSpace(info.SeriesName) ? "(unknown series)" : info.SeriesName;
                if (!map.TryGetValue(seriesName, out var folder))
                {
                    folder = new SeriesFolder
                    {
                        Order = idx++,
                        Name = seriesName,
                        LogoUrl = NormalizeLogo(item.LogoUrl),
                        IsFavorite = _favoriteSeriesKeys.Contains(FavoriteSeriesKey(seriesName))
                    };
                    map[seriesName] = folder;
                }

                folder.Items.Add(item);
                if (string.IsNullOrWhiteSpace(folder.LogoUrl))
                    folder.LogoUrl = NormalizeLogo(item.LogoUrl);
            }

            // Count is a plain property that raises no notification, so it is set once all items
            // are added and before the folders are bound.
            foreach (var f in map.Values)
                f.Count = f.Items.Count;

            return map.Values.OrderBy(x => x.Order).ToList();
        }

        /// <summary>
        /// Filter for the collection view. The trimmed query is matched as a case-insensitive
        /// substring of the folder name, and an empty query admits every folder.
        /// </summary>
        private bool SeriesFilter(object obj)
        {
            if (obj is not SeriesFolder folder) return false;
            var q = SearchText.Trim();
            if (q.Length == 0) return true;
            return folder.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces any sort with a comparer for the current mode. Then it refreshes the view and
        /// rebuilds the rows, so the grid matches the new order.
        /// </summary>
        private void ApplySort()
        {
            _seriesView.SortDescriptions.Clear();
            if (_seriesView is ListCollectionView v)
                v.CustomSort = new SeriesComparer(SelectedSortMode);
            _seriesView.Refresh();
            RebuildSeriesRows();
            OnPropertyChanged(nameof(VisibleSeriesCount));
        }

        /// <summary>
        /// Chunks the filtered, sorted view into rows of _seriesPerRow. With 16 folders and 7 per
        /// row, this gives rows of 7, 7 and 2. An empty view gives no rows.
        /// </summary>
        private void RebuildSeriesRows()
        {
            SeriesRows.Clear();
            var list = _seriesView.Cast<SeriesFolder>().ToList();
            for (var i = 0; i < list.Count; i += _seriesPerRow)
            {
                SeriesRows.Add(new SeriesRow
                {
                    Items = list.Skip(i).Take(_seriesPerRow).ToList()
                });
            }
        }

        private sealed class SeriesComparer : System.Collections.IComparer
        {
            private readonly SeriesSortMode _mode;

            public SeriesComparer(SeriesSortMode mode) => _mode = mode;

            /// <summary>
            /// Objects that are not folders compare as equal. Newest, the default arm, reverses
            /// Order, so the series that appears last in the playlist comes first. Title sorts
            /// compare names without case.
            /// </summary>
            public int Compare(object? x, object? y)
            {
                if (x is not SeriesFolder a || y is not SeriesFolder b)
                    return 0;

                return _mode switch
                {
                    SeriesSortMode.Oldest => a.Order.CompareTo(b.Order),
                    SeriesSortMode.TitleAZ => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                    SeriesSortMode.TitleZA => string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase),
                    _ => b.Order.CompareTo(a.Order),
                };
            }
        }

        /// <summary>
        /// Runs from OpenSeriesCommand without being awaited. It shows the series details screen
        /// after an optional metadata lookup, whose failures are swallowed so the seasons still
        /// open. ConfigureAwait(true) resumes on the UI context, where the bound collections are
        /// changed.
        /// </summary>
        private async Task OpenSeriesAsync(SeriesFolder series)
        {
            if (series is null) return;
            SelectedSeries = series;
            SelectedSeason = null;

            Seasons.Clear();
            Episodes.Clear();

            try { await EnsureTmdbForSeriesAsync(series, CancellationToken.None).ConfigureAwait(true); } catch { /* keep silent */ }
            // Going back or opening another series meanwhile leaves this one unopened.
            if (!ReferenceEquals(SelectedSeries, series)) return;

            var map = new Dictionary<int, SeasonFolder>();
            foreach (var item in series.Items)
            {
                var info = ParseEpisodeInfo(item.Name);
                // Names with no name text parse to season 0, and those episodes go into season 1,
                // the same season that names without a marker get.
                var sNo = info.Season <= 0 ? 1 : info.Season;
                if (!map.TryGetValue(sNo, out var season))
                {
                    season = new SeasonFolder { SeasonNumber = sNo };
                    map[sNo] = season;
                }

                // EpisodeItem.SeriesName is the raw parsed name and may be empty, unlike the
                // folder's "(unknown series)".
                season.Episodes.Add(new EpisodeItem
                {
                    SeriesName = info.SeriesName,
                    Season = sNo,
                    Episode = info.Episode,
                    DisplayName = info.DisplayName,
                    Url = item.Url ?? "",
                    LogoUrl = NormalizeLogo(item.LogoUrl)
                });
            }

            // Seasons are listed by number whatever order the items had, so items for seasons 3,
            // 1, 3 give seasons 1 then 3.
            foreach (var s in map.Values.OrderBy(x => x.SeasonNumber))
            {
                s.Count = s.Episodes.Count;
                Seasons.Add(s);
            }

            Level = 1;
        }

        /// <summary>
        /// Fills Episodes from the chosen season. When any episode number is positive, the list is
        /// sorted by number, and the stable sort puts unnumbered (0) episodes first. When none are
        /// numbered, the parse order is kept.
        /// </summary>
        private void OpenSeason(SeasonFolder season)
        {
            SelectedSeason = season;
            Episodes.Clear();
            foreach (var e in season.Episodes.Any(x => x.Episode > 0)
                ? season.Episodes.OrderBy(x => x.Episode).ToList()
                : season.Episodes)
                Episodes.Add(e);

            Level = 2;
        }

        /// <summary>
        /// Steps back one level, clearing only what the deeper screen used. On the browser screen
        /// nothing happens, and Series and the group stay as they were.
        /// </summary>
        private void Back()
        {
            if (Level == 2)
            {
                Episodes.Clear();
                SelectedSeason = null;
                Level = 1;
                return;
            }
            if (Level == 1)
            {
                Seasons.Clear();
                Episodes.Clear();
                SelectedSeries = null;
                SelectedSeason = null;
                Level = 0;
            }
        }

        /// <summary>
        /// A failure to start playback shows up in Status and is not thrown back into the command.
        /// </summary>
        private void PlayEpisode(EpisodeItem episode)
        {
            try
            {
                _player.OpenSingle(episode.DisplayName, episode.Url, remember: true);
            }
            catch (Exception ex)
            {
                Status = "Could not play episode: " + ex.Message;
            }
        }

        /// <summary>
        /// Flips the favourite state for a series name and saves the whole set. Then it recounts
        /// the favourites group from all source items, not from the visible list, and rebuilds the
        /// grid if favourites are being viewed so that a removed series disappears.
        /// </summary>
        private void ToggleFavorite(SeriesFolder series)
        {
            var key = FavoriteSeriesKey(series.Name);
            // A name that is blank after trimming gives an empty key, and it is never stored.
            if (key.Length == 0) return;

            if (_favoriteSeriesKeys.Contains(key))
            {
                _favoriteSeriesKeys.Remove(key);
                series.IsFavorite = false;
            }
            else
            {
                _favoriteSeriesKeys.Add(key);
                series.IsFavorite = true;
            }

            // Sync flag on same normalized name.
            foreach (var folder in Series.Where(x => string.Equals(FavoriteSeriesKey(x.Name), key, StringComparison.OrdinalIgnoreCase)))
                folder.IsFavorite = series.IsFavorite;

            SaveFavorites();
            var fav = Groups.FirstOrDefault(x => x.Key == "favorites");
            if (fav != null)
                fav.Count = BuildSeriesFolders(_seriesSource).Count(x => x.IsFavorite);

            if (SelectedGroup?.Key == "favorites")
                BuildSeriesForSelectedGroup();
        }

        /// <summary>
        /// Fills a folder's TMDB fields at most once per folder object. The finally block marks the
        /// folder as fetched even when the lookup fails or throws, so it is not retried until a
        /// refresh or group change builds new folders. RaiseMetadata is needed because the TMDB
        /// properties raise no change events of their own.
        /// </summary>
        private async Task EnsureTmdbForSeriesAsync(SeriesFolder series, CancellationToken ct)
        {
            if (series.TmdbFetched) return;
            if (_tmdb == null)
            {
                series.TmdbFetched = true;
                return;
            }

            series.IsTmdbLoading = true;
            series.RaiseMetadata();

            try
            {
                var tmdb = await _tmdb.TryGetSeriesAsync(series.Name, ct).ConfigureAwait(true);
                if (tmdb != null)
                {
                    series.TmdbOverview = tmdb.Overview;
                    series.TmdbYear = tmdb.FirstAirYear;
                    series.TmdbRating = tmdb.Rating;
                    // Empty or null lists become null rather than an empty string, so the view can
                    // treat a missing value and an empty one the same way.
                    series.TmdbGenres = tmdb.Genres != null && tmdb.Genres.Count > 0 ? string.Join(", ", tmdb.Genres) : null;
                    series.TmdbCast = tmdb.Cast != null && tmdb.Cast.Count > 0 ? string.Join(", ", tmdb.Cast) : null;
                    series.TmdbCreators = tmdb.Creators != null && tmdb.Creators.Count > 0 ? string.Join(", ", tmdb.Creators) : null;
                    series.TmdbPosterUrl = tmdb.TmdbPosterUrl;
                    series.TmdbBackdropUrl = tmdb.TmdbBackdropUrl;
                }
            }
            finally
            {
                series.TmdbFetched = true;
                series.IsTmdbLoading = false;
                series.RaiseMetadata();
            }
        }

        /// <summary>
        /// Replaces the key set only when the file parses to a list. A missing file, unreadable
        /// file or bad JSON leaves the set unchanged, which at construction means empty. Blank
        /// entries are skipped.
        /// </summary>
        private void LoadFavorites()
        {
            try
            {
                if (!File.Exists(_favoritesPath))
                    return;
                var raw = File.ReadAllText(_favoritesPath);
                var list = JsonSerializer.Deserialize<List<string>>(raw);
                if (list == null) return;
                _favoriteSeriesKeys.Clear();
                foreach (var s in list.Where(x => !string.IsNullOrWhiteSpace(x)))
                    _favoriteSeriesKeys.Add(s);
            }
            catch { /* ignore corrupt store */ }
        }

        /// <summary>
        /// Writes the full key set as a JSON string array, creating the folder first. Write errors
        /// are dropped, so a failed save only loses persistence, not the in-memory state.
        /// </summary>
        private void SaveFavorites()
        {
            try
            {
                Directory.CreateDirectory(_storageDir);
                var payload = JsonSerializer.Serialize(_favoriteSeriesKeys.ToList());
                File.WriteAllText(_favoritesPath, payload);
            }
            catch { /* ignore write errors */ }
        }

        /// <summary>
        /// The name is trimmed and lower-cased, so "  Night Shift " and "night shift" are one
        /// favourite.
        /// </summary>
        private static string FavoriteSeriesKey(string? name) => (name ?? "").Trim().ToLowerInvariant();

        private static string NormalizeGroup(string? group, string fallback)
            => string.IsNullOrWhiteSpace(group) ? fallback : group.Trim();

        private static string? NormalizeLogo(string? logo)
            => string.IsNullOrWhiteSpace(logo) ? null : logo.Trim();

        /// <summary>
        /// A "/series/" path wins over "/movie/", so a URL with both counts as a series. Without
        /// either, the item counts only if its name matches one of the episode patterns.
        /// </summary>
        private static bool IsSeriesItem(PlaylistItem item)
        {
            var url = (item.Url ?? "").Trim();
            if (url.Contains("/series/", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.Contains("/movie/", StringComparison.OrdinalIgnoreCase)) return false;

            var name = item.Name ?? "";
            return EpisodeRegex1.IsMatch(name) || EpisodeRegex2.IsMatch(name) || EpisodeRegex3.IsMatch(name);
        }

        /// <summary>
        /// Returns the series name, season, episode and display name parsed from an item name. The
        /// first pattern that matches decides. For "Night Shift - S02E05", the text before the
        /// marker, trimmed of separator characters, gives ("Night Shift", 2, 5, full name). "Night
        /// Shift 3x07" gives season 3, episode 7.
        /// </summary>
        private static (string SeriesName, int Season, int Episode, string DisplayName) ParseEpisodeInfo(string? rawName)
        {
            var name = (rawName ?? "").Trim();
            if (name.Length == 0) return ("", 0, 0, "(no name)");

            var m = EpisodeRegex1.Match(name);
            if (!m.Success) m = EpisodeRegex2.Match(name);
            if (!m.Success) m = EpisodeRegex3.Match(name);

            // A name with no marker becomes its own series with season 1 and episode 0. Only names
            // that look like episodes get here through the URL rule in IsSeriesItem.
            if (!m.Success)
                return (name, 1, 0, name);

            int.TryParse(m.Groups["s"].Value, out var season);
            int.TryParse(m.Groups["e"].Value, out var episode);

            // When the marker starts the name, as in "S01E01 Pilot", the prefix is empty and the
            // whole name is used as the series name.
            var series = name.Substring(0, m.Index).Trim().Trim('-', '|', ':', '.', ' ');
            if (series.Length == 0)
                series = name;

            return (series, season, episode, name);
        }

        /// <summary>
        /// One entry in the group list. Count and IsSelected notify, so they can change after the
        /// entry is bound.
        /// </summary>
        public sealed class GroupFolder : ViewModelBase
        {
            public string Key { get; set; } = "";
            public string Name { get; set; } = "";

            private int _count;
            public int Count
            {
                get => _count;
                set
                {
                    if (_count == value) return;
                    _count = value;
                    OnPropertyChanged(nameof(Count));
                }
            }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// A series card. Only IsFavorite notifies on its own. The TMDB fields and IsTmdbLoading
        /// are announced together through RaiseMetadata.
        /// </summary>
        public sealed class SeriesFolder : ViewModelBase
        {
            public int Order { get; set; }
            public string Name { get; set; } = "";
            public int Count { get; set; }
            public string? LogoUrl { get; set; }
            public List<PlaylistItem> Items { get; set; } = new();

            private bool _isFavorite;
            public bool IsFavorite
            {
                get => _isFavorite;
                set
                {
                    if (_isFavorite == value) return;
                    _isFavorite = value;
                    OnPropertyChanged(nameof(IsFavorite));
                }
            }

            public string? TmdbOverview { get; set; }
            public int? TmdbYear { get; set; }
            public double? TmdbRating { get; set; }
            public string? TmdbGenres { get; set; }
            public string? TmdbCast { get; set; }
            public string? TmdbCreators { get; set; }
            public string? TmdbPosterUrl { get; set; }
            public string? TmdbBackdropUrl { get; set; }

            /// <summary>
            /// The TMDB poster is preferred, with a fallback to the playlist logo when the poster
            /// is blank.
            /// </summary>
            public string? DisplayPosterUrl =>
                string.IsNullOrWhiteSpace(TmdbPosterUrl) ? LogoUrl : TmdbPosterUrl;

            public bool IsTmdbLoading { get; set; }

            internal void RaiseMetadata()
            {
                OnPropertyChanged(nameof(TmdbOverview));
                OnPropertyChanged(nameof(TmdbYear));
                OnPropertyChanged(nameof(TmdbRating));
                OnPropertyChanged(nameof(TmdbGenres));
                OnPropertyChanged(nameof(TmdbCast));
                OnPropertyChanged(nameof(TmdbCreators));
                OnPropertyChanged(nameof(TmdbPosterUrl));
                OnPropertyChanged(nameof(TmdbBackdropUrl));
                OnPropertyChanged(nameof(DisplayPosterUrl));
                OnPropertyChanged(nameof(IsTmdbLoading));
            }

            /// <summary>
            /// Set by EnsureTmdbForSeriesAsync to stop repeated lookups for this folder.
            /// </summary>
            internal bool TmdbFetched { get; set; }
        }

        /// <summary>
        /// Plain data with no change events. OpenSeriesAsync fills Count before adding the season
        /// to Seasons.
        /// </summary>
        public sealed class SeasonFolder
        {
            public int SeasonNumber { get; set; }
            public int Count { get; set; }
            public List<EpisodeItem> Episodes { get; set; } = new();
        }

        /// <summary>
        /// One playable entry. Url is never null here because OpenSeriesAsync maps a missing URL to
        /// an empty string, and PlayEpisodeCommand refuses blank URLs.
        /// </summary>
        public sealed class EpisodeItem
        {
            public string SeriesName { get; set; } = "";
            public int Season { get; set; }
            public int Episode { get; set; }
            public string DisplayName { get; set; } = "";
            public string Url { get; set; } = "";
            public string? LogoUrl { get; set; }
        }

        /// <summary>
        /// Command without a parameter. It can always execute.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            public RelayCommand(Action execute) => _execute = execute;
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
            public event EventHandler? CanExecuteChanged;
        }

        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool>? _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            /// <summary>
            /// A parameter that is null or of another type disables the command. Otherwise the
            /// optional predicate decides, and a missing predicate means enabled.
            /// </summary>
            public bool CanExecute(object? parameter)
                => parameter is T t && (_canExecute?.Invoke(t) ?? true);

            public void Execute(object? parameter)
            {
                if (parameter is T t)
                    _execute(t);
            }

            public event EventHandler? CanExecuteChanged;
        }
    }
}
