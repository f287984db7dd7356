using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using EVSAREL.Presentation.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace EVSAREL.Presentation.Views.Player
{
    /// <summary>
    /// Shows ONE stream in a full-window LibVLC view.
    /// </summary>
    public partial class MultiScreenMaximizedWindow : Window
    {
        private readonly LibVLC _vlc;
        private readonly MediaPlayer _mp;
        private readonly VideoView _view;

        private Media? _media;
        private string? _currentUrl;

        private bool _allowHardClose;

        /// <summary>
        /// Raised when the user wants to return to the 2x2 grid.
        /// </summary>
        public event Action? RestoreRequested;

        public MultiScreenMaximizedWindow()
        {
            InitializeComponent();

            // Initialize LibVLC here (own instance)
            LibVLCSharp.Shared.Core.Initialize();

            // This window has its own LibVLC instance, released only in DisposeHard.
            _vlc = new LibVLC("--no-sub-autodetect-file");
            _mp = new MediaPlayer(_vlc)
            {
                EnableHardwareDecoding = true
            };

            try
            {
                // Scale 0 and a null aspect ratio ask VLC to fit the video to the surface;
                // failures are tolerated because support varies by version.
                _mp.Scale = 0f;
                _mp.AspectRatio = null;
            }
            catch
            {
                // ignore - support depends on libvlc/libvlcsharp version
            }

            _view = new VideoView
            {
                MediaPlayer = _mp,

                // Fill the window instead of letterboxing.
                // We then enforce the actual picture behiavour via VLC APIs
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };

            // VideoView can be odd alongside WPF window chrome; keep it non-hit-testable
            // so the surrounding elements get the clicks.
            _view.IsHitTestVisible = false;

            VideoHost.Children.Clear();
            VideoHost.Children.Add(_view);

            // Re-apply picture mode when the window is actually on-screen,
            // and whenever the host gets resized by the user
            Loaded += (_, __) => ApplyPictureMode();
            SizeChanged += (_, __) => ApplyPictureMode();
        }

        public void PlayVideo(string url, string title)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PlayVideo(url, title));
                return;
            }

            TitleText.Text = title;

            if (string.IsNullOrWhiteSpace(url))
            {
                PauseAndMute();
                return;
            }

            // Same URL (case-insensitive) only resumes playback, avoiding a reconnect to the
            // stream.
            if (string.Equals(_currentUrl, url, StringComparison.OrdinalIgnoreCase))
            {
                TrySetPause(false);
                return;
            }

            try
            {
                // Pause before disposing the old media so the player is not reading it while it is
                // released.
                TrySetPause(true);

                try { _media?.Dispose(); } catch { }
                _media = null;
                _currentUrl = null;

                // A malformed URL throws here; the catch below then silences the player and, with
                // _currentUrl cleared, the next call opens its URL anew.
                _media = new Media(_vlc, new Uri(url));
                _mp.Play(_media);

                // Ensure we are in a "no zoom" mode after the surface is bound to the window
                ApplyPictureMode();

                _currentUrl = url;
            }
            catch
            {
                PauseAndMute();
            }
        }

        private void ApplyPictureMode()
        {
            try
            {
                // Sizes are floored at 1 because the host reports 0 before layout.
                VideoPictureMode.Apply(_mp,
                    Math.Max(1, VideoHost.ActualWidth),
                    Math.Max(1, VideoHost.ActualHeight));
            }
            catch
            {
                // ignore - support depends on libvlc/libvlcsharp version
            }
        }

        public void SetAudio(int volume, bool muted)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetAudio(volume, muted));
                return;
            }

            volume = Math.Clamp(volume, 0, 100);

            // Volume 0 counts as muted; otherwise volume is at least 1, so e.g. 150 becomes 100
            // and 0 with muted false mutes.
            var shouldMute = muted || volume <= 0;

            // IMPORTANT: set Mute, and also force volume to 0 as a safety net
            try { _mp.Mute = shouldMute; } catch { }
            try { _mp.Volume = shouldMute ? 0 : Math.Max(1, volume); } catch { }
        }
        public void PauseAndMute()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(PauseAndMute);
                return;
            }

            // Force Silence
            try { _mp.Mute = true; _mp.Volume = 0; } catch { }

            TrySetPause(true);
        }

        /// <summary>
        /// Falls back to Pause/Play if SetPause throws.
        /// </summary>
        private void TrySetPause(bool pause)
        {
            try
            {
                _mp.SetPause(pause);
            }
            catch
            {
                try
                {
                    if (pause) _mp.Pause();
                    else _mp.Play();
                }
                catch
                {
                    // ignore
                }
            }
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            RestoreRequested?.Invoke();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                RestoreRequested?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Normal close (title bar, Alt+F4) only hides back to the grid via RestoreRequested; the
        /// window is truly closed only after DisposeHard sets the flag.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_allowHardClose)
            {
                base.OnClosing(e);
                return;
            }

            e.Cancel = true;
            RestoreRequested?.Invoke();
        }

        /// <summary>
        /// Closes the window for good and releases the player.
        /// </summary>
        public void DisposeHard()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DisposeHard);
                return;
            }

            // Must be set before Close(), or OnClosing would cancel it.
            _allowHardClose = true;

            try { PauseAndMute(); } catch { }

            try { Close(); } catch { }

            // The view is detached from the player before disposal, and media and player go before
            // the LibVLC instance they were created from.
            try { _view.MediaPlayer = null; } catch { }
            try { _view.Dispose(); } catch { }
            try { _media?.Dispose(); } catch { }
            _media = null;

            try { _mp.Dispose(); } catch { }
            try { _vlc.Dispose(); } catch { }
        }
    }
}
