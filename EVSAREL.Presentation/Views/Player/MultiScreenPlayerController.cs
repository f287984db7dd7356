using System.Collections.Generic;
using System.Windows;
using EVSAREL.Presentation.ViewModels.Live;

namespace EVSAREL.Presentation.Views.Player
{
    /// <summary>
    /// Keeps a single multi-screen player window so that opening it again
    /// reuses the existing window rather than spawning duplicates.
    /// </summary>
    public static class MultiScreenPlayerController
    {
        private static MultiScreenPlayerWindow? _window;

        public static void Open(List<LiveViewModel.ChannelItem> channels)
        {
            // Drop a stale reference if the window is not in a usable state
            if (_window != null)
            {
                // A window that was closed or hidden is discarded and recreated rather than
                // reused.
                if (!_window.IsLoaded || _window.Visibility != Visibility.Visible)
                {
                    try { _window.Close(); } catch { }
                    _window = null;
                }
            }

            // Create once
            if (_window == null)
            {
                _window = new MultiScreenPlayerWindow(channels);
                // Owner may be null when there is no application or main window; the window then
                // opens unowned.
                _window.Owner = Application.Current?.MainWindow;
                _window.Show();
                return;
            }

            // Reuse + refresh channels
            _window.UpdateChannels(channels);

            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;

            _window.Activate();
        }

        public static void Close()
        {
            try
            {
                _window?.Close();
            }
            catch
            {
                // ignore
            }
            finally
            {
                // The reference is cleared even if Close throws, so the next Open creates a new
                // window.
                _window = null;
            }
        }
    }
}
