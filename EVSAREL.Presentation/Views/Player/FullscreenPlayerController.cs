/*
 * Shows a LibVLC media player in a fullscreen window and replaces any window it already has,
 * keeping all state in static fields that are changed only inside Dispatcher.Invoke calls on the
 * UI thread. Open closes the old window first and marks that close as a replacement so the old
 * window's Closed handler skips teardown. It then resolves an EPG channel id, records the player,
 * the preserve flag and the close callback, wires the channel and close-all events, and shows the
 * window. When the window closes by itself or asks to close everything, the current player is
 * stopped and its media disposed, unless the caller asked to preserve it.
 */
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Profiles;
using EVSAREL.Presentation.Services;
using LibVLCSharp.Shared;
using System;
using System.Windows;

namespace EVSAREL.Presentation.Views.Player
{
    public static class FullscreenPlayerController
    {
        /// <summary>
        /// The window currently shown, or null when none is open; the Closed handler and the
        /// close-all handler reset it.
        /// </summary>
        private static FullscreenPlayerWindow? _window;
        /// <summary>
        /// The exact delegates subscribed to the window's channel events, kept so the same
        /// instances can be unsubscribed later.
        /// </summary>
        private static Action? _attachedNext;
        private static Action? _attachedPrev;
        /// <summary>
        /// The player whose media is stopped and disposed on teardown; it is set to null once that
        /// has run.
        /// </summary>
        private static LibVLCSharp.Shared.MediaPlayer? _currentMp;

        /// <summary>
        /// True only while Open is closing an old window, so that window's Closed handler skips
        /// teardown; the handler consumes the flag.
        /// </summary>
        private static bool _isReplacingWindow;
        private static bool _preservePlayerOnClose;
        private static Action? _closedCallback;

        /// <summary>
        /// Calls the full overload with no EPG, no preservation and no close callback; the later
        /// optional parameters keep their defaults.
        /// </summary>
        public static void Open(LibVLCSharp.Shared.MediaPlayer mediaPlayer,
            Action? onChannelNext = null, Action? onChannelPrev = null)
        {
            Open(mediaPlayer, null, null, null, onChannelNext, onChannelPrev, false, null);
        }

        public static void Open(LibVLCSharp.Shared.MediaPlayer mediaPlayer,
            IEpgService? epg, string? epgChannelId, string? channelName,
            Action? onChannelNext = null, Action? onChannelPrev = null,
            bool preservePlayerOnClose = false,
            Action? onClosed = null,
            // Öppna direkt i äkta helskärm (samma LibVLC-yta).
            bool startTrueFullscreen = false,
            bool closeOnEscape = false,
            // Kontexten som historik/senast-sedd sparas med (live TV / radio).
            WatchEntry? history = null)
        {
            // A null player is ignored silently, and no window is opened.
            if (mediaPlayer == null)
                return;

            // Invoke is synchronous, so a caller on a background thread waits until the window is
            // shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // When the same player is reopened it must survive the old window closing, so
                    // it is only stopped for a different player that the old window was not told
                    // to keep.
                    bool sameMedia = ReferenceEquals(_currentMp, mediaPlayer);

                    // If closing the old window throws, the flag is cleared so the new window's
                    // Closed handler does not mistake its own close for a replacement.
                    try
                    {
                        if (_window != null)
                        {
                            _isReplacingWindow = true;
                            _window.RequestCloseAll -= OnWindowRequestCloseAll;

                            if (_attachedNext != null) _window.RequestChannelNext -= _attachedNext;
                            if (_attachedPrev != null) _window.RequestChannelPrev -= _attachedPrev;
                            _attachedNext = null;
                            _attachedPrev = null;

                            // The check uses the previous call's preserve flag, because the new
                            // value is assigned only later.
                            if (!sameMedia && !_preservePlayerOnClose)
                                StopAndDisposeCurrentPlayer();

                            _window.Close();
                            _window = null;
                        }
                    }
                    catch
                    {
                        _isReplacingWindow = false;
                    }

                    string? resolvedEpgId = null;
                    try
                    {
                        // Falls back to the trimmed raw id when the EPG is not ready, resolution
                        // returns blank or resolution throws; for example, "  abc  " becomes
                        // "abc".
                        if (epg != null && epg.IsReady)
                        {
                            resolvedEpgId = epg.ResolveChannelId(epgChannelId, channelName);
                            if (string.IsNullOrWhiteSpace(resolvedEpgId))
                                resolvedEpgId = epgChannelId?.Trim();
                        }
                        else
                        {
                            resolvedEpgId = epgChannelId?.Trim();
                        }
                    }
                    catch
                    {
                        resolvedEpgId = epgChannelId?.Trim();
                    }

                    // The old window's Closed handler clears these shared fields and fires the
                    // previous callback, so they are set only after any old window has been
                    // closed.
                    _currentMp = mediaPlayer;
                    _preservePlayerOnClose = preservePlayerOnClose;
                    _closedCallback = onClosed;

                    _window = new FullscreenPlayerWindow(mediaPlayer, channelName ?? "BumPlayer", "", history)
                    {
                        StartInTrueFullscreen = preservePlayerOnClose || startTrueFullscreen,
                        ReturnToPreviewOnEscape = preservePlayerOnClose || closeOnEscape
                    };

                    try { _window.SetEpgContext(epg, resolvedEpgId, channelName); } catch { }

                    _attachedNext = onChannelNext;
                    _attachedPrev = onChannelPrev;

                    if (_attachedNext != null) _window.RequestChannelNext += _attachedNext;
                    if (_attachedPrev != null) _window.RequestChannelPrev += _attachedPrev;

                    _window.RequestCloseAll += OnWindowRequestCloseAll;

                    _window.Closed += (_, __) =>
                    {
                        try
                        {
                            // A replacement close only consumes the flag, because Open has already
                            // decided whether to stop the player.
                            if (_isReplacingWindow)
                            {
                                _isReplacingWindow = false;
                            }
                            else
                            {
                                try { _window?.DetachPlayerSurface(); } catch { }

                                if (!_preservePlayerOnClose)
                                    StopAndDisposeCurrentPlayer();
                            }
                        }
                        catch { }

                        _window = null;
                        _attachedNext = null;
                        _attachedPrev = null;

                        // The callback is read and cleared before it is invoked, so a callback
                        // that calls Open again keeps the new callback it installs.
                        var closed = _closedCallback;
                        _closedCallback = null;
                        _preservePlayerOnClose = false;

                        try { closed?.Invoke(); } catch { }
                    };

                    _window.Show();
                    _window.Activate();
                    _window.Focus();
                }
                catch
                {
                    _isReplacingWindow = false;
                }
            });
        }

        /// <summary>
        /// The window's own close-all request: it unhooks the events, detaches the video surface,
        /// stops the player unless it is preserved, and closes the window.
        /// </summary>
        private static void OnWindowRequestCloseAll()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_window != null)
                    {
                        _window.RequestCloseAll -= OnWindowRequestCloseAll;

                        if (_attachedNext != null) _window.RequestChannelNext -= _attachedNext;
                        if (_attachedPrev != null) _window.RequestChannelPrev -= _attachedPrev;
                        _attachedNext = null;
                        _attachedPrev = null;

                        // Clearing the flag makes the following Closed event take the normal-close
                        // branch rather than the replacement branch.
                        _isReplacingWindow = false;

                        try { _window.DetachPlayerSurface(); } catch { }

                        if (!_preservePlayerOnClose)
                            StopAndDisposeCurrentPlayer();

                        _window.Close();
                        _window = null;
                    }
                    else
                    {
                        // With no window open, any remembered player is still stopped, even if it
                        // was marked as preserved.
                        StopAndDisposeCurrentPlayer();
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Each step has its own catch, so a failing Stop or media disposal still lets the field be
        /// cleared.
        /// </summary>
        private static void StopAndDisposeCurrentPlayer()
        {
            try
            {
                if (_currentMp == null)
                    return;

                try { _currentMp.Stop(); } catch { }

                try
                {
                    var media = _currentMp.Media;
                    if (media != null)
                    {
                        // The media is detached from the player before it is disposed, so the
                        // player holds no reference to a disposed media.
                        _currentMp.Media = null;
                        media.Dispose();
                    }
                }
                catch { }

                _currentMp = null;
            }
            catch { }
        }
    }
}
