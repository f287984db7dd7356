/*
 * Loads a provider's archive ("Catch Up") listings and lets the user browse and replay them.
 * LoadAsync finds provider credentials for the active profile, fetches live categories and streams
 * from the player_api.php JSON endpoint, keeps only channels that have an archive, and builds
 * category entries. The property setters chain the rest: selecting a category fills Channels,
 * selecting a channel starts LoadProgramsAsync, and selecting a day filters Programs, so one
 * assignment to SelectedCategory runs all the way down to a programme list. _programLoadVersion is
 * shared state that lets stale programme loads drop their results. PlayProgram turns the chosen
 * programme into a timeshift stream URL and hands it to the player overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Player;

namespace EVSAREL.Presentation.ViewModels.CatchUp
{
    public sealed class CatchUpViewModel : ViewModelBase
    {
        private readonly HttpClient _http;
        private readonly IProfileService _profileService;
        private readonly IPlaylistContextService _playlistContext;
        private readonly PlayerOverlayViewModel _player;
        /// <summary>
        /// Every Catch Up channel from the last load. Channels holds only the subset for the
        /// selected category and is rebuilt from this list by ApplyCategoryFilter.
        /// </summary>
        private readonly List<CatchUpChannelItem> _allChannels = new();

        /// <summary>
        /// Provider base URL and credentials. TryConfigureXtream fills them during LoadAsync, and
        /// every API request and PlayProgram read them; they stay empty until a source is resolved.
        /// </summary>
        private string _baseUrl = "";
        private string _username = "";
        private string _password = "";
        /// <summary>
        /// Incremented at the start of each programme load and by ApplyCategoryFilter. A load
        /// compares its captured number with this one after awaiting, so only the newest load may
        /// write results or clear IsLoadingPrograms.
        /// </summary>
        private int _programLoadVersion;
        private CatchUpDayItem? _selectedDay;
        private CatchUpProgramItem? _selectedProgram;
        private CatchUpCategoryItem? _selectedCategory;
        private CatchUpChannelItem? _selectedChannel;
        private bool _isLoading;
        private bool _isLoadingPrograms;

        public ObservableCollection<CatchUpCategoryItem> Categories { get; } = new();
        public ObservableCollection<CatchUpChannelItem> Channels { get; } = new();
        public ObservableCollection<CatchUpProgramItem> Programs { get; } = new();
        public ObservableCollection<CatchUpDayItem> Days { get; } = new();

        /// <summary>
        /// Archived programmes of the selected channel within the retention window, newest first.
        /// Programs shows only those whose start falls on SelectedDay.
        /// </summary>
        private List<CatchUpProgramItem> _allPrograms = new();
        private string _status = "Loading Catch Up...";
        public CatchUpDayItem? SelectedDay
        {
            get => _selectedDay;
            set
            {
                if (_selectedDay == value) return;
                _selectedDay = value;
                OnPropertyChanged(nameof(SelectedDay));
                // Assigning a day, including null, rebuilds Programs from _allPrograms at once.
                ApplyDayFilter();
            }
        }

        public CatchUpProgramItem? SelectedProgram
        {
            get => _selectedProgram;
            set
            {
                if (_selectedProgram == value) return;
                _selectedProgram = value;
                OnPropertyChanged(nameof(SelectedProgram));
            }
        }

        public CatchUpCategoryItem? SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (_selectedCategory == value) return;
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                // Rebuilds Channels and selects the first one, which in turn starts that channel's
                // programme load.
                ApplyCategoryFilter();
            }
        }

        public CatchUpChannelItem? SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                if (_selectedChannel == value) return;

                _selectedChannel = value;
                OnPropertyChanged(nameof(SelectedChannel));
                OnPropertyChanged(nameof(SelectedChannelTitle));
                // The day is reset through its field, so no ApplyDayFilter pass runs here;
                // LoadProgramsAsync clears Programs itself.
                Days.Clear();
                _selectedDay = null;
                OnPropertyChanged(nameof(SelectedDay));
                SelectedProgram = null;
                // The load is not awaited. A null channel only clears the programme state and
                // bumps the version, so an earlier load cannot apply its result.
                _ = LoadProgramsAsync(value);
            }
        }

        public string SelectedChannelTitle => SelectedChannel?.Name ?? "Select a Catch Up channel";

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public bool IsLoadingPrograms
        {
            get => _isLoadingPrograms;
            private set
            {
                if (_isLoadingPrograms == value) return;
                _isLoadingPrograms = value;
                OnPropertyChanged(nameof(IsLoadingPrograms));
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
        /// These counts are computed, so each change to the underlying list is followed by an
        /// explicit OnPropertyChanged for them.
        /// </summary>
        public int CatchUpChannelCount => _allChannels.Count;
        public int VisibleChannelCount => Channels.Count;
        public int ProgramCount => Programs.Count;

        public ICommand ReloadCommand { get; }
        public ICommand PlayProgramCommand { get; }

        public CatchUpViewModel(
            HttpClient http,
            IProfileService profileService,
            IPlaylistContextService playlistContext,
            PlayerOverlayViewModel player)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _playlistContext = playlistContext ?? throw new ArgumentNullException(nameof(playlistContext));
            _player = player ?? throw new ArgumentNullException(nameof(player));

            ReloadCommand = new AsyncCommand(LoadAsync);
            // Enabled only for a non-null programme while a channel is selected; PlayProgram
            // checks both again before building a URL.
            PlayProgramCommand = new RelayCommand<CatchUpProgramItem>(
                PlayProgram,
                p => p != null && SelectedChannel != null);

            // Loading begins as soon as the view model is built, and the returned task is not
            // awaited.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Re-entry guard: a Reload while a load is still running returns at once, so two loads
            // never rebuild the lists at the same time.
            if (IsLoading) return;

            IsLoading = true;
            IsLoadingPrograms = false;
            Status = "Loading Catch Up...";
            Categories.Clear();
            Channels.Clear();
            Programs.Clear();
            Days.Clear();
            _allPrograms.Clear();
            SelectedProgram = null;

            _allChannels.Clear();
            // Going through the setter runs LoadProgramsAsync(null). That bumps
            // _programLoadVersion, so any archive request from the previous channel is discarded
            // when it returns.
            SelectedChannel = null;
            // The category is reset through its field, so ApplyCategoryFilter does not run against
            // the channel list that was just emptied.
            _selectedCategory = null;
            OnPropertyChanged(nameof(SelectedCategory));
            OnPropertyChanged(nameof(CatchUpChannelCount));
            OnPropertyChanged(nameof(VisibleChannelCount));
            OnPropertyChanged(nameof(ProgramCount));

            try
            {
                var profileId = await _profileService.GetActiveProfileIdAsync();
                if (profileId == null)
                {
                    Status = "No active playlist.";
                    return;
                }

                var profile = await _profileService.GetProfileAsync(profileId.Value);
                var source = profile?.PlaylistSource;
                if (source == null)
                {
                    Status = "Playlist source is not configured.";
                    return;
                }

                // On success this sets _baseUrl, _username and _password. NormalizeServerUrl
                // throws for a server with no parsable host, and the catch below turns that into
                // Status text.
                if (!TryConfigureXtream(source))
                {
                    Status = "Catch Up needs an Xtream-compatible provider source. No provider API credentials could be detected from this playlist.";
                    return;
                }

                // Category names are optional: LoadCategoryNamesAsync swallows its own failures. A
                // failure while fetching streams propagates to the catch below.
                var categories = await LoadCategoryNamesAsync(CancellationToken.None);
                var channels = await LoadCatchUpChannelsAsync(categories, CancellationToken.None);

                _allChannels.AddRange(channels);
                OnPropertyChanged(nameof(CatchUpChannelCount));

                if (_allChannels.Count == 0)
                {
                    Status = "This provider does not offer Catch Up channels.";
                    return;
                }

                // The "all" entry comes first, and ApplyCategoryFilter treats its Id as no filter.
                Categories.Add(new CatchUpCategoryItem { Id = "all", Name = "All Catch Up", Count = _allChannels.Count });
                // The grouping key is CategoryId, or Group when the provider gave no category id;
                // ApplyCategoryFilter matches on the same key. For example, two channels with
                // CategoryId "5" and one with a blank id and Group "News" give entries keyed "5"
                // and "News". Each entry's Name comes from the first channel in its group.
                foreach (var group in _allChannels.GroupBy(x => string.IsNullOrWhiteSpace(x.CategoryId) ? x.Group : x.CategoryId))
                {
                    Categories.Add(new CatchUpCategoryItem
                    {
                        Id = group.Key ?? "",
                        Name = group.First().Group,
                        Count = group.Count()
                    });
                }

                // This assignment runs ApplyCategoryFilter, which selects the first channel and
                // starts its archive load. That load writes its "Loading archive" status before
                // its first await, and the channel count below then replaces it until the load
                // reports.
                SelectedCategory = Categories.FirstOrDefault();
                Status = $"{_allChannels.Count} Catch Up channels";
            }
            catch (Exception ex)
            {
                // CleanMessage caps the text at 160 characters. The finally also runs after each
                // early return above, so IsLoading is always cleared.
                Status = "Catch Up could not be loaded: " + CleanMessage(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Copies the channels of SelectedCategory from _allChannels into Channels, matching the
        /// category key without regard to case, then selects the first match.
        /// </summary>
        private void ApplyCategoryFilter()
        {
            Channels.Clear();
            Programs.Clear();
            // Bumping the version here makes any program load still in flight for the previous
            // channel discard its result when it returns. The selection is forgotten too, so the
            // first channel below loads its programmes even when it was already selected.
            _programLoadVersion++;
            _selectedChannel = null;
            IsLoadingPrograms = false;

            var category = SelectedCategory;
            IEnumerable<CatchUpChannelItem> filtered = _allChannels;
            if (category != null && !string.Equals(category.Id, "all", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(x =>
                    string.Equals(string.IsNullOrWhiteSpace(x.CategoryId) ? x.Group : x.CategoryId, category.Id, StringComparison.OrdinalIgnoreCase));

            foreach (var channel in filtered)
                Channels.Add(channel);

            OnPropertyChanged(nameof(VisibleChannelCount));
            OnPropertyChanged(nameof(ProgramCount));
            // With no channels the setter returns early, because the field is already null;
            // Programs was cleared above.
            SelectedChannel = Channels.FirstOrDefault();
            if (Channels.Count == 0)
                Status = "No Catch Up channels in this category.";
            else
                Status = $"{Channels.Count} channels";
        }

        /// <summary>
        /// Tries three credential sources in order and stops at the first hit. First come the
        /// profile's own Xtream server, username and password, used only when all three are
        /// non-blank. Next come credentials embedded in the profile's M3U URL, then each playlist
        /// item URL in turn. Only the server and username are trimmed; the password is used as
        /// stored. When this returns false, the three fields keep their earlier values.
        /// </summary>
        private bool TryConfigureXtream(EVSAREL.Core.Models.Profiles.ProfilePlaylistSource source)
        {
            if (source == null) return false;

            if (source.SourceType == EVSAREL.Core.Enums.PlaylistSourceType.Xtream)
            {
                var server = (source.XtreamServer ?? "").Trim();
                var username = (source.XtreamUsername ?? "").Trim();
                var password = source.XtreamPassword ?? "";
                if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                {
                    _baseUrl = NormalizeServerUrl(server);
                    _username = username;
                    _password = password;
                    return true;
                }
            }

            if (TryExtractXtreamCredentials(source.M3U_Url, out var baseUrl, out var m3uUsername, out var m3uPassword))
            {
                _baseUrl = baseUrl; _username = m3uUsername; _password = m3uPassword;
                return true;
            }

            foreach (var playlistItem in _playlistContext.Items)
            {
                if (TryExtractXtreamCredentials(playlistItem?.Url, out var itemBase, out var itemUser, out var itemPass))
                {
                    _baseUrl = itemBase; _username = itemUser; _password = itemPass;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Recognises credentials in two URL shapes, a get.php query and a /live/ path. The base
        /// URL always comes from the URL's own scheme, host and port, passed through
        /// NormalizeServerUrl.
        /// </summary>
        private static bool TryExtractXtreamCredentials(string? rawUrl, out string baseUrl, out string username, out string password)
        {
            baseUrl = "";
            username = "";
            password = "";

            if (string.IsNullOrWhiteSpace(rawUrl)
                || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return false;

            // Keeps only the scheme and authority part; path, query and fragment are dropped.
            var server = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(server)) return false;

            // Classic Xtream playlists use get.php?username=x&password=y&type=m3u_plus.
            if (uri.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.Equals("/get.php", StringComparison.OrdinalIgnoreCase))
            {
                // If get.php lacks either parameter, or one is blank, control falls through to the
                // path check below.
                var query = ParseQuery(uri.Query);
                if (query.TryGetValue("username", out var u) &&
                    query.TryGetValue("password", out var p) &&
                    !string.IsNullOrWhiteSpace(u) && !string.IsNullOrWhiteSpace(p))
                {
                    baseUrl = NormalizeServerUrl(server);
                    username = u;
                    password = p;
                    return true;
                }
            }

            // BumPlayer's Xtream importer generates /live/<user>/<pass>/<id>.ts.
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();
            // For example, the path /live/u/p/42.ts splits into live, u, p and 42.ts, which gives
            // username u and password p. Segments are unescaped first. Fewer than four segments,
            // or a first segment other than live, fails.
            if (segments.Length >= 4 &&
                segments[0].Equals("live", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(segments[1]) &&
                !string.IsNullOrWhiteSpace(segments[2]))
            {
                baseUrl = NormalizeServerUrl(server);
                username = segments[1];
                password = segments[2];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits a query string into pairs with case-insensitive keys. Each part is split at its
        /// first '=', so "a=b=c" gives key a and value "b=c". Parts without '=' are skipped, '+'
        /// becomes a space before unescaping, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string,string> ParseQuery(string query)
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length != 2) continue;
                var key = Uri.UnescapeDataString(kv[0].Replace("+", " ")).Trim();
                var value = Uri.UnescapeDataString(kv[1].Replace("+", " ")).Trim();
                if (!string.IsNullOrWhiteSpace(key))
                    result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Maps category_id to category_name from get_live_categories. Any failure (HTTP error,
        /// invalid JSON, a root that is not an array) is swallowed, and the method returns whatever
        /// was collected, often an empty map.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadCategoryNamesAsync(CancellationToken ct)
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var doc = await GetApiJsonAsync("get_live_categories", null, ct);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var id = GetString(item, "category_id");
                    // Names are plain text; only programme texts come Base64-encoded.
                    var name = GetString(item, "category_name")?.Trim();
                    if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                        result[id] = name;
                }
            }
            catch
            {
                // Categories are nice-to-have; channels will use the existing M3U group as fallback.
            }

            return result;
        }

        /// <summary>
        /// Reads get_live_streams and keeps only channels that advertise an archive. Unlike
        /// categories, request and parse failures propagate to LoadAsync.
        /// </summary>
        private async Task<List<CatchUpChannelItem>> LoadCatchUpChannelsAsync(IReadOnlyDictionary<string, string> categoryNames, CancellationToken ct)
        {
            List<CatchUpChannelItem> channels = new();
            using var doc = await GetApiJsonAsync("get_live_streams", null, ct);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return channels;

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var streamId = GetString(item, "stream_id");
                if (string.IsNullOrWhiteSpace(streamId)) continue;

                // A channel counts as archived when tv_archive is truthy or tv_archive_duration is
                // positive. With the flag but no usable duration it gets 7 days: tv_archive "1"
                // and duration "0" give ArchiveDays 7, while tv_archive "0" and duration "3" give
                // 3.
                var archiveDays = ParsePositiveInt(GetString(item, "tv_archive_duration"));
                var hasArchive = IsTruthy(GetString(item, "tv_archive")) || archiveDays > 0;
                if (!hasArchive) continue;
                if (archiveDays <= 0) archiveDays = 7;

                var categoryId = GetString(item, "category_id") ?? "";
                // The playlist item whose URL carries the same stream id supplies fallbacks for
                // name, logo and group.
                var match = FindPlaylistMatch(streamId);
                var name = GetString(item, "name");
                if (string.IsNullOrWhiteSpace(name))
                    name = match?.Name?.Trim() ?? "Channel " + streamId;

                var logo = GetString(item, "stream_icon");
                if (string.IsNullOrWhiteSpace(logo))
                    logo = match?.LogoUrl;

                // Group precedence: the provider's category name, then the playlist item's group,
                // then the literal "Catch Up".
                if (!categoryNames.TryGetValue(categoryId, out var group))
                    group = match?.Group;
                if (string.IsNullOrWhiteSpace(group))
                    group = "Catch Up";

                channels.Add(new CatchUpChannelItem
                {
                    StreamId = streamId,
                    Name = name.Trim(),
                    LogoUrl = string.IsNullOrWhiteSpace(logo) ? null : logo.Trim(),
                    CategoryId = categoryId,
                    Group = group.Trim(),
                    ArchiveDays = archiveDays
                });
            }

            return channels;
        }

        /// <summary>
        /// Scans the playlist items in order for the first URL whose last path segment, without its
        /// extension, equals streamId, ignoring case. Any exception gives null. It runs once per
        /// archived channel.
        /// </summary>
        private EVSAREL.Core.Models.Playlists.PlaylistItem? FindPlaylistMatch(string streamId)
        {
            try
            {
                return _playlistContext.Items.FirstOrDefault(item =>
                    string.Equals(ExtractStreamId(item.Url), streamId, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        private async Task LoadProgramsAsync(CatchUpChannelItem? channel)
        {
            // Captures this load's number. Any later load or category change increments the field,
            // and the checks after the awaits then drop this result.
            var version = ++_programLoadVersion;
            Programs.Clear();
            Days.Clear();
            _allPrograms.Clear();
            _selectedDay = null;
            SelectedProgram = null;
            OnPropertyChanged(nameof(SelectedDay));
            OnPropertyChanged(nameof(ProgramCount));

            if (channel == null || string.IsNullOrWhiteSpace(channel.StreamId))
            {
                IsLoadingPrograms = false;
                return;
            }

            IsLoadingPrograms = true;
            Status = "Loading archive for " + channel.Name + "...";
            try
            {
                // get_simple_data_table is the tested timeshift endpoint. Use short EPG only as a fallback.
                var fetched = await RequestProgramsAsync(channel.StreamId, "get_simple_data_table");
                if (fetched.Count == 0)
                    fetched = await RequestProgramsAsync(channel.StreamId, "get_short_epg", 100);

                // The result is stale because another load started or the selection moved, so
                // nothing is written here.
                if (version != _programLoadVersion || channel != SelectedChannel) return;

                DateTime now = DateTime.Now;
                // ArchiveDays is clamped to 1..7, with zero or less treated as 7. For example,
                // ArchiveDays 3 gives earliest = midnight two days ago, so today and the two days
                // before are kept, while 14 is cut to 7. Only programmes that have already ended
                // are kept, sorted newest first.
                var retentionDays = Math.Clamp(channel.ArchiveDays <= 0 ? 7 : channel.ArchiveDays, 1, 7);
                DateTime earliest = now.Date.AddDays(1 - retentionDays);
                _allPrograms = fetched
                    .Where(x => x.End <= now && x.Start >= earliest)
                    .OrderByDescending(x => x.Start)
                    .ToList();

                // Seven day entries are always built, from today back to six days ago, whatever
                // ArchiveDays is, so some days can be empty. Older days are labelled with the
                // current culture's weekday abbreviation.
                for (var offset = 0; offset < 7; offset++)
                {
                    var day = now.Date.AddDays(-offset);
                    Days.Add(new CatchUpDayItem
                    {
                        Date = day,
                        Label = offset == 0
                            ? "Today"
                            : offset == 1
                                ? "Yesterday"
                                : day.ToString("ddd dd.MM", CultureInfo.CurrentCulture)
                    });
                }

                // Because the list is newest first, element 0 is the latest ended programme, and
                // its date is opened. The retention filter keeps every start within these seven
                // dates, so a matching day exists. Setting the day runs ApplyDayFilter.
                SelectedDay = _allPrograms.Count == 0
                    ? Days.FirstOrDefault()
                    : Days.FirstOrDefault(day => day.Date == _allPrograms[0].Start.Date);

                Status = _allPrograms.Count == 0
                    ? "No archived programmes are available for this channel."
                    : $"{_allPrograms.Count} archived programmes";
            }
            catch (Exception ex)
            {
                // Errors are reported only by the load that is still current.
                if (version == _programLoadVersion && channel == SelectedChannel)
                    Status = "Archive is unavailable: " + CleanMessage(ex.Message);
            }
            finally
            {
                // An outdated load leaves the flag alone, so the spinner of the newer load stays
                // on.
                if (version == _programLoadVersion)
                    IsLoadingPrograms = false;
            }
        }

        /// <summary>
        /// Copies the programmes of _allPrograms that start on the selected date into Programs,
        /// keeping newest-first order, and preselects the latest one. A null day leaves Programs
        /// empty.
        /// </summary>
        private void ApplyDayFilter()
        {
            Programs.Clear();
            if (SelectedDay != null)
            {
                foreach (var program in _allPrograms.Where(x => x.Start.Date == SelectedDay.Date))
                    Programs.Add(program);
            }

            SelectedProgram = Programs.FirstOrDefault();
            OnPropertyChanged(nameof(ProgramCount));
        }

        private async Task<List<CatchUpProgramItem>> RequestProgramsAsync(string streamId, string action, int? limit = null)
        {
            // The limit is formatted with the invariant culture, so it is sent as plain digits.
            Dictionary<string, string> extra = new() { ["stream_id"] = streamId };
            if (limit.HasValue)
                extra["limit"] = limit.Value.ToString(CultureInfo.InvariantCulture);
            using var doc = await GetApiJsonAsync(action, extra, CancellationToken.None);
            return ParsePrograms(doc.RootElement, streamId);
        }

        /// <summary>
        /// Accepts either a bare array or an object that wraps one. For an object, the first
        /// array-valued key among epg_listings, listings, epg and data is used; anything else gives
        /// an empty list.
        /// </summary>
        private static List<CatchUpProgramItem> ParsePrograms(JsonElement root, string streamId)
        {
            JsonElement array = root;
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "epg_listings", "listings", "epg", "data" })
                {
                    if (root.TryGetProperty(key, out var candidate) && candidate.ValueKind == JsonValueKind.Array)
                    {
                        array = candidate;
                        break;
                    }
                }
            }

            List<CatchUpProgramItem> programs = new();
            if (array.ValueKind != JsonValueKind.Array) return programs;

            foreach (var item in array.EnumerateArray())
            {
                var start = ParseDate(item, "start_timestamp", "start");
                var end = ParseDate(item, "stop_timestamp", "end");
                // Entries without a parsable start are skipped. A missing end, or one not after
                // the start, becomes start plus 30 minutes, so a 20:00 start with no stop ends at
                // 20:30.
                if (!start.HasValue) continue;
                if (!end.HasValue || end.Value <= start.Value)
                    end = start.Value.AddMinutes(30);

                // Titles and descriptions go through DecodeText because they may arrive
                // Base64-encoded. A blank title becomes "Program information".
                var title = DecodeText(GetString(item, "title"));
                if (string.IsNullOrWhiteSpace(title)) title = "Program information";
                programs.Add(new CatchUpProgramItem
                {
                    StreamId = streamId,
                    Title = title,
                    Description = DecodeText(GetString(item, "description")),
                    Start = start.Value,
                    End = end.Value
                });
            }

            return programs;
        }

        private void PlayProgram(CatchUpProgramItem? program)
        {
            var channel = SelectedChannel;
            if (channel == null || program == null) return;

            try
            {
                // The duration is rounded up to whole minutes and kept within 1..1440. For
                // example, 20:00 to 21:29:30 is 89.5 minutes and is sent as 90.
                var durationMinutes = (int)Math.Ceiling((program.End - program.Start).TotalMinutes);
                durationMinutes = Math.Clamp(durationMinutes, 1, 1440);
                // The start goes into the URL path in UTC, in yyyy-MM-dd:HH-mm form. Username,
                // password and stream id are escaped as path segments.
                DateTime utcStart = program.Start.ToUniversalTime();
                var timestamp = utcStart.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
                var url = $"{_baseUrl}/timeshift/{Uri.EscapeDataString(_username)}/{Uri.EscapeDataString(_password)}/{durationMinutes}/{timestamp}/{Uri.EscapeDataString(channel.StreamId)}.ts";
                _player.OpenSingle(channel.Name + " • " + program.Title, url, false, false);
                Status = "Playing: " + program.Title;
            }
            catch (Exception ex)
            {
                Status = "Could not start archive playback: " + CleanMessage(ex.Message);
            }
        }

        /// <summary>
        /// Every API call is a GET to player_api.php with username, password and action first, then
        /// any extra parameters, all escaped. EnsureSuccessStatusCode throws HttpRequestException
        /// for a non-success status, and JsonDocument.Parse throws on invalid JSON. The caller owns
        /// the returned document and must dispose it, as each caller here does with using.
        /// </summary>
        private async Task<JsonDocument> GetApiJsonAsync(string action, IReadOnlyDictionary<string, string>? extra, CancellationToken ct)
        {
            StringBuilder query = new();
            query.Append("username=").Append(Uri.EscapeDataString(_username));
            query.Append("&password=").Append(Uri.EscapeDataString(_password));
            if (!string.IsNullOrWhiteSpace(action))
                query.Append("&action=").Append(Uri.EscapeDataString(action));
            if (extra != null)
                foreach (var kv in extra)
                    query.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));

            var url = $"{_baseUrl}/player_api.php?{query}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "BumPlayer-Windows/1.0");
            // The call returns once headers arrive; the body is then read fully as text before
            // parsing.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(ct);
            return JsonDocument.Parse(text);
        }

        /// <summary>
        /// Prefers the Unix-seconds field, converted to local time; a zero, negative or non-numeric
        /// value falls back to the text field. FromUnixTimeSeconds throws for seconds past the year
        /// 9999, and that exception is caught so the text field is tried instead.
        /// </summary>
        private static DateTime? ParseDate(JsonElement item, string timestampKey, string textKey)
        {
            var timestamp = GetString(item, timestampKey);
            if (long.TryParse(timestamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix) && unix > 0)
            {
                try { return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime; }
                catch { }
            }

            var text = GetString(item, textKey);
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Text is parsed first with the invariant culture, assuming local time when no zone is
            // given, and then with the current culture. UTC results become local, so every
            // programme time compares directly with DateTime.Now in LoadProgramsAsync.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var parsed))
                return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
            if (DateTime.TryParse(text, out parsed))
                return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
            return null;
        }

        /// <summary>
        /// Returns the property as text whatever its JSON kind, so a stream_id sent as the number
        /// 42 or the string "42" both give "42". true and false become "1" and "0", which IsTruthy
        /// accepts. A non-object item or a missing property gives null.
        /// </summary>
        private static string? GetString(JsonElement item, string property)
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(property, out var value))
                return null;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Tries Base64 first and returns the UTF-8 decoding when it is not blank. Text that is not
        /// valid Base64 makes FromBase64String throw FormatException and is returned trimmed as it
        /// was. Null or blank input gives an empty string.
        /// </summary>
        private static string DecodeText(string? value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return "";
            try
            {
                byte[] bytes = Convert.FromBase64String(text);
                var decoded = Encoding.UTF8.GetString(bytes).Trim();
                if (!string.IsNullOrWhiteSpace(decoded)) return decoded;
            }
            catch
            {
                // Most metadata fields are already plain UTF-8 strings.
            }
            return text;
        }

        private static bool IsTruthy(string? value)
        {
            // Null gives false. Otherwise the value is trimmed and compared without regard to
            // case.
            var v = value?.Trim().ToLowerInvariant();
            return v is "1" or "true" or "yes" or "on";
        }

        private static int ParsePositiveInt(string? value)
        {
            // Negative numbers become 0, and so does anything that is not an integer.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
                return Math.Max(0, result);
            return 0;
        }

        /// <summary>
        /// Takes the last path segment before any query and cuts it at its first dot. For example,
        /// a URL ending in /live/u/p/42.ts?x=1 gives "42". A segment that starts with a dot is
        /// returned whole, because only a dot after the first character cuts.
        /// </summary>
        private static string ExtractStreamId(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            try
            {
                var text = url.Trim();
                var queryIndex = text.IndexOf('?');
                if (queryIndex >= 0) text = text[..queryIndex];
                var slash = text.LastIndexOf('/');
                var part = slash >= 0 ? text[(slash + 1)..] : text;
                var dot = part.IndexOf('.');
                if (dot > 0) part = part[..dot];
                return part.Trim();
            }
            catch
            {
                return "";
            }
        }

        private static string NormalizeServerUrl(string input)
        {
            var text = input.Trim();
            if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
             && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                text = "http://" + text;
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
                throw new InvalidOperationException("Invalid Xtream server URL.");
            var path = uri.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/player_api.php", StringComparison.OrdinalIgnoreCase))
                path = path[..^"/player_api.php".Length];
            var builder = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port, path) { Query = "", Fragment = "" };
            return builder.Uri.ToString().TrimEnd('/');
        }

        private static string CleanMessage(string? message)
        {
            // Null becomes "Unknown error". Longer messages keep only their first 160 characters.
            var value = (message ?? "Unknown error").Trim();
            return value.Length <= 160 ? value : value[..160];
        }

        /// <summary>
        /// One entry in Days. Date is a local midnight, compared with the start dates of
        /// programmes.
        /// </summary>
        public sealed class CatchUpDayItem
        {
            public DateTime Date { get; set; }
            public string Label { get; set; } = "";
        }

        /// <summary>
        /// Id is "all" for the combined entry, otherwise the grouping key. Count is the number of
        /// channels in that group.
        /// </summary>
        public sealed class CatchUpCategoryItem
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public int Count { get; set; }
        }

        /// <summary>
        /// After LoadCatchUpChannelsAsync, ArchiveDays is always positive (7 when the provider gave
        /// none).
        /// </summary>
        public sealed class CatchUpChannelItem
        {
            public string StreamId { get; set; } = "";
            public string Name { get; set; } = "";
            public string? LogoUrl { get; set; }
            public string CategoryId { get; set; } = "";
            public string Group { get; set; } = "";
            public int ArchiveDays { get; set; }
        }

        /// <summary>
        /// Start and End are local times from ParseDate, and ParsePrograms always makes End later
        /// than Start.
        /// </summary>
        public sealed class CatchUpProgramItem
        {
            public string StreamId { get; set; } = "";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            /// <summary>
            /// Only the start carries a date, so a programme that crosses midnight shows just the
            /// end's time of day.
            /// </summary>
            public string TimeText => $"{Start:ddd dd MMM  HH:mm} – {End:HH:mm}";
        }

        /// <summary>
        /// Awaits the task-returning delegate inside an async void Execute and swallows any
        /// exception; CanExecute always reports true.
        /// </summary>
        private sealed class AsyncCommand : ICommand
        {
            private readonly Func<Task> _execute;
            public AsyncCommand(Func<Task> execute) => _execute = execute;
            public bool CanExecute(object? parameter) => true;
            public async void Execute(object? parameter)
            {
                try { await _execute(); }
                catch { }
            }
            public event EventHandler? CanExecuteChanged;
        }

        /// <summary>
        /// CanExecute is true only when the parameter is a T and the optional predicate accepts it.
        /// Execute ignores any other parameter, including null.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T?> _execute;
            private readonly Func<T, bool>? _canExecute;
            public RelayCommand(Action<T?> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }
            public bool CanExecute(object? parameter) => parameter is T typed && (_canExecute?.Invoke(typed) ?? true);
            public void Execute(object? parameter)
            {
                if (parameter is T typed) _execute(typed);
            }
            public event EventHandler? CanExecuteChanged;
        }
    }
}
