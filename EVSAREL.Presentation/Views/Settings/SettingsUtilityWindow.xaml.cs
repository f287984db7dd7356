/*
 * Builds one settings page inside a modal window, choosing the page by a string key, and persists
 * the user's changes. When the window loads, it reads the saved AppSettings into _app and pushes
 * those values into the static preference classes with SyncRuntimeFromApp. It then fills BodyPanel
 * with cards and rows for the chosen page, or fills AccountsHost for the full-window accounts
 * view. Each change handler first updates a static preference class and then calls
 * SaveRuntimeStateAsync, which copies every preference back into _app and writes it out. Pages
 * whose data changes rebuild themselves by clearing BodyPanel and calling their builder again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using EVSAREL.Core.Enums;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.Themes;
using EVSAREL.Presentation.ViewModels.Player;
using EVSAREL.Presentation.ViewModels.Shell;

namespace EVSAREL.Presentation.Views.Settings;

public partial class SettingsUtilityWindow : Window
{
    /// <summary>
    /// Gives the accounts page its settings view model, and gives the player and categories pages
    /// the playlist reload command.
    /// </summary>
    private readonly MainViewModel _main;
    private readonly ISettingsService _settings;
    /// <summary>
    /// The page key passed to Open. BuildAsync matches it exactly, while the accounts layout checks
    /// compare it without regard to case.
    /// </summary>
    private readonly string _key;
    /// <summary>
    /// The in-memory copy of the persisted settings. It starts empty and is replaced on Loaded and
    /// by a backup restore. Every save writes this object as a whole, so it must be kept in step
    /// with the static preference classes.
    /// </summary>
    private AppSettings _app = new();
    /// <summary>
    /// A semi-transparent white shared by every subtitle, secondary line and hidden-category name.
    /// </summary>
    private static readonly Brush Muted = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255));

    /// <summary>
    /// Only sets up the chrome here. Settings are loaded and the page is built later, on Loaded,
    /// because both of those steps are asynchronous.
    /// </summary>
    public SettingsUtilityWindow(string key, string title, string subtitle, MainViewModel main)
    {
        InitializeComponent();
        _key = key;
        _main = main ?? throw new ArgumentNullException(nameof(main));
        // Throws when the locator is not set up or the service is not registered, so the window
        // cannot exist without a settings store.
        _settings = ServiceLocator.Current?.GetRequiredService<ISettingsService>()
            ?? throw new InvalidOperationException("BumPlayer services are not initialized.");
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        // The accounts page replaces the normal header and scroll area with a borderless,
        // fixed-size host. Open then positions that host over the main window.
        if (string.Equals(_key, "accounts", StringComparison.OrdinalIgnoreCase))
        {
            Title = "BumPlayer";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            LayoutRoot.Margin = new Thickness(0);
            UtilityHeader.Visibility = Visibility.Collapsed;
            ContentScroll.Visibility = Visibility.Collapsed;
            AccountsHost.Visibility = Visibility.Visible;
        }
        // Runs in order: load, then sync the static preferences, then build. Builders read the
        // static classes, so they must come after SyncRuntimeFromApp. A null load result falls
        // back to defaults. Any exception replaces the page with a single error card that shows
        // the message.
        Loaded += async (_, _) =>
        {
            try
            {
                _app = await _settings.LoadAppSettingsAsync() ?? new AppSettings();
                SyncRuntimeFromApp();
                await BuildAsync();
            }
            catch (Exception ex)
            {
                BodyPanel.Children.Clear();
                BodyPanel.Children.Add(InfoCard("Unable to open settings", ex.Message));
            }
        };
    }

    /// <summary>
    /// Shows the window modally, owned by the application's main window when there is one. This
    /// call blocks until the window closes.
    /// </summary>
    public static void Open(string key, string title, string subtitle, MainViewModel main)
    {
        var owner = Application.Current?.MainWindow;
        var w = new SettingsUtilityWindow(key, title, subtitle, main) { Owner = owner };
        // The accounts overlay copies the owner's position and takes at least 900×620. For
        // example, an owner 1280 wide and 600 tall gives a 1280×620 window.
        if (string.Equals(key, "accounts", StringComparison.OrdinalIgnoreCase) && owner is not null)
        {
            w.Left = owner.Left;
            w.Top = owner.Top;
            w.Width = Math.Max(900, owner.ActualWidth);
            w.Height = Math.Max(620, owner.ActualHeight);
        }
        w.ShowDialog();
    }

    /// <summary>
    /// Maps the key to a builder. "continue" and "history" share one builder, which filters by the
    /// key itself. Unknown keys show a notice. The builders are synchronous, and the awaited
    /// completed task only keeps the async signature.
    /// </summary>
    private async Task BuildAsync()
    {
        BodyPanel.Children.Clear();
        switch (_key)
        {
            case "continue":
            case "history":
                BuildWatchHistory(); break;
            case "accounts": BuildAccounts(); break;
            case "epg": BuildEpg(); break;
            case "general": BuildGeneral(); break;
            case "categories": BuildCategories(); break;
            case "player": BuildPlayer(); break;
            case "parental": BuildParental(); break;
            case "speed": BuildSpeed(); break;
            case "vpn": BuildVpn(); break;
            case "storage": BuildStorage(); break;
            case "updates": BuildUpdates(); break;
            case "external": BuildExternal(); break;
            case "diagnostics": BuildDiagnostics(); break;
            case "about": BuildAbout(); break;
            default: BodyPanel.Children.Add(InfoCard("BumPlayer", "This setting is not available on Windows yet.")); break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Tries to refresh the saved profiles first. If the refresh fails or cannot run, the list
    /// already loaded in the view model is shown instead.
    /// </summary>
    private void BuildAccounts()
    {
        try
        {
            if (_main.SettingsVM.RefreshProfilesCommand.CanExecute(null))
                _main.SettingsVM.RefreshProfilesCommand.Execute(null);
        }
        catch
        {
            // The existing saved account list is still displayed.
        }
        // Cleared first, so calling this again does not stack a second view.
        AccountsHost.Children.Clear();
        var view = new UserSettingsView
        {
            DataContext = _main.SettingsVM,
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The overlay has no header, so its own Close button stands above the view.
        var close = ActionButton("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += Close_Click;
        DockPanel.SetDock(close, Dock.Top);
        // The DockPanel fills its last child by default, so the button sits in a top strip and the
        // view takes the rest of the space.
        AccountsHost.Children.Add(new DockPanel { Children = { close, view } });
    }

    private void BuildEpg()
    {
        // The EPG view manages its own settings and does not go through _app or
        // SaveRuntimeStateAsync.
        BodyPanel.Children.Add(new EpgSettingsView { Margin = new Thickness(0, 2, 0, 12) });
    }

    /// <summary>
    /// Each row's callback sets the value on GeneralPreferences and then saves everything. A row
    /// starts on its current value, and building it does not trigger a save.
    /// </summary>
    private void BuildGeneral()
    {
        AddSectionHeader("Home appearance", "Styles follow the current Live TV, Movies, Series and quick-action hierarchy.");
        AddChoiceRow("Home card style", "Changes visual treatment only. Layout and functions stay fixed.", GeneralPreferences.HomeCardTheme,
            new Dictionary<string, string> { ["signature"] = "BumPlayer Signature", ["cinematic"] = "Cinematic Glow", ["minimal"] = "Clean Minimal" },
            async value => { GeneralPreferences.SetHomeCardTheme(value); await SaveRuntimeStateAsync(); });

        AddSectionHeader("Application theme", "Same color-theme choices as BumPlayer Android.");
        AddChoiceRow("Color theme", "Accent used across settings, buttons and focus states.", GeneralPreferences.ColorThemeId,
            new Dictionary<string, string>
            {
                ["nova"] = "Nova Purple",
                ["ocean"] = "Ocean Blue",
                ["emerald"] = "Emerald",
                ["ruby"] = "Ruby Red",
                ["amber"] = "Amber Gold",
                ["graphite"] = "Graphite"
            },
            async value => { GeneralPreferences.SetColorThemeId(value); ApplyAndroidTheme(value); await SaveRuntimeStateAsync(); });
        AddChoiceRow("Background", "Optional background behind the application.", GeneralPreferences.BackgroundId, new Dictionary<string, string>
        {
            ["default"] = "Default", ["mountain"] = "Mountain", ["sea"] = "Sea", ["sunset"] = "Sunset",
            ["forest"] = "Forest", ["city"] = "City Night", ["abstract"] = "Abstract Dark"
        }, async value => { GeneralPreferences.SetBackground(value); await SaveRuntimeStateAsync(); });
        AddChoiceRow("Background intensity", "Controls the strength of the selected background.", GeneralPreferences.BackgroundIntensity,
            new Dictionary<string, string> { ["off"] = "Off", ["soft"] = "Soft", ["medium"] = "Medium" },
            async value => { GeneralPreferences.SetBackgroundIntensity(value); await SaveRuntimeStateAsync(); });

        AddSectionHeader("Language and time", "These preferences are stored immediately.");
        AddChoiceRow("Language", "BumPlayer language preference.", GeneralPreferences.LanguageCode,
            new Dictionary<string, string> { ["en"] = "English", ["da"] = "Dansk", ["sr"] = "Srpski" },
            async value => { GeneralPreferences.SetLanguage(value); await SaveRuntimeStateAsync(); });
        // The example text is chosen once, when the row is built, so it keeps showing the old
        // format until the page is built again.
        AddSwitchRow("24-hour time", GeneralPreferences.Use24Hour ? "Example: 23:45" : "Example: 11:45 PM",
            GeneralPreferences.Use24Hour, async value => { GeneralPreferences.SetUse24Hour(value); await SaveRuntimeStateAsync(); });
    }

    private void BuildPlayer()
    {
        AddSectionHeader("Player & Stream", "Same picture-mode and Live TV stream-format choices as Android BumPlayer.");
        AddChoiceRow("Picture mode", "Controls how video fills every BumPlayer player surface.", PlaybackPreferences.AspectMode,
            new Dictionary<string, string> { ["contain"] = "Fit", ["cover"] = "Fill", ["stretch"] = "Stretch" },
            async value => { PlaybackPreferences.AspectMode = value; await SaveRuntimeStateAsync(); });
        AddChoiceRow("Stream Format", "Preferred Live TV format. Default keeps provider compatibility.", PlaybackPreferences.StreamFormat,
            new Dictionary<string, string> { ["default"] = "Default", ["mpegts"] = "MPEGTS (.ts)", ["hls"] = "HLS (.m3u8)" },
            async value => { PlaybackPreferences.StreamFormat = value; await SaveRuntimeStateAsync(); if (_main.ReloadPlaylistCommand.CanExecute(null)) _main.ReloadPlaylistCommand.Execute(null); });
        BodyPanel.Children.Add(InfoCard("Recording compatibility", "HLS (.m3u8) recording is not supported. Use MPEGTS (.ts) when recording Live TV."));
    }

    /// <summary>
    /// Lists the distinct groups of the Live items in the current playlist with their item counts.
    /// Every button changes a preference, saves, and rebuilds the whole list so the labels and
    /// states match.
    /// </summary>
    private void BuildCategories()
    {
        AddSectionHeader("Live TV", "Hide, restore or lock Live TV categories. Hidden categories are never deleted.");
        var playlistService = ServiceLocator.Current?.GetRequiredService<IPlaylistContextService>();
        // A missing playlist service or item list is treated as an empty list. Groups are trimmed
        // and merged without regard to case, so " News" and "news" count as one category, named
        // after the first item found. The list is sorted by that name.
        var groups = (playlistService?.Items ?? Array.Empty<Core.Models.Playlists.PlaylistItem>())
            .Where(item => Presentation.Playlists.PlaylistCategorization.ClassifyItem(item) == Presentation.Playlists.PlaylistKind.Live && !string.IsNullOrWhiteSpace(item.Group))
            .GroupBy(item => item.Group.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Name = group.Key, Count = group.Count() })
            .OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (groups.Count == 0)
        {
            BodyPanel.Children.Add(InfoCard("Category Management", "No Live categories are available."));
            return;
        }
        var addAll = ActionButton("Add all hidden to Live");
        // Disabled when nothing is hidden. The hidden count covers every stored hidden name,
        // including names not in the current playlist.
        addAll.IsEnabled = CategoryPreferences.Hidden.Count > 0;
        addAll.Click += async (_, _) =>
        {
            CategoryPreferences.ShowAllHidden();
            await SaveRuntimeStateAsync();
            BodyPanel.Children.Clear();
            BuildCategories();
        };
        BodyPanel.Children.Add(addAll);

        // The foreach variable is new on each pass, so every button's lambda acts on its own
        // category.
        foreach (var category in groups)
        {
            var hidden = CategoryPreferences.IsHidden(category.Name);
            var locked = CategoryPreferences.IsLocked(category.Name);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = category.Name, Foreground = hidden ? Muted : Brushes.White, FontWeight = FontWeights.Black, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis });
            // Locked wins over hidden in the status text. For example, a category with 12 items
            // that is both locked and hidden reads "12 channels • Locked" in amber.
            text.Children.Add(new TextBlock { Text = category.Count + " channels   •   " + (locked ? "Locked" : hidden ? "Hidden" : "Visible"), Foreground = locked ? new SolidColorBrush(Color.FromRgb(255,196,77)) : Muted, FontSize = 10.5, Margin=new Thickness(0,3,0,0) });
            row.Children.Add(text);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(actions, 1);
            if (hidden)
            {
                var show = ActionButton("Add to Live"); show.Click += async (_,_) => { CategoryPreferences.SetHidden(category.Name, false); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildCategories(); }; actions.Children.Add(show);
            }
            else
            {
                // Hiding a locked category asks for the unlock first. If the unlock is declined,
                // nothing changes.
                var hide = ActionButton("Hide"); hide.Click += async (_,_) => { if (locked && !CategoryAccessService.RequestUnlock(category.Name)) return; CategoryPreferences.SetHidden(category.Name, true); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildCategories(); }; actions.Children.Add(hide);
            }
            if (locked)
            {
                var unlock = ActionButton("Unlock"); unlock.Click += async (_, _) => { if (!CategoryAccessService.RequestUnlock(category.Name)) return; CategoryPreferences.SetLocked(category.Name, false); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildCategories(); }; actions.Children.Add(unlock);
            }
            else
            {
                // Locking needs a PIN. EnsurePinForLock returning false stops the action before
                // any state changes.
                var lockButton = ActionButton("Lock"); lockButton.Click += async (_, _) => { if (!CategoryAccessService.EnsurePinForLock()) return; CategoryPreferences.SetLocked(category.Name,true); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildCategories(); }; actions.Children.Add(lockButton);
            }
            row.Children.Add(actions);
            BodyPanel.Children.Add(RowCard(row, 52));
        }
    }

    /// <summary>
    /// The enable switch is greyed out and also does nothing until a PIN exists, so parental
    /// control can never be turned on without a PIN.
    /// </summary>
    private void BuildParental()
    {
        AddSectionHeader("Parental Control", "Live category locks use this parental PIN.");
        AddSwitchRow("Enable parental control", ParentalPreferences.HasPin ? "PIN protection is available." : "Set a PIN first.",
            ParentalPreferences.Enabled, async value => { if (!ParentalPreferences.HasPin) return; ParentalPreferences.SetEnabled(value); await SaveRuntimeStateAsync(); }, ParentalPreferences.HasPin);
        var pinButton = ActionButton(ParentalPreferences.HasPin ? "Change PIN" : "Set PIN");
        // A cancelled prompt leaves the PIN as it was. After a new PIN is set, the page is rebuilt
        // so "Set PIN" becomes "Change PIN" and the Remove row appears.
        pinButton.Click += async (_,_) =>
        {
            var prompt = new PinPromptWindow(ParentalPreferences.HasPin ? "Change PIN" : "Set PIN", "Secure 4–8 digit PIN", true) { Owner=this };
            if (prompt.ShowDialog() != true) return;
            ParentalPreferences.SetPin(prompt.PinValue); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildParental();
        };
        BodyPanel.Children.Add(RowCard(LabeledAction(ParentalPreferences.HasPin ? "Change PIN" : "Set PIN", "Secure 4–8 digit PIN", pinButton), 58));
        if (ParentalPreferences.HasPin)
        {
            // Removal asks for confirmation first. The page is then rebuilt without this row, and
            // the switch is disabled again.
            var remove = ActionButton("Remove PIN"); remove.Foreground = Brushes.IndianRed; remove.Click += async (_,_) =>
            { if (MessageBox.Show("This will disable parental control and remove the saved PIN.", "Remove PIN?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return; ParentalPreferences.RemovePin(); await SaveRuntimeStateAsync(); BodyPanel.Children.Clear(); BuildParental(); };
            BodyPanel.Children.Add(RowCard(LabeledAction("Remove PIN", "Disable and remove parental protection.", remove), 58));
        }
        BodyPanel.Children.Add(InfoCard("Category locks", "Manage locked and hidden Live TV categories from Category Management."));
    }

    /// <summary>
    /// Measures ping, then download, then upload, one after another, and writes the results into
    /// the two text blocks built below. The button is disabled while a test runs so runs cannot
    /// overlap.
    /// </summary>
    private void BuildSpeed()
    {
        AddSectionHeader("Internet Speed Test", "Measure ping, download and upload on the current Windows connection.");
        var status = new TextBlock { Text = "Not tested", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 8) };
        var result = new TextBlock { Text = "Ping: —   Download: —   Upload: —", Foreground = Muted, FontSize = 13, Margin = new Thickness(0, 4, 0, 8) };
        var button = ActionButton("Start speed test");
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            status.Text = "Testing…";
            result.Text = "Ping: …   Download: …   Upload: …";
            try
            {
                long? pingMs = null;
                // A ping failure or exception is kept apart from the rest, so the HTTP tests still
                // run and the ping shows as a dash.
                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync("1.1.1.1", 5000);
                    if (reply.Status == IPStatus.Success) pingMs = reply.RoundtripTime;
                }
                catch (Exception)
                {
                    // ICMP may be blocked; the ping stays unknown.
                }

                // The 25-second timeout applies to each request separately. A timeout or HTTP
                // error reaches the outer catch and shows the message.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
                var downloadWatch = Stopwatch.StartNew();
                var downloaded = await client.GetByteArrayAsync("https://speed.cloudflare.com/__down?bytes=2000000");
                downloadWatch.Stop();
                // Bits divided by seconds, in millions. For example, 2,000,000 bytes in 2 s gives
                // 16,000,000 bits / 2 / 1,000,000 = 8.0 Mbps. The 0.001 floor avoids dividing by
                // zero.
                var downloadMbps = downloaded.Length * 8.0 / Math.Max(.001, downloadWatch.Elapsed.TotalSeconds) / 1_000_000;
                var uploadBytes = new byte[1_000_000];
                var uploadWatch = Stopwatch.StartNew();
                using var upload = new ByteArrayContent(uploadBytes);
                using var response = await client.PostAsync("https://speed.cloudflare.com/__up", upload);
                uploadWatch.Stop();
                // Uses the same formula as download. For example, 1,000,000 bytes in 0.5 s gives
                // 8,000,000 / 0.5 / 1,000,000 = 16.0 Mbps. The timing includes waiting for the
                // response headers.
                var uploadMbps = uploadBytes.Length * 8.0 / Math.Max(.001, uploadWatch.Elapsed.TotalSeconds) / 1_000_000;
                status.Text = "Test complete";
                result.Text = $"Ping: {(pingMs.HasValue ? pingMs.Value + " ms" : "—")}   " +
                              $"Download: {downloadMbps:0.0} Mbps   Upload: {uploadMbps:0.0} Mbps";
            }
            catch (Exception ex) { status.Text = "Speed test failed"; result.Text = ex.Message; }
            finally { button.IsEnabled = true; }
        };
        var card = new StackPanel();
        card.Children.Add(status);
        card.Children.Add(result);
        card.Children.Add(button);
        // NaN tells RowCard to let the card size itself to its content.
        BodyPanel.Children.Add(RowCard(card, double.NaN));
        BodyPanel.Children.Add(InfoCard("Note", "Results are approximate and can vary with Wi-Fi, server load and other traffic."));
    }

    /// <summary>
    /// Lists every adapter that is up and reports the first one whose name contains one of the
    /// listed substrings, compared without regard to case. The check only reads the adapter's name
    /// and looks at nothing else.
    /// </summary>
    private void BuildVpn()
    {
        AddSectionHeader("VPN Check", "Windows VPN status and active network transport.");
        var active = NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus == OperationalStatus.Up).ToList();
        var vpn = active.FirstOrDefault(item => item.Name.Contains("vpn", StringComparison.OrdinalIgnoreCase) || item.Name.Contains("wireguard", StringComparison.OrdinalIgnoreCase) || item.Name.Contains("tun", StringComparison.OrdinalIgnoreCase) || item.Name.Contains("tap", StringComparison.OrdinalIgnoreCase));
        BodyPanel.Children.Add(InfoCard(vpn is null ? "No active VPN" : "VPN Active", vpn is null ? "No VPN-like active adapter was detected." : vpn.Name));
        foreach (var adapter in active)
            BodyPanel.Children.Add(RowCard(LabeledAction(adapter.Name, adapter.NetworkInterfaceType.ToString(), null), 52));
        var button = ActionButton("Open VPN Settings");
        // Opens the Windows VPN settings page through the shell. Any failure is ignored.
        button.Click += (_,_)=>{ try { Process.Start(new ProcessStartInfo("ms-settings:network-vpn") { UseShellExecute=true }); } catch { } };
        BodyPanel.Children.Add(button);
    }

    /// <summary>
    /// Backup works as JSON through the clipboard. Clearing removes fixed player files and watch
    /// history. Factory reset deletes the JSON files and exits.
    /// </summary>
    private void BuildStorage()
    {
        AddSectionHeader("Storage, Backup & Reset", "Same four management actions as Android BumPlayer.");
        var copy = ActionButton("Copy settings backup");
        copy.Click += (_,_) =>
        {
            // Serializes the current in-memory _app, so the backup holds whatever was last loaded
            // or saved in this window.
            try { System.Windows.Clipboard.SetText(JsonSerializer.Serialize(_app, new JsonSerializerOptions { WriteIndented=true })); MessageBox.Show("Settings backup copied to clipboard.", "BumPlayer", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "BumPlayer Backup"); }
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Copy settings backup", "Copies a credential-free JSON settings backup.", copy), 62));

        var restore = ActionButton("Restore settings backup");
        restore.Click += async (_,_) =>
        {
            try
            {
                // Empty or non-JSON text makes Deserialize throw, and the literal text null gives
                // null. Both cases end in the "Restore failed" message.
                var backup = JsonSerializer.Deserialize<AppSettings>(System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "");
                if (backup is null) throw new InvalidOperationException("Clipboard does not contain a valid BumPlayer settings backup.");
                if (MessageBox.Show("Current local settings will be replaced by this backup.", "Restore settings backup?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The backup replaces _app, is saved, and is then pushed into the static
                // preferences. The page itself is not rebuilt.
                _app = backup;
                await _settings.SaveAppSettingsAsync(_app);
                SyncRuntimeFromApp();
                MessageBox.Show("Settings restored.", "BumPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Restore failed: " + ex.Message, "BumPlayer", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Restore settings backup", "Paste a previously copied BumPlayer backup.", restore), 62));

        var clear = ActionButton("Clear player data");
        clear.Click += (_,_) =>
        {
            // Removes only the named player files and the watch history. The settings file and
            // accounts stay.
            if (MessageBox.Show("Favorites, viewing history and player preferences will be removed.", "Clear player data?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            ClearPlayerDataFiles();
            WatchHistoryStore.Clear();
            MessageBox.Show("Player data cleared.", "BumPlayer");
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Clear player data", "Favorites, history and local player state.", clear), 62));

        var reset = ActionButton("Factory reset");
        reset.Foreground = Brushes.IndianRed;
        reset.Click += (_,_) =>
        {
            if (MessageBox.Show("This removes all local accounts, preferences, favorites and history from this device.", "Factory reset?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Deletes every *.json in the top level of the app-data folder. Files that cannot
                // be deleted are skipped. The app then shuts down, so no in-memory state writes
                // the files back during this session.
                var directory = AppDataDirectory();
                if (Directory.Exists(directory))
                    foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
                        try { File.Delete(file); } catch { }
            }
            catch { }
            Application.Current?.Shutdown();
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Factory reset", "Delete all local BumPlayer data.", reset), 62));
    }

    /// <summary>
    /// Shows the active profile's watch history. The "continue" key keeps only resumable entries.
    /// Marking and removing write to the store and rebuild the list from the store.
    /// </summary>
    private void BuildWatchHistory()
    {
        var profileId = ServiceLocator.Current.GetRequiredService<IProfileContextService>().ActiveProfileId;
        if (!profileId.HasValue)
        {
            // Without an active profile there is no history to show.
            BodyPanel.Children.Add(InfoCard("No playlist", "Open a playlist first.")); return;
        }
        IReadOnlyList<WatchEntry> items;
        // If reading fails, a notice is shown instead and the stored history is left untouched.
        try { items = WatchHistoryStore.List(profileId.Value); }
        catch { BodyPanel.Children.Add(InfoCard("History unavailable", "Your existing history has been preserved.")); return; }
        if (_key == "continue") items = items.Where(x => x.CanResume).ToList();
        if (items.Count == 0) { BodyPanel.Children.Add(InfoCard("Nothing here yet", "Films and episodes watched in the internal player appear here.")); return; }
        foreach (var entry in items)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = entry.Title, Foreground = Brushes.White, FontSize = 17, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = entry.ProgressText, Foreground = Muted, Margin = new Thickness(0,5,0,8) });
            var actions = new WrapPanel();
            var play = ActionButton(entry.CanResume ? "Continue" : "Play"); play.Click += (_,_)=>Play(entry,false);
            var restart = ActionButton("Start again"); restart.Click += (_,_)=>Play(entry,true);
            // The record's with expression copies the entry with Watched flipped. Saving that copy
            // updates the stored entry.
            var mark = ActionButton(entry.Watched ? "Mark unwatched" : "Mark watched"); mark.Click += (_,_)=>{ try { WatchHistoryStore.Save(entry with { Watched=!entry.Watched }); BodyPanel.Children.Clear(); BuildWatchHistory(); } catch { MessageBox.Show("History could not be saved."); } };
            var remove = ActionButton("Remove"); remove.Click += (_,_)=>{ try { WatchHistoryStore.Remove(entry); BodyPanel.Children.Clear(); BuildWatchHistory(); } catch { MessageBox.Show("History could not be saved."); } };
            foreach (var b in new[] { play, restart, mark, remove }) { b.Margin = new Thickness(0,0,8,0); actions.Children.Add(b); }
            stack.Children.Add(actions);
            BodyPanel.Children.Add(RowCard(stack, double.NaN));
        }
    }

    /// <summary>
    /// Finds the item in the current playlist by exact URL. That item's group decides whether the
    /// category PIN is asked for, and an empty group is used when the item has none. The restart
    /// flag tells the player whether to ignore the saved position.
    /// </summary>
    private static void Play(WatchEntry entry, bool restart)
    {
        var item = ServiceLocator.Current.GetRequiredService<IPlaylistContextService>().Items.FirstOrDefault(x => x.Url == entry.Url);
        if (item is null)
        {
            MessageBox.Show("This item is no longer available in the current playlist.", "BumPlayer");
            return;
        }
        if (!CategoryAccessService.RequestUnlock(item.Group ?? "")) return;
        ServiceLocator.Current.GetRequiredService<PlayerOverlayViewModel>().OpenSingle(entry.Title, entry.Url, true, restart);
    }

    private void BuildUpdates()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var versionText = version is null ? "Unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
        AddSectionHeader("Updates", "Installed version and update preferences.");
        BodyPanel.Children.Add(InfoCard("Installed version", "BumPlayer " + versionText));
        AddSwitchRow("Automatic update check", "Remember the automatic update-check preference.",
            _app.AutoCheckUpdates, async value => { _app.AutoCheckUpdates = value; await _settings.SaveAppSettingsAsync(_app); });
        var check = ActionButton("Check for updates");
        check.Click += async (_,_) =>
        {
            check.IsEnabled = false;
            try
            {
                // A null result means no newer version. The download happens only after a Yes
                // answer. The installer's folder is then opened in the shell for manual
                // extraction.
                var update = await WindowsUpdateService.CheckAsync();
                if (update is null) { MessageBox.Show("The latest version is already installed.", "BumPlayer"); return; }
                if (MessageBox.Show("Download BumPlayer " + update.VersionName + "?", "Windows update", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                var installer = await WindowsUpdateService.DownloadAsync(update);
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(installer)!) { UseShellExecute = true });
                MessageBox.Show("Download verified. Close BumPlayer and extract the new ZIP to install the update. Your local playlists are kept separately.", "BumPlayer");
            }
            catch { MessageBox.Show("The Windows update could not be checked or downloaded. Please try again later.", "BumPlayer"); }
            finally { check.IsEnabled = true; }
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Check for updates", "Check the Windows version and download a verified update.", check), 62));
    }

    /// <summary>
    /// Both switches and the picker save through SaveRuntimeStateAsync. Choosing a player also
    /// turns handoff on and rebuilds the page, so the switch and the path line match.
    /// </summary>
    private void BuildExternal()
    {
        AddSectionHeader("External Players", "Configure optional handoff for Movies, Series episodes and recordings.");
        AddSwitchRow("Allow external players", "Allow BumPlayer to use another installed Windows player.", PlaybackPreferences.ExternalPlayersEnabled, async value => { PlaybackPreferences.ExternalPlayersEnabled = value; await SaveRuntimeStateAsync(); });
        AddSwitchRow("Ask before opening", "Ask before handing playback to the external player.", PlaybackPreferences.AskExternalPlayer, async value => { PlaybackPreferences.AskExternalPlayer = value; await SaveRuntimeStateAsync(); });
        var pick = ActionButton("Choose external player");
        pick.Click += async (_, _) =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Title="Choose external player", Filter="Applications (*.exe)|*.exe|All files (*.*)|*.*", CheckFileExists=true };
            // A cancelled dialog leaves the path and the enabled flag unchanged.
            if (picker.ShowDialog(this) != true) return;
            PlaybackPreferences.ExternalPlayerPath = picker.FileName;
            PlaybackPreferences.ExternalPlayersEnabled = true;
            await SaveRuntimeStateAsync();
            BodyPanel.Children.Clear(); BuildExternal();
        };
        BodyPanel.Children.Add(RowCard(LabeledAction("Choose external player", string.IsNullOrWhiteSpace(PlaybackPreferences.ExternalPlayerPath) ? "No external player selected." : PlaybackPreferences.ExternalPlayerPath, pick), 68));
    }

    /// <summary>
    /// Read-only information cards. Nothing here is saved.
    /// </summary>
    private void BuildDiagnostics()
    {
        AddSectionHeader("Advanced & Diagnostics", "Application and device information.");
        var v = Assembly.GetEntryAssembly()?.GetName().Version;
        BodyPanel.Children.Add(InfoCard("BumPlayer", v is null ? "Version unknown" : $"Version {v.Major}.{v.Minor}.{v.Build}"));
        BodyPanel.Children.Add(InfoCard("Operating system", RuntimeInformation.OSDescription));
        BodyPanel.Children.Add(InfoCard("Architecture", RuntimeInformation.OSArchitecture.ToString()));
        BodyPanel.Children.Add(InfoCard("Runtime", RuntimeInformation.FrameworkDescription));
        BodyPanel.Children.Add(InfoCard("Machine", Environment.MachineName));
        BodyPanel.Children.Add(InfoCard("Recording directory", RecordingService.Instance.RecordingsDirectoryPath));
    }

    private void BuildAbout()
    {
        var v = Assembly.GetEntryAssembly()?.GetName().Version;
        var version = v is null ? "Unknown" : $"{v.Major}.{v.Minor}.{v.Build}";
        AddSectionHeader("About", "BumPlayer application information.");
        // Uses the same Major.Minor.Build format as the updates page.
        BodyPanel.Children.Add(InfoCard("BumPlayer", "Version " + version + "   Contoso™"));
        BodyPanel.Children.Add(InfoCard("Legal player notice", "BumPlayer is a media player for user-provided sources. It does not provide, sell or bundle IPTV channels, streams or subscriptions."));
    }

    /// <summary>
    /// Copies _app into the static preference classes, which the builders and the rest of the app
    /// read. SaveRuntimeStateAsync is the reverse step. A field added to one must be added to the
    /// other, or it will be lost on the next save.
    /// </summary>
    private void SyncRuntimeFromApp()
    {
        GeneralPreferences.Configure(_app.HomeCardTheme, _app.ColorThemeId, _app.AppBackground, _app.BackgroundIntensity, _app.LanguageCode, _app.Use24Hour);
        PlaybackPreferences.AspectMode = _app.AspectMode;
        PlaybackPreferences.StreamFormat = _app.StreamFormat;
        PlaybackPreferences.ExternalPlayersEnabled = _app.ExternalPlayersEnabled;
        PlaybackPreferences.AskExternalPlayer = _app.AskExternalPlayer;
        // A null path becomes empty text, and SaveRuntimeStateAsync turns empty text back into
        // null.
        PlaybackPreferences.ExternalPlayerPath = _app.ExternalPlayerPath ?? "";
        CategoryPreferences.Configure(_app.HiddenCategories, _app.LockedCategories);
        ParentalPreferences.Configure(_app.ParentalEnabled, _app.ParentalPinSalt, _app.ParentalPinHash);
        // Also sets the accent fields on _app. They are written only on the next save.
        ApplyAndroidTheme(GeneralPreferences.ColorThemeId);
    }

    /// <summary>
    /// Rewrites every preference field in _app from the static classes and then saves the whole
    /// object. Any single change therefore also saves the current state of every other preference.
    /// </summary>
    private async Task SaveRuntimeStateAsync()
    {
        _app.HomeCardTheme = GeneralPreferences.HomeCardTheme;
        _app.ColorThemeId = GeneralPreferences.ColorThemeId;
        _app.AppBackground = GeneralPreferences.BackgroundId;
        _app.BackgroundIntensity = GeneralPreferences.BackgroundIntensity;
        _app.LanguageCode = GeneralPreferences.LanguageCode;
        _app.Use24Hour = GeneralPreferences.Use24Hour;
        _app.AspectMode = PlaybackPreferences.AspectMode;
        _app.StreamFormat = PlaybackPreferences.StreamFormat;
        _app.ExternalPlayersEnabled = PlaybackPreferences.ExternalPlayersEnabled;
        _app.AskExternalPlayer = PlaybackPreferences.AskExternalPlayer;
        _app.ExternalPlayerPath = string.IsNullOrWhiteSpace(PlaybackPreferences.ExternalPlayerPath) ? null : PlaybackPreferences.ExternalPlayerPath;
        // Copied into new lists, so later changes to the preference sets do not alter _app until
        // the next save.
        _app.HiddenCategories = CategoryPreferences.Hidden.ToList();
        _app.LockedCategories = CategoryPreferences.Locked.ToList();
        _app.ParentalEnabled = ParentalPreferences.Enabled;
        _app.ParentalPinSalt = ParentalPreferences.Salt;
        _app.ParentalPinHash = ParentalPreferences.Hash;
        await _settings.SaveAppSettingsAsync(_app);
    }

    /// <summary>
    /// Maps a color theme id to an accent: "ocean" gives Blue, "ruby" gives Pink, and "nova" or any
    /// unknown id gives Purple. It always forces the dark theme and copies the accent to the
    /// sidebar. It does not save anything itself.
    /// </summary>
    private void ApplyAndroidTheme(string id)
    {
        _app.Theme = EVSAREL.Core.Enums.ThemeMode.Dark;
        _app.Accent = id switch
        {
            "ocean" => AccentColor.Blue,
            "emerald" => AccentColor.Green,
            "ruby" => AccentColor.Pink,
            "amber" => AccentColor.Yellow,
            "graphite" => AccentColor.Gray,
            _ => AccentColor.Purple
        };
        _app.SidebarAccent = _app.Accent;
        ThemeManager.ApplyTheme(_app.Theme);
        ThemeManager.ApplyBumPlayerThemeSeed(id);
    }

    private void AddSectionHeader(string title, string subtitle)
    {
        var stack = new StackPanel { Margin = new Thickness(4,12,4,9) };
        stack.Children.Add(new TextBlock { Text=title, Foreground=Brushes.White, FontSize=18, FontWeight=FontWeights.Black });
        stack.Children.Add(new TextBlock { Text=subtitle, Foreground=Muted, FontSize=11.5, Margin=new Thickness(0,3,0,0), TextWrapping=TextWrapping.Wrap });
        BodyPanel.Children.Add(stack);
    }

    /// <summary>
    /// The SelectionChanged handler is attached after the initial SelectedValue is set, so building
    /// the row does not call onChanged. A current value not among the options shows the first
    /// option, for example "signature", but that choice is not saved until the user picks one.
    /// </summary>
    private void AddChoiceRow(string title, string subtitle, string current, IReadOnlyDictionary<string,string> options, Func<string, Task> onChanged)
    {
        var combo = new ComboBox { Style = (Style)FindResource("ChoiceCombo"), ItemsSource = options.ToList(), DisplayMemberPath="Value", SelectedValuePath="Key", SelectedValue = options.ContainsKey(current) ? current : options.Keys.First() };
        combo.SelectionChanged += async (_, _) => { if (combo.SelectedValue is string value) await onChanged(value); };
        BodyPanel.Children.Add(RowCard(LabeledAction(title, subtitle, combo), 58));
    }

    /// <summary>
    /// The initial IsChecked is set before the handlers are attached, so only user toggles call
    /// onChanged. A disabled switch still shows its stored value.
    /// </summary>
    private void AddSwitchRow(string title, string subtitle, bool value, Func<bool, Task> onChanged, bool enabled=true)
    {
        var toggle = new CheckBox { IsChecked = value, IsEnabled=enabled, VerticalAlignment=VerticalAlignment.Center, HorizontalAlignment=HorizontalAlignment.Right };
        toggle.Checked += async (_,_)=>await onChanged(true);
        toggle.Unchecked += async (_,_)=>await onChanged(false);
        BodyPanel.Children.Add(RowCard(LabeledAction(title, subtitle, toggle), 58));
    }

    /// <summary>
    /// The text goes in a star-width column and the optional control in an auto-width column on the
    /// right. A long subtitle is cut off with an ellipsis.
    /// </summary>
    private FrameworkElement LabeledAction(string title, string subtitle, FrameworkElement? action)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment=VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text=title, Foreground=Brushes.White, FontWeight=FontWeights.Black, FontSize=13.5 });
        text.Children.Add(new TextBlock { Text=subtitle, Foreground=Muted, FontSize=10.5, Margin=new Thickness(0,3,0,0), TextTrimming=TextTrimming.CharacterEllipsis });
        grid.Children.Add(text);
        if (action is not null) { Grid.SetColumn(action,1); action.VerticalAlignment=VerticalAlignment.Center; grid.Children.Add(action); }
        return grid;
    }

    /// <summary>
    /// A number gives a fixed-height card with horizontal padding only. NaN lets the card grow with
    /// its content and uses 16 padding on all sides.
    /// </summary>
    private Border RowCard(FrameworkElement content, double height)
    {
        var card = new Border { Background=new SolidColorBrush(Color.FromRgb(16,27,44)), BorderBrush=new SolidColorBrush(Color.FromArgb(34,255,255,255)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10), Padding=new Thickness(13,0,13,0), Margin=new Thickness(0,0,0,7), Child=content };
        if (!double.IsNaN(height)) card.Height=height; else card.Padding=new Thickness(16);
        return card;
    }

    private Border InfoCard(string title, string body)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text=title, Foreground=Brushes.White, FontWeight=FontWeights.Black, FontSize=14 });
        content.Children.Add(new TextBlock { Text=body, Foreground=Muted, FontSize=11.5, Margin=new Thickness(0,5,0,0), TextWrapping=TextWrapping.Wrap });
        return new Border { Background=new SolidColorBrush(Color.FromRgb(16,27,44)), BorderBrush=new SolidColorBrush(Color.FromArgb(34,255,255,255)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12), Padding=new Thickness(16), Margin=new Thickness(0,0,0,9), Child=content };
    }
    /// <summary>
    /// FindResource throws when the ActionButton style cannot be resolved from this window's
    /// resources.
    /// </summary>
    private Button ActionButton(string text) => new Button { Content=text, Style=(Style)FindResource("ActionButton") };
    /// <summary>
    /// All local JSON data is kept under an EVSAREL folder in the user's roaming application data.
    /// </summary>
    private static string AppDataDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");
    /// <summary>
    /// Deletes exactly five named files if they exist, and ignores any file that cannot be deleted.
    /// </summary>
    private static void ClearPlayerDataFiles()
    {
        foreach (var file in new[] { "favorites_live.json", "vod_favorites.json", "series_favorites.json", "recent_live.json", "player_audio.json" })
            try { var path=Path.Combine(AppDataDirectory(),file); if(File.Exists(path)) File.Delete(path); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
