/*
 * Builds a live-TV browser from the playlist held by the playlist context. The list is cut down to
 * live channels and turned into folder entries: All channels, Favorites, Recently watched, and one
 * folder per group. Selecting a folder passes a parental PIN gate, then OpenFolder builds fresh
 * ChannelItem rows and sets IsInGroup, which starts or stops a 30-second EPG refresh timer.
 * Playing a channel updates IsPlaying flags, hands the URL to the player service, reapplies
 * overlay and saved audio settings on short one-shot timers, and puts the channel at the front of
 * a recent list stored as JSON under the user's application-data folder. RefreshFromContext runs
 * in the constructor and again on every PlaylistChanged event, rebuilding all derived state, while
 * favorites and recent entries are matched by a normalized URL key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Epg;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using LibVLCSharp.Shared;
using EVSAREL.Presentation.Views.Player;
using System.Collections.ObjectModel;

namespace EVSAREL.Presentation.ViewModels.Live
{
    public sealed class LiveViewModel : ViewModelBase
    {
        /// <summary>
        /// Process-wide favorites store; every key passed to it in this class comes from
        /// NormalizeFavoriteKey, so tokenized URLs for the same stream share one entry.
        /// </summary>
        private readonly EVSAREL.Presentation.Services.FavoritesStore _favorites = EVSAREL.Presentation.Services.FavoritesStore.Instance;
        private readonly EVSAREL.Core.Interfaces.Services.IPlaylistContextService _playlistContext;
        private readonly EVSAREL.Presentation.Services.INavigationService _navigation;
        private readonly EVSAREL.Core.Interfaces.Services.IPlayerService _player;
        private readonly EVSAREL.Core.Interfaces.Services.IEpgService _epg;

        /// <summary>
        /// Every live channel from the filtered playlist, whichever folder is open; multi-screen,
        /// catch-up counts and the IsPlaying and IsFavorite syncing read this list rather than the
        /// visible rows.
        /// </summary>
        private readonly List<ChannelItem> _allLiveChannels = new();
        /// <summary>
        /// Maps a stream URL to its 1-based position in the filtered playlist, compared
        /// case-insensitively, so a channel shows the same number inside any folder; when two items
        /// share a URL the later position overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, int> _channelNumbers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized URL keys of played channels, most recent first, capped at 100 entries both on
        /// load and on insert.
        /// </summary>
        private readonly List<string> _recentLiveKeys = new();

        /// <summary>
        /// Shared folder for both JSON state files; AddRecentLive creates it before writing, so a
        /// missing folder is not an error.
        /// </summary>
        private static readonly string _audioStateDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");
        /// <summary>
        /// Only read in this class, by ReapplySavedAudioToPlayer, and parsed as PlayerAudioState.
        /// </summary>
        private static readonly string _audioStatePath = Path.Combine(_audioStateDir, "player_audio.json");
        private static readonly string _recentLivePath = Path.Combine(_audioStateDir, "recent_live.json");

        private string _currentGroupName = "";
        private string _searchText = "";
        private string _status = "";

        /// <summary>
        /// Both status strings start as "Ready" and are overwritten by RefreshFromContext and by
        /// the open methods for each feature.
        /// </summary>
        private string _catchUpStatus = "Ready";
        private string _multiScreenStatus = "Ready";

        /// <summary>
        /// Created in the constructor and kept running only while IsInGroup is true; each tick
        /// awaits RefreshEpgForChannelsAsync.
        /// </summary>
        private readonly DispatcherTimer _epgRefreshTimer;
        /// <summary>
        /// URL last handed to the player; a second PlayChannel with the same URL (case-insensitive)
        /// raises a fullscreen request instead of restarting, and StopPreviewForNavigation clears
        /// it.
        /// </summary>
        private string? _playingUrl;
        /// <summary>
        /// Obtained by reflection from the player service in the constructor; when it stays null,
        /// the overlay, audio and fullscreen helpers return without doing anything.
        /// </summary>
        private MediaPlayer? _previewMediaPlayer;

        /// <summary>
        /// Lets the view release and reclaim its video surface so the one MediaPlayer can be shown
        /// by the fullscreen controller and then returned to the preview.
        /// </summary>
        public event Action? PreviewSurfaceDetachRequested;
        public event Action? PreviewSurfaceAttachRequested;
        public event Action? PreviewFullscreenRequested;
        public MediaPlayer? PreviewMediaPlayer => _previewMediaPlayer;
        /// <summary>
        /// JSON shape of player_audio.json; a file without a Volume property yields 100.
        /// </summary>
        private sealed class PlayerAudioState
        {
            public bool Muted { get; set; }
            public int Volume { get; set; } = 100;
        }

        private bool _isInGroup;
        /// <summary>
        /// True while a folder's channel list is shown; IsInFolders is its inverse and is raised
        /// together with it.
        /// </summary>
        public bool IsInGroup
        {
            get => _isInGroup;
            private set
            {
                if (_isInGroup == value) return;
                _isInGroup = value;
                OnPropertyChanged(nameof(IsInGroup));
                OnPropertyChanged(nameof(IsInFolders));

                // Entering a group starts EPG loading first, so the immediate refresh in
                // StartEpgTimer finds initialization already under way; leaving only stops the
                // timer.
                if (_isInGroup)
                {
                    TryInitEpg();
                    StartEpgTimer();
                }
                else
                {
                    StopEpgTimer();
                }

                // Command availability can depend on view state, so the multi-screen and catch-up
                // buttons are asked to requery on every change.
                RaiseExtraCommands();
            }
        }

        public bool IsInFolders => !IsInGroup;

        public string CurrentGroupName
        {
            get => _currentGroupName;
            private set
            {
                if (_currentGroupName == value) return;
                _currentGroupName = value;
                OnPropertyChanged(nameof(CurrentGroupName));
            }
        }

        /// <summary>
        /// The two view filters read SearchText each time they run, and an ICollectionView does not
        /// re-filter by itself, so both views are refreshed after each change.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                _foldersView.Refresh();
                _channelsView.Refresh();
                RaiseExtraCommands();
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

        public string CatchUpStatus
        {
            get => _catchUpStatus;
            private set
            {
                if (_catchUpStatus == value) return;
                _catchUpStatus = value;
                OnPropertyChanged(nameof(CatchUpStatus));
            }
        }

        public string MultiScreenStatus
        {
            get => _multiScreenStatus;
            private set
            {
                if (_multiScreenStatus == value) return;
                _multiScreenStatus = value;
                OnPropertyChanged(nameof(MultiScreenStatus));
            }
        }

        private readonly ObservableCollection<FolderItem> _folders = new();
        private readonly ObservableCollection<ChannelItem> _channels = new();

        private readonly ICollectionView _foldersView;
        private readonly ICollectionView _channelsView;

        public ICollectionView FoldersView => _foldersView;
        public ICollectionView ChannelsView => _channelsView;

        public int VisibleChannelCount => _channels.Count;

        private FolderItem? _selectedFolder;
        /// <summary>
        /// Setter gates locked folders behind a PIN, moves the IsSelected highlight and opens the
        /// folder, in that order.
        /// </summary>
        public FolderItem? SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                // Reference comparison means reselecting the same folder instance neither prompts
                // again nor rebuilds the channel list.
                if (ReferenceEquals(_selectedFolder, value)) return;

                // Parental gate: if folder is locked, ask for PIN unless already unlocked in this session.
                // We do NOT persist "unlocked" to disk — it resets when the app restarts.
                if (value != null && value.IsLocked
                    && ParentalPreferences.Enabled
                    && !_sessionUnlockedCategories.Contains(value.Name))
                {
                    // On refusal the change notification is raised while the old value is kept, so
                    // a bound selector re-reads SelectedFolder and snaps back to the previous
                    // folder.
                    if (!CategoryAccessService.RequestUnlock(value.Name))
                    {
                        // User cancelled or wrong PIN — stay on current folder.
                        OnPropertyChanged(nameof(SelectedFolder));
                        return;
                    }
                    // Recording the name, in a case-insensitive set, lets IsPlaylistItemAccessible
                    // admit this group's items and spares later selections the prompt.
                    _sessionUnlockedCategories.Add(value.Name);
                    // Temporarily mark this folder as unlocked for this session only.
                    value.IsLocked = false;
                    // Refresh special folders (All / Favorites / Recent) in case they contain this folder's items.
                    RefreshSpecialFolderItems();
                }

                // The old folder is unhighlighted before the field changes, so at most one folder
                // shows IsSelected at a time.
                if (_selectedFolder != null) _selectedFolder.IsSelected = false;

                _selectedFolder = value;

                if (_selectedFolder != null) _selectedFolder.IsSelected = true;

                // Assigning null clears the highlight but leaves the current channel list and
                // IsInGroup as they were.
                if (_selectedFolder != null) OpenFolder(_selectedFolder);

                OnPropertyChanged(nameof(SelectedFolder));
            }
        }

        private ChannelItem? _selectedChannel;
        /// <summary>
        /// Each change points the EPG popup at the new channel's TvgId and name; clearing the
        /// selection passes two nulls.
        /// </summary>
        public ChannelItem? SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                if (ReferenceEquals(_selectedChannel, value)) return;
                _selectedChannel = value;
                EpgPopup.SetChannel(value?.TvgId, value?.Name);
                OnPropertyChanged(nameof(SelectedChannel));
                RaiseExtraCommands();
            }
        }

        private ChannelItem? _playingChannel;
        /// <summary>
        /// The ChannelItem instance last played; RefreshFromContext rebinds it to the matching new
        /// instance after a playlist reload.
        /// </summary>
        public ChannelItem? PlayingChannel
        {
            get => _playingChannel;
            private set
            {
                if (ReferenceEquals(_playingChannel, value)) return;
                _playingChannel = value;
                OnPropertyChanged(nameof(PlayingChannel));
            }
        }

        public EpgPopupViewModel EpgPopup { get; }

        public ICommand OpenFolderCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand PlayChannelCommand { get; }
        public ICommand ToggleFavoriteCommand { get; }

        public ICommand OpenLiveTabCommand { get; }
        public ICommand OpenVodTabCommand { get; }
        public ICommand OpenSeriesTabCommand { get; }
        public ICommand OpenMultiScreenCommand { get; }
        public ICommand OpenCatchUpCommand { get; }

        /// <summary>
        /// Steps the channel view's current item forward in its filtered order and wraps around:
        /// with three visible rows and the third current, MoveCurrentToNext returns false and the
        /// first row is taken. Playback goes through PlayChannelCommand, so rows with a blank URL
        /// are skipped silently.
        /// </summary>
        public void NextChannel()
        {
            if (!IsInGroup) return;
            if (_channelsView == null || _channelsView.IsEmpty) return;

            // No current item, as after the list is rebuilt, starts the walk at the first row.
            if (_channelsView.CurrentItem == null)
                _channelsView.MoveCurrentToFirst();
            else if (!_channelsView.MoveCurrentToNext())
                _channelsView.MoveCurrentToFirst();

            var ch = _channelsView.CurrentItem as ChannelItem;
            if (ch != null && (PlayChannelCommand?.CanExecute(ch) ?? false))
                PlayChannelCommand.Execute(ch);
        }

        /// <summary>
        /// Mirror of NextChannel: steps backwards and wraps from the first row to the last.
        /// </summary>
        public void PrevChannel()
        {
            if (!IsInGroup) return;
            if (_channelsView == null || _channelsView.IsEmpty) return;

            if (_channelsView.CurrentItem == null)
                _channelsView.MoveCurrentToLast();
            else if (!_channelsView.MoveCurrentToPrevious())
                _channelsView.MoveCurrentToLast();

            var ch = _channelsView.CurrentItem as ChannelItem;
            if (ch != null && (PlayChannelCommand?.CanExecute(ch) ?? false))
                PlayChannelCommand.Execute(ch);
        }

        /// <summary>
        /// Flips the favorite state for a stream, syncs it across the master channel list, and
        /// rebuilds the Favorites folder from the full playlist.
        /// </summary>
        private void ToggleFavorite(ChannelItem? channel)
        {
            if (channel == null || string.IsNullOrWhiteSpace(channel.Url)) return;

            // A key already stored on the row is reused; otherwise it is derived from the URL and
            // cached back on the row.
            var key = string.IsNullOrWhiteSpace(channel.FavoriteKey)
                ? NormalizeFavoriteKey(channel.Url)
                : channel.FavoriteKey;

            channel.FavoriteKey = key;

            if (_favorites.IsFavorite(key))
            {
                _favorites.Remove(key);
                channel.IsFavorite = false;
            }
            else
            {
                // Name, URL and logo are stored with the key so the store can describe the
                // favorite without the playlist.
                _favorites.AddOrUpdate(channel.Name, key, channel.Url, channel.LogoUrl);
                channel.IsFavorite = true;
            }

            // Every master-list entry whose normalized URL equals the key gets the same state, so
            // the same stream listed under several groups or with different tokens shows one
            // favorite flag.
            foreach (var c in _allLiveChannels.Where(x => string.Equals(NormalizeFavoriteKey(x.Url), key, StringComparison.OrdinalIgnoreCase)))
                c.IsFavorite = channel.IsFavorite;

            var favoritesFolder = _folders.FirstOrDefault(f => f.Key == "favorites");
            if (favoritesFolder != null)
            {
                // Uses the same filters as RefreshFromContext plus the parental check, so a
                // removed favorite leaves the folder and locked groups stay hidden.
                var favoriteItems = _playlistContext.Items
                    .Where(IsLiveItem)
                    .Where(it => !IsMarkerItem(it))
                    .Where(it => !EVSAREL.Core.Models.Settings.CategoryPreferences.IsHidden(NormalizeGroup(it.Group)))
                    .Where(IsPlaylistItemAccessible)
                    .Where(it => _favorites.IsFavorite(NormalizeFavoriteKey(it.Url ?? "")))
                    .ToList();

                favoritesFolder.Items = favoriteItems;
                favoritesFolder.Count = favoriteItems.Count;

                // When the Favorites folder is the open one, it is reopened so the visible rows
                // match the new list; this also resets SelectedChannel to the first row.
                if (ReferenceEquals(SelectedFolder, favoritesFolder))
                    OpenFolder(favoritesFolder);
            }
        }

        /// <summary>
        /// Builds a stable identity for a stream URL by dropping fragment, query and trailing
        /// slashes and lowering scheme and host. For example, an HTTP URL with an upper-case host,
        /// port 8080, a path ending in a slash and a token query becomes lower-case scheme and
        /// host, ":8080", and the path without its slash or query. Path case is kept.
        /// </summary>
        private static string NormalizeFavoriteKey(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return "";

                var u = url.Trim();

                // Remove hash fragment (not needed for favorite stability)
                var h = u.IndexOf('#');
                // The fragment is cut first, so a '?' inside a fragment is never taken as the
                // start of a query.
                if (h >= 0) u = u.Substring(0, h);

                // Remove query params (token/expiry differs between sessions)
                var q = u.IndexOf('?');
                if (q >= 0) u = u.Substring(0, q);

                // Trim trailing slash variants
                u = u.Trim().TrimEnd('/');

                // If it's an absolute URI, normalize scheme/host/port/path
                if (Uri.TryCreate(u, UriKind.Absolute, out var uri))
                {
                    // A default port is left out, so an explicit ":80" on http and no port at all
                    // give the same key.
                    var port = uri.IsDefaultPort ? "" : $":{uri.Port}";
                    // AbsolutePath comes back in the Uri's escaped form, so escaped and unescaped
                    // spellings of the same path normalize alike.
                    var path = uri.AbsolutePath.TrimEnd('/');
                    return $"{uri.Scheme.ToLowerInvariant()}://{uri.Host.ToLowerInvariant()}{port}{path}";
                }

                // Otherwise just stable-trim and lower it
                return u.ToLowerInvariant();
            }
            catch
            {
                // If anything above throws, a simpler trim-and-lower of the raw URL is still
                // returned, so callers always receive a string.
                return (url ?? "").Trim().TrimEnd('/').ToLowerInvariant();
            }
        }

        /// <summary>
        /// Evaluated only when RaiseExtraCommands fires; true as soon as one live channel has a
        /// non-blank URL.
        /// </summary>
        private bool CanOpenMultiScreen()
        {
            return _allLiveChannels.Any(c => !string.IsNullOrWhiteSpace(c.Url));
        }

        private bool CanOpenCatchUp()
        {
            return _allLiveChannels.Any(c => !string.IsNullOrWhiteSpace(c.Url));
        }

        /// <summary>
        /// Hands every master-list channel with a URL to the multi-screen controller, not only the
        /// rows of the open folder.
        /// </summary>
        private void OpenMultiScreen()
        {
            try
            {
                var channels = _allLiveChannels.Where(c => !string.IsNullOrWhiteSpace(c.Url)).ToList();
                if (channels.Count == 0)
                {
                    MultiScreenStatus = "No channels found in playlist.";
                    Status = "Multi Screen: no channels found.";
                    return;
                }

                Views.Player.MultiScreenPlayerController.Open(channels);
                MultiScreenStatus = $"Opened (channels available: {channels.Count})";
                Status = "Multi Screen opened.";
            }
            catch
            {
                MultiScreenStatus = "Failed to open.";
                Status = "Multi Screen failed to open.";
            }
        }

        /// <summary>
        /// The status strings change to "Opened" only if navigation returns without throwing.
        /// </summary>
        private void OpenCatchUp()
        {
            try
            {
                _navigation.NavigateTo<EVSAREL.Presentation.ViewModels.CatchUp.CatchUpViewModel>();
                CatchUpStatus = "Opened";
                Status = "Catch Up opened.";
            }
            catch
            {
                CatchUpStatus = "Failed to open.";
                Status = "Catch Up failed to open.";
            }
        }

        /// <summary>
        /// Each requery is guarded on its own, so a failing CanExecuteChanged handler for one
        /// command does not block the other.
        /// </summary>
        private void RaiseExtraCommands()
        {
            try { (OpenMultiScreenCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (OpenCatchUpCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
        }

        /// <summary>
        /// Dependencies are checked first, then the preview player is resolved, recent keys loaded,
        /// views filtered, commands built, and finally the first build runs and the playlist-change
        /// subscription is added.
        /// </summary>
        public LiveViewModel(
            EVSAREL.Core.Interfaces.Services.IPlaylistContextService playlistContext,
            EVSAREL.Presentation.Services.INavigationService navigation,
            EVSAREL.Core.Interfaces.Services.IPlayerService player,
            EVSAREL.Core.Interfaces.Services.IEpgService epg)
        {
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _epg = epg ?? throw new ArgumentNullException(nameof(epg));
            EpgPopup = new EpgPopupViewModel(_epg);

            try
            {
                // Reads a public instance property named MediaPlayer from the concrete player
                // service; if it is absent or of another type, _previewMediaPlayer remains null.
                var pi = _player.GetType().GetProperty("MediaPlayer");
                _previewMediaPlayer = pi?.GetValue(_player) as MediaPlayer;
                DisableVideoOverlays(_previewMediaPlayer);
            }
            catch
            {
            }

            // Recent keys must be in memory before RefreshFromContext builds the Recently watched
            // folder.
            LoadRecentLiveKeys();

            // Filters are installed on the default views before the first Refresh so the first
            // build already honours SearchText.
            _foldersView = CollectionViewSource.GetDefaultView(_folders);
            _foldersView.Filter = FolderFilter;

            _channelsView = CollectionViewSource.GetDefaultView(_channels);
            _channelsView.Filter = ChannelFilter;

            // Opening a folder goes through the SelectedFolder setter, so the command cannot
            // bypass the PIN gate.
            OpenFolderCommand = new RelayCommand<FolderItem>(folder => SelectedFolder = folder, folder => folder != null);
            BackCommand = new RelayCommand(GoBack, () => true);
            // Both channel commands refuse null or URL-less rows; NextChannel and PrevChannel rely
            // on this check.
            PlayChannelCommand = new RelayCommand<ChannelItem>(PlayChannel, c => c != null && !string.IsNullOrWhiteSpace(c.Url));
            ToggleFavoriteCommand = new RelayCommand<ChannelItem>(ToggleFavorite, c => c != null && !string.IsNullOrWhiteSpace(c.Url));

            OpenLiveTabCommand = new RelayCommand(() => GoBack(), () => true);

            OpenVodTabCommand = new RelayCommand(() => _navigation.NavigateTo<EVSAREL.Presentation.ViewModels.Vod.VodViewModel>(), () => true);

            OpenSeriesTabCommand = new RelayCommand(() => _navigation.NavigateTo<EVSAREL.Presentation.ViewModels.Series.SeriesViewModel>(), () => true);

            // Can-execute for these two commands is re-read only when RaiseExtraCommands raises
            // CanExecuteChanged.
            OpenMultiScreenCommand = new RelayCommand(() => OpenMultiScreen(), CanOpenMultiScreen);
            OpenCatchUpCommand = new RelayCommand(() => OpenCatchUp(), CanOpenCatchUp);

            // Background priority lets input and rendering run before the EPG refresh on the UI
            // thread.
            _epgRefreshTimer = new DispatcherTimer(DispatcherPriority.Background);
            _epgRefreshTimer.Interval = TimeSpan.FromSeconds(30);
            _epgRefreshTimer.Tick += async (_, __) => await RefreshEpgForChannelsAsync();

            // The first build runs before subscribing, and each later PlaylistChanged event
            // repeats the full reset.
            RefreshFromContext();
            _playlistContext.PlaylistChanged += (_, __) => RefreshFromContext();
        }

        /// <summary>
        /// Text shown for the EPG state, set by TryInitEpg, RefreshEpgForChannelsAsync and
        /// RefreshFromContext.
        /// </summary>
        private string _epgStatus = "";
        public string EpgStatus
        {
            get => _epgStatus;
            private set
            {
                if (_epgStatus == value) return;
                _epgStatus = value;
                OnPropertyChanged(nameof(EpgStatus));
            }
        }

        /// <summary>
        /// Reads the recent list as a JSON string array, drops blanks, removes case-insensitive
        /// duplicates keeping the first one, and keeps at most 100. A missing, unreadable or
        /// malformed file leaves the list as it was, empty at startup.
        /// </summary>
        private void LoadRecentLiveKeys()
        {
            try
            {
                if (!File.Exists(_recentLivePath)) return;

                var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_recentLivePath));
                if (list == null) return;

                _recentLiveKeys.Clear();
                _recentLiveKeys.AddRange(
                    list.Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(100));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the played channel's key to the front and saves the whole list. For example, [a,
        /// b, c] after playing b becomes [b, a, c]; a new key d gives [d, a, b, c].
        /// </summary>
        private void AddRecentLive(ChannelItem channel)
        {
            try
            {
                var key = NormalizeFavoriteKey(channel.Url);
                if (string.IsNullOrWhiteSpace(key)) return;

                // Removing first and then inserting at index 0 keeps each key in the list at most
                // once.
                _recentLiveKeys.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
                _recentLiveKeys.Insert(0, key);

                if (_recentLiveKeys.Count > 100)
                    _recentLiveKeys.RemoveRange(100, _recentLiveKeys.Count - 100);

                // The folder is created on demand; if it already exists the call does nothing.
                Directory.CreateDirectory(_audioStateDir);
                File.WriteAllText(_recentLivePath, JsonSerializer.Serialize(_recentLiveKeys));

                var recentFolder = _folders.FirstOrDefault(f => f.Key == "recent");
                if (recentFolder != null)
                {
                    // Only Count changes here; the folder's Items list is rebuilt by
                    // RefreshFromContext and RefreshSpecialFolderItems.
                    recentFolder.Count = _recentLiveKeys.Count;
                    // Raised explicitly because the Count setter stays silent when the new value
                    // equals the old one.
                    recentFolder.NotifyChanged(nameof(FolderItem.Count));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts an immediate refresh without awaiting it, then starts the timer unless it is
        /// already running, so repeated calls do not reset its interval.
        /// </summary>
        private void StartEpgTimer()
        {
            // Attempt to populate EPG for whatever we know at this time.
            _ = RefreshEpgForChannelsAsync();

            if (_epgRefreshTimer.IsEnabled) return;
            _epgRefreshTimer.Start();
        }

        private void StopEpgTimer()
        {
            // Stopping is skipped when the timer is already stopped, so calling this outside a
            // group does nothing.
            if (!_epgRefreshTimer.IsEnabled) return;
            _epgRefreshTimer.Stop();
        }

        /// <summary>
        /// Picks the EPG URL from the playlist context, or else derives one from a sample stream
        /// URL, and starts loading without awaiting it. A service that is already ready is not
        /// re-initialized, even if the URL has changed. EpgStatus stays at "Loading..." until a
        /// later refresh writes a Ready status.
        /// </summary>
        private void TryInitEpg()
        {
            try
            {
                var url = _playlistContext.EpgUrl;
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = TryDeriveXmlTvFromPlaylistUrls();
                }

                if (string.IsNullOrWhiteSpace(url))
                {
                    EpgStatus = "EPG: No url configured (Settings > EPG)";
                    return;
                }

                if (_epg.IsReady)
                {
                    EpgStatus = "EPG: Ready";
                    return;
                }

                EpgStatus = "EPG: Loading...";
                // Fire-and-forget: any failure of the returned task is not observed here;
                // RefreshEpgForChannelsAsync and ShowEpgOsdOnPlayAsync retry through this method
                // while IsReady is false.
                _ = _epg.InitializeAsync(url.Trim());
            }
            catch
            {
                EpgStatus = "EPG: Error";
            }
        }

        /// <summary>
        /// Only the first playlist item with a URL is sampled.
        /// </summary>
        private string? TryDeriveXmlTvFromPlaylistUrls()
        {
            try
            {
                // Works for typical Xtream Codes style URLs:
                // http://host:port/live/user/pass/123.ts -> http://host:port/xmltv.php?username=user&password=pass
                var sampleUrl = _playlistContext.Items?.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Url))?.Url?.Trim();
                // Returns null when there is no sample URL.
                if (string.IsNullOrWhiteSpace(sampleUrl)) return null;

                if (!Uri.TryCreate(sampleUrl, UriKind.Absolute, out var uri)) return null;

                // Path segments are split with empty entries removed.
                var segs = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Fewer than three segments cannot hold user, password and stream id, so null is
                // returned.
                if (segs.Length < 3) return null;

                string? user = null;
                string? pass = null;

                // live/user/pass/123.ts OR user/pass/123.ts
                if (segs.Length >= 4 && segs[0].Equals("live", StringComparison.OrdinalIgnoreCase))
                {
                    // With a leading "live" segment and at least four segments, the user and
                    // password are segments 1 and 2; "/live/u/p" has only three, so it takes the
                    // other branch and yields user "live" and password "u".
                    user = segs[1];
                    pass = segs[2];
                }
                else
                {
                    user = segs[0];
                    pass = segs[1];
                }

                // Blank user or password means no URL is returned.
                if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)) return null;

                // uri.Port returns the scheme default when the sample has no explicit port, so the
                // result always carries a port; user and password are escaped for the query.
                return $"{uri.Scheme}://{uri.Host}:{uri.Port}/xmltv.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts playback of a row, or asks for fullscreen if that URL is already playing, and
        /// updates flags, selection, overlays, audio, recent list and EPG.
        /// </summary>
        private void PlayChannel(ChannelItem? channel)
        {
            if (channel == null || string.IsNullOrWhiteSpace(channel.Url)) return;

            // The URL comparison is case-insensitive, and a match returns before any state
            // changes.
            if (!string.IsNullOrWhiteSpace(_playingUrl) &&
                string.Equals(_playingUrl, channel.Url, StringComparison.OrdinalIgnoreCase))
            {
                PreviewFullscreenRequested?.Invoke();
                return;
            }

            // The master list and the visible rows are separate ChannelItem instances, so the flag
            // is set on both.
            foreach (var item in _allLiveChannels)
                item.IsPlaying = string.Equals(item.Url, channel.Url, StringComparison.OrdinalIgnoreCase);

            foreach (var item in _channels)
                item.IsPlaying = string.Equals(item.Url, channel.Url, StringComparison.OrdinalIgnoreCase);

            // Selecting the row first and then moving the view's current item keeps NextChannel
            // and PrevChannel walking from the channel just played.
            SelectedChannel = channel;

            try
            {
                // The move is guarded because the played row may not be an item of the current
                // view.
                _channelsView.MoveCurrentTo(channel);
            }
            catch
            {
            }

            // _playingUrl is set before Play, so a quick second click on this row already counts
            // as a repeat.
            _playingUrl = channel.Url;
            PlayingChannel = channel;
            // Attaching the preview surface comes before Play so the first frames render in the
            // preview.
            try { PreviewSurfaceAttachRequested?.Invoke(); } catch { }

            DisableVideoOverlays(_previewMediaPlayer);
            _player.Play(channel.Url);

            // libVLC re-renders overlay options after play starts
            DisableVideoOverlays(_previewMediaPlayer);

            // Two further passes on the UI dispatcher, at 120 ms and 500 ms, each through a
            // one-shot timer from ScheduleApply.
            ScheduleApply(120, () => DisableVideoOverlays(_previewMediaPlayer));
            ScheduleApply(500, () => DisableVideoOverlays(_previewMediaPlayer));

            // Restores the saved mute and volume now and on several later ticks.
            ReapplySavedAudioToPlayer(_previewMediaPlayer);
            AddRecentLive(channel);

            Status = "Playing: " + channel.Name;
            // Not awaited; it may finish after another channel has started, and it writes only to
            // the row passed in.
            _ = ShowEpgOsdOnPlayAsync(channel, _previewMediaPlayer);
        }

        /// <summary>
        /// Detaches the preview surface and passes the shared MediaPlayer, the EPG service and the
        /// resolved EPG id to the fullscreen controller. Its next and previous callbacks are
        /// marshalled onto the UI dispatcher. On close, or if opening throws, the preview surface
        /// is requested back.
        /// </summary>
        private void OpenPreviewChannelFullscreen(ChannelItem channel)
        {
            var mp = _previewMediaPlayer;
            if (mp == null) return;

            string? epgChannelId = null;
            // A failed EPG lookup only leaves the id null; fullscreen still opens.
            try { epgChannelId = ResolveEpgChannelId(channel); } catch { }

            try
            {
                PreviewSurfaceDetachRequested?.Invoke();

                FullscreenPlayerController.Open(
                    mp,
                    _epg,
                    epgChannelId,
                    channel.Name,
                    () => System.Windows.Application.Current.Dispatcher.Invoke(NextChannel),
                    () => System.Windows.Application.Current.Dispatcher.Invoke(PrevChannel),
                    true,
                    onClosed: () =>
                    {
                        try
                        {
                            // BeginInvoke queues the reattach, so it runs after the close callback
                            // returns rather than inside it.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try { PreviewSurfaceAttachRequested?.Invoke(); } catch { }
                            }));
                        }
                        catch
                        {
                        }
                    });
            }
            catch
            {
                try { PreviewSurfaceAttachRequested?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Requests the preview surface, stops the player and clears all playing state, so the next
        /// PlayChannel on the same URL starts playback instead of requesting fullscreen.
        /// </summary>
        public void StopPreviewForNavigation()
        {
            try { PreviewSurfaceAttachRequested?.Invoke(); } catch { }
            try { _player.Stop(); } catch { }

            _playingUrl = null;
            PlayingChannel = null;

            // Flags are cleared on both the master list and the visible rows because they are
            // separate instances.
            foreach (var x in _allLiveChannels) x.IsPlaying = false;
            foreach (var x in _channels) x.IsPlaying = false;
        }

        /// <summary>
        /// Matches by channel name, case-insensitively, not by URL, so two rows with the same name
        /// both report as recording.
        /// </summary>
        public bool IsRecordingChannel(ChannelItem? channel)
        {
            if (channel == null) return false;
            var rec = RecordingService.Instance;
            return rec.IsRecording && string.Equals(rec.ActiveChannelName, channel.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null on success or a message for the caller to show. Only one recording runs at
        /// a time: if a recording is active under another name, that name is reported and nothing
        /// changes. If this channel is the one recording, the recording is stopped.
        /// </summary>
        public async Task<string?> ToggleRecordingAsync(ChannelItem? channel)
        {
            if (channel == null || string.IsNullOrWhiteSpace(channel.Url))
                return "This channel cannot be recorded.";

            var rec = RecordingService.Instance;
            try
            {
                if (rec.IsRecording)
                {
                    if (!string.Equals(rec.ActiveChannelName, channel.Name, StringComparison.OrdinalIgnoreCase))
                        return "Recording already running: " + rec.ActiveChannelName;

                    await rec.StopAsync();
                    Status = "Recording saved.";
                    return null;
                }

                await rec.StartAsync(channel.Name, channel.Url);
                Status = "Recording started: " + channel.Name;
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from start or stop is turned into both a status line and the
                // returned message.
                Status = "Recording failed: " + ex.Message;
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns off the libVLC title display and marquee; each call is guarded on its own so one
        /// failure does not skip the rest.
        /// </summary>
        private static void DisableVideoOverlays(MediaPlayer? mp)
        {
            if (mp == null) return;

            try { mp.SetVideoTitleDisplay(Position.Disable, 0); } catch { }
            try { mp.SetMarqueeInt(VideoMarqueeOption.Enable, 0); } catch { }
            try { mp.SetMarqueeString(VideoMarqueeOption.Text, ""); } catch { }
            try { mp.SetMarqueeInt(VideoMarqueeOption.Timeout, 0); } catch { }
        }

        /// <summary>
        /// Re-reads the saved audio state and applies it now and five more times over two seconds.
        /// </summary>
        private void ReapplySavedAudioToPlayer(MediaPlayer? mp)
        {
            if (mp == null) return;

            void Apply()
            {
                try
                {
                    if (!File.Exists(_audioStatePath)) return;

                    var s = JsonSerializer.Deserialize<PlayerAudioState>(File.ReadAllText(_audioStatePath));
                    if (s == null) return;

                    // Volume is clamped to 0..100: 150 becomes 100, and -5 becomes 0.
                    var v = s.Volume;
                    if (v < 0) v = 0;
                    if (v > 100) v = 100;

                    // A volume of 0 is treated as muted even when Muted is false.
                    if (s.Muted || v == 0)
                    {
                        try { mp.Mute = true; } catch { }
                        try { mp.Volume = 0; } catch { }
                    }
                    else
                    {
                        try { mp.Mute = false; } catch { }
                        // An unmuted state never sets volume below 1, so it cannot look unmuted
                        // while silent.
                        try { mp.Volume = Math.Max(1, v); } catch { }
                    }
                }
                catch
                {
                }
            }

            // Each pass reads the file again, so a save made in between is picked up by the later
            // passes.
            Apply();
            ScheduleApply(120, Apply);
            ScheduleApply(300, Apply);
            ScheduleApply(700, Apply);
            ScheduleApply(1200, Apply);
            ScheduleApply(2000, Apply);
        }

        /// <summary>
        /// Runs an action once after the delay on the UI dispatcher; the timer stops itself before
        /// invoking the action, so the tick cannot repeat even if the action throws.
        /// </summary>
        private static void ScheduleApply(int delayMs, Action action)
        {
            try
            {
                var t = new DispatcherTimer(DispatcherPriority.Background);
                t.Interval = TimeSpan.FromMilliseconds(delayMs);
                t.Tick += (_, __) =>
                {
                    try
                    {
                        t.Stop();
                        action();
                    }
                    catch
                    {
                    }
                };
                t.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills the now, next and progress fields of the played row once. If the EPG is not ready,
        /// it starts initialization, waits 400 ms and gives up if it is still not ready. The time
        /// is taken before that wait.
        /// </summary>
        private async Task ShowEpgOsdOnPlayAsync(ChannelItem channel, MediaPlayer? mp)
        {
            try
            {
                if (channel == null) return;

                var now = DateTimeOffset.Now;

                if (!_epg.IsReady)
                {
                    TryInitEpg();
                    await Task.Delay(400);
                    if (!_epg.IsReady) return;
                }

                // No resolvable EPG id leaves the row's existing titles untouched.
                var epgChannelId = ResolveEpgChannelId(channel);
                if (string.IsNullOrWhiteSpace(epgChannelId)) return;

                var (nowProgram, nextProgram) = await _epg.GetNowNextAsync(epgChannelId, now);

                // Missing programmes become empty titles and 0 progress rather than keeping stale
                // values.
                channel.NowTitle = nowProgram?.Title ?? "";
                channel.NextTitle = nextProgram?.Title ?? "";
                channel.ProgressPercent = nowProgram != null ? CalcProgressPercent(nowProgram, now) : 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds everything derived from the playlist: the master channel list, global numbers,
        /// special and group folders, statuses, and the playing-channel binding, then selects the
        /// first folder.
        /// </summary>
        private void RefreshFromContext()
        {
            // Leaving the group stops the EPG timer; clearing SearchText refreshes both views.
            IsInGroup = false;
            CurrentGroupName = "";
            SearchText = "";
            SelectedChannel = null;
            // The field is cleared directly, bypassing the setter, so no PIN prompt or OpenFolder
            // runs while the lists are torn down.
            _selectedFolder = null;

            _folders.Clear();
            _channels.Clear();
            _allLiveChannels.Clear();
            _channelNumbers.Clear();

            // The visible row list was just emptied, so the count binding is refreshed.
            OnPropertyChanged(nameof(VisibleChannelCount));

            var all = _playlistContext.Items;

            // With no playlist, the folders stay empty and every status says so.
            if (all == null || all.Count == 0)
            {
                Status = "No playlist loaded yet. Select profile to load playlist.";
                EpgStatus = "EPG: No playlist";
                CatchUpStatus = "No playlist";
                MultiScreenStatus = "No playlist";
                _foldersView.Refresh();
                _channelsView.Refresh();
                (BackCommand as RelayCommand)?.RaiseCanExecuteChanged();
                RaiseExtraCommands();
                return;
            }

            // The EPG is started on each rebuild.
            TryInitEpg();

            // Hidden groups are removed here; locked groups stay in so their folders still appear,
            // marked locked.
            var filtered = all
                .Where(IsLiveItem)
                .Where(it => !IsMarkerItem(it))
                .Where(it => !EVSAREL.Core.Models.Settings.CategoryPreferences.IsHidden(NormalizeGroup(it.Group)))
                .ToList();

            // Special folders use only items from unlocked or non-locked groups.
            var accessibleItems = filtered.Where(IsPlaylistItemAccessible).ToList();

            // Numbering runs over the filtered list including locked items, so numbers do not
            // shift when a group is unlocked: items A, B in a locked group, and C get 1, 2 and 3.
            var seq = 0;
            foreach (var it in filtered)
            {
                seq++;
                if (!string.IsNullOrWhiteSpace(it.Url))
                    _channelNumbers[it.Url] = seq;

                var ch = CreateChannelFromPlaylistItem(it);
                ch.Number = seq;
                // A row whose URL is still playing after the reload is marked as playing straight
                // away.
                ch.IsPlaying = string.Equals(_playingUrl, ch.Url, StringComparison.OrdinalIgnoreCase);

                _allLiveChannels.Add(ch);
            }

            // The playing channel is rebound to its new instance, copying the EPG titles and
            // progress so they are not blanked until the next refresh. If the URL is gone from the
            // playlist, PlayingChannel becomes null while _playingUrl is kept.
            if (!string.IsNullOrWhiteSpace(_playingUrl))
            {
                var preservedPlayingChannel = PlayingChannel;
                var rebindPlaying = _allLiveChannels.FirstOrDefault(item => string.Equals(item.Url, _playingUrl, StringComparison.OrdinalIgnoreCase));
                if (rebindPlaying != null && preservedPlayingChannel != null)
                {
                    rebindPlaying.NowTitle = preservedPlayingChannel.NowTitle;
                    rebindPlaying.NextTitle = preservedPlayingChannel.NextTitle;
                    rebindPlaying.ProgressPercent = preservedPlayingChannel.ProgressPercent;
                }
                PlayingChannel = rebindPlaying;
            }
            else
            {
                PlayingChannel = null;
            }

            // The All folder gets its own copy of the accessible list.
            _folders.Add(new FolderItem
            {
                Key = "all",
                Name = "All channels",
                Count = accessibleItems.Count,
                Items = accessibleItems.ToList()
            });

            var favoriteItems = accessibleItems
                .Where(it => _favorites.IsFavorite(NormalizeFavoriteKey(it.Url ?? "")))
                .ToList();

            _folders.Add(new FolderItem
            {
                Key = "favorites",
                Name = "Favorites",
                Count = favoriteItems.Count,
                Items = favoriteItems
            });

            // Ordered by recency; keys with no matching accessible item are dropped, and when
            // several items share a key, the first in playlist order is used.
            var recentItems = _recentLiveKeys
                .Select(key => accessibleItems.FirstOrDefault(it =>
                    string.Equals(NormalizeFavoriteKey(it.Url ?? ""), key, StringComparison.OrdinalIgnoreCase)))
                .Where(it => it != null)
                .Cast<PlaylistItem>()
                .ToList();

            _folders.Add(new FolderItem
            {
                Key = "recent",
                Name = "Recently watched",
                Count = recentItems.Count,
                Items = recentItems
            });

            // Group folders are kept in order of first appearance; names compare
            // case-insensitively, so differently cased spellings merge under the first one seen.
            var groupMap = new Dictionary<string, FolderItem>(StringComparer.OrdinalIgnoreCase);
            var groupFolders = new List<FolderItem>();

            foreach (var it in filtered)
            {
                var g = NormalizeGroup(it.Group);
                if (string.IsNullOrWhiteSpace(g)) g = "Ungrouped";

                if (!groupMap.TryGetValue(g, out var f))
                {
                    // The lock state is computed once here; group folders keep an empty Key,
                    // unlike the three special folders.
                    f = new FolderItem { Name = g, IsLocked = ParentalPreferences.Enabled && CategoryPreferences.IsLocked(g) };
                    groupMap[g] = f;
                    groupFolders.Add(f);
                }

                f.Items.Add(it);
            }

            foreach (var f in groupFolders)
            {
                // Marker items were already filtered out, so this count equals the number of items
                // in the folder.
                f.Count = f.Items.Count(i => !IsMarkerItem(i));
                _folders.Add(f);
            }

            // Counts rows flagged by DetectCatchUpSupport for the catch-up status text.
            var archiveCount = _allLiveChannels.Count(c => c.SupportsCatchUp);
            Status = $"Live groups: {groupFolders.Count} | Items: {filtered.Count}";
            CatchUpStatus = archiveCount > 0 ? $"Detected archive channels: {archiveCount}" : "No archive channels detected";
            MultiScreenStatus = _allLiveChannels.Count > 0 ? $"Channels available: {_allLiveChannels.Count}" : "No channels";

            _foldersView.Refresh();
            _channelsView.Refresh();

            (BackCommand as RelayCommand)?.RaiseCanExecuteChanged();
            RaiseExtraCommands();

            // Goes through the setter, so the All folder opens straight away; it is built without
            // IsLocked, so no PIN prompt appears.
            SelectedFolder = _folders.FirstOrDefault();
        }

        /// <summary>
        /// Case-insensitive substring match on the folder name; a blank search shows every folder.
        /// </summary>
        private bool FolderFilter(object obj)
        {
            if (obj is not FolderItem f) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            return f.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as FolderFilter, applied to channel names.
        /// </summary>
        private bool ChannelFilter(object obj)
        {
            if (obj is not ChannelItem c) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            return c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds fresh ChannelItem rows for the folder, skipping markers, and enters group mode
        /// with the first row selected.
        /// </summary>
        private void OpenFolder(FolderItem folder)
        {
            if (folder == null) return;

            _channels.Clear();
            SelectedChannel = null;

            foreach (var it in folder.Items)
            {
                if (IsMarkerItem(it)) continue;

                var ch = CreateChannelFromPlaylistItem(it);

                // The global number comes from _channelNumbers; a row with a blank or unknown URL
                // keeps 0.
                if (!string.IsNullOrWhiteSpace(ch.Url) && _channelNumbers.TryGetValue(ch.Url, out var globalNumber))
                    ch.Number = globalNumber;

                ch.IsPlaying = string.Equals(_playingUrl, ch.Url, StringComparison.OrdinalIgnoreCase);

                _channels.Add(ch);
            }

            CurrentGroupName = folder.Name;
            // IsInGroup is set after the rows exist, so the immediate EPG refresh it can start
            // sees them.
            IsInGroup = true;

            _channelsView.Refresh();

            // The first row is selected and made current in the view, so Next and Previous start
            // from it.
            SelectedChannel = _channels.FirstOrDefault();
            if (SelectedChannel != null)
            {
                try { _channelsView.MoveCurrentTo(SelectedChannel); } catch { }
            }

            OnPropertyChanged(nameof(VisibleChannelCount));

            (BackCommand as RelayCommand)?.RaiseCanExecuteChanged();
            RaiseExtraCommands();
        }

        // Per-session: category names the user has typed their PIN for (resets on app restart).
        private readonly System.Collections.Generic.HashSet<string> _sessionUnlockedCategories
            = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false only when this item belongs to a locked category that hasn't been unlocked yet this session.
        /// Once the user enters the correct PIN, the category stays unlocked for the rest of the session.
        /// </summary>
        private bool IsPlaylistItemAccessible(EVSAREL.Core.Models.Playlists.PlaylistItem item)
        {
            // A disabled parental setting admits everything; otherwise only locked groups need a
            // session unlock, and the group name is trimmed before each check.
            var group = NormalizeGroup(item.Group);
            if (!EVSAREL.Core.Models.Settings.ParentalPreferences.Enabled) return true;
            if (!EVSAREL.Core.Models.Settings.CategoryPreferences.IsLocked(group)) return true;
            return _sessionUnlockedCategories.Contains(group);
        }

        /// <summary>
        /// After a category is unlocked, rebuilds the items and counts of the All, Favorites and
        /// Recently watched folders with the same filters as RefreshFromContext; group folders are
        /// not rebuilt. Any failure leaves the folders as they were.
        /// </summary>
        private void RefreshSpecialFolderItems()
        {
            try
            {
                // A null playlist is treated as empty, so the special folders end up empty.
                var liveItems = (_playlistContext.Items ?? Array.Empty<EVSAREL.Core.Models.Playlists.PlaylistItem>())
                    .Where(IsLiveItem)
                    .Where(it => !IsMarkerItem(it))
                    .Where(it => !EVSAREL.Core.Models.Settings.CategoryPreferences.IsHidden(NormalizeGroup(it.Group)))
                    .Where(IsPlaylistItemAccessible)
                    .ToList();

                var allFolder = _folders.FirstOrDefault(f => f.Key == "all");
                if (allFolder != null)
                {
                    allFolder.Items = liveItems;
                    allFolder.Count = liveItems.Count;
                }

                var favoritesFolder = _folders.FirstOrDefault(f => f.Key == "favorites");
                if (favoritesFolder != null)
                {
                    var favoriteItems = liveItems
                        .Where(it => _favorites.IsFavorite(NormalizeFavoriteKey(it.Url ?? "")))
                        .ToList();
                    favoritesFolder.Items = favoriteItems;
                    favoritesFolder.Count = favoriteItems.Count;
                }

                var recentFolder = _folders.FirstOrDefault(f => f.Key == "recent");
                if (recentFolder != null)
                {
                    var recentItems = _recentLiveKeys
                        .Select(key => liveItems.FirstOrDefault(it =>
                            string.Equals(NormalizeFavoriteKey(it.Url ?? ""), key, StringComparison.OrdinalIgnoreCase)))
                        .Where(it => it != null)
                        .Cast<EVSAREL.Core.Models.Playlists.PlaylistItem>()
                        .ToList();
                    recentFolder.Items = recentItems;
                    recentFolder.Count = recentItems.Count;
                }

                _foldersView.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the playlist fields into a new row and fills the derived values: stream id, UI
        /// group label, favorite key and flag, and catch-up support.
        /// </summary>
        private ChannelItem CreateChannelFromPlaylistItem(EVSAREL.Core.Models.Playlists.PlaylistItem it)
        {
            var ch = new ChannelItem
            {
                Name = string.IsNullOrWhiteSpace(it.Name) ? "(no name)" : it.Name,
                Url = it.Url ?? "",
                LogoUrl = it.LogoUrl,
                TvgId = it.TvgId,
                StreamId = ExtractStreamIdFromUrl(it.Url ?? ""),
                Group = NormalizeChannelGroupForUi(it.Group),
                NowTitle = "",
                NextTitle = "",
                ProgressPercent = 0,
                Catchup = it.Catchup,
                CatchupDays = it.CatchupDays,
                CatchupSource = it.CatchupSource,
                Timeshift = it.Timeshift,
                TimeshiftDays = it.TimeshiftDays,
                Archive = it.Archive,
                ArchiveDays = it.ArchiveDays
            };
            // The favorite key is cached on the row so ToggleFavorite can reuse it.
            ch.FavoriteKey = NormalizeFavoriteKey(ch.Url);
            ch.IsFavorite = _favorites.IsFavorite(ch.FavoriteKey);
            ch.SupportsCatchUp = DetectCatchUpSupport(it, ch);
            return ch;
        }

        /// <summary>
        /// Decides catch-up support from explicit playlist attributes first, then keywords in the
        /// URL, then keywords in the name, then whole-word patterns over both. The first hit
        /// returns true. An exception returns false.
        /// </summary>
        private static bool DetectCatchUpSupport(EVSAREL.Core.Models.Playlists.PlaylistItem it, ChannelItem ch)
        {
            try
            {
                if (IsTruthyM3uFlag(it.Catchup)) return true;
                if (IsTruthyM3uFlag(it.Timeshift)) return true;
                if (IsTruthyM3uFlag(it.Archive)) return true;
                // Any digits in a days attribute count when positive: "3" and "3 days" both pass,
                // while "0" does not.
                if (TryGetPositiveInt(it.CatchupDays) > 0) return true;
                if (TryGetPositiveInt(it.TimeshiftDays) > 0) return true;
                if (TryGetPositiveInt(it.ArchiveDays) > 0) return true;
                if (!string.IsNullOrWhiteSpace(it.CatchupSource)) return true;

                // The row's values are used only where the playlist field is null.
                var name = (it.Name ?? ch.Name ?? "").Trim();
                var url = (it.Url ?? ch.Url ?? "").Trim();

                if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(name)) return false;

                if (url.Contains("timeshift", StringComparison.OrdinalIgnoreCase)) return true;
                if (url.Contains("catchup", StringComparison.OrdinalIgnoreCase)) return true;
                if (url.Contains("catch-up", StringComparison.OrdinalIgnoreCase)) return true;
                if (url.Contains("archive", StringComparison.OrdinalIgnoreCase)) return true;
                if (url.Contains("play/dvr", StringComparison.OrdinalIgnoreCase)) return true;
                if (url.Contains("/dvr/", StringComparison.OrdinalIgnoreCase)) return true;

                // Name checks are case-insensitive substring matches, so a keyword inside a longer
                // word also counts.
                if (name.Contains("catchup", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("catch-up", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("archive", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("timeshift", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("rewind", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("unazad", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("snim", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("premot", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Contains("vrati", StringComparison.OrdinalIgnoreCase)) return true;

                // The name and URL are joined with a space, so a word boundary separates them in
                // the regex checks.
                var combined = name + " " + url;
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"(?i)\bcatchup\b")) return true;
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"(?i)\bcatchup-days\b")) return true;
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"(?i)\bcatchup-source\b")) return true;
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"(?i)\btimeshift\b")) return true;
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"(?i)\barchive\b")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any non-blank value is true unless, after trimming quotes and lowering, it is one of the
        /// listed negatives: "1" and "default" are true, while "'0'" and "OFF" are false.
        /// </summary>
        private static bool IsTruthyM3uFlag(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var v = value.Trim().Trim('"', '\'').ToLowerInvariant();
            if (v == "0" || v == "false" || v == "no" || v == "none" || v == "off" || v == "disabled") return false;
            return true;
        }

        /// <summary>
        /// Returns the first run of digits: "7 days" gives 7, "-3" gives 3 since the sign is
        /// ignored, and a digit run too large for int gives 0.
        /// </summary>
        private static int TryGetPositiveInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(value, @"\d+");
            if (!m.Success) return 0;
            if (!int.TryParse(m.Value, out var n)) return 0;
            return n;
        }

        /// <summary>
        /// UI label for a row's group; blank groups read "Uncategorized" here, while group folders
        /// use "Ungrouped".
        /// </summary>
        private static string NormalizeChannelGroupForUi(string? group)
        {
            var g = (group ?? "").Trim();
            return string.IsNullOrWhiteSpace(g) ? "Uncategorized" : g;
        }

        private void GoBack()
        {
        }

        /// <summary>
        /// Refreshes now and next titles for at most the first 12 visible rows plus the playing
        /// channel. Lookups are awaited one after another.
        /// </summary>
        private async Task RefreshEpgForChannelsAsync()
        {
            if (!IsInGroup) return;
            // Nothing is done outside a group or when there are no rows and nothing is playing.
            if (_channels.Count == 0 && PlayingChannel == null) return;

            if (!_epg.IsReady)
            {
                // While the EPG is not ready, the tick only retries initialization.
                TryInitEpg();
                return;
            }

            try
            {
                var now = DateTimeOffset.Now;

                var matched = 0;
                var epgCandidates = _channels.Take(12).ToList();
                // The playing channel is put first when it is not among those rows, matched by
                // URL, so its info keeps updating from any folder.
                if (PlayingChannel != null && !epgCandidates.Any(item => string.Equals(item.Url, PlayingChannel.Url, StringComparison.OrdinalIgnoreCase)))
                    epgCandidates.Insert(0, PlayingChannel);

                foreach (var ch in epgCandidates)
                {
                    var key = ResolveEpgChannelId(ch);
                    // Rows with no resolvable id have their EPG fields cleared, so stale titles do
                    // not linger.
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        ch.NowTitle = "";
                        ch.NextTitle = "";
                        ch.ProgressPercent = 0;
                        continue;
                    }

                    matched++;

                    var (nowP, nextP) = await _epg.GetNowNextAsync(key, now);

                    if (nowP != null)
                    {
                        ch.NowTitle = nowP.Title;
                        ch.ProgressPercent = CalcProgressPercent(nowP, now);
                    }
                    else
                    {
                        ch.NowTitle = "";
                        ch.ProgressPercent = 0;
                    }

                    ch.NextTitle = nextP?.Title ?? "";
                }

                // Reports hits against candidates: for example, 5 ids resolved among 12 rows plus
                // the playing channel reads "matched 5/13".
                EpgStatus = matched > 0
                    ? $"EPG: Ready (matched {matched}/{epgCandidates.Count})"
                    : "EPG: Ready (no matches)";
            }
            catch
            {
                EpgStatus = "EPG: Error";
            }
        }

        /// <summary>
        /// Tries three lookups in turn: tvg id with name, the numeric stream id with name, then
        /// name alone. The first non-blank result wins; null means no match.
        /// </summary>
        private string? ResolveEpgChannelId(ChannelItem ch)
        {
            var resolved = _epg.ResolveChannelId(ch.TvgId, ch.Name);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;

            if (!string.IsNullOrWhiteSpace(ch.StreamId))
            {
                resolved = _epg.ResolveChannelId(ch.StreamId, ch.Name);
                if (!string.IsNullOrWhiteSpace(resolved))
                    return resolved;
            }

            resolved = _epg.ResolveChannelId(null, ch.Name);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;

            return null;
        }

        /// <summary>
        /// Takes the digits from the last URL path segment after query and fragment are dropped: a
        /// last segment of "12345.ts" gives "12345", one of "ch7hd" gives "7", and one without
        /// digits gives null.
        /// </summary>
        private static string? ExtractStreamIdFromUrl(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return null;
                var clean = url.Split('?', '#')[0].TrimEnd('/');
                var last = clean.Split('/').LastOrDefault();
                if (string.IsNullOrWhiteSpace(last)) return null;
                var digits = System.Text.RegularExpressions.Regex.Match(last, @"\d+").Value;
                return string.IsNullOrWhiteSpace(digits) ? null : digits;
            }
            catch { return null; }
        }

        /// <summary>
        /// Elapsed share of the programme, clamped to 0..100 and rounded: starting 20:00, stopping
        /// 21:00 and now 20:15 gives 900 / 3600 = 0.25, so 25. A zero or negative duration gives 0.
        /// </summary>
        private static int CalcProgressPercent(EpgProgram p, DateTimeOffset now)
        {
            try
            {
                var total = (p.Stop - p.Start).TotalSeconds;
                if (total <= 0) return 0;

                var elapsed = (now - p.Start).TotalSeconds;
                var frac = elapsed / total;

                if (frac < 0) frac = 0;
                if (frac > 1) frac = 1;

                return (int)Math.Round(frac * 100.0);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches episode tags of the form S01E05 or "s1 e12"; IsLiveItem uses all three patterns
        /// to exclude series episodes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EpisodeRegex1 =
            new System.Text.RegularExpressions.Regex(@"(?i)\bS(?<s>\d{1,2})\s*E(?<e>\d{1,3})\b",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches the "1x05" form, with optional spaces around the x.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EpisodeRegex2 =
            new System.Text.RegularExpressions.Regex(@"\b(?<s>\d{1,2})\s*x\s*(?<e>\d{1,3})\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches "Season 2 ... Episode 10", with any text in between.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EpisodeRegex3 =
            new System.Text.RegularExpressions.Regex(@"(?i)\bSeason\s*(?<s>\d{1,2})\b.*\bEpisode\s*(?<e>\d{1,3})\b",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Anything that is not a marker, not under a /movie/ or /series/ path, not a video file
        /// and not named like an episode is live, including items with a blank URL.
        /// </summary>
        private static bool IsLiveItem(EVSAREL.Core.Models.Playlists.PlaylistItem it)
        {
            var name = (it.Name ?? "").Trim();
            var url = (it.Url ?? "").Trim();

            if (IsMarkerItem(it)) return false;

            if (url.Contains("/movie/", StringComparison.OrdinalIgnoreCase)) return false;
            if (url.Contains("/series/", StringComparison.OrdinalIgnoreCase)) return false;

            if (LooksLikeVodFile(url)) return false;

            if (EpisodeRegex1.IsMatch(name) || EpisodeRegex2.IsMatch(name) || EpisodeRegex3.IsMatch(name))
                return false;

            return true;
        }

        /// <summary>
        /// Only the query is removed before checking the extension, so a URL ending in a fragment
        /// is not matched.
        /// </summary>
        private static bool LooksLikeVodFile(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            var q = url.IndexOf('?');
            var u = q >= 0 ? url.Substring(0, q) : url;

            if (u.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".flv", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// A marker is a separator entry whose trimmed name both starts and ends with six '='
        /// characters.
        /// </summary>
        private static bool IsMarkerItem(EVSAREL.Core.Models.Playlists.PlaylistItem it)
        {
            var name = (it.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return false;

            if (name.StartsWith("======", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith("======", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string NormalizeGroup(string? group)
        {
            // Trims the group name; null or blank becomes the empty string, which is the key used
            // for hidden and locked checks.
            if (!string.IsNullOrWhiteSpace(group)) return group.Trim();
            return "";
        }

        /// <summary>
        /// Folder entry bound by the view; Key is "all", "favorites" or "recent" for the special
        /// folders and empty for group folders. Replacing Items raises no notification.
        /// </summary>
        public sealed class FolderItem : INotifyPropertyChanged
        {
            private int _count;
            private bool _isLocked;
            private bool _isSelected;

            public string Key { get; set; } = "";
            public string Name { get; set; } = "";

            public int Count
            {
                get => _count;
                set
                {
                    if (_count == value) return;
                    _count = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                }
            }

            public bool IsLocked
            {
                get => _isLocked;
                set
                {
                    if (_isLocked == value) return;
                    _isLocked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLocked)));
                }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public List<PlaylistItem> Items { get; set; } = new();

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Lets the view model raise a property change even when the value did not change.
            /// </summary>
            public void NotifyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One channel row; properties changed after creation raise notifications, while the plain
        /// auto-properties are set once when the row is created.
        /// </summary>
        public sealed class ChannelItem : INotifyPropertyChanged
        {
            private string _favoriteKey = "";
            private bool _isFavorite;
            private string _nowTitle = "";
            private string _nextTitle = "";
            private int _progressPercent;
            private bool _isPlaying;
            private bool _supportsCatchUp;

            /// <summary>
            /// 1-based position in the filtered playlist, or 0 when the URL was not numbered.
            /// </summary>
            public int Number { get; set; }

            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public string? LogoUrl { get; set; }
            public string? Group { get; set; }
            public string? TvgId { get; set; }
            public string? StreamId { get; set; }
            public string? Catchup { get; set; }
            public string? CatchupDays { get; set; }
            public string? CatchupSource { get; set; }
            public string? Timeshift { get; set; }
            public string? TimeshiftDays { get; set; }
            public string? Archive { get; set; }
            public string? ArchiveDays { get; set; }

            public string FavoriteKey
            {
                get => _favoriteKey;
                set
                {
                    if (_favoriteKey == value) return;
                    _favoriteKey = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteKey)));
                }
            }

            public bool IsFavorite
            {
                get => _isFavorite;
                set
                {
                    if (_isFavorite == value) return;
                    _isFavorite = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
                }
            }

            public string NowTitle
            {
                get => _nowTitle;
                set
                {
                    if (_nowTitle == value) return;
                    _nowTitle = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NowTitle)));
                }
            }

            public string NextTitle
            {
                get => _nextTitle;
                set
                {
                    if (_nextTitle == value) return;
                    _nextTitle = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NextTitle)));
                }
            }

            public int ProgressPercent
            {
                get => _progressPercent;
                set
                {
                    if (_progressPercent == value) return;
                    _progressPercent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressPercent)));
                }
            }

            public bool IsPlaying
            {
                get => _isPlaying;
                set
                {
                    if (_isPlaying == value) return;
                    _isPlaying = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
                }
            }

            public bool SupportsCatchUp
            {
                get => _supportsCatchUp;
                set
                {
                    if (_supportsCatchUp == value) return;
                    _supportsCatchUp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportsCatchUp)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Parameterless command; CanExecuteChanged fires only when RaiseCanExecuteChanged is
        /// called, and a missing predicate means always executable.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool>? _canExecute;

            public RelayCommand(Action execute, Func<bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
            public void Execute(object? parameter) => _execute();

            public event EventHandler? CanExecuteChanged;
            public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Typed command; CanExecute returns false for null or wrong-type parameters, and Execute
        /// ignores them silently.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool>? _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter)
            {
                if (parameter is T t) return _canExecute?.Invoke(t) ?? true;
                return false;
            }

            public void Execute(object? parameter)
            {
                if (parameter is T t) _execute(t);
            }

            public event EventHandler? CanExecuteChanged;
            public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
