using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Presentation.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace EVSAREL.Presentation.Views.Player
{
    /// <summary>
    /// The fullscreen player that FullscreenPlayerController opens. The controller owns the
    /// MediaPlayer: this window only shows it, drives play/pause/mute/seek and never disposes it.
    /// </summary>
    public partial class FullscreenPlayerWindow : Window
    {
        private readonly LibVLCSharp.Shared.MediaPlayer _mp;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        private WatchEntry? _history;
        private IEpgService? _epg;
        private string? _epgChannelId;
        private int _ticks;
        private bool _resumeDone;
        private bool _finalSaveDone;
        private bool _seeking;
        private bool _isTrueFullscreen;

        public bool StartInTrueFullscreen { get; set; }
        public bool ReturnToPreviewOnEscape { get; set; }

        public event Action? RequestChannelNext;
        public event Action? RequestChannelPrev;
        public event Action? RequestCloseAll;

        public FullscreenPlayerWindow(LibVLCSharp.Shared.MediaPlayer mediaPlayer, string title, string subtitle, WatchEntry? history)
        {
            InitializeComponent();

            _mp = mediaPlayer;
            _history = history;
            Title = string.IsNullOrWhiteSpace(title) ? "BumPlayer" : title;
            TitleText.Text = Title;
            SubtitleText.Text = subtitle ?? "";
            SubtitleText.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;

            Video.MediaPlayer = _mp;

            // LibVLC raises its events on its own threads, so the handlers hop to the dispatcher.
            _mp.Playing += OnMediaPlaying;
            _mp.EndReached += OnMediaEndReached;

            _timer.Tick += Timer_Tick;
            _timer.Start();

            // The media is often already playing when the window opens, so resume is tried once
            // the window is up as well as on the Playing event.
            Loaded += (_, __) => { if (_mp.IsPlaying) TryResume(); UpdateControls(); ApplyPictureMode(); };
            // Any resize reapplies the picture mode (the Player & Stream setting) to the new size.
            SizeChanged += (_, __) => ApplyPictureMode();
        }

        private void ApplyPictureMode()
        {
            // ActualWidth and ActualHeight are 0 before the first layout pass, hence the floor of 1.
            try { VideoPictureMode.Apply(_mp, Math.Max(1d, Video.ActualWidth), Math.Max(1d, Video.ActualHeight)); } catch { }
        }

        public void SetEpgContext(IEpgService? epg, string? epgChannelId, string? channelName)
        {
            _epg = epg;
            // channelName is not shown again: the controller already passes it as the title.
            _epgChannelId = string.IsNullOrWhiteSpace(epgChannelId) ? null : epgChannelId.Trim();
            _ = RefreshEpgAsync();
        }

        /// <summary>
        /// The controller calls this before it stops the player, so the last progress is saved
        /// here while the player still knows its position.
        /// </summary>
        public void DetachPlayerSurface()
        {
            SaveProgress(final: true);
            Video.MediaPlayer = null;
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            if (StartInTrueFullscreen)
                SetTrueFullscreen(true);
        }

        private void SetTrueFullscreen(bool on)
        {
            _isTrueFullscreen = on;
            // The state goes through Normal first so a maximised window re-maximises over the
            // taskbar once borderless.
            WindowState = WindowState.Normal;
            WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            ResizeMode = on ? ResizeMode.NoResize : ResizeMode.CanResize;
            if (on) WindowState = WindowState.Maximized;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.PageUp: case Key.Up: RequestChannelNext?.Invoke(); break;
                case Key.PageDown: case Key.Down: RequestChannelPrev?.Invoke(); break;
                case Key.Space: TogglePause(); break;
                case Key.M: ToggleMute(); break;
                case Key.Escape:
                    if (ReturnToPreviewOnEscape) Close();
                    else if (_isTrueFullscreen) SetTrueFullscreen(false);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The controller handles close-all (it detaches, which saves the final progress, then
            // stops and closes); without a listener the window just closes, saving on closing.
            if (RequestCloseAll != null) RequestCloseAll.Invoke();
            else Close();
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePause();

        private void Mute_Click(object sender, RoutedEventArgs e) => ToggleMute();

        private void TogglePause()
        {
            try { _mp.SetPause(_mp.IsPlaying); } catch { }
            UpdateControls();
        }

        private void ToggleMute()
        {
            // PlayerService owns mute and volume: it saves them and re-applies them on every Playing.
            try
            {
                var player = ServiceLocator.Current.GetRequiredService<IPlayerService>();
                player.SetMute(!player.GetMute());
            }
            catch { }
            UpdateControls();
        }

        private void Timeline_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _seeking = true;

        private void Timeline_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _seeking = false;
            try { if (_mp.IsSeekable) _mp.Time = (long)Timeline.Value; } catch { }
        }

        private void OnMediaPlaying(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(new Action(TryResume));

        private void OnMediaEndReached(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(new Action(() => SaveProgress(final: false, ended: true)));

        private void TryResume()
        {
            if (_resumeDone || _history == null) return;
            _resumeDone = true;
            try { if (_history.CanResume) _mp.Time = _history.PositionMs; } catch { }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            _ticks++;
            UpdateControls();
            // Progress is saved every 10 s while playing; the guide is refreshed every 30 s.
            if (_ticks % 10 == 0 && _mp.IsPlaying) SaveProgress(final: false);
            if (_ticks % 30 == 0) _ = RefreshEpgAsync();
        }

        private void UpdateControls()
        {
            try
            {
                long length = _mp.Length, time = _mp.Time;
                PlayPauseButton.Content = _mp.IsPlaying ? "Pause" : "Play";
                MuteButton.Content = _mp.Mute ? "Unmute" : "Mute";
                // Live streams have no length, so the timeline stays disabled for them.
                Timeline.IsEnabled = length > 0;
                if (length > 0 && !_seeking)
                {
                    Timeline.Maximum = length;
                    Timeline.Value = Math.Clamp(time, 0, length);
                }
                TimeText.Text = length > 0
                    ? $"{TimeSpan.FromMilliseconds(Math.Max(time, 0)):hh\\:mm\\:ss} / {TimeSpan.FromMilliseconds(length):hh\\:mm\\:ss}"
                    : "";
            }
            catch { }
        }

        /// <summary>
        /// Saves the history entry's position, duration and watched flag. A final save happens
        /// once (DetachPlayerSurface or closing, whichever comes first) and is
        /// skipped when the player no longer reports a position (already stopped).
        /// </summary>
        private void SaveProgress(bool final, bool ended = false)
        {
            if (_history == null || (final && _finalSaveDone)) return;
            try
            {
                long time = _mp.Time, length = _mp.Length;
                if (ended && length > 0) time = length;
                if (time < 0) return;
                if (final) _finalSaveDone = true;
                if (length < 0) length = 0;
                // Rule: an entry counts as watched once 95% of a known duration has played.
                bool watched = _history.Watched || (length > 0 && time >= length * 95 / 100);
                _history = _history with { PositionMs = time, DurationMs = length, Watched = watched };
                WatchHistoryStore.Save(_history);
            }
            catch { }
        }

        private async Task RefreshEpgAsync()
        {
            var epg = _epg;
            var id = _epgChannelId;
            if (epg == null || id == null || !epg.IsReady)
            {
                NowNextText.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                var (now, next) = await epg.GetNowNextAsync(id, DateTimeOffset.Now);
                var text = (now != null ? "Now: " + now.Title : "")
                    + (now != null && next != null ? "   " : "")
                    + (next != null ? "Next: " + next.Title : "");
                NowNextText.Text = text;
                NowNextText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            SaveProgress(final: true);
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            try { _mp.Playing -= OnMediaPlaying; _mp.EndReached -= OnMediaEndReached; } catch { }
            base.OnClosed(e);
        }
    }
}
