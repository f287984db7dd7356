/*
 * Backs the EPG settings screen. The constructor loads saved options from EpgSettingsStore. The
 * user can then edit a custom guide URL and two toggles, and use commands to save, test, refresh
 * and clear. Refresh and test use EffectiveUrl, which prefers the custom URL, then the playlist
 * context's EPG URL, then a URL derived from the first playlist item. Save writes the settings,
 * pushes the custom URL into the shared playlist context and loads the guide through IEpgService.
 * Feedback goes out only through Status, LastUpdate and Error, and the save, test and refresh
 * commands clear Error before they start.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.ViewModels.Settings
{
    public sealed class EpgSettingsViewModel : ViewModelBase
    {
        private readonly IEpgService _epg;
        /// <summary>
        /// Session-wide playlist state. EffectiveUrl reads its EpgUrl and Items, and LoadFromDisk
        /// and SaveAsync write to it through SetEpgUrl.
        /// </summary>
        private readonly IPlaylistContextService _playlistContext;

        /// <summary>
        /// These defaults last only until LoadFromDisk, run from the constructor, overwrites them
        /// with the stored values.
        /// </summary>
        private bool _autoFromPanelEnabled = true;
        private bool _useFromM3UHeaderEnabled = true;
        private string _customEpgUrl = "";

        private string _status = "";
        private string _lastUpdate = "";
        private string _error = "";

        public bool AutoFromPanelEnabled
        {
            get => _autoFromPanelEnabled;
            set
            {
                if (_autoFromPanelEnabled == value) return;
                _autoFromPanelEnabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveUrl));
                OnPropertyChanged(nameof(ActiveSource));
            }
        }

        public bool UseFromM3UHeaderEnabled
        {
            get => _useFromM3UHeaderEnabled;
            set
            {
                if (_useFromM3UHeaderEnabled == value) return;
                _useFromM3UHeaderEnabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveUrl));
            }
        }

        public string CustomEpgUrl
        {
            get => _customEpgUrl;
            set
            {
                if (_customEpgUrl == value) return;
                _customEpgUrl = value;
                // EffectiveUrl and ActiveSource are computed from this value and have no backing
                // field, so their names are raised here as well; otherwise bound views would keep
                // showing the old URL.
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveUrl));
                OnPropertyChanged(nameof(ActiveSource));
            }
        }

        public string EffectiveUrl
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CustomEpgUrl))
                    return CustomEpgUrl.Trim();

                if (!string.IsNullOrWhiteSpace(_playlistContext.EpgUrl))
                    return _playlistContext.EpgUrl.Trim();

                // Returns "" rather than null, so callers can test it with IsNullOrWhiteSpace
                // alone.
                return TryDeriveXmlTvFromPlaylist() ?? "";
            }
        }

        public string Status
        {
            get => _status;
            private set { if (_status == value) return; _status = value; OnPropertyChanged(); }
        }

        public string LastUpdate
        {
            get => _lastUpdate;
            private set { if (_lastUpdate == value) return; _lastUpdate = value; OnPropertyChanged(); }
        }

        public string Error
        {
            get => _error;
            private set { if (_error == value) return; _error = value; OnPropertyChanged(); }
        }

        public ICommand SaveCommand { get; }
        public ICommand TestCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ClearCustomCommand { get; }
        public ICommand ClearCacheCommand { get; }

        public string ActiveSource
        {
            get
            {
                var url = EffectiveUrl;
                if (!string.IsNullOrWhiteSpace(url))
                    return url;

                // Display fallback only; commands check EffectiveUrl, never this text.
                return "No active EPG source";
            }
        }

        public string ProviderRefreshText => "BumPlayer downloads guide data when a screen needs it. The unused refresh interval option is not used.";

        /// <summary>
        /// The two fields must be assigned before LoadFromDisk, because that method calls SetEpgUrl
        /// and reads EffectiveUrl, both of which use _playlistContext.
        /// </summary>
        public EpgSettingsViewModel(IEpgService epg, IPlaylistContextService playlistContext)
        {
            _epg = epg ?? throw new ArgumentNullException(nameof(epg));
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));

            SaveCommand = new AsyncRelayCommand(SaveAsync);
            TestCommand = new AsyncRelayCommand(TestAsync);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            // Clears only the in-memory value; the stored setting stays until SaveCommand runs.
            ClearCustomCommand = new RelayCommand(() => CustomEpgUrl = "");
            ClearCacheCommand = new RelayCommand(ClearCache);

            LoadFromDisk();
        }

        private void LoadFromDisk()
        {
            var s = EpgSettingsStore.Load();

            AutoFromPanelEnabled = s.AutoFromPanelEnabled;
            UseFromM3UHeaderEnabled = s.UseFromM3UHeaderEnabled;
            // A null stored URL becomes "" so the property is never null for bindings or for the
            // comparisons in its setter.
            CustomEpgUrl = s.CustomEpgUrl ?? "";

            // Preload custom into session context
            if (!string.IsNullOrWhiteSpace(s.CustomEpgUrl))
                _playlistContext.SetEpgUrl(s.CustomEpgUrl);

            // The stored time is UTC and is shown in local time in the same format SaveAsync uses;
            // it is empty if nothing has been saved.
            LastUpdate = s.LastSavedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";

            Error = "";
            // Evaluated after the context update above, so a custom URL just pushed there counts
            // as a source.
            Status = string.IsNullOrWhiteSpace(EffectiveUrl)
                ? "EPG: No source available."
                : "EPG: Loaded.";
            OnPropertyChanged(nameof(ActiveSource));
            OnPropertyChanged(nameof(ProviderRefreshText));
        }

        private void ClearCache()
        {
            try
            {
                // On failure the previous LastUpdate is kept and only the status and message
                // change.
                _epg.ClearCache();
                Status = "EPG cache cleared. Fresh data will load when needed.";
                Error = "";
                LastUpdate = "";
                OnPropertyChanged(nameof(ActiveSource));
            }
            catch (Exception ex)
            {
                Status = "EPG cache could not be cleared.";
                Error = ex.Message;
            }
        }

        private async Task SaveAsync()
        {
            Error = "";

            var settings = new EpgSettingsStore.EpgSettings
            {
                AutoFromPanelEnabled = AutoFromPanelEnabled,
                UseFromM3UHeaderEnabled = UseFromM3UHeaderEnabled,
                CustomEpgUrl = string.IsNullOrWhiteSpace(CustomEpgUrl) ? null : CustomEpgUrl.Trim()
            };

            EpgSettingsStore.Save(settings);

            // Apply to current session
            _playlistContext.SetEpgUrl(settings.CustomEpgUrl);

            LastUpdate = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");

            // This is an interim status; when a custom URL exists it is replaced by "Loading..."
            // and then by "Ready." or the failure text.
            Status = string.IsNullOrWhiteSpace(settings.CustomEpgUrl)
                ? "EPG: Saved (empty)."
                : "EPG: Saved.";

            // Only the custom URL is loaded here. With no custom URL nothing is initialized, even
            // if a playlist or derived source exists.
            var url = settings.CustomEpgUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Status = "EPG: Loading...";
                    await _epg.InitializeAsync(url);
                    Status = "EPG: Ready.";
                }
                catch (Exception ex)
                {
                    // The settings are already written at this point, so only the load is reported
                    // as failed.
                    Status = "EPG: Save OK, but load failed.";
                    Error = ex.Message;
                }
            }
        }

        private async Task RefreshAsync()
        {
            Error = "";

            // Unlike SaveAsync, this uses the full fallback chain, so it can load a
            // playlist-provided or derived guide URL.
            var url = EffectiveUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                Status = "EPG: No url configured (Settings > EPG).";
                return;
            }

            try
            {
                Status = "EPG: Loading...";
                await _epg.InitializeAsync(url);
                Status = "EPG: Ready.";
                // Updated only on success, so a failed refresh leaves the last good time visible.
                LastUpdate = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception ex)
            {
                Status = "EPG: Error.";
                Error = ex.Message;
            }
        }

        private async Task TestAsync()
        {
            Error = "";

            var url = EffectiveUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                Status = "EPG: No url to test.";
                return;
            }

            try
            {
                Status = "EPG: Testing...";

                // A plain GET used only to check reachability and headers; the guide data is not
                // parsed or passed to the EPG service.
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);

                // ResponseHeadersRead completes once headers arrive, so a large guide body is not
                // downloaded; disposing the response releases it.
                using var res = await _http
                    .SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);

                if (!res.IsSuccessStatusCode)
                {
                    // For example, a 404 response gives "EPG: HTTP 404" and Error stays empty,
                    // since this is not treated as an exception.
                    Status = $"EPG: HTTP {(int)res.StatusCode}";
                    return;
                }

                var contentType = res.Content.Headers.ContentType?.MediaType ?? "";
                var contentLength = res.Content.Headers.ContentLength?.ToString() ?? "";

                // A missing header becomes "" and missing content-type becomes "no content-type",
                // e.g. "EPG: OK (no content-type )".
                Status = $"EPG: OK ({(string.IsNullOrWhiteSpace(contentType) ? "no content-type" : contentType)} {contentLength})";
            }
            catch (Exception ex)
            {
                Status = "EPG: Test failed.";
                Error = ex.Message;
            }
        }

        /// <summary>
        /// Builds an XMLTV URL from the credentials embedded in the first playlist item's stream
        /// path. It returns null when no usable item, absolute URI or credential pair is found, and
        /// any exception is also turned into null.
        /// </summary>
        private string? TryDeriveXmlTvFromPlaylist()
        {
            try
            {
                var items = _playlistContext.Items;
                var first = items?.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Url))?.Url?.Trim();
                if (string.IsNullOrWhiteSpace(first))
                    return null;

                if (!Uri.TryCreate(first, UriKind.Absolute, out var u))
                    return null;

                var segments = u.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < 3)
                    return null;

                string username;
                string password;

                // The "live" prefix shifts the credentials one segment right, but only when a
                // fourth segment is present; "live/u/p" alone takes "live" as the username.
                if (segments.Length >= 4 && segments[0].Equals("live", StringComparison.OrdinalIgnoreCase))
                {
                    username = segments[1];
                    password = segments[2];
                }
                else
                {
                    username = segments[0];
                    password = segments[1];
                }

                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                    return null;

                return $"{u.Scheme}://{u.Host}:{u.Port}/xmltv.php?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One client is shared by every instance and lives for the whole process, so repeated
        /// tests reuse it.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new();

        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool>? _can;

            public RelayCommand(Action execute, Func<bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _can = canExecute;
            }

            /// <summary>
            /// With no predicate the command is always executable.
            /// </summary>
            public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;

            public void Execute(object? parameter) => _execute();

            public event EventHandler? CanExecuteChanged;
        }

        private sealed class AsyncRelayCommand : ICommand
        {
            private readonly Func<Task> _execute;
            private readonly Func<bool>? _can;
            /// <summary>
            /// True while the task runs; CanExecute then returns false, so a second click cannot
            /// start an overlapping run.
            /// </summary>
            private bool _busy;

            public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _can = canExecute;
            }

            public bool CanExecute(object? parameter)
            {
                if (_busy) return false;
                return _can?.Invoke() ?? true;
            }

            public async void Execute(object? parameter)
            {
                if (!CanExecute(parameter)) return;

                try
                {
                    _busy = true;
                    // Raised on both entry and exit so bound controls disable while busy and
                    // re-enable afterwards.
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                    // Resumes on the captured context, so the finally block raises
                    // CanExecuteChanged on the same context that started the command.
                    await _execute().ConfigureAwait(true);
                }
                finally
                {
                    _busy = false;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            public event EventHandler? CanExecuteChanged;
        }
    }
}
