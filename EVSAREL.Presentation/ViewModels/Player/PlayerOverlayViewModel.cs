/*
 * Backs the player overlay. It opens a stream URL either in a configured external program or in
 * the shared player service, then shows a fullscreen view over that service's media player.
 * OpenSingle can attach a per-profile watch-history entry and ask whether to resume, while
 * OpenFromLive clamps an index into a live list and plays that entry. Both set IsOpen and
 * IsMaximized before playback and raise NowPlayingUrlChanged afterwards with the untrimmed URL.
 * Player calls go through Safe, so exceptions from the service are swallowed instead of reaching
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Settings;
using LibVLCSharp.Shared;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.Views.Player;

namespace EVSAREL.Presentation.ViewModels.Player
{
    public sealed class PlayerOverlayViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Minimal entry for OpenFromLive; only Url is read here.
        /// </summary>
        public sealed class LiveItem
        {
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
        }

        private readonly IPlayerService _player;
        private readonly IProfileContextService _profiles;
        private bool _isOpen;
        private bool _isMaximized;
        public event Action<string> NowPlayingUrlChanged;

        public PlayerOverlayViewModel(IPlayerService player, IProfileContextService profiles)
        {
            _player = player ?? throw new ArgumentNullException(nameof(player));

            // Unlike the player, profiles is stored without a null check. Only the remember path
            // of OpenSingle reads it.
            _profiles = profiles;
            CloseCommand = new RelayCommand(_ => IsOpen = false);
            TogglePauseCommand = new RelayCommand(_ => Safe(() => _player.TogglePause()));
            StopCommand = new RelayCommand(_ => Safe(() => _player.Stop()));
            // Mute is toggled by reading the current state and writing its inverse.
            ToggleMuteCommand = new RelayCommand(_ => Safe(() => _player.SetMute(!_player.GetMute())));
            // Seeking and playlist navigation are not offered here - no-ops keep the UI bindings safe.
            SeekBackwardCommand = new RelayCommand(_ => { }, _ => false);
            SeekForwardCommand = new RelayCommand(_ => { }, _ => false);
            PrevCommand = new RelayCommand(_ => { }, _ => false);
            NextCommand = new RelayCommand(_ => { }, _ => false);
            ToggleMaximizeCommand = new RelayCommand(_ => IsMaximized = !IsMaximized);
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                OnPropertyChanged();
            }
        }

        public bool IsMaximized
        {
            get => _isMaximized;
            set
            {
                if (_isMaximized == value) return;
                _isMaximized = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Constant false, matching the disabled seek commands.
        /// </summary>
        public bool CanSeek => false;

        public void NotifyUserActivity()
        {
            // No-op: mouse/keyboard timers may call this in the presenter.
        }

        /// <summary>
        /// The external player takes precedence: when it launches, nothing plays internally and no
        /// history is touched. A blank url returns at once and leaves the overlay state unchanged.
        /// </summary>
        public void OpenSingle(string title, string url, bool remember = false, bool restart = false)
        {
            if (string.IsNullOrWhiteSpace(url)) return;

            IsOpen = true;
            IsMaximized = true;
            if (TryOpenExternal(title, url.Trim()))
            {
                NowPlayingUrlChanged?.Invoke(url);
                return;
            }
            // history stays null when remember is off, there is no active profile, or the lookup
            // throws; the fullscreen view then opens without resume data.
            WatchEntry history = null;
            if (remember)
            {
                var profileId = _profiles.ActiveProfileId;
                if (profileId.HasValue)
                    try
                    {
                        history = WatchHistoryStore.FindOrCreate(profileId.Value, url.Trim(), title);

                        // Yes resumes, No restarts, and Cancel returns before anything plays,
                        // leaving IsOpen and IsMaximized true. The prompt is skipped when a
                        // restart was already requested or the entry can't resume. Example:
                        // PositionMs 3723000 is shown as 01:02:03.
                        if (!restart && history.CanResume)
                        {
                            var answer = MessageBox.Show(
                                $"Continue {title} from {TimeSpan.FromMilliseconds(history.PositionMs):hh\\:mm\\:ss}?\nChoose No to start again.",
                                "Continue Watching", MessageBoxButton.YesNoCancel);
                            if (answer == MessageBoxResult.Cancel) return;
                            restart = answer == MessageBoxResult.No;
                        }

                        // A restart, or an entry already marked watched, is replaced by a copy
                        // with position 0 and the watched flag cleared. The object returned by
                        // FindOrCreate is not itself changed here.
                        if (restart || history.Watched)
                            history = history with { PositionMs = 0, Watched = false };
                    }
                    catch
                    {
                        // VOD may legitimately have no stable stream id; playback must still work.
                    }
            }

            Safe(() => _player.Play(url.Trim()));
            OpenFullscreenFromPlayerService(title, history);
            NowPlayingUrlChanged?.Invoke(url);
        }

        /// <summary>
        /// Out-of-range indices are clamped, not rejected: -3 becomes 0, and 10 on a four-item list
        /// becomes 3. An entry with a blank URL stops before the overlay opens. This path uses
        /// neither the external player nor history.
        /// </summary>
        public void OpenFromLive(IList<LiveItem> items, int index)
        {
            if (items == null || items.Count == 0) return;

            if (index < 0) index = 0;
            if (index >= items.Count) index = items.Count - 1;

            var url = items[index].Url ?? "";
            if (string.IsNullOrWhiteSpace(url)) return;

            IsOpen = true;
            IsMaximized = true;
            Safe(() => _player.Play(url.Trim()));
            OpenFullscreenFromPlayerService();
            NowPlayingUrlChanged?.Invoke(url);
        }

        public ICommand CloseCommand { get; }
        public ICommand TogglePauseCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand ToggleMuteCommand { get; }
        public ICommand SeekBackwardCommand { get; }
        public ICommand SeekForwardCommand { get; }
        public ICommand ToggleMaximizeCommand { get; }
        public ICommand PrevCommand { get; }
        public ICommand NextCommand { get; }

        /// <summary>
        /// Returns true only when external players are enabled, the configured path exists, the
        /// user did not decline the optional prompt, and the process started. Any exception counts
        /// as false, so the caller falls back to the internal player.
        /// </summary>
        private static bool TryOpenExternal(string title, string url)
        {
            try
            {
                if (!PlaybackPreferences.ExternalPlayersEnabled) return false;
                var path = PlaybackPreferences.ExternalPlayerPath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                if (PlaybackPreferences.AskExternalPlayer &&
                    System.Windows.MessageBox.Show($"Open \"{title}\" in the configured external player?", "BumPlayer",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return false;
                Process.Start(new ProcessStartInfo { FileName = path, Arguments = QuoteArgument(url), UseShellExecute = false });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes embedded quotes, so it reaches
        /// the external program as one argument. Example: x"y becomes "x\"y".
        /// </summary>
        private static string QuoteArgument(string value) => "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// Reads a public property named MediaPlayer from the service's runtime type by reflection.
        /// If that property is missing, null or not a LibVLCSharp MediaPlayer, no fullscreen view
        /// opens and playback continues without it.
        /// </summary>
        private void OpenFullscreenFromPlayerService(string title = null, WatchEntry history = null)
        {
            try
            {
                var prop = _player.GetType().GetProperty("MediaPlayer");
                var mediaPlayer = prop?.GetValue(_player) as MediaPlayer;
                if (mediaPlayer != null)
                    FullscreenPlayerController.Open(mediaPlayer, null, null, title, null, null, false, null, true, true, history);
            }
            catch
            {
                // Best-effort
            }
        }

        /// <summary>
        /// Swallows every exception, so a failing player call can't break a command or an open
        /// sequence, and the following steps still run.
        /// </summary>
        private static void Safe(Action action)
        {
            try { action(); } catch { /* Ignore */ }
        }

        /// <summary>
        /// The predicate receives the command parameter; with none, the command is always
        /// executable.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _can;

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _can = canExecute;
            }

            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object parameter) => _can?.Invoke(parameter) ?? true;
            public void Execute(object parameter) => _execute(parameter);
            public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
