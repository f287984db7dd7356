/*
 * Builds a list of radio stations from two sources and plays them through the injected player
 * service. The first source is playlist items whose group or name matches a radio word pattern.
 * The second is stations fetched from a player_api.php JSON endpoint, used when the active profile
 * has server credentials, either stored directly or parsed from its M3U URL query. LoadAsync fills
 * the private _all list, removes duplicate URLs and rebuilds Categories; selecting the first
 * category then runs Filter, which copies matching stations into the bound Stations collection.
 * Play, Step and the toggle command track the URL sent to the player, so toggling the current
 * station pauses it instead of restarting it. Favorites are stored as SHA-256 hex keys of station
 * URLs in a JSON file under the user's application data folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.ViewModels.Radio;

public sealed class RadioLiveViewModel : ViewModelBase
{
    public sealed class RadioCategory
    {
        public string Name { get; set; } = "";
    }
    public sealed class RadioStation
    {
        public string Name { get; set; } = "";
        public string LogoUrl { get; set; } = "";
        public string Url { get; set; } = "";
        public string Group { get; set; } = "";
    }

    private readonly List<RadioStation> _all = [];
    private readonly HttpClient _http;
    private readonly IProfileService _profiles;
    private readonly IPlaylistContextService _playlist;
    private readonly IPlayerService _player;
    /// <summary>
    /// Holds the task started by the constructor so GetStationCountAsync can wait for the first
    /// load; reloads started by ReloadCommand do not replace it.
    /// </summary>
    private Task _initialLoad = Task.CompletedTask;
    private String _status = "Loading radio stations...";
    /// <summary>
    /// _loading makes LoadAsync return at once while another load is running, so two loads never
    /// clear and fill _all together.
    /// </summary>
    private Boolean _playing, _loading;
    /// <summary>
    /// The URL last handed to the player; the toggle command compares it with the selected
    /// station's URL to choose between starting a stream and pausing the current one, and Stop
    /// clears it.
    /// </summary>
    private String? _playingUrl;
    private Int32 _volume;
    private static readonly String FavoritesFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BumPlayer", "radio-favorites.json");
    /// <summary>
    /// Keys are uppercase hex digests, so ordinal comparison matches exactly what FavoriteKey
    /// produced when they were saved.
    /// </summary>
    private readonly HashSet<String> _favorites = new(StringComparer.Ordinal);
    private RadioCategory? _selectedCategory;
    private RadioStation? _selectedStation;

    public ObservableCollection<RadioCategory> Categories { get; } = [];
    public ObservableCollection<RadioStation> Stations { get; } = [];

    public String Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(nameof(Status)); }
    }
    public Boolean IsPlaying
    {
        get => _playing;
        private set { _playing = value; OnPropertyChanged(nameof(IsPlaying)); }
    }
    public Int32 Volume
    {
        get => _volume;
        // Out-of-range values are clamped before reaching the player: 150 becomes 100 and -5
        // becomes 0. The constructor writes _volume directly, so reading the player's volume at
        // startup does not send it straight back.
        set { _volume = Math.Clamp(value, 0, 100); OnPropertyChanged(nameof(Volume)); _player.SetVolume(_volume); }
    }
    public RadioCategory? SelectedCategory
    {
        get => _selectedCategory;
        // The reference check skips Filter when the same instance is assigned again; LoadAsync
        // always creates new category objects, so its assignment always refilters.
        set { if (value == _selectedCategory) return; _selectedCategory = value; OnPropertyChanged(nameof(SelectedCategory)); Filter(); }
    }
    public RadioStation? SelectedStation
    {
        get => _selectedStation;
        // NowPlaying and IsFavorite are computed from the selection, so they are raised here.
        set { if (value == _selectedStation) return; _selectedStation = value; OnPropertyChanged(nameof(SelectedStation)); OnPropertyChanged(nameof(NowPlaying)); OnPropertyChanged(nameof(IsFavorite)); }
    }
    public String NowPlaying => SelectedStation?.Name ?? "Select a station";
    public Boolean IsFavorite => SelectedStation != null && _favorites.Contains(FavoriteKey(SelectedStation));

    public ICommand FavoriteCommand { get; }
    /// <summary>
    /// The key depends only on the URL, so a favorite is still recognised after a reload renames or
    /// regroups the station, and two stations with the same URL share one favorite.
    /// </summary>
    private static String FavoriteKey(RadioStation station) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(station.Url)));
    private void LoadFavorites()
    {
        try
        {
            if (!File.Exists(FavoritesFile)) return;
            // A file containing JSON null yields an empty array; a read or parse error leaves
            // whatever keys were added before it failed.
            foreach (var key in JsonSerializer.Deserialize<String[]>(File.ReadAllText(FavoritesFile)) ?? [])
                _favorites.Add(key);
        }
        catch { }
    }
    private void ToggleFavorite()
    {
        if (SelectedStation == null) return;
        var key = FavoriteKey(SelectedStation);
        // Add returns false when the key is already present, so membership flips in one step.
        if (!_favorites.Add(key)) _favorites.Remove(key);
        OnPropertyChanged(nameof(IsFavorite));
        try
        {
            // The folder may not exist on the first save. Write errors are ignored, so the
            // in-memory toggle holds for this session even if the file is not updated.
            Directory.CreateDirectory(Path.GetDirectoryName(FavoritesFile)!);
            File.WriteAllText(FavoritesFile, JsonSerializer.Serialize(_favorites));
        }
        catch { }
    }
    public ICommand PlayStationCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand ReloadCommand { get; }

    public RadioLiveViewModel(HttpClient http, IProfileService profiles, IPlaylistContextService playlist, IPlayerService player)
    {
        _http = http; _profiles = profiles; _playlist = playlist; _player = player;
        _volume = player.GetVolume();
        LoadFavorites();
        FavoriteCommand = new Command(_ => ToggleFavorite());
        // Parameters that are not a RadioStation are ignored.
        PlayStationCommand = new Command(p => { if (p is RadioStation s) Play(s); });
        // With nothing selected, starts the first visible station. If the selection differs from
        // what is playing, it plays the selection. Otherwise it pauses or resumes, then reads the
        // state back from the player instead of flipping it locally.
        ToggleCommand = new Command(_ =>
        {
            if (SelectedStation == null)
            {
                if (Stations.Count > 0) Play(Stations[0]);
            }
            else if (_playingUrl != SelectedStation.Url)
            {
                Play(SelectedStation);
            }
            else
            {
                try { _player.TogglePause(); IsPlaying = _player.IsPlaying(); }
                catch { Status = "This station could not be played."; }
            }
        });
        PreviousCommand = new Command(_ => Step(-1));
        NextCommand = new Command(_ => Step(1));
        ReloadCommand = new Command(_ => _ = LoadAsync());
        // Not awaited, so the constructor returns before any stations arrive.
        _initialLoad = LoadAsync();
    }

    /// <summary>
    /// Counts _all, which ignores the category filter, not Stations.
    /// </summary>
    public async Task<int> GetStationCountAsync()
    {
        await _initialLoad;
        return _all.Count;
    }

    public void Stop()
    {
        // Returns early only when nothing is playing and nothing is selected. The selection is
        // kept after stopping, and errors from the player are ignored.
        if (!IsPlaying && SelectedStation == null) return;
        try { _player.Stop(); } catch { }
        _playingUrl = null;
        IsPlaying = false;
    }

    /// <summary>
    /// SelectedStation is set before the player call, so a failed play still changes the selection
    /// but leaves _playingUrl unchanged; the next toggle then retries Play.
    /// </summary>
    private void Play(RadioStation station)
    {
        try
        {
            SelectedStation = station;
            _player.Play(station.Url);
            _playingUrl = station.Url;
            IsPlaying = true;
            Status = "Live broadcast • Audio only";
        }
        catch
        {
            IsPlaying = false;
            Status = "This station could not be played.";
        }
    }
    private void Step(int delta)
    {
        if (Stations.Count == 0) return;
        // A station filtered out of Stations gives IndexOf -1, the same as no selection. Wrapping
        // example with 5 stations: index 4 with delta +1 gives (4+1+5)%5 = 0, and index 0 with
        // delta -1 gives 4.
        var index = SelectedStation == null ? -1 : Stations.IndexOf(SelectedStation!);
        Play(Stations[(index + delta + Stations.Count) % Stations.Count]);
    }
    private void Filter()
    {
        // A null category or "All Radio" shows every station; any other name matches Group
        // ignoring case.
        Stations.Clear();
        var group = SelectedCategory?.Name;
        foreach (var s in _all.Where(x => group == null || group == "All Radio" ||
                 string.Equals(x.Group, group, StringComparison.OrdinalIgnoreCase)))
            Stations.Add(s);
    }
    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        Status = "Loading radio stations...";
        // Only _all is cleared here; Stations keeps its old contents until Filter runs.
        _all.Clear();
        try
        {
            foreach (var item in _playlist.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Url)) continue;
                var group = item.Group?.Trim() ?? "";
                // A group matching radio keeps the item. Otherwise a video-like group drops it,
                // and any other group keeps it only if the name matches radio. For example, group
                // "Music" with name "Radio One" is kept, while group "Movies" with name "Radio
                // Days" is dropped.
                if (!IsRadioName(group))
                {
                    if (IsVideoGroup(group)) continue;
                    if (!IsRadioName(item.Name ?? "")) continue;
                }
                _all.Add(new RadioStation { Name = item.Name?.Trim() ?? "Radio", Url = item.Url.Trim(), Group = group });
            }
            var active = await _profiles.GetActiveProfileIdAsync();
            if (active.HasValue)
            {
                var profile = await _profiles.GetProfileAsync(active.Value);
                var source = profile?.PlaylistSource;
                var server = source?.XtreamServer?.Trim();
                var user = source?.XtreamUsername?.Trim();
                var pass = source?.XtreamPassword;
                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                {
                    if (Uri.TryCreate(source?.M3U_Url, UriKind.Absolute, out var m3u))
                    {
                        server = m3u.GetLeftPart(UriPartial.Authority);
                        foreach (var p in m3u.Query.TrimStart('?').Split('&'))
                        {
                            var kv = p.Split('=', 2);
                            if (kv.Length == 2 && kv[0] == "username") user = Uri.UnescapeDataString(kv[1]);
                            if (kv.Length == 2 && kv[0] == "password") pass = Uri.UnescapeDataString(kv[1]);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass))
                    await LoadXtreamAsync(server, user, pass);
            }
            // Prefer the dedicated audio endpoint, but deduplicate its overlap with live streams
            var result = _all
                .GroupBy(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // GroupBy keeps the first entry per URL, ignoring case, so playlist entries win over
            // API entries and radio-stream entries win over live-stream entries.
            _all.Clear();
            _all.AddRange(result);
            Categories.Clear();
            // "All Radio" always comes first and is the name Filter treats as show-all.
            Categories.Add(new RadioCategory { Name = "All Radio" });
            foreach (var name in _all.Select(x => x.Group).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                Categories.Add(new RadioCategory { Name = name });
            // Assigning a new instance runs Filter, which fills Stations.
            SelectedCategory = Categories.First();
            Status = _all.Count == 0 ? "No radio stations in this playlist." : $"{_all.Count} radio stations";
        }
        catch
        {
            // Shows whatever was collected before the failure; Categories is not rebuilt in this
            // path.
            Filter();
            Status = _all.Count == 0 ? "Radio stations could not be loaded." : $"{_all.Count} radio stations";
        }
        finally { _loading = false; }
    }
    /// <summary>
    /// The lookarounds require the word to stand alone: "Radio 1" matches but "Radiohead" does not.
    /// A Cyrillic spelling is also accepted, and matching ignores case.
    /// </summary>
    private static bool IsRadioName(string value) =>
        Regex.IsMatch(value, @"(?<![\p{L}\p{N}])(radio|радио)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
    private static bool IsVideoGroup(string value) =>
        Regex.IsMatch(value, @"(?<![\p{L}\p{N}])(filmovi|film|movies?|serije|series|vod)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
    private async Task LoadXtreamAsync(string server, string user, string pass)
    {
        // Only absolute http or https servers are queried, and only scheme, host and port are
        // kept, so any path in the server string is dropped.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        string root = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        string query = $"username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}";
        // Maps category id to name from both category lists; if an id appears in both, the later
        // list wins.
        var names = new Dictionary<string, string>();
        foreach (var action in new[] { "get_live_categories", "get_radio_categories" })
        {
            try
            {
                using var doc = JsonDocument.Parse(await _http.GetStringAsync($"{root}/player_api.php?{query}&action={action}"));
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var id = Field(item, "category_id");
                    if (!string.IsNullOrEmpty(id)) names[id] = Field(item, "category_name") ?? "Radio";
                }
            }
            catch { }
        }
        // Live streams are fetched only when the radio-stream list added nothing. A failed
        // radio-stream request is ignored, but a failed live-stream request propagates to
        // LoadAsync's catch.
        int dedicatedCount = 0;
        foreach (var action in new[] { "get_radio_streams", "get_live_streams" })
        {
            if (action == "get_live_streams" && dedicatedCount > 0) break;
            try
            {
                using var doc = JsonDocument.Parse(await _http.GetStringAsync($"{root}/player_api.php?{query}&action={action}"));
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var id = Field(item, "stream_id");
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var groupId = Field(item, "category_id") ?? "";
                    var groupName = names.GetValueOrDefault(groupId, "");
                    var streamName = Field(item, "name") ?? "Radio";

                    var streamType = Field(item, "stream_type")?.ToLowerInvariant();
                    var ext = (Field(item, "container_extension") ?? "ts").TrimStart('.').ToLowerInvariant();

                    // A live stream is kept if its type is radio or audio, its extension is a
                    // known audio format, or its group name matches radio. Otherwise it needs a
                    // group that is not video-like and a name that matches radio.
                    if (action == "get_live_streams" && streamType != "radio" && streamType != "audio" &&
                        ext != "mp3" && ext != "aac" && ext != "ogg" && ext != "opus" &&
                        ext != "flac" && ext != "wav" && ext != "m4a" && !IsRadioName(groupName) &&
                        (IsVideoGroup(groupName) || !IsRadioName(streamName))) continue;
                    // The extension becomes part of the URL path, so anything other than lowercase
                    // letters and digits is replaced with "ts".
                    if (!Regex.IsMatch(ext, "^[a-z0-9]+$")) ext = "ts";
                    var directSource = Field(item, "direct_source");
                    // A usable absolute http(s) direct_source is taken as-is; otherwise the URL is
                    // built as root/live/user/pass/id.ext with each part escaped.
                    var url = Uri.TryCreate(directSource, UriKind.Absolute, out var parsedSource) &&
                              parsedSource.Scheme is "http" or "https"
                        ? directSource!
                        : $"{root}/live/{Uri.EscapeDataString(user)}/{Uri.EscapeDataString(pass)}/{Uri.EscapeDataString(id)}.{ext}";
                    // A stream with no known category is grouped under "Radio".
                    _all.Add(new RadioStation { Name = streamName, LogoUrl = Field(item, "stream_icon") ?? "", Url = url, Group = string.IsNullOrWhiteSpace(groupName) ? "Radio" : groupName });
                    if (action == "get_radio_streams") dedicatedCount++;
                }
            }
            catch when (action == "get_radio_streams") { }
        }
    }
    /// <summary>
    /// Returns null for non-object elements or missing properties. JSON numbers come back as their
    /// text, for example 123 as "123", so numeric ids work as strings.
    /// </summary>
    private static string? Field(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object &&
        item.TryGetProperty(name, out var value) ? value.ToString() : null;

    /// <summary>
    /// Always executable; the lambda itself checks its parameter.
    /// </summary>
    private sealed class Command : ICommand
    {
        private readonly Action<Object?> _action;
        public Command(Action<Object?> action) => _action = action;
        public Boolean CanExecute(Object? parameter) => true;
        public void Execute(Object? parameter) => _action(parameter);
        public event EventHandler? CanExecuteChanged;
    }
}
