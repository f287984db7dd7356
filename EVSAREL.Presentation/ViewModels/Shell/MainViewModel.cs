/*
 * Runs the application shell. It tracks which sidebar page is active, sends navigation through the
 * injected navigation service, and opens or closes the Settings, profile-selector and Live drawer
 * overlays. On startup, and whenever a profile is picked or changed, it reads the active profile's
 * playlist source. It loads M3U file, M3U link, Xtream or Stalker items through the playlist
 * loader and hands them, with an EPG URL, to the shared playlist context. The context's
 * PlaylistChanged event then refreshes the Home counts, the radio count and the last-updated
 * texts. For Xtream-style accounts, the provider's player_api.php fills the Home expiration and
 * connection texts and the account-info dialog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

using EVSAREL.Core.Enums;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Profiles;

using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.Playlists;
using EVSAREL.Presentation.Views.Account;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.CatchUp;
using EVSAREL.Presentation.ViewModels.Clock;
using EVSAREL.Presentation.ViewModels.Favorites;
using EVSAREL.Presentation.ViewModels.Guide;
using EVSAREL.Presentation.ViewModels.Live;
using EVSAREL.Presentation.ViewModels.Profiles;
using EVSAREL.Presentation.ViewModels.Radio;
using EVSAREL.Presentation.ViewModels.Recordings;
using EVSAREL.Presentation.ViewModels.Series;
using EVSAREL.Presentation.ViewModels.Settings;
using EVSAREL.Presentation.ViewModels.Vod;

using EVSAREL.Presentation.Views.Player;

using System.Net.Http.Json;

namespace EVSAREL.Presentation.ViewModels.Shell
{
    /// <summary>
    /// Root/Shell ViewModel.
    /// - Owns navigation (Sidebar + Top Bar + Content)
    /// - Owns page-level modal pickers (Live Drawer, Settings Modal)
    /// - Shows first-run Profile Selection modal when no active profile exists
    /// - Loads playlist for active profile (M3U FILE + M3U LINK + XTREAM + STALKER) through PlaylistLoaderService
    /// - Publishes playlist updates through IPlaylistContextService so all pages can sync instantly
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Owns the current page view model; the shell listens to its PropertyChanged so Back and
        /// search proxies follow every page change, including changes the shell did not start.
        /// </summary>
        private readonly INavigationService _navigation;
        private readonly IServiceProvider _services;

        /// <summary>
        /// Supplies the active profile id and its stored playlist source; every playlist load and
        /// the account dialog read from it again, rather than caching the profile.
        /// </summary>
        private readonly IProfileService _profileService;
        private readonly IPlaylistLoaderService _playlistLoader;
        private readonly IPlaylistContextService _playlistContext;

        /// <summary>
        /// A LiveViewModel resolved once at construction. It is used for the multi-screen command
        /// and for the playing-channel part of the local connection count, and it is never
        /// navigated to by this class.
        /// </summary>
        private readonly LiveViewModel _homeLiveFeatures;
        /// <summary>
        /// Set whenever the playlist context reports a change and cleared on sign-out; null makes
        /// the three last-updated texts show "--".
        /// </summary>
        private DateTime? _lastContentUpdate;
        // Bumped by every playlist load, so an older load still waiting drops its result.
        private int _playlistLoadVersion;

        // Guide opens from Live first, so remember where it opened from and return there.
        private ViewModelBase? _viewBeforeGuide;
        /// <summary>
        /// Page key to restore on Back from Guide; "HOME" here means Back goes to Home, whatever
        /// _viewBeforeGuide holds.
        /// </summary>
        private string _pageBeforeGuide = "HOME";

        /// <summary>
        /// Always read through the navigation service, so this property never holds its own copy
        /// that could drift from the real current page.
        /// </summary>
        public ViewModelBase? CurrentViewModel => _navigation.CurrentViewModel;

        // Settings is still a child VM, but rendered as a modal overlay.
        public SettingsViewModel SettingsVM { get; }

        // Profile Selection Screen child VM
        public ProfileSelectionViewModel ProfileSelectorVM { get; }
        public ClockViewModel ClockVM { get; }

        private bool _isSettingsOpen;
        private bool _isProfileSelectorOpen;
        private bool _isLiveDrawerOpen;

        public string AppVersionText
        {
            get
            {
                try
                {
                    var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                    if (v == null) return "v1.0.0";

                    // X.Y.B where B = build number
                    return $"v{v.Major}.{v.Minor}.{v.Build}";
                }
                catch
                {
                    return "v1.0.0";
                }
            }
        }

        /// <summary>
        /// Shows the Settings overlay. Navigate and ShowHome both set it to false, so changing page
        /// always hides the modal.
        /// </summary>
        public bool IsSettingsOpen
        {
            get => _isSettingsOpen;
            set
            {
                if (_isSettingsOpen == value) return;
                _isSettingsOpen = value;
                OnPropertyChanged(nameof(IsSettingsOpen));
            }
        }

        /// <summary>
        /// Shows the profile selection overlay; it is opened at startup when no profile is active,
        /// on sign-out, and on request, and closed once a profile is chosen.
        /// </summary>
        public bool IsProfileSelectorOpen
        {
            get => _isProfileSelectorOpen;
            set
            {
                if (_isProfileSelectorOpen == value) return;
                _isProfileSelectorOpen = value;
                OnPropertyChanged(nameof(IsProfileSelectorOpen));
            }
        }

        /// <summary>
        /// Shows the Live side drawer. Navigate closes it unless the new page is LIVE or CATCHUP,
        /// and ShowLiveCommand closes it anyway after entering Live.
        /// </summary>
        public bool IsLiveDrawerOpen
        {
            get => _isLiveDrawerOpen;
            set
            {
                if (_isLiveDrawerOpen == value) return;
                _isLiveDrawerOpen = value;
                OnPropertyChanged(nameof(IsLiveDrawerOpen));
            }
        }

        /// <summary>
        /// Each flag compares _activePage with one page key. Exactly one is true when _activePage
        /// holds a listed key, and RaiseActivePageProperties must be called after every change of
        /// _activePage, since these flags have no setters to raise change events.
        /// </summary>
        public bool IsHomeActive => _activePage == "HOME";
        public bool IsVodActive => _activePage == "VOD";
        public bool IsLiveActive => _activePage == "LIVE";
        public bool IsSeriesActive => _activePage == "SERIES";
        public bool IsGuideActive => _activePage == "GUIDE";
        public bool IsFavoritesActive => _activePage == "FAVORITES";
        public bool IsCatchUpActive => _activePage == "CATCHUP";
        public bool IsRadioActive => _activePage == "RADIO";
        public bool IsMultiScreenActive => _activePage == "MULTISCREEN";
        public bool IsRecordingsActive => _activePage == "RECORDINGS";
        public bool IsSettingsPageActive => _activePage == "SETTINGS";


        public ICommand ShowHomeCommand { get; }
        public ICommand ShowLiveCommand { get; }
        public ICommand ShowVodCommand { get; }
        public ICommand ShowSeriesCommand { get; }
        public ICommand ShowFavoritesCommand { get; }
        public ICommand ShowGuideCommand { get; }
        public ICommand BackFromGuideCommand { get; }
        public ICommand ShowCatchUpCommand { get; }
        public ICommand ShowRadioCommand { get; }
        public ICommand ShowMultiScreenCommand { get; }
        public ICommand ShowRecordingsCommand { get; }
        public ICommand ShowSettingsCommand { get; }
        public ICommand ShowAccountsCommand { get; }
        public ICommand ShowAccountInfoCommand { get; }
        public ICommand SignOutCommand { get; }
        public ICommand ReloadPlaylistCommand { get; }
        public ICommand ExitApplicationCommand { get; }

        /// <summary>
        /// Toggle and close commands only flip the overlay flags; they do not touch navigation or
        /// the current page.
        /// </summary>
        public ICommand ToggleSettingsCommand { get; }
        public ICommand CloseSettingsCommand { get; }

        public ICommand OpenProfileSelectorCommand { get; }
        public ICommand CloseProfileSelectorCommand { get; }

        public ICommand ToggleLiveDrawerCommand { get; }
        public ICommand CloseLiveDrawerCommand { get; }

        private bool _showInnerHeaders;
        /// <summary>
        /// Only stores the flag and raises change notification; nothing else in this class reads or
        /// sets it.
        /// </summary>
        public bool ShowInnerHeaders
        {
            get => _showInnerHeaders;
            set
            {
                if (_showInnerHeaders == value) return;
                _showInnerHeaders = value;
                OnPropertyChanged(nameof(ShowInnerHeaders));
            }
        }

        private string _globalSearchText = "";
        /// <summary>
        /// Setting this pushes the text into the current page's SearchText, and page changes push
        /// it again into the new page. Clearing it to "" therefore also clears the current page's
        /// filter.
        /// </summary>
        public string GlobalSearchText
        {
            get => _globalSearchText;
            set
            {
                if (_globalSearchText == value) return;
                _globalSearchText = value;
                OnPropertyChanged(nameof(GlobalSearchText));

                // Proxy into current VM if it supports SearchText
                TryForwardSearchToCurrentVM(_globalSearchText);
            }
        }

        /// <summary>
        /// Set from the profile on every playlist load and reset to "" when no profile is active or
        /// on sign-out; the account dialog shows "No playlist" when it is blank.
        /// </summary>
        private string _activeProfileName = "";
        public string ActiveProfileName
        {
            get => _activeProfileName;
            private set
            {
                if (_activeProfileName == value) return;
                _activeProfileName = value;
                OnPropertyChanged(nameof(ActiveProfileName));
            }
        }

        /// <summary>
        /// Holds the playlist source type name on success, or a short reason when loading stopped.
        /// </summary>
        private string _activeProfileStatus = "";
        public string ActiveProfileStatus
        {
            get => _activeProfileStatus;
            private set
            {
                if (_activeProfileStatus == value) return;
                _activeProfileStatus = value;
                OnPropertyChanged(nameof(ActiveProfileStatus));
                // HomeStatusText is derived from the context rather than from this field, but it
                // is raised here too because status changes usually go with a context change.
                OnPropertyChanged(nameof(HomeStatusText));
            }
        }

        // Counts computed from the CURRENT loaded playlist context (NOT network latency).
        private int _liveCount;
        /// <summary>
        /// Count setters are private; RefreshHomeStats writes Live, Movie and Series counts, and
        /// RefreshRadioCountAsync writes RadioCount.
        /// </summary>
        public int LiveCount
        {
            get => _liveCount;
            private set
            {
                if (_liveCount == value) return;
                _liveCount = value;
                OnPropertyChanged(nameof(LiveCount));
            }
        }

        private int _movieCount;
        public int MovieCount
        {
            get => _movieCount;
            private set
            {
                if (_movieCount == value) return;
                _movieCount = value;
                OnPropertyChanged(nameof(MovieCount));
            }
        }

        private int _seriesCount;
        public int SeriesCount
        {
            get => _seriesCount;
            private set
            {
                if (_seriesCount == value) return;
                _seriesCount = value;
                OnPropertyChanged(nameof(SeriesCount));
            }
        }

        private int _radioCount;
        public int RadioCount
        {
            get => _radioCount;
            private set
            {
                if (_radioCount == value) return;
                _radioCount = value;
                OnPropertyChanged(nameof(RadioCount));
            }
        }

        /// <summary>
        /// Incremented by each radio-count refresh, so only the most recent call may write
        /// RadioCount once its await returns.
        /// </summary>
        private int _radioCountRequest;

        /// <summary>
        /// Counts radio stations by asking a RadioLiveViewModel from the container, so the Home
        /// figure uses the same detection as the Radio page. It runs fire-and-forget from
        /// PlaylistChanged and sets 0 for an empty or missing playlist or on any error.
        /// </summary>
        private async Task RefreshRadioCountAsync()
        {
            // Taken before the empty check, so even an early return makes older pending requests
            // stale.
            var request = ++_radioCountRequest;

            // No playlist loaded -> no radio stations.
            if (_playlistContext.Items == null || _playlistContext.Items.Count == 0)
            {
                RadioCount = 0;
                return;
            }

            try
            {
                // Reuse the RadioLive detection logic via a VM instance to keep behavior consistent.
                var radioVm = _services.GetRequiredService<EVSAREL.Presentation.ViewModels.Radio.RadioLiveViewModel>();
                // The await may take long enough for another playlist change to start a newer
                // request; the request number check below drops this result then.
                var count = await radioVm.GetStationCountAsync();

                // Avoid stale async updates (profile switch / playlist change while awaiting).
                if (request == _radioCountRequest)
                    RadioCount = count;
            }
            catch
            {
                // A failure in a stale request is ignored as well, so it cannot zero a count that
                // a newer request already set.
                if (request == _radioCountRequest)
                    RadioCount = 0;
            }
        }

        // HOME stats
        private string _homeExpirationText = "Expiration: —";
        /// <summary>
        /// Placeholder "Expiration: —" until an Xtream account lookup succeeds;
        /// ResetHomeAccountSummary restores it before each lookup and for non-Xtream sources.
        /// </summary>
        public string HomeExpirationText
        {
            get => _homeExpirationText;
            private set
            {
                if (_homeExpirationText == value) return;
                _homeExpirationText = value;
                OnPropertyChanged(nameof(HomeExpirationText));
            }
        }

        private string _homeConnectionsText = "Connections: —";
        /// <summary>
        /// Shows "Connections: active/max", where active is the larger of the provider's count and
        /// the local playing count.
        /// </summary>
        public string HomeConnectionsText
        {
            get => _homeConnectionsText;
            private set
            {
                if (_homeConnectionsText == value) return;
                _homeConnectionsText = value;
                OnPropertyChanged(nameof(HomeConnectionsText));
            }
        }

        /// <summary>
        /// "ACTIVE" only while the playlist context holds at least one item, whatever the profile
        /// status text says.
        /// </summary>
        public string HomeStatusText => (_playlistContext.Items != null && _playlistContext.Items.Count > 0) ? "ACTIVE" : "INACTIVE";

        /// <summary>
        /// All three texts use the same single timestamp, because one playlist change updates live,
        /// movie and series content together.
        /// </summary>
        public string LiveUpdatedText => FormatLastUpdated();
        public string MoviesUpdatedText => FormatLastUpdated();
        public string SeriesUpdatedText => FormatLastUpdated();

        // ------------------------------
        // Global Back proxy (talk to current page VM)
        // Reflection-based so MainViewModel does NOT need compile-time references to page VM types.
        // Works when a page VM exposes: public ICommand BackCommand { get; }
        // ------------------------------
        public ICommand? BackFromCurrentCommand
        {
            // Looked up by reflection on every read. Null when no page is current, the page has no
            // public BackCommand property, or its value is not an ICommand.
            get
            {
                var vm = CurrentViewModel;
                if (vm == null) return null;

                // GetProperty without binding flags finds only public instance or static
                // properties with this exact name.
                var prop = vm.GetType().GetProperty("BackCommand");
                if (prop == null) return null;

                return prop.GetValue(vm) as ICommand;
            }
        }

        /// <summary>
        /// Depends on BackFromCurrentCommand, so RefreshShellProxies raises both together.
        /// </summary>
        public bool HasBackFromCurrent => BackFromCurrentCommand != null;

        // ------------------------------
        // Proxy helpers
        // ------------------------------
        private void RefreshShellProxies()
        {
            // CurrentViewModel and the Back proxies are computed properties, so nothing re-reads
            // them unless these notifications are raised after each page change.
            OnPropertyChanged(nameof(CurrentViewModel));
            OnPropertyChanged(nameof(BackFromCurrentCommand));
            OnPropertyChanged(nameof(HasBackFromCurrent));
        }

        /// <summary>
        /// Writes the shell search text into a public writable SearchText property of the current
        /// page, if it has one. A property of another type makes SetValue throw, and that is
        /// swallowed, so pages without text search are left as they are.
        /// </summary>
        private void TryForwardSearchToCurrentVM(string text)
        {
            var vm = CurrentViewModel;
            if (vm == null) return;

            var prop = vm.GetType().GetProperty("SearchText");
            if (prop == null) return;
            if (!prop.CanWrite) return;

            try
            {
                // Setting the page's property also runs that page's own setter logic, such as its
                // filtering.
                prop.SetValue(vm, text);
            }
            catch
            {
                // ignore if page doesn't support it
            }
        }

        /// <summary>
        /// Handles page changes made through the navigation service by any caller, not only by
        /// Navigate in this class; other property names from the service are ignored.
        /// </summary>
        private void NavigationOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(INavigationService.CurrentViewModel))
            {
                RefreshShellProxies();

                // Keep shell search box (GlobalSearchText) and the new page positions in sync
                TryForwardSearchToCurrentVM(GlobalSearchText);
            }
        }

        /// <summary>
        /// Resolves the child view models from the container, subscribes to navigation, settings,
        /// profile selector and playlist context events, builds all commands, shows Home, then
        /// starts the profile check without awaiting it. All five arguments are required and a null
        /// one throws ArgumentNullException.
        /// </summary>
        public MainViewModel(
            INavigationService navigation,
            IServiceProvider services,
            IProfileService profileService,
            IPlaylistLoaderService playlistLoader,
            IPlaylistContextService playlistContext)
        {
            // Subscribed in the constructor and never removed, so the navigation service keeps
            // this view model reachable for as long as the service lives.
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            _services = services ?? throw new ArgumentNullException(nameof(services));

            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _playlistLoader = playlistLoader ?? throw new ArgumentNullException(nameof(playlistLoader));
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));

            // IMPORTANT: keep Shell proxies updated whenever navigation changes
            _navigation.PropertyChanged += NavigationOnPropertyChanged;

            // Settings child VM
            SettingsVM = _services.GetRequiredService<SettingsViewModel>();
            // A profile change made in Settings reloads the playlist directly, without going
            // through ReloadPlaylistCommand and its busy flag; the load version counter keeps
            // overlapping loads from overwriting each other.
            SettingsVM.ActiveProfileChanged += () =>
            {
                _ = LoadPlaylistForActiveProfileAsync(); // async
            };

            // Profile selection child VM
            ProfileSelectorVM = _services.GetRequiredService<ProfileSelectionViewModel>();
            ClockVM = _services.GetRequiredService<ClockViewModel>();

            _homeLiveFeatures = _services.GetRequiredService<LiveViewModel>();

            // Runs on every SetPlaylist or Clear that raises the event. The counts are recomputed
            // from the new items, and the radio count runs asynchronously with its own stale
            // check.
            _playlistContext.PlaylistChanged += (_, __) =>
            {
                // Local time of the change, shown later as HH:mm, for example a change at 14:05
                // reads "Last updated: 14:05".
                _lastContentUpdate = DateTime.Now;
                RefreshHomeStats();
                _ = RefreshRadioCountAsync();
                OnPropertyChanged(nameof(LiveUpdatedText));
                OnPropertyChanged(nameof(MoviesUpdatedText));
                OnPropertyChanged(nameof(SeriesUpdatedText));
            };

            // When a profile is selected, close modal and load playlist for that profile
            ProfileSelectorVM.ProfileSelected += () =>
            {
                // The modal is closed before the load starts, so the user sees Home while the
                // playlist loads in the background.
                IsProfileSelectorOpen = false;
                _ = LoadPlaylistForActiveProfileAsync();
            };

            // NEW USERS / SETUP REQUIRED: open Account modal so they can type credentials
            ProfileSelectorVM.PlaylistSetupRequired += (_) =>
            {
                // A profile that still needs a playlist source goes to Settings, and the account
                // modal opens there so credentials can be entered at once.
                IsProfileSelectorOpen = false;

                // go to Settings home
                Navigate<EVSAREL.Presentation.ViewModels.Settings.SettingsHomeViewModel>("SETTINGS");

                // force open Account modal (opens PlaylistSource modal inside)
                if (SettingsVM.OpenUserModalCommand.CanExecute(null))
                    SettingsVM.OpenUserModalCommand.Execute(null);
            };

            // Commands
            ShowHomeCommand = new RelayCommand(ShowHome);

            // Each Show command sets the page key and navigates through Navigate, which also stops
            // radio and updates the proxies.
            ShowLiveCommand = new RelayCommand(() =>
            {
                Navigate<LiveViewModel>("LIVE");

                // Close the drawer when entering Live
                IsLiveDrawerOpen = false;
            });

            ShowVodCommand = new RelayCommand(() =>
            {
                Navigate<VodViewModel>("VOD");
            });

            ShowSeriesCommand = new RelayCommand(() =>
            {
                Navigate<SeriesViewModel>("SERIES");
            });

            ShowFavoritesCommand = new RelayCommand(() =>
            {
                Navigate<FavoritesViewModel>("FAVORITES");
            });

            ShowGuideCommand = new RelayCommand(() =>
            {
                // Remember the source screen so Back returns to Live/EPG instead of Home.
                _viewBeforeGuide = IsHomeActive ? null : CurrentViewModel;
                // When Guide opens from Home, _viewBeforeGuide is null and Back from Guide falls
                // through to ShowHome.
                _pageBeforeGuide = _activePage;
                Navigate<GuideViewModel>("GUIDE");
            });

            // ReturnFromGuide restores the remembered page instance, not a new one, so that page
            // keeps its state such as the selected channel.
            BackFromGuideCommand = new RelayCommand(ReturnFromGuide);
            ShowRadioCommand = new RelayCommand(() => Navigate<RadioLiveViewModel>("RADIO"));
            ShowCatchUpCommand = new RelayCommand(() => Navigate<CatchUpViewModel>("CATCHUP"));
            // Multi-screen does not change the active page; it only runs the Live view model's own
            // command when that command allows it.
            ShowMultiScreenCommand = new RelayCommand(() =>
            {
                if (_homeLiveFeatures.OpenMultiScreenCommand.CanExecute(null))
                    _homeLiveFeatures.OpenMultiScreenCommand.Execute(null);
            });
            ShowRecordingsCommand = new RelayCommand(() => Navigate<RecordingsViewModel>("RECORDINGS"));

            ShowSettingsCommand = new RelayCommand(() =>
            {
                Navigate<SettingsHomeViewModel>("SETTINGS");
            });

            // Opens the Settings account modal without navigating, so it appears over whatever
            // page is current.
            ShowAccountsCommand = new RelayCommand(() =>
            {
                // open the Account modal (reuses existing behaviour)
                if (SettingsVM.OpenUserModalCommand.CanExecute(null))
                    SettingsVM.OpenUserModalCommand.Execute(null);
            });
            // These lambdas start the async method and discard its task; both methods catch their
            // own exceptions, so nothing escapes the command.
            ShowAccountInfoCommand = new RelayCommand(() => ShowAccountInfoAsync());
            SignOutCommand = new RelayCommand(() => SignOutAsync());

            // The only command that awaits its work; while a reload runs, this command reports
            // CanExecute false.
            ReloadPlaylistCommand = new AsyncRelayCommand(LoadPlaylistForActiveProfileAsync);

            // Application.Current can be null outside a running WPF application, and then the
            // command does nothing.
            ExitApplicationCommand = new RelayCommand(() => Application.Current?.Shutdown());

            // Modal commands
            ToggleSettingsCommand = new RelayCommand(() =>
            {
                IsSettingsOpen = !IsSettingsOpen;
            });

            CloseSettingsCommand = new RelayCommand(() =>
            {
                IsSettingsOpen = false;
            });

            OpenProfileSelectorCommand = new RelayCommand(() =>
            {
                _ = OpenProfileSelectorAsync();
            });

            CloseProfileSelectorCommand = new RelayCommand(() =>
            {
                IsProfileSelectorOpen = false;
            });

            ToggleLiveDrawerCommand = new RelayCommand(() =>
            {
                IsLiveDrawerOpen = !IsLiveDrawerOpen;
            });

            CloseLiveDrawerCommand = new RelayCommand(() =>
            {
                IsLiveDrawerOpen = false;
            });

            // Start HOME on boot (no network calls, just UI state)
            RefreshHomeStats();
            // At this point no profile has been checked and the context may be empty, so Home
            // first shows zero counts and "INACTIVE".
            ShowHome();

            // On startup: check active profile; if missing -> show modal on HOME
            _ = InitProfileSelectorAsync();
        }

        /// <summary>
        /// Startup profile check, run once without awaiting from the constructor. No active id, or
        /// any exception from the profile service, shows the selector. Otherwise the playlist
        /// loads, and a profile without a playlist source is sent to the Settings account modal.
        /// </summary>
        private async Task InitProfileSelectorAsync()
        {
            try
            {
                // A null id means no profile was ever chosen or it was cleared by sign-out.
                var activeId = await _profileService.GetActiveProfileIdAsync();
                if (activeId == null)
                {
                    ActiveProfileName = "";
                    ActiveProfileStatus = "No profile selected";

                    // Home stays the current page; the selector is shown as an overlay over it.
                    await OpenProfileSelectorAsync();
                    return;
                }

                // We already have an active profile: keep HOME visible and silently load playlist.
                await LoadPlaylistForActiveProfileAsync();

                // If the active profile has no configured credentials yet, guide the user to Accounts/Playlist.
                var p = await _profileService.GetProfileAsync(activeId.Value);
                // Read after the load, so the context has already been cleared and the status set
                // to "Playlist source not configured" when this is null.
                var src = p?.PlaylistSource;

                if (src == null)
                {
                    // Same path as PlaylistSetupRequired: open Settings, then the account modal,
                    // if its command allows it.
                    Navigate<EVSAREL.Presentation.ViewModels.Settings.SettingsHomeViewModel>("SETTINGS");
                    if (SettingsVM.OpenUserModalCommand.CanExecute(null))
                        SettingsVM.OpenUserModalCommand.Execute(null);
                    return;
                }
            }
            catch
            {
                // If DB/service has issues, fall back to modal
                ActiveProfileName = "";
                ActiveProfileStatus = "No profile selected";

                await OpenProfileSelectorAsync();
            }
        }

        /// <summary>
        /// Shows the selector first and then reloads its list, so the modal appears even when
        /// LoadAsync throws.
        /// </summary>
        private async Task OpenProfileSelectorAsync()
        {
            try
            {
                // Always show modal, but do not navigate.
                IsProfileSelectorOpen = true;

                // refresh list + active profile each time the screen opens
                await ProfileSelectorVM.LoadAsync();
            }
            catch
            {
                // The catch reopens the modal in case a handler reacting to the flag threw; the
                // selector stays visible with whatever list it already had.
                IsProfileSelectorOpen = true;
            }
        }

        /// <summary>
        /// Loads the active profile's playlist into the shared context. It picks the branch by
        /// source type, checks the fields that type needs, finds an EPG URL, and refreshes or
        /// resets the Home account texts. Missing data clears the context and sets a reason in
        /// ActiveProfileStatus. It catches every exception itself, so callers may discard its task.
        /// </summary>
        private async Task LoadPlaylistForActiveProfileAsync()
        {
            // Each call takes a new number before its first await. After a loader await, a result
            // whose number is no longer the latest is dropped, so a slower earlier load cannot
            // replace a newer profile's playlist.
            var version = ++_playlistLoadVersion;
            try
            {
                // Read fresh on each load, so a profile switch made elsewhere is picked up by the
                // next reload.
                var activeId = await _profileService.GetActiveProfileIdAsync();
                if (activeId == null)
                {
                    ActiveProfileName = "";
                    ActiveProfileStatus = "No profile selected";

                    // Clearing the context raises no error for the pages; they see an empty
                    // playlist instead of the previous profile's items.
                    _playlistContext.Clear();
                    return;
                }

                // Watch history is saved and listed under the context's active profile.
                _services.GetRequiredService<IProfileContextService>().SetActiveProfile(activeId.Value);

                // A missing profile gives an empty name and a null source, which ends in the
                // not-configured branch below.
                var profile = await _profileService.GetProfileAsync(activeId.Value);

                ActiveProfileName = profile?.Name ?? "";

                var src = profile?.PlaylistSource;
                if (src == null)
                {
                    ActiveProfileStatus = "Playlist source not configured";

                    _playlistContext.Clear();
                    return;
                }

                // Set before validation, so a successful load shows for example "Xtream", while
                // the checks below overwrite it with a specific reason.
                ActiveProfileStatus = src.SourceType.ToString();

                // M3U FILE or M3U LINK
                // IMPORTANT: source-specific only.
                // XtreamUsername/XtreamPassword are not populated for M3U/Link profiles,
                // so M3U must use M3U_Url/M3U_FilePath and LoadM3UAsync only.
                if (src.SourceType == PlaylistSourceType.M3U_File ||
                    src.SourceType == PlaylistSourceType.M3U_Url)
                {
                    // Only the field for the chosen M3U kind is used; for a file source the URL
                    // field is ignored here, and the reverse for a link source.
                    var m3uSource = src.SourceType == PlaylistSourceType.M3U_File
                        ? src.M3U_FilePath
                        : src.M3U_Url;

                    if (string.IsNullOrWhiteSpace(m3uSource))
                    {
                        _playlistContext.Clear();
                        ActiveProfileStatus = "M3U path/url missing";
                        return;
                    }

                    // The trimmed value goes to both EPG extraction and the loader, so they read
                    // the same file or URL.
                    var pathOrUrl = m3uSource.Trim();

                    // Extract EPG URL from M3U header (e.g. #EXTM3U url-tvg="..." x-tvg-url="...")
                    string? epgUrl = null;
                    try
                    {
                        // Reads the header separately before the full load, so a link source is
                        // requested twice. A failed header read only leaves the EPG URL null and
                        // does not stop the load.
                        epgUrl = await TryExtractEpgUrlFromM3UAsync(pathOrUrl);
                    }
                    catch
                    {
                        // ignore EPG extraction failures
                    }

                    // A loader exception skips everything below and is handled by the outer catch,
                    // which clears the context unless a newer load has started.
                    var items = await _playlistLoader.LoadM3UAsync(pathOrUrl);
                    // Stale check after the slowest await; returning here leaves the context and
                    // the status to the newer load.
                    if (version != _playlistLoadVersion) return;
                    _playlistContext.SetPlaylist(items, epgUrl);

                    // Tries the stored link first, then the URLs of the items just loaded. A link
                    // or stream URL in Xtream form gives the same account data, so M3U profiles of
                    // an Xtream provider still show expiration and connections.
                    if (TryResolveXtreamCredentials(src.M3U_Url, out var m3uXtreamServer, out var m3uXtreamUser, out var m3uXtreamPass) ||
                        TryResolveXtreamCredentialsFromLoadedPlaylist(out m3uXtreamServer, out m3uXtreamUser, out m3uXtreamPass))
                    {
                        await RefreshXtreamHomeAccountSummaryAsync(m3uXtreamServer, m3uXtreamUser, m3uXtreamPass);
                    }
                    else
                    {
                        ResetHomeAccountSummary();
                    }

                    return;
                }

                // XTREAM — load actual playlist from Xtream server
                if (src.SourceType == PlaylistSourceType.Xtream)
                {
                    // Server and user are trimmed; the password is kept as stored, apart from null
                    // becoming "".
                    var server = (src.XtreamServer ?? "").Trim();
                    var user = (src.XtreamUsername ?? "").Trim();
                    var pass = src.XtreamPassword ?? "";

                    if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                    {
                        _playlistContext.Clear();
                        ActiveProfileStatus = "Xtream credentials missing";
                        return;
                    }

                    // Try to also extract EPG URL from the Xtream M3U header
                    string? xtreamEpg = null;
                    try
                    {
                        // The M3U URL built here is only used to read its header; the items
                        // themselves come from LoadXtreamAsync below.
                        var m3uUrl = BuildXtreamM3UUrl(server, user, pass);
                        xtreamEpg = await TryExtractEpgUrlFromM3UAsync(m3uUrl);
                    }
                    catch { }

                    // Fallback: build Xtream EPG URL
                    if (xtreamEpg == null)
                    {
                        // When the header has no url-tvg or x-tvg-url attribute, or the request
                        // failed, the EPG URL is built from the credentials on the provider's
                        // xmltv.php.
                        xtreamEpg = BuildXtreamXmlTvUrl(server, user, pass);
                    }

                    // The fourth argument is passed as an empty string.
                    var items = await _playlistLoader.LoadXtreamAsync(server, user, pass, "");
                    // This check comes before SetPlaylist; the account summary below runs only for
                    // the load that is still current.
                    if (version != _playlistLoadVersion) return;
                    _playlistContext.SetPlaylist(items, xtreamEpg);

                    // Resets the Home texts first, then fills them from player_api.php; on failure
                    // the placeholders stay.
                    await RefreshXtreamHomeAccountSummaryAsync(server, user, pass);

                    return;
                }

                // STALKER
                if (src.SourceType == PlaylistSourceType.Stalker)
                {
                    // Portal URL and MAC are both required; a blank value sends the user to the
                    // Settings account modal instead of only setting a status.
                    var portal = (src.StalkerPortalUrl ?? "").Trim();
                    var mac = (src.MacAddress ?? "").Trim();

                    if (string.IsNullOrWhiteSpace(portal) || string.IsNullOrWhiteSpace(mac))
                    {
                        _playlistContext.Clear();
                        ActiveProfileStatus = "Stalker portal/mac missing";

                        // User needs to enter portal + MAC — open the account modal
                        Navigate<EVSAREL.Presentation.ViewModels.Settings.SettingsHomeViewModel>("SETTINGS");
                        if (SettingsVM.OpenUserModalCommand.CanExecute(null))
                            SettingsVM.OpenUserModalCommand.Execute(null);

                        return;
                    }

                    // No EPG URL is passed for Stalker, so SetPlaylist gets only the items.
                    var items = await _playlistLoader.LoadStalkerAsync(portal, mac);
                    if (version != _playlistLoadVersion) return;

                    // An empty or null result is treated like bad credentials: context cleared,
                    // status set and the account modal opened.
                    if (items == null || items.Count == 0)
                    {
                        _playlistContext.Clear();
                        ActiveProfileStatus = "Stalker returned 0 items";

                        // Portal connected but no data — let the user fix credentials
                        Navigate<EVSAREL.Presentation.ViewModels.Settings.SettingsHomeViewModel>("SETTINGS");
                        if (SettingsVM.OpenUserModalCommand.CanExecute(null))
                            SettingsVM.OpenUserModalCommand.Execute(null);

                        return;
                    }

                    // Stalker has no player_api.php account lookup here, so the Home texts go back
                    // to placeholders.
                    _playlistContext.SetPlaylist(items);
                    ResetHomeAccountSummary();
                    return;
                }

                // safety fallback
                _playlistContext.Clear();
                // Reached for any source type not handled above.
                ActiveProfileStatus ="Unsupported source";
            }
            catch
            {
                // A newer load owns the context and status.
                if (version != _playlistLoadVersion) return;

                // Unexpected crash — don't leave old data running
                try
                {
                    // The inner try keeps a second failure, for example from a context event
                    // handler, from leaving this async method with an exception.
                    _playlistContext.Clear();
                    ActiveProfileStatus = "Playlist load failed";
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns from Guide to the page it was opened from. It re-shows the same view model
        /// instance if one was saved and the saved key is not HOME (compared without case).
        /// Otherwise, or if that navigation throws, it clears the memory and shows Home.
        /// </summary>
        private void ReturnFromGuide()
        {
            try
            {
                if (_viewBeforeGuide != null &&
                    !string.Equals(_pageBeforeGuide, "HOME", StringComparison.OrdinalIgnoreCase))
                {
                    // The key is set before navigating so that active-page flags raised afterwards
                    // describe the restored page.
                    _activePage = _pageBeforeGuide;

                    // This overload takes an existing instance, unlike Navigate<T>, which asks the
                    // service for a page by type.
                    _navigation.NavigateTo(_viewBeforeGuide);
                    _viewBeforeGuide = null;
                    _pageBeforeGuide = "HOME";
                    OnPropertyChanged(nameof(CurrentViewModel));
                    RaiseActivePageProperties();
                    RefreshShellProxies();
                    return;
                }
            }
            catch
            {
                // ignore and fall back to Home
            }

            // Clearing both fields means a second Back from Guide cannot return to an old page.
            _viewBeforeGuide = null;
            _pageBeforeGuide = "HOME";
            ShowHome();
        }

        /// <summary>
        /// Fills the Home expiration and connection texts from the provider's player_api.php
        /// user_info object. The texts are reset first, so a failed request, bad JSON or a missing
        /// user_info object leaves the placeholders instead of an earlier account's values.
        /// </summary>
        private async Task RefreshXtreamHomeAccountSummaryAsync(string server, string username, string password)
        {
            ResetHomeAccountSummary();

            try
            {
                var baseUrl = NormalizeBaseUrl(server);
                // Username and password are escaped for the query string, so characters such as &
                // or spaces do not split parameters.
                var url = $"{baseUrl}/player_api.php?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";

                // A client per call with a 12 second timeout; a timeout throws and is caught
                // below, so the texts keep their placeholders.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                using var response = await http.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                if (!doc.RootElement.TryGetProperty("user_info", out var userInfo))
                    return;

                // exp_date may arrive as a JSON string or number; GetJsonString turns both into
                // text for parsing.
                var expRaw = GetJsonString(userInfo, "exp_date");
                // A missing, non-numeric, zero or negative value is shown as "Unlimited", and only
                // a positive Unix second count becomes a local dd.MM.yyyy date.
                if (long.TryParse(expRaw, out var unix) && unix > 0)
                {
                    var expDate = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
                    HomeExpirationText = $"Expiration: {expDate:dd.MM.yyyy}";
                }
                else
                {
                    HomeExpirationText = "Expiration: Unlimited";
                }

                // A missing active count counts as 0 and a missing maximum shows as "—".
                var activeText = GetJsonString(userInfo, "active_cons") ?? "0";
                var maxText = GetJsonString(userInfo, "max_connections") ?? "—";
                // A negative provider value is clamped to 0, and unparsable text also gives 0.
                var xtreamActive = int.TryParse(activeText, out var ac) ? Math.Max(0, ac) : 0;
                var localActive = GetLocalActiveConnectionFloor();
                // The larger value wins. For example, the provider reports 1, but a main Live
                // channel plus one multi-screen tile is playing, so 2 shows as "Connections: 2/2"
                // with a maximum of 2.
                var activeCount = Math.Max(xtreamActive, localActive);
                HomeConnectionsText = $"Connections: {activeCount}/{maxText}";
            }
            catch
            {
                // keep placeholder text when provider account info is unavailable
            }
        }

        /// <summary>
        /// Restores the same placeholders the fields start with.
        /// </summary>
        private void ResetHomeAccountSummary()
        {
            HomeExpirationText = "Expiration: —";
            HomeConnectionsText = "Connections: —";
        }

        /// <summary>
        /// Builds and shows the modal account window. It starts from defaults and the shell's own
        /// name and status, then for Xtream credentials, direct or found in M3U URLs, replaces them
        /// with user_info values from player_api.php. Any failure in that lookup keeps what was
        /// gathered so far, and the window still opens.
        /// </summary>
        private async Task ShowAccountInfoAsync()
        {
            try
            {
                // Defaults used when the profile or provider lookup fails part way.
                var name = string.IsNullOrWhiteSpace(ActiveProfileName) ? "No playlist" : ActiveProfileName;
                var status = HomeStatusText == "ACTIVE" ? "Active" : "Inactive";
                var expiration = "Lifetime / unknown";
                var daysLeft = "—";
                var connections = "—";
                var username = "—";

                try
                {
                    var activeId = await _profileService.GetActiveProfileIdAsync();
                    var profile = activeId == null
                        ? null
                        : await _profileService.GetProfileAsync(activeId.Value);

                    if (!string.IsNullOrWhiteSpace(profile?.Name))
                        name = profile.Name;

                    var src = profile?.PlaylistSource;

                    // Username/server: prefer the active provider credentials.
                    // Xtream profiles have direct credentials; M3U/link may expose the same
                    // Xtream credentials in their URL (get.php?username&password).
                    string server = "";
                    string user = "";
                    string pass = "";
                    bool hasXtreamLike = false;

                    // Direct Xtream profiles count as having an account only when server, user and
                    // password are all non-blank.
                    if (src != null && src.SourceType == EVSAREL.Core.Enums.PlaylistSourceType.Xtream)
                    {
                        server = (src.XtreamServer ?? "").Trim();
                        user = (src.XtreamUsername ?? "").Trim();
                        pass = src.XtreamPassword ?? "";
                        hasXtreamLike = !string.IsNullOrWhiteSpace(server)
                                     && !string.IsNullOrWhiteSpace(user)
                                     && !string.IsNullOrWhiteSpace(pass);
                    }
                    else if (src != null &&
                             (src.SourceType == EVSAREL.Core.Enums.PlaylistSourceType.M3U_Url ||
                              src.SourceType == EVSAREL.Core.Enums.PlaylistSourceType.M3U_File))
                    {
                        // M3U sources reuse the URL checks from playlist loading: first the stored
                        // link, then the URLs of items already in the context.
                        hasXtreamLike = TryResolveXtreamCredentials(src.M3U_Url, out server, out user, out pass) ||
                                        TryResolveXtreamCredentialsFromLoadedPlaylist(out server, out user, out pass);
                    }

                    if (hasXtreamLike)
                    {
                        // Masked from the stored user first; a username in the provider response
                        // replaces it below.
                        username = MaskUsername(user);

                        // Xtream username must come from the provider only.
                        // No device/MAC fallback here: VM/MAC is shown in Playlist Source and is not an Xtream username.

                        // Expiration / Connections / Username: pull from provider account API when xtream.
                        var baseUrl = NormalizeBaseUrl(server);
                        var url = $"{baseUrl}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}";

                        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                        using var resp = await http.GetAsync(url);
                        // A non-success status throws and skips to the inner catch, so the dialog
                        // shows the defaults with the masked stored username.
                        resp.EnsureSuccessStatusCode();

                        var json = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(json);

                        if (doc.RootElement.TryGetProperty("user_info", out var ui))
                        {
                            // status
                            status = GetJsonString(ui, "status") ?? status;

                            // connections
                            var cur = GetJsonString(ui, "active_cons");
                            // If both values are blank or missing, connections stays "—" instead
                            // of showing a local count alone.
                            var max = GetJsonString(ui, "max_connections");
                            // The same rule as the Home text: the larger of the provider count and
                            // the local playing count, clamped at zero.
                            if (!string.IsNullOrWhiteSpace(cur) || !string.IsNullOrWhiteSpace(max))
                            {
                                var xtreamActive = int.TryParse(cur, out var c) ? Math.Max(0, c) : 0;
                                var localActive = GetLocalActiveConnectionFloor();
                                var activeCount = Math.Max(xtreamActive, localActive);

                                connections = $"{activeCount}/{max ?? "—"}";
                            }

                            // account username from provider
                            var apiUser = GetJsonString(ui, "username");
                            // Masked with the same rule as the stored name, so the dialog never
                            // shows the whole username.
                            if (!string.IsNullOrWhiteSpace(apiUser))
                                username = MaskUsername(apiUser);

                            // expiration date
                            var expRaw = GetJsonString(ui, "exp_date");
                            // Only a positive Unix second value gives a date; zero, missing or
                            // non-numeric values show "Unlimited" and leave days left as "—".
                            if (long.TryParse(expRaw, out var unix) && unix > 0)
                            {
                                var exp = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
                                expiration = exp.ToString("dd.MM.yyyy");

                                var today = DateTime.Now.Date;
                                var expDate = exp.Date;
                                // Whole days between today's date and the expiry date, both local.
                                // An expiry three days from today gives 3, and a date already past
                                // would give a negative number.
                                var diff = (expDate - today).Days;
                                // Clamped so an expired account shows 0 days left, not a negative
                                // count.
                                if (diff < 0) diff = 0;

                                daysLeft = diff.ToString();
                            }
                            else
                            {
                                expiration = "Unlimited";
                            }
                        }
                    }
                    else if (src != null)
                    {
                        // non-xtream sources
                        status = src.SourceType.ToString(); // M3u_File / M3u_Link
                    }
                }
                catch
                {
                    // If provider call fails, we still show profile/status we have.
                }

                // Values are passed in as plain strings; nothing here reads them back after the
                // window closes.
                var w = new EVSAREL.Presentation.Views.Account.AccountInfoWindow(
                    playlist: name,
                    status: status,
                    expires: expiration,
                    daysLeft: daysLeft,
                    connections: connections,
                    username: username
                )
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };

                // ShowDialog blocks until the window closes; Owner is set to the main window,
                // which can be null outside a running application.
                w.ShowDialog();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Sign out / lock: clear active profile and stop all live channel playing.
        /// Returns user to the profile selection screen.
        /// </summary>
        private async Task SignOutAsync()
        {
            try
            {
                // Stop any live playback immediately
                if (CurrentViewModel is EVSAREL.Presentation.ViewModels.Live.LiveViewModel liveVm)
                {
                    // Only a Live page that is current is stopped here; a multi-screen window is
                    // not touched by this method.
                    try { liveVm.StopPreviewForNavigation(); } catch { }
                }

                // Clear active profile so next app start requires profile selection
                await _profileService.ClearActiveProfileAsync();

                // Clear playlist context so no stale data remains
                _playlistContext.Clear();

                // Set after the context is cleared, so the Home header shows the signed-out state.
                ActiveProfileName = "";
                ActiveProfileStatus = "No profile selected";

                // Reset after the clear, so a PlaylistChanged handler run by that clear cannot
                // leave a timestamp; the three texts then read "Last updated: --".
                _lastContentUpdate = null;
                OnPropertyChanged(nameof(LiveUpdatedText));
                OnPropertyChanged(nameof(MoviesUpdatedText));
                OnPropertyChanged(nameof(SeriesUpdatedText));
                ResetHomeAccountSummary();

                // Navigate to HOME
                ShowHome();

                // Open the profile selection modal
                await ProfileSelectorVM.LoadAsync();
                // The list is reloaded before the modal opens, so the selector shows current
                // profiles once it appears.
                IsProfileSelectorOpen = true;
            }
            catch
            {
                // Any failure still ends on the selector, so the user is never left on a
                // signed-out Home without a way to pick a profile.
                IsProfileSelectorOpen = true;
            }
        }

        /// <summary>
        /// Reads a property as text whatever its JSON kind, because providers send fields such as
        /// exp_date and max_connections either as strings or as numbers. A missing property gives
        /// null; a number gives its raw text, for example 2 gives "2".
        /// </summary>
        private static string? GetJsonString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            // Booleans become "true" or "false", and any other kind falls back to the element's
            // ToString.
            return prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString(),
                JsonValueKind.Number => prop.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => prop.ToString()
            };
        }

        /// <summary>
        /// Counts streams this app is playing right now: one for a playing channel on the shell's
        /// LiveViewModel plus the count reported by the multi-screen window type. Each part is read
        /// in its own try, so one failing read still leaves the other counted.
        /// </summary>
        private int GetLocalActiveConnectionFloor()
        {
            var local = 0;

            try
            {
                // Main fullscreen Live playback in this app is tracked by LiveViewModel.PlayingChannel.
                if (_homeLiveFeatures.PlayingChannel != null)
                    local++;
            }
            catch
            {
                // ignore
            }

            try
            {
                // MultiScreen extra tiles are separate VLC instances, so count the player windows too.
                local += Math.Max(0, EVSAREL.Presentation.Views.Player.MultiScreenPlayerWindow.ActivePlayingCount);
            }
            catch
            {
                // ignore
            }

            // Used only as a lower bound next to the provider's active count, never on its own.
            return local;
        }

        /// <summary>
        /// Hides most of a username for display. A null or blank input gives "", up to two
        /// characters are shown as is, three to five keep the first character, for example "abcde"
        /// gives "a***", and longer ones keep two at each end, for example "abcdefgh" gives
        /// "ab***gh".
        /// </summary>
        private static string MaskUsername(string? value)
        {
            var s = (value ?? "").Trim();
            if (s.Length <= 2) return s;
            if (s.Length <= 5) return s[0] + "***";
            return s.Substring(0, 2) + "***" + s.Substring(s.Length - 2);
        }


        /// <summary>
        /// Scans the loaded context items in order and returns the credentials of the first item
        /// URL in an Xtream form. It returns false, with three empty strings, when none match or
        /// when reading the items throws.
        /// </summary>
        private bool TryResolveXtreamCredentialsFromLoadedPlaylist(out string server, out string username, out string password)
        {
            server = "";
            username = "";
            password = "";

            try
            {
                foreach (var item in _playlistContext.Items)
                {
                    // Each failed attempt resets the out values to "", so a false result never
                    // carries partial values from an earlier item.
                    if (TryResolveXtreamCredentials(item?.Url, out server, out username, out password))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Recognises two Xtream URL forms. A get.php path with username and password query values
        /// gives the authority, user and password. A path of live/user/password/stream with at
        /// least four segments gives the same parts from the path. Blank, relative or unmatched
        /// URLs return false with empty outputs.
        /// </summary>
        private static bool TryResolveXtreamCredentials(string? rawUrl, out string server, out string username, out string password)
        {
            server = "";
            username = "";
            password = "";

            if (string.IsNullOrWhiteSpace(rawUrl))
                return false;

            // Only absolute URIs are considered; a relative path or plain text is rejected here.
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return false;

            // Scheme, host and port without the path, with any trailing slash removed. This
            // becomes the server passed to player_api.php.
            var authority = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(authority))
                return false;

            // Accepts get.php at the root or under a prefix; both need non-blank user and password
            // values, or the path check below is tried instead.
            if (uri.AbsolutePath.Equals("/get.php", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase))
            {
                // Keys are compared without case, so USERNAME=a also matches.
                var qUser = GetQueryValue(uri.Query, "username");
                var qPass = GetQueryValue(uri.Query, "password");

                if (!string.IsNullOrWhiteSpace(qUser) && !string.IsNullOrWhiteSpace(qPass))
                {
                    server = authority;
                    username = qUser;
                    password = qPass;
                    return true;
                }
            }

            // Segments are unescaped, so a password written as p%40ss in the path comes out as
            // p@ss.
            var segs = uri.AbsolutePath
                .Trim('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();

            // For example, the path /live/u/p/1.ts splits into live, u, p and 1.ts, which gives
            // user u and password p; a path with only three segments is rejected.
            if (segs.Length >= 4 &&
                segs[0].Equals("live", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(segs[1]) &&
                !string.IsNullOrWhiteSpace(segs[2]))
            {
                server = authority;
                username = segs[1];
                password = segs[2];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first value whose key matches without case, or null. Plus signs become
        /// spaces before unescaping. Parts without '=' are skipped, and a value that contains '='
        /// keeps everything after the first one.
        /// </summary>
        private static string? GetQueryValue(string query, string key)
        {
            var q = (query ?? "").TrimStart('?');
            // A leading '?' is removed first, so the query of a Uri can be passed as is.
            var parts = q.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Splitting into at most two pieces keeps, for example, password=a=b as the value
                // "a=b".
                var kv = part.Split('=', 2);
                if (kv.Length != 2) continue;
                var k = Uri.UnescapeDataString(kv[0].Replace("+", " "));
                if (!k.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                // The value is trimmed after unescaping, so an encoded leading or trailing space
                // is removed too.
                return Uri.UnescapeDataString(kv[1].Replace("+", " ")).Trim();
            }
            return null;
        }

        /// <summary>
        /// Builds the provider's get.php playlist URL, with type m3u_plus and output ts. It is used
        /// only to read the header for an EPG URL, and user and password are trimmed and escaped.
        /// </summary>
        private static string BuildXtreamM3UUrl(string serverUrl, string username, string password)
        {
            var baseUrl = NormalizeBaseUrl(serverUrl.Trim());
            return $"{baseUrl}/get.php?username={Uri.EscapeDataString(username.Trim())}&password={Uri.EscapeDataString(password.Trim())}&type=m3u_plus&output=ts";
        }

        /// <summary>
        /// Fallback EPG URL on the provider's xmltv.php, built from the same trimmed and escaped
        /// credentials.
        /// </summary>
        private static string BuildXtreamXmlTvUrl(string serverUrl, string username, string password)
        {
            var baseUrl = NormalizeBaseUrl(serverUrl.Trim());
            return $"{baseUrl}/xmltv.php?username={Uri.EscapeDataString(username.Trim())}&password={Uri.EscapeDataString(password.Trim())}";
        }

        /// <summary>
        /// Trims spaces and then removes every trailing slash, so "host//" gives "host" and paths
        /// appended with a leading slash never double it.
        /// </summary>
        private static string NormalizeBaseUrl(string serverUrl)
        {
            var s = serverUrl.Trim();
            while (s.EndsWith("/", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1);

            return s;
        }

        /// <summary>
        /// Switches to Home by page key only; it does not call the navigation service, so
        /// CurrentViewModel still refers to the last page view model. Before the switch it stops
        /// Live preview and Radio playback on that page, and after it closes overlays, clears
        /// search and forgets the Guide return point.
        /// </summary>
        private void ShowHome()
        {
            // Live's stop is wrapped in try, while Radio's Stop is called directly.
            if (CurrentViewModel is LiveViewModel liveVm)
            {
                try { liveVm.StopPreviewForNavigation(); } catch { }
            }

            if (CurrentViewModel is RadioLiveViewModel radioVm)
            {
                radioVm.Stop();
            }

            // Set before the property notifications below, so every active-page flag reads the new
            // value.
            _activePage = "HOME";
            _viewBeforeGuide = null;
            _pageBeforeGuide = "HOME";

            IsSettingsOpen = false;
            IsLiveDrawerOpen = false;

            // Reset shell search so sections don't start filtered unexpectedly
            GlobalSearchText = "";

            // The Is*Active flags have no setters, so this call is the only way the sidebar learns
            // the active page changed.
            RaiseActivePageProperties();
            RefreshShellProxies();
            // Recomputes counts from the current context each time Home is shown, in case they
            // changed while another page was open.
            RefreshHomeStats();
        }

        /// <summary>
        /// Formats the single content timestamp shared by the live, movie and series texts.
        /// </summary>
        private string FormatLastUpdated()
        {
            if (!_lastContentUpdate.HasValue)
                return "Last updated: --";

            // Local 24-hour time only, without a date.
            return $"Last updated: {_lastContentUpdate.Value:HH:mm}";
        }

        /// <summary>
        /// Counts the context items classified as Live, VOD and Series, in three passes over the
        /// list. Any exception, for example a null item list, sets all three counts to 0.
        /// HomeStatusText is raised in every case because it depends on the same items.
        /// </summary>
        private void RefreshHomeStats()
        {
            try
            {
                var items = _playlistContext.Items;
                // Each item is classified separately for each of the three counts; items of any
                // other kind are not counted here.
                LiveCount = items.Count(i => PlaylistCategorization.ClassifyItem(i) == PlaylistKind.Live);
                MovieCount = items.Count(i => PlaylistCategorization.ClassifyItem(i) == PlaylistKind.Vod);
                SeriesCount = items.Count(i => PlaylistCategorization.ClassifyItem(i) == PlaylistKind.Series);
            }
            catch
            {
                // Reset together so Home never shows counts from different playlists.
                LiveCount = 0;
                MovieCount = 0;
                SeriesCount = 0;
            }

            OnPropertyChanged(nameof(HomeStatusText));
        }

        /// <summary>
        /// Current sidebar page key, such as "HOME", "LIVE" or "GUIDE", compared exactly and with
        /// case by the Is*Active properties.
        /// </summary>
        private string _activePage = "HOME";

        /// <summary>
        /// Must follow every change of _activePage; it raises all eleven flags, because any of them
        /// may have changed.
        /// </summary>
        private void RaiseActivePageProperties()
        {
            OnPropertyChanged(nameof(IsHomeActive));
            OnPropertyChanged(nameof(IsVodActive));
            OnPropertyChanged(nameof(IsLiveActive));
            OnPropertyChanged(nameof(IsSeriesActive));
            OnPropertyChanged(nameof(IsGuideActive));
            OnPropertyChanged(nameof(IsFavoritesActive));
            OnPropertyChanged(nameof(IsCatchUpActive));
            OnPropertyChanged(nameof(IsRadioActive));
            OnPropertyChanged(nameof(IsMultiScreenActive));
            OnPropertyChanged(nameof(IsRecordingsActive));
            OnPropertyChanged(nameof(IsSettingsPageActive));
        }

        /// <summary>
        /// Changes page. It stops Radio if that is current, stores the page key, lets the
        /// navigation service create or choose the T page, then raises the page and active-flag
        /// notifications, closes Settings and non-Live drawers, and forwards the search text. The
        /// key is stored before navigating, so handlers reacting to the page change see the new
        /// key.
        /// </summary>
        private void Navigate<T>(string pageKey) where T : ViewModelBase
        {
            // Stop Radio stream when leaving Radio.
            if (CurrentViewModel is EVSAREL.Presentation.ViewModels.Radio.RadioLiveViewModel radioVm)
            {
                radioVm.Stop();
            }

            // The key is free text; it only changes the sidebar state when it matches one of the
            // keys compared by the Is*Active properties.
            _activePage = pageKey;

            // The navigation service decides which T instance is returned.
            _navigation.NavigateTo<T>();

            OnPropertyChanged(nameof(CurrentViewModel));
            RaiseActivePageProperties();
            // Settings is always closed; the drawer is closed only for pages other than LIVE and
            // CATCHUP, checked through the flags just raised.
            IsSettingsOpen = false;
           // Close non-Live drawers when switching between main pages.
            // Live uses its own right-side drawer.
            if (!IsLiveActive && !IsCatchUpActive)
                IsLiveDrawerOpen = false;

            // When navigating away, proxy current search text into newly active page (if supported)
            TryForwardSearchToCurrentVM(GlobalSearchText);

            // Make Back button update immediately when page changes
            RefreshShellProxies();
        }

        // --- EPG URL Extraction from M3U ---
        private static readonly Regex ExtM3UAttrRegex = new(
            @"(?<k>[a-zA-Z0-9\-_]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s]+))",
            RegexOptions.Compiled);

        /// <summary>
        /// Extract EPG/XMLTV URL from the #EXTM3U header of an M3U playlist.
        /// Checks for url-tvg and x-tvg-url attributes.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> TryExtractEpgUrlFromM3UAsync(string pathOrUrl)
        {
            // Finds the url-tvg or x-tvg-url attribute in a playlist's #EXTM3U header. HTTP and
            // HTTPS addresses are downloaded in part, and other input is treated as a local file
            // path. Blank input, unknown schemes, missing files or a header without the attribute
            // give null.
            if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;

            // A Windows path such as C:\list.m3u also parses as an absolute URI, with the file
            // scheme, so it skips the HTTP branch and is handled as a file.
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri))
            {
                // Only http and https are fetched; ftp or other schemes fall through to the file
                // check, which normally fails for them.
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return await TryExtractEpgUrlFromUrlAsync(uri);
            }

            // File.Exists returns false rather than throwing for paths it cannot check, so a bad
            // path just gives null.
            if (File.Exists(pathOrUrl))
            {
                // ReadLines reads lazily, so only the lines up to the header or the first
                // non-comment line are read from disk.
                foreach (var line in File.ReadLines(pathOrUrl))
                {
                    var t = line?.Trim();
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    if (t.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                        return ExtractEpgUrlFromExtM3U(t);
                    // The header must come before any playlist entry line; once a line not
                    // starting with '#' appears, the search stops and null is returned.
                    if (!t.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the start of a remote playlist and returns the EPG URL from its #EXTM3U line, or
        /// null. The whole playlist is not downloaded, because the header sits at the top.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> TryExtractEpgUrlFromUrlAsync(Uri uri)
        {
            // A new client without a set timeout, so the HttpClient default of 100 seconds
            // applies.
            using var http = new HttpClient();
            // ResponseHeadersRead returns once headers arrive, so the body is streamed and only
            // the first chunk below is taken.
            using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // 65536 bytes is the most read; a single ReadAsync may return fewer bytes than that
            // even when more data is coming.
            var buf = new byte[65536];
            // Only this one read is used; an empty first read gives null.
            var n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
            if (n <= 0) return null;

            var chunk = System.Text.Encoding.UTF8.GetString(buf, 0, n);
            using var reader = new StringReader(chunk);
            // Looks at no more than 200 lines of the chunk, and stops early at the first line that
            // is not a comment.
            for (int i = 0; i < 200; i++)
            {
                var line = reader.ReadLine();
                if (line == null) break;
                var t = line?.Trim();
                if (string.IsNullOrWhiteSpace(t)) continue;
                if (t.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                    return ExtractEpgUrlFromExtM3U(t);
                if (!t.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns the value of the first url-tvg or x-tvg-url attribute on the line, with keys
        /// compared without case, or null. For example, #EXTM3U url-tvg="E" tvg-shift=2 gives E,
        /// since the attribute scan stops at the first matching key.
        /// </summary>
        private static string? ExtractEpgUrlFromExtM3U(string extm3uLine)
        {
            string? foundUrlTvg = null;

            // The pattern accepts double-quoted, single-quoted or bare values, so url-tvg=E and
            // url-tvg='E' both match.
            foreach (Match m in ExtM3UAttrRegex.Matches(extm3uLine))
            {
                var key = m.Groups["k"].Value?.Trim();
                var val = m.Groups["v"].Value?.Trim();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(val)) continue;

                var k = key.ToLowerInvariant();
                // Both attribute names are accepted; whichever appears first on the line wins.
                if (k == "url-tvg" || k == "x-tvg-url")
                    foundUrlTvg = val;

                // Attributes with other names, or with blank values, are passed over, and the scan
                // continues.
                if (!string.IsNullOrWhiteSpace(foundUrlTvg)) break;
            }

            if (!string.IsNullOrWhiteSpace(foundUrlTvg))
                return foundUrlTvg!.Trim();

            return null;
        }

        /// <summary>
        /// Tiny built-in relay command (no external deps)
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            /// <summary>
            /// Parameterless action; the command parameter passed by the view is ignored.
            /// </summary>
            private readonly Action _execute;
            public RelayCommand(Action execute) => _execute = execute;
            /// <summary>
            /// Always executable, so bound buttons are never disabled by this command.
            /// </summary>
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
            /// <summary>
            /// Declared to satisfy ICommand; this class never raises it, since CanExecute never
            /// changes.
            /// </summary>
            public event EventHandler? CanExecuteChanged;
        }

        /// <summary>
        /// Relay command for async work; it is disabled while a run is in progress, so runs do not
        /// overlap.
        /// </summary>
        private sealed class AsyncRelayCommand : ICommand
        {
            /// <summary>
            /// Work to await on each run; its exceptions are not caught here, and only the finally
            /// block below runs.
            /// </summary>
            private readonly Func<Task> _execute;
            /// <summary>
            /// True while a run is in progress; both CanExecute and Execute read it.
            /// </summary>
            private bool _busy;
            public AsyncRelayCommand(Func<Task> execute) => _execute = execute;
            public bool CanExecute(object? parameter) => !_busy;
            /// <summary>
            /// async void, as ICommand.Execute returns nothing; callers cannot await the run and
            /// only see its state through CanExecuteChanged.
            /// </summary>
            public async void Execute(object? parameter)
            {
                // Guards against a direct Execute call while busy, even when the view did not
                // check CanExecute first.
                if (_busy) return;
                _busy = true;
                // Raised as the flag turns on, so bound controls disable at once, and raised again
                // in finally so they re-enable.
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                try { await _execute(); }
                finally
                {
                    // Reset in finally, so a run that throws still makes the command usable again.
                    _busy = false;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            public event EventHandler? CanExecuteChanged;
        }
    }
}
