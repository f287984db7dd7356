/*
 * Starts the WPF app and keeps playback gated on device activation, and logs crashes to a local
 * file. OnStartup hooks the crash handlers, builds the DI container and checks activation and the
 * active profile's playlist. If either is missing it shows a modal ActivationWindow before the
 * main window. After the main window is shown, a one-minute timer drives GuardActivationAsync.
 * That method rechecks the entitlement, and when it lapses it stops playback and asks for
 * activation again. CrashLogger appends to a single log file under a lock and is used for all
 * failures here.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Interfaces.Storage;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Infrastructure.Epg;
using EVSAREL.Infrastructure.Parsing;
using EVSAREL.Infrastructure.Playlists;
using EVSAREL.Infrastructure.Services;
using EVSAREL.Infrastructure.Settings;
using EVSAREL.Infrastructure.Storage;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.Themes;
using EVSAREL.Presentation.ViewModels.CatchUp;
using EVSAREL.Presentation.ViewModels.Clock;
using EVSAREL.Presentation.ViewModels.Favorites;
using EVSAREL.Presentation.ViewModels.Guide;
using EVSAREL.Presentation.ViewModels.Live;
using EVSAREL.Presentation.ViewModels.Player;
using EVSAREL.Presentation.ViewModels.Profiles;
using EVSAREL.Presentation.ViewModels.Radio;
using EVSAREL.Presentation.ViewModels.Recordings;
using EVSAREL.Presentation.ViewModels.Series;
using EVSAREL.Presentation.ViewModels.Settings;
using EVSAREL.Presentation.ViewModels.Shell;
using EVSAREL.Presentation.ViewModels.Vod;
using EVSAREL.Presentation.Views.Activation;
using EVSAREL.Presentation.Views.Shell;
using EVSAREL.Infrastructure.Tmdb;
using Microsoft.Extensions.DependencyInjection;

namespace EVSAREL.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set once in OnStartup before any window is created, and null until then; static members such
    /// as HasConfiguredActivePlaylistAsync resolve their services through it.
    /// </summary>
    public static System.IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Ticks every minute, but GuardActivationAsync only contacts the activation service every 15
    /// minutes; the other ticks just re-test the expiry of the entitlement already held.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _activationTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1)
    };
    /// <summary>
    /// Starts 15 minutes ahead because OnStartup already ran a check, so the first timer ticks only
    /// test expiry.
    /// </summary>
    private DateTimeOffset _nextActivationCheck = DateTimeOffset.UtcNow.AddMinutes(15);
    /// <summary>
    /// Re-entry guard: ShowDialog inside GuardActivationAsync runs a nested dispatcher loop in
    /// which this timer keeps ticking, so without the flag a second activation dialog could open.
    /// </summary>
    private bool _checkingActivation;

    /// <summary>
    /// async void is required by the override; the order matters because crash hooks must exist
    /// before any other step can fail, and the container must exist before the activation check
    /// resolves services.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        CrashLogger.HookGlobalHandlers();
        base.OnStartup(e);

        // Keep list navigation circular: Up on the first item selects the last,
        // Down on the last item selects the first.
        System.Windows.EventManager.RegisterClassHandler(
            typeof(System.Windows.Controls.ListBox),
            System.Windows.Input.Keyboard.PreviewKeyDownEvent,
            new System.Windows.Input.KeyEventHandler(OnListBoxPreviewKeyDown),
            true);

        // A failed LibVLC initialization is only logged, so the UI still starts and playback
        // errors surface later.
        try
        {
            LibVLCSharp.Shared.Core.Initialize();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LibVLCSharp.Core.Initialize failed");
        }

        var serviceCollection = new ServiceCollection();
        ConfigureServices(serviceCollection);
        Services = serviceCollection.BuildServiceProvider();
        // ServiceLocator receives the same provider, so code outside constructor injection sees
        // the same singletons.
        ServiceLocator.SetProvider(Services);

        // Without this, closing the activation dialog (the only window so far) would end the
        // process before the main window exists. Only an explicit Shutdown ends the app until the
        // main window is shown below.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // A failed check leaves Current as it was, and activationReady below decides from that.
            await EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.CheckAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Device activation could not be read");
        }
        // If Current is null, the comparison is null == true, which is false, so a missing
        // entitlement counts as not ready.
        var activationReady =
            EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Current
                ?.AllowsPlayback(DateTimeOffset.UtcNow) == true;
        var hasActivePlaylist = await HasConfiguredActivePlaylistAsync();
        if (!activationReady || !hasActivePlaylist)
        {
            var activationWindow = new ActivationWindow(Services.GetRequiredService<SettingsViewModel>());
            var activated = activationWindow.ShowDialog();
            // ShowDialog returns bool?, and both false and null (the window was closed) end the
            // app.
            if (activated != true)
            {
                Shutdown();
                return;
            }
        }

        // From here on, closing the main window ends the process and closes any leftover windows.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var main = Services.GetRequiredService<MainWindow>();
        MainWindow = main;
        main.Show();
        _activationTimer.Tick += async (_, _) => await GuardActivationAsync();
        _activationTimer.Start();

        // Started without await, so the main window may show briefly with default styling;
        // ConfigureAwait(true) keeps the continuation on the UI thread that ThemeManager needs.
        ApplyThemeAndAccentOnStartupAsync();
    }

    /// <summary>
    /// Keeps list navigation continuous when the user presses Up on the
    /// first item or Down on the last item.
    /// </summary>
    private static void OnListBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Lists with zero or one item and keys other than Up and Down keep normal behavior;
        // because the handler is registered with handledEventsToo, it also runs for key presses a
        // ListBox already handled.
        if (sender is not System.Windows.Controls.ListBox listBox ||
            listBox.Items.Count < 2 ||
            (e.Key != System.Windows.Input.Key.Up && e.Key != System.Windows.Input.Key.Down))
        {
            return;
        }

        // With no selection, the index comes from the focused item container, so wrapping still
        // works when focus moved without selecting.
        var currentIndex = listBox.SelectedIndex;
        if (currentIndex < 0 &&
            System.Windows.Input.Keyboard.FocusedElement is System.Windows.DependencyObject focusedElement)
        {
            var focusedItem = System.Windows.Controls.ItemsControl.ContainerFromElement(
                listBox,
                focusedElement) as System.Windows.Controls.ListBoxItem;
            if (focusedItem != null)
            {
                currentIndex = listBox.ItemContainerGenerator.IndexFromContainer(focusedItem);
            }
        }

        // With 5 items, Up at index 0 gives 4 and Down at index 4 gives 0; any other position
        // leaves -1, and the early return lets the ListBox move by one as usual.
        var targetIndex = -1;
        if (e.Key == System.Windows.Input.Key.Up && currentIndex == 0)
        {
            targetIndex = listBox.Items.Count - 1;
        }
        else if (e.Key == System.Windows.Input.Key.Down && currentIndex == listBox.Items.Count - 1)
        {
            targetIndex = 0;
        }

        if (targetIndex < 0)
        {
            return;
        }

        // Scrolling and a forced layout pass make a virtualized list realize the target container,
        // so ContainerFromIndex can find it below.
        listBox.SelectedIndex = targetIndex;
        listBox.ScrollIntoView(listBox.Items[targetIndex]);
        listBox.UpdateLayout();
        // Focus is deferred at Input priority until container generation settles; if the container
        // is still not realized, focus is not moved.
        listBox.Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                if (listBox.ItemContainerGenerator.ContainerFromIndex(targetIndex) is
                    System.Windows.Controls.ListBoxItem item)
                {
                    item.Focus();
                    System.Windows.Input.Keyboard.Focus(item);
                }
            }),
            System.Windows.Threading.DispatcherPriority.Input);
        // Marking the event handled stops the default navigation from moving the selection again.
        e.Handled = true;
    }

    /// <summary>
    /// Any exception yields false, which makes OnStartup show the activation window instead of
    /// failing.
    /// </summary>
    private static async Task<bool> HasConfiguredActivePlaylistAsync()
    {
        try
        {
            var profiles = Services.GetRequiredService<IProfileService>();
            var activeId = await profiles.GetActiveProfileIdAsync();
            if (activeId == null) return false;

            var profile = await profiles.GetProfileAsync(activeId.Value);
            // A profile that exists but has no PlaylistSource counts as not configured.
            return profile?.PlaylistSource != null;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Could not read active playlist during startup");
            return false;
        }
    }

    private async Task GuardActivationAsync()
    {
        if (_checkingActivation) return;
        _checkingActivation = true;
        try
        {
            // The activation service is contacted only when the 15-minute interval has passed;
            // otherwise only the cached entitlement is evaluated below.
            if (DateTimeOffset.UtcNow >= _nextActivationCheck)
            {
                try
                {
                    await EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.CheckAsync();
                }
                catch (Exception ex)
                {
                    // The failure is only logged, so the previously held Current is still judged
                    // by its own expiry below.
                    CrashLogger.Log(ex, "Activation refresh failed; checking existing entitlement expiry");
                }
                // The interval is reset whether or not the refresh succeeded, so a failing service
                // is retried every 15 minutes rather than on every tick.
                _nextActivationCheck = DateTimeOffset.UtcNow.AddMinutes(15);
            }
            var active =
                EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Current
                    ?.AllowsPlayback(DateTimeOffset.UtcNow) == true;
            if (active) return;

            // On lapse, playback stops and the shell returns home before the dialog appears, so
            // nothing keeps playing behind it.
            Services.GetRequiredService<IPlayerService>().Stop();
            Services.GetRequiredService<MainViewModel>().ShowHomeCommand.Execute(null);
            // ToArray takes a snapshot because closing a window changes Application.Windows during
            // the loop.
            foreach (var window in Windows.Cast<Window>().Where(w => w != MainWindow).ToArray())
                window.Close();
            // The dialog is owned by the main window, so it stays on top of it and blocks it.
            var activation = new ActivationWindow(Services.GetRequiredService<SettingsViewModel>())
            {
                Owner = MainWindow
            };
            var activated = activation.ShowDialog();
            if (activated != true)
            {
                Shutdown();
                return;
            }
            // After a successful reactivation the playlist is reloaded before the user continues.
            Services.GetRequiredService<MainViewModel>().ReloadPlaylistCommand.Execute(null);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Activation recheck failed");
        }
        finally
        {
            // The guard is cleared in finally, so an exception or an early return never stops
            // later checks.
            _checkingActivation = false;
        }
    }

    private static async Task ApplyThemeAndAccentOnStartupAsync()
    {
        try
        {
            var settingsService = Services.GetRequiredService<ISettingsService>();
            // Missing settings fall back to AppSettings defaults, so the preference setup below
            // always runs with values.
            var app = await settingsService.LoadAppSettingsAsync().ConfigureAwait(true) ?? new AppSettings();
            ThemeManager.ApplyTheme(app.Theme);
            ThemeManager.ApplyAccent(app.Accent);
            GeneralPreferences.Configure(
                app.HomeCardTheme,
                app.ColorThemeId,
                app.AppBackground,
                app.BackgroundIntensity,
                app.LanguageCode,
                app.Use24Hour);

            // This call comes after GeneralPreferences.Configure and is driven by the same
            // ColorThemeId.
            ThemeManager.ApplyBumPlayerThemeSeed(app.ColorThemeId);
            PlaybackPreferences.AspectMode = app.AspectMode;
            PlaybackPreferences.StreamFormat = app.StreamFormat;
            PlaybackPreferences.ExternalPlayersEnabled = app.ExternalPlayersEnabled;
            PlaybackPreferences.AskExternalPlayer = app.AskExternalPlayer;
            // A null player path is stored as an empty string.
            PlaybackPreferences.ExternalPlayerPath = app.ExternalPlayerPath ?? "";
            CategoryPreferences.Configure(app.HiddenCategories, app.LockedCategories);

            ParentalPreferences.Configure(
                app.ParentalEnabled,
                app.ParentalPinSalt,
                app.ParentalPinHash);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ApplyThemeAndAccentOnStartupAsync failed");
        }
    }

    /// <summary>
    /// Services and most view models are singletons that keep their state for the whole run;
    /// SettingsViewModel and the other transients are created again on each resolve, so each
    /// ActivationWindow gets a fresh instance.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IStorageService, JsonStorageService>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<IProfileContextService, ProfileContextService>();
        services.AddSingleton<ISettingsService, SettingsStorageService>();
        services.AddSingleton<M3UParser>();
        services.AddSingleton<IPlaylistLoaderService, PlaylistLoaderService>();
        services.AddSingleton<IPlaylistContextService, PlaylistContextService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IPlayerService, PlayerService>();
        services.AddSingleton<IEpgService, EVSAREL.Infrastructure.Epg.XmlTvEpgService>();
        // A single HttpClient instance is registered and shared by every consumer that takes
        // HttpClient.
        services.AddSingleton(new HttpClient());
        services.AddSingleton<ITmdbService, TmdbService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<LiveViewModel>();
        services.AddSingleton<GuideViewModel>();
        services.AddSingleton<CatchUpViewModel>();
        services.AddSingleton<RadioLiveViewModel>();
        services.AddSingleton<VodViewModel>();
        services.AddSingleton<SeriesViewModel>();
        services.AddSingleton<FavoritesViewModel>();
        services.AddSingleton<RecordingsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SettingsHomeViewModel>();
        services.AddTransient<EpgSettingsViewModel>();
        services.AddTransient<ProfileSelectionViewModel>();
        services.AddSingleton<PlayerOverlayViewModel>();
        services.AddSingleton<ClockViewModel>();
        services.AddSingleton<EVSAREL.Presentation.Views.Shell.MainWindow>();
    }
}

/// <summary>
/// Writes unhandled exceptions to %LOCALAPPDATA%\EVSAREL\logs\crash.log so we can
/// diagnose why the app closes silently.
/// </summary>
internal static class CrashLogger
{
    /// <summary>
    /// Serializes appends, because the global handlers can fire on several threads at once.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Each access creates the directory if it is absent, so writes succeed after the folder is
    /// deleted.
    /// </summary>
    private static string LogPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVSAREL", "logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "crash.log");
        }
    }

    /// <summary>
    /// Covers three sources: exceptions on any thread, faulted tasks never awaited, and exceptions
    /// on the WPF dispatcher.
    /// </summary>
    public static void HookGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject may not be an Exception, so it is replaced with a generic one; the
            // empty catch keeps a failed log write from raising inside the handler.
            try { Log(args.ExceptionObject as Exception ?? new Exception("Unknown UnhandledException"), "AppDomain.CurrentDomain.UnhandledException"); } catch { }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try
            {
                Log(args.Exception, "TaskScheduler.UnobservedTaskException");
                // Marking the exception as observed keeps the runtime from escalating it.
                args.SetObserved();
            }
            catch { }
        };

        // Application.Current exists here because the method is called from OnStartup.
        if (Application.Current != null)
        {
            Application.Current.DispatcherUnhandledException += (_, args) =>
            {
                try
                {
                    Log(args.Exception, "Application.DispatcherUnhandledException");
                    // Handled = true keeps the app running after a UI-thread exception; the
                    // message box then shows the log path to the user.
                    args.Handled = true;
                    MessageBox.Show(
                        "Aplikacija je uhvatila grešku umesto da se zatvori.\n\n"
                        + "Log je snimljen u:\n"
                        + LogPath
                        + "\n\nPošalji mi sadržaj crash.log.",
                        "ACA DK - Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }
            };
        }
    }

    /// <summary>
    /// Log itself does not catch I/O errors, so callers outside the global handlers receive them;
    /// each entry holds a separator, a local timestamp, the context and ex.ToString(), which
    /// includes the stack trace and inner exceptions.
    /// </summary>
    public static void Log(Exception ex, string context)
    {
        lock (_lock)
        {
            var sb = new StringBuilder();
            sb.AppendLine("==================================================");
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.AppendLine("Context: " + context);
            sb.AppendLine(ex.ToString());
            sb.AppendLine();

            File.AppendAllText(LogPath, sb.ToString());
        }
    }
}
