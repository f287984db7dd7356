/*
 * Wraps one LibVLC media player and keeps its volume and mute setting in a small JSON file under
 * the roaming application-data folder, so the setting outlives the process. Almost every audio
 * read or change first reloads that file, and the state is pushed back onto the player at
 * construction, after each Play, on a schedule of delayed retries and on every Playing event. The
 * lock _gate guards the URL, the two audio fields and nearly every player call. The _disposed flag
 * is read outside the lock so calls made after Dispose return early.
 */
using EVSAREL.Core.Interfaces.Services;
using LibVLCSharp.Shared;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace EVSAREL.Infrastructure.Services
{
    public sealed class PlayerService : IPlayerService, IDisposable
    {
        /// <summary>
        /// Static, so every instance reads and writes the same folder and file.
        /// </summary>
        private static readonly string _audioStateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EVSAREL");

        private static readonly string _audioStatePath = Path.Combine(
            _audioStateDir,
            "player_audio.json");

        /// <summary>
        /// Guards _currentUrl, _lastVolume, _isMuted and the calls into _mediaPlayer made by this
        /// class.
        /// </summary>
        private readonly object _gate = new object();

        private readonly LibVLC _libVlc;
        private readonly MediaPlayer _mediaPlayer;

        /// <summary>
        /// Trimmed URL of the last accepted Play call. It is kept even if playback then fails, and
        /// Dispose sets it to null.
        /// </summary>
        private string _currentUrl;

        /// <summary>
        /// The chosen level from 0 to 100. It is kept while muted, so unmuting can return to it.
        /// </summary>
        private int _lastVolume = 100;
        /// <summary>
        /// 0 while live, 1 after Dispose. It is an int so Interlocked.Exchange can set it and
        /// Volatile.Read can test it without the lock.
        /// </summary>
        private int _disposed;
        private bool _isMuted;

        /// <summary>
        /// Calls made directly on this player go around _gate and are not saved to the audio file.
        /// </summary>
        public MediaPlayer MediaPlayer => _mediaPlayer;

        public string CurrentUrl
        {
            get
            {
                lock (_gate) { return _currentUrl; }
            }
        }

        public PlayerService()
        {
            // The MediaPlayer is built from this LibVLC instance, so LibVLC must exist first and,
            // in Dispose, be released last.
            _libVlc = new LibVLC();
            _mediaPlayer = new MediaPlayer(_libVlc);

            // Sensible defaults
            try { _mediaPlayer.Volume = 100; } catch { }
            try { _mediaPlayer.Mute = false; } catch { }

            // Load persisted state (if any) and enforce it now.
            lock (_gate)
            {
                // Load comes before reapply. With no file, reapply pushes the current fields (100,
                // unmuted) onto the player.
                TryLoadPersistedAudioState_NoLock();
                ReapplyAudioState_NoLock();
            }

            // Enforce the persisted state again once playback starts.
            try
            {
                // The player may reset audio when playback actually starts, so the saved state is
                // re-applied on every Playing event. That happens on the pool: the event's thread
                // must not wait for the lock, whose holder may be waiting in Stop for that thread.
                // By then the player may have been disposed.
                _mediaPlayer.Playing += (_, __) => ThreadPool.QueueUserWorkItem(_ =>
                {
                    lock (_gate)
                    {
                        // Dispose sets the flag before it takes the lock, so work that gets the
                        // lock after Dispose has run sees 1 and leaves the released player alone.
                        if (Volatile.Read(ref _disposed) == 1) return;
                        TryLoadPersistedAudioState_NoLock();
                        ReapplyAudioState_NoLock();
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Does nothing for a null, empty or whitespace URL, or after Dispose. Otherwise it stops
        /// the current stream, opens the URL as a location and reapplies the saved audio at once. A
        /// pool thread then reapplies it four more times, about 120, 340, 690 and 1290 ms later
        /// (sleeps of 120, 220, 350 and 600 ms added up).
        /// </summary>
        public void Play(string streamUrl)
        {
            if (string.IsNullOrWhiteSpace(streamUrl))
                return;

            if (Volatile.Read(ref _disposed) == 1)
                return;

            streamUrl = streamUrl.Trim();

            lock (_gate)
            {
                _currentUrl = streamUrl;

                try
                {
                    TryLoadPersistedAudioState_NoLock();

                    try { _mediaPlayer.Stop(); } catch { }

                    // The Media handle is released when the lock block ends, after Play has
                    // already been given it.
                    using var media = new Media(_libVlc, streamUrl, FromType.FromLocation);
                    _mediaPlayer.Play(media);

                    ReapplyAudioState_NoLock();

                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(120);
                            lock (_gate)
                            {
                                TryLoadPersistedAudioState_NoLock();
                                ReapplyAudioState_NoLock();
                            }

                            System.Threading.Thread.Sleep(220);
                            lock (_gate)
                            {
                                TryLoadPersistedAudioState_NoLock();
                                ReapplyAudioState_NoLock();
                            }

                            System.Threading.Thread.Sleep(350);
                            lock (_gate)
                            {
                                TryLoadPersistedAudioState_NoLock();
                                ReapplyAudioState_NoLock();
                            }

                            System.Threading.Thread.Sleep(600);
                            lock (_gate)
                            {
                                TryLoadPersistedAudioState_NoLock();
                                ReapplyAudioState_NoLock();
                            }
                        }
                        catch
                        {
                        }
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only stops playback. CurrentUrl keeps the last URL.
        /// </summary>
        public void Stop()
        {
            if (Volatile.Read(ref _disposed) == 1)
                return;

            lock (_gate)
            {
                try { _mediaPlayer.Stop(); }
                catch { }
            }
        }

        /// <summary>
        /// LibVLC's Pause switches between paused and playing, so one call both pauses and resumes.
        /// </summary>
        public void TogglePause()
        {
            if (Volatile.Read(ref _disposed) == 1)
                return;

            lock (_gate)
            {
                try { _mediaPlayer.Pause(); }
                catch { }
            }
        }

        /// <summary>
        /// Out-of-range input is clamped: 150 becomes 100 and -5 becomes 0. A level of 0 also
        /// counts as muted. Nothing is loaded from the file first, so this call overwrites what is
        /// saved.
        /// </summary>
        public void SetVolume(int volume0to100)
        {
            if (Volatile.Read(ref _disposed) == 1)
                return;

            if (volume0to100 < 0) volume0to100 = 0;
            if (volume0to100 > 100) volume0to100 = 100;

             lock (_gate)
             {
                 try
                 {
                     _lastVolume = volume0to100;
                     _isMuted = volume0to100 == 0;

                     // Mute is set before Volume, so the player is never left muted at an audible
                     // level or unmuted at the old one.
                     _mediaPlayer.Mute = _isMuted;
                     _mediaPlayer.Volume = volume0to100;

                     SavePersistedAudioState_NoLock();
                 }
                catch { }
            }
        }

        /// <summary>
        /// Reloads the file first. It reports 0 while muted even if the stored level is, for
        /// example, 70.
        /// </summary>
        public int GetVolume()
        {
            lock (_gate)
            {
                TryLoadPersistedAudioState_NoLock();
                return _isMuted ? 0 : Clamp(_lastVolume);
            }
        }

        /// <summary>
        /// Reloads the file first, so the saved level is the one that mute hides or unmute brings
        /// back.
        /// </summary>
        public void SetMute(bool isMuted)
        {
            if (Volatile.Read(ref _disposed) == 1)
                return;

            lock (_gate)
            {
                try
                {
                    TryLoadPersistedAudioState_NoLock();
                    _isMuted = isMuted;

                    if (_isMuted)
                    {
                        // A stored level of 0 becomes 100. After SetVolume(0) and then
                        // SetMute(false), playback is at 100 rather than silent.
                        if (_lastVolume <= 0) _lastVolume = 100;
                        if (_lastVolume > 100) _lastVolume = 100;

                        _mediaPlayer.Mute = true;
                        _mediaPlayer.Volume = 0;
                    }
                    else
                    {
                        if (_lastVolume <= 0) _lastVolume = 100;
                        if (_lastVolume > 100) _lastVolume = 100;

                        _mediaPlayer.Mute = false;
                        _mediaPlayer.Volume = _lastVolume;
                    }

                    SavePersistedAudioState_NoLock();
                }
                catch { }
            }
        }

        /// <summary>
        /// Reloads the file first, so a change saved by another instance of this class shows up
        /// here.
        /// </summary>
        public bool GetMute()
        {
            lock (_gate)
            {
                TryLoadPersistedAudioState_NoLock();
                return _isMuted;
            }
        }

        /// <summary>
        /// A failing player call is reported as not playing.
        /// </summary>
        public bool IsPlaying()
        {
            lock (_gate)
            {
                try { return _mediaPlayer.IsPlaying; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Treats level 0 the same as muted. For example, _lastVolume 0 with _isMuted false still
        /// gives Mute true and Volume 0. Both properties are written every time because the player
        /// may have reset either one.
        /// </summary>
        private void ReapplyAudioState_NoLock()
        {
            try
            {
                var vol = Clamp(_lastVolume);
                if (_isMuted || vol == 0)
                {
                    _mediaPlayer.Mute = true;
                    _mediaPlayer.Volume = 0;
                }
                else
                {
                    _mediaPlayer.Mute = false;
                    _mediaPlayer.Volume = vol;
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing file, unreadable file or bad JSON leaves the fields unchanged. A stored volume
        /// of 0 forces muted. Properties missing from the JSON take the PlayerAudioState defaults,
        /// 100 and false.
        /// </summary>
        private void TryLoadPersistedAudioState_NoLock()
        {
            try
            {
                if (!File.Exists(_audioStatePath))
                    return;

                var json = File.ReadAllText(_audioStatePath);
                var st = JsonSerializer.Deserialize<PlayerAudioState>(json);
                if (st == null)
                    return;

                _lastVolume = Clamp(st.Volume);
                _isMuted = st.Muted || _lastVolume == 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any I/O failure is swallowed, so the in-memory state can run ahead of the file.
        /// </summary>
        private void SavePersistedAudioState_NoLock()
        {
            try
            {
                Directory.CreateDirectory(_audioStateDir);

                var st = new PlayerAudioState
                {
                    Volume = Clamp(_lastVolume),
                    Muted = _isMuted
                };

                var json = JsonSerializer.Serialize(st);
                File.WriteAllText(_audioStatePath, json);
            }
            catch
            {
            }
        }

        private static int Clamp(int v)
        {
            if (v < 0) return 0;
            if (v > 100) return 100;
            return v;
        }

        /// <summary>
        /// Only the first call gets past the Exchange. Playback is stopped before the player is
        /// released, and the player is released before its LibVLC.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            lock (_gate)
            {
                try { _mediaPlayer.Stop(); } catch { }

                try { _mediaPlayer.Dispose(); } catch { }
                try { _libVlc.Dispose(); } catch { }

                _currentUrl = null;
            }
        }

        /// <summary>
        /// The shape of the saved JSON, for example {"Volume":80,"Muted":false}.
        /// </summary>
        private sealed class PlayerAudioState
        {
            public int Volume { get; set; } = 100;
            public bool Muted { get; set; } = false;
        }
    }
}
