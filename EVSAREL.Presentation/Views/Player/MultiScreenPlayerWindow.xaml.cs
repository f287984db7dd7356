/*
 * Plays up to four live channels at once in tiles, with each tile backed by one libVLC media
 * player and video view that share a single LibVLC instance. On startup the layout chooser is
 * shown. Choosing a layout sets how many tiles are active and where they sit, resumes paused
 * streams, and shows the grid. Clicking a tile selects it, and the selected tile is the one that
 * gets audio. A delayed single click opens a channel picker, while a double-click moves that
 * tile's stream into a separate maximized window. Most handlers change the state in _slots,
 * _selectedSlot, _activeSlotCount and _maxSlot, then call ApplyAudioPolicy and ApplyUiFromState in
 * that order.
 */
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Live;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace EVSAREL.Presentation.Views.Player
{
    public partial class MultiScreenPlayerWindow : Window
    {
        /// <summary>
        /// Holds only channels that have a non-blank URL, filtered by UpdateChannels; the picker
        /// draws from this list.
        /// </summary>
        private readonly List<LiveViewModel.ChannelItem> _allChannels = new();
        /// <summary>
        /// Fixed at four entries for the window's lifetime, and index i matches element i of every
        /// Slot1..Slot4 array built in the constructor.
        /// </summary>
        private readonly SlotState[] _slots = new SlotState[4];
        private readonly Border[] _slotRoots;
        private readonly Grid[] _videoHosts;
        private readonly Border[] _emptyOverlays;
        private readonly TextBlock[] _titles;
        private readonly Border[] _audioBadges;
        private readonly Border[] _muteBadges;
        /// <summary>
        /// Index of the selected tile. In grid view it is the only tile that can play audio, and it
        /// also decides where the badges and the right-hand volume panel point.
        /// </summary>
        private int _selectedSlot;
        /// <summary>
        /// Slot waiting for its delayed single-click action, or -1 when none is pending.
        /// </summary>
        private int _pendingClickSlot = -1;
        /// <summary>
        /// Tile shown in the maximized window, or -1 when none is.
        /// </summary>
        private int _maxSlot = -1;
        private MultiLayout? _layout = null;
        /// <summary>
        /// Zero while the layout chooser is shown, otherwise 2, 3 or 4 depending on the layout. It
        /// bounds selection, clicks, keyboard moves and audio.
        /// </summary>
        private int _activeSlotCount = 0;
        private readonly LibVLC _videoVlc;
        /// <summary>
        /// Raised while ApplyUiFromState writes the slider, so RightVolume_ValueChanged can tell a
        /// code change from a user drag and skip it.
        /// </summary>
        private bool _uiVolumeInternal;
        private DispatcherTimer? _volumeDebounce;
        /// <summary>
        /// Polls the native mouse button so that presses landing on a video surface can still
        /// select a tile.
        /// </summary>
        private DispatcherTimer? _nativeSlotClickWatch;
        /// <summary>
        /// Button state from the previous poll, used to detect the moment the button goes down.
        /// </summary>
        private bool _nativeLeftButtonDown;
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);
        /// <summary>
        /// Virtual-key code of the left mouse button.
        /// </summary>
        private const int VkLButton = 0x01;
        /// <summary>
        /// Delays a single click's action so that a following double-click can cancel it.
        /// </summary>
        private DispatcherTimer? _slotClickTimer;
        /// <summary>
        /// Created on the first maximize, then hidden and reused rather than closed. It is disposed
        /// only in OnClosed.
        /// </summary>
        private MultiScreenMaximizedWindow? _maxWin;
        /// <summary>
        /// Static, so it is shared by every instance of this window. ApplyUiFromState recomputes it
        /// as the number of slots holding a channel, and OnClosed sets it to 0.
        /// </summary>
        public static int ActivePlayingCount { get; private set; }
        /// <summary>
        /// True only when the maximized window exists, a slot is recorded, and that window is
        /// currently visible.
        /// </summary>
        private bool IsMaximized => _maxWin != null && _maxSlot >= 0 && _maxWin.IsVisible;
        /// <summary>
        /// FourEqual uses four tiles, BigTop, BigLeft and BigBottom use three, and TwoVertical and
        /// TwoHorizontal use two (see ApplyLayout).
        /// </summary>
        private enum MultiLayout { FourEqual, BigTop, BigLeft, BigBottom, TwoVertical, TwoHorizontal }
        /// <summary>
        /// Builds all four slots at once, whatever layout comes later. The first layout chooser is
        /// deferred until the window has loaded.
        /// </summary>
        public MultiScreenPlayerWindow(List<LiveViewModel.ChannelItem> channels)
        {
            InitializeComponent();
            // Loads the native libVLC library, which must happen before the LibVLC instance below
            // is created.
            LibVLCSharp.Shared.Core.Initialize();
            // One instance serves every player and every Media object in this window, so it is
            // disposed last in OnClosed.
            _videoVlc = new LibVLC(
                "--no-sub-autodetect-file"
                );
            _slotRoots = new[] { Slot1Root, Slot2Root, Slot3Root, Slot4Root };
            _videoHosts = new[] { Slot1VideoContainer, Slot2VideoContainer, Slot3VideoContainer, Slot4VideoContainer };
            _emptyOverlays = new[] { Slot1Overlay, Slot2Overlay, Slot3Overlay, Slot4Overlay };
            _titles = new[] { Slot1Title, Slot2Title, Slot3Title, Slot4Title };
            _audioBadges = new[] { Slot1AudioBadge, Slot2AudioBadge, Slot3AudioBadge, Slot4AudioBadge };
            _muteBadges = new[] { Slot1MuteBadge, Slot2MuteBadge, Slot3MuteBadge, Slot4MuteBadge };
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop variable so that each SizeChanged lambda keeps its own slot
                // index.
                int slotIndex = i;
                _slots[slotIndex] = CreateVideoOnlySlot(slotIndex);
                // Refits the picture whenever a tile's host is resized.
                _videoHosts[slotIndex].SizeChanged += (_, __) => ApplyVideoFit(slotIndex);
            }
            UpdateChannels(channels);
            Loaded += (_, __) => StartNativeSlotClickWatch();
            // Runs at Loaded priority so that the chooser and the initial UI state are applied
            // after the window has finished loading.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _selectedSlot = 0;
                ShowLayoutChooser();
                ApplyUiFromState();
            }), DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Replaces the channel list without touching slots that are already playing. Null entries
        /// and entries with a blank URL are dropped, so a list of 10 with 2 blank URLs reports "8
        /// channels available".
        /// </summary>
        public void UpdateChannels(List<LiveViewModel.ChannelItem> channels)
        {
            _allChannels.Clear();
            if (channels != null)
                _allChannels.AddRange(channels.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Url)));
            ChooserChannelCountText.Text = $"{_allChannels.Count} channels available";
            UpdateHeaderText();
        }
        /// <summary>
        /// The player starts muted at volume 0, and only ApplyAudioPolicy turns its sound on. A
        /// failed property set is ignored, so the slot is still created.
        /// </summary>
        private SlotState CreateVideoOnlySlot(int index)
        {
            LibVLCSharp.Shared.MediaPlayer player = new LibVLCSharp.Shared.MediaPlayer(_videoVlc)
            {
                EnableHardwareDecoding = true
            };
            try
            {
                player.Mute = true;
                player.Volume = 0;
                player.Scale = 0f;
                player.AspectRatio = null;
            }
            catch
            {
            }
            // Tag stores the slot index, which VideoView_MouseLeftButtonDown parses back to find
            // the clicked tile.
            LibVLCSharp.WPF.VideoView view = new LibVLCSharp.WPF.VideoView
            {
                MediaPlayer = player,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                IsHitTestVisible = true,
                Tag = index
            };
            view.MouseLeftButtonDown += VideoView_MouseLeftButtonDown;

            // Clears the host first so that it holds exactly this one view.
            _videoHosts[index].Children.Clear();
            _videoHosts[index].Children.Add(view);
            return new SlotState { Index = index, Player = player, View = view };
        }
        /// <summary>
        /// Ignores senders without a valid slot index in the range 0 to 3.
        /// </summary>
        private void VideoView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe))
                return;
            if (!int.TryParse(fe.Tag?.ToString(), out int slotIndex))
                return;
            if (slotIndex < 0 || slotIndex > 3)
                return;
            HandleSlotClick(slotIndex, e);
        }
        /// <summary>
        /// Runs in the preview (tunnelling) phase, before the tiles' own handlers. It hit-tests
        /// each tile's bounds in window coordinates and selects the tile under the pointer. The
        /// event is not marked handled, so the tile's click handlers still run afterwards.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (MultiViewPanel.Visibility != Visibility.Visible)
                return;
            Point p = e.GetPosition(this);
            for (int i = 0; i < 4; i++)
            {
                Border b = _slotRoots[i];
                // Converts the tile's top-left corner into window coordinates, so its rectangle
                // can be compared with the pointer position from GetPosition(this).
                Point loc = b.TranslatePoint(new Point(0, 0), this);
                Rect r = new Rect(loc, new Size(b.ActualWidth, b.ActualHeight));
                if (r.Contains(p))
                {
                    SelectSlot(i);
                    Focus();
                    Keyboard.Focus(this);
                    return;
                }
            }
        }
        /// <summary>
        /// Selects the tile at once and gives keyboard focus to the window. A double-click cancels
        /// the pending single click and toggles maximize. A single click starts a 220 ms timer that
        /// opens the channel picker. For example, if the second click arrives within those 220 ms
        /// with ClickCount 2, the timer is stopped and no picker opens.
        /// </summary>
        private void HandleSlotClick(int slotIndex, MouseButtonEventArgs e)
        {
            SelectSlot(slotIndex);
            Focus();
            Keyboard.Focus(this);
            if (e.ClickCount >= 2)
            {
                try
                {
                    _slotClickTimer?.Stop();
                }
                catch
                {
                }
                _slotClickTimer = null;
                _pendingClickSlot = -1;
                // Double-clicking an empty tile only selects it.
                if (_slots[slotIndex].Channel != null)
                {
                    if (IsMaximized && _maxSlot == slotIndex)
                        RestoreFromMaximize();
                    else
                        MaximizeSlot(slotIndex);
                }
                e.Handled = true;
                return;
            }
            try
            {
                _slotClickTimer?.Stop();
            }
            catch
            {
            }
            // A new single click replaces any earlier pending one, because the previous timer was
            // stopped just above.
            _pendingClickSlot = slotIndex;
            _slotClickTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(220)
            };
            _slotClickTimer.Tick += (_, __) =>
            {
                // Reads the index before the fields are reset below.
                int idx = _pendingClickSlot;
                try
                {
                    _slotClickTimer?.Stop();
                }
                catch
                {
                }
                _slotClickTimer = null;
                _pendingClickSlot = -1;
                // Checked again because the layout may have changed during the delay. Reopening
                // the chooser sets the count to 0, which cancels the picker.
                if (idx >= 0 && idx < _activeSlotCount)
                    AssignAndPlay(idx);
            };
            _slotClickTimer.Start();
            e.Handled = true;
        }
        /// <summary>
        /// Handles clicks on an empty tile's overlay. Math.Max(1, ...) keeps slot 0 clickable even
        /// when the active count is 0.
        /// </summary>
        private void SlotOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !int.TryParse(fe.Tag?.ToString(), out int slotIndex))
                return;
            if (slotIndex < 0 || slotIndex >= Math.Max(1, _activeSlotCount))
                return;
            HandleSlotClick(slotIndex, e);
        }
        private void UpdateHeaderText()
        {
            // Falls back to 4 while the chooser is open. For example, BigTop with slots 0 and 2
            // assigned shows "Assigned: 2/3".
            int act = _activeSlotCount > 0 ? _activeSlotCount : 4;
            int assigned = _slots.Take(act).Count(s => s.Channel != null);
            SubText.Text = $"Assigned: {assigned}/{act} • select window = audio • OK/click = channels • Double-click = fullscreen";
        }
        /// <summary>
        /// Rebuilds all per-tile visuals and the right-hand panel from slot state. It is called
        /// after nearly every state change, so a visual setting made elsewhere is overwritten on
        /// the next call.
        /// </summary>
        private void ApplyUiFromState()
        {
            ActivePlayingCount = _slots.Count(s => s.Channel != null);
            for (int i = 0; i < 4; i++)
            {
                SlotState s = _slots[i];
                bool hasCh = s.Channel != null;
                _titles[i].Text = hasCh ? (s.Channel.Name ?? "Unknown") : "Empty";
                _emptyOverlays[i].Visibility = hasCh ? Visibility.Collapsed : Visibility.Visible;
                // The audio badge follows the maximized tile while maximized, and the selected
                // tile otherwise. It is shown only for tiles that have a channel.
                bool showBadge = hasCh && ((IsMaximized && _maxSlot == i) || (!IsMaximized && _selectedSlot == i));
                _audioBadges[i].Visibility = showBadge ? Visibility.Visible : Visibility.Collapsed;
                // The mute badge appears only together with the audio badge.
                _muteBadges[i].Visibility = (showBadge && s.Muted) ? Visibility.Visible : Visibility.Collapsed;
                _slotRoots[i].BorderBrush = (i == _selectedSlot) ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4F8CFF")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1D2A3D")!);
                _slotRoots[i].BorderThickness = (i == _selectedSlot) ? new Thickness(1.5) : new Thickness(1);
            }
            // An empty or out-of-range selection disables the slider and shows placeholders.
            if (_selectedSlot < 0 || _selectedSlot > 3 || _slots[_selectedSlot].Channel == null)
            {
                SelectedSlotTitleText.Text = "—";
                RightStatusText.Text = IsMaximized ? "Maximized view • audio" : "Grid view • select a playing slot for audio";
                RightVolumeSlider.IsEnabled = false;
                VolumeValueText.Text = "—";
            }
            else
            {
                SlotState s = _slots[_selectedSlot];
                SelectedSlotTitleText.Text = $"Slot {_selectedSlot + 1} • {s.Channel?.Name}";
                RightStatusText.Text = IsMaximized ? "Maximized view • audio" : "Grid view • selected slot has audio";
                RightVolumeSlider.IsEnabled = true;
                // Sets the flag around the slider write, so the ValueChanged event this causes
                // does not change the volume a second time.
                _uiVolumeInternal = true;
                RightVolumeSlider.Value = s.Volume;
                VolumeValueText.Text = s.Volume.ToString();
                _uiVolumeInternal = false;
            }
            UpdateHeaderText();
        }
        /// <summary>
        /// Passes the tile border's current size, at least 1×1, to VideoPictureMode.Apply. Any
        /// failure, including during layout changes, is swallowed.
        /// </summary>
        private void ApplyVideoFit(int slotIndex)
        {
            try
            {
                if (slotIndex < 0 || slotIndex >= _slots.Length)
                    return;
                Border tile = _slotRoots[slotIndex];
                VideoPictureMode.Apply(
                    _slots[slotIndex].Player,
                    Math.Max(1, tile.ActualWidth),
                    Math.Max(1, tile.ActualHeight));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Selecting a tile is how audio is routed. A tile with a channel is unmuted, and a volume
        /// of 0 or less becomes 100. Indices at or beyond the active count are ignored, except
        /// index 0.
        /// </summary>
        private void SelectSlot(int idx)
        {
            if (idx < 0 || idx >= Math.Max(1, _activeSlotCount))
                return;
            _selectedSlot = idx;
            SlotState s = _slots[idx];
            if (s.Channel != null)
            {
                s.Muted = false;
                if (s.Volume <= 0)
                    s.Volume = 100;
            }
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        /// <summary>
        /// Sets the grid players' audio so that at most one of them is audible: the selected,
        /// active, assigned, unmuted tile, and only when nothing is maximized. Every other player
        /// is muted at volume 0. While maximized, the maximized window gets that slot's stored
        /// volume and mute state instead.
        /// </summary>
        private void ApplyAudioPolicy()
        {
            for (int i = 0; i < 4; i++)
            {
                SlotState s = _slots[i];
                bool shouldPlayAudio = _activeSlotCount > 0 && i < _activeSlotCount && !IsMaximized && (i == _selectedSlot) && s.Channel != null && !s.Muted;
                try
                {
                    if (shouldPlayAudio)
                    {
                        // Zero becomes 100 and other values are clamped to the range 1 to 100, so
                        // 150 becomes 100. The stored volume is updated to match.
                        int v = Math.Clamp((s.Volume <= 0) ? 100 : s.Volume, 1, 100);
                        s.Volume = v;
                        s.Player.Volume = v;
                        s.Player.Mute = false;
                    }
                    else
                    {
                        s.Player.Mute = true;
                        s.Player.Volume = 0;
                    }
                }
                catch
                {
                }
            }
            // Grid players all stay muted while maximized, so sound comes only from the maximized
            // window.
            if (IsMaximized && _maxSlot >= 0 && _maxSlot <= 3)
            {
                SlotState ms = _slots[_maxSlot];
                _maxWin?.SetAudio(ms.Volume, ms.Muted);
            }
        }
        /// <summary>
        /// Polls the native left button every 25 ms. A press that starts over a visible tile with a
        /// channel selects that tile. This only selects: the picker and maximize stay with the WPF
        /// click handlers, and empty tiles are left to their overlays.
        /// </summary>
        private void StartNativeSlotClickWatch()
        {
            try
            {
                _nativeSlotClickWatch?.Stop();
            }
            catch
            {
            }
            // Seeds the last-known state so a button already held when polling starts is not taken
            // as a new press.
            _nativeLeftButtonDown = IsNativeLeftButtonDown();
            _nativeSlotClickWatch = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };
            _nativeSlotClickWatch.Tick += (_, __) =>
            {
                if (!IsVisible || !IsActive || MultiViewPanel.Visibility != Visibility.Visible)
                {
                    // The button state is still tracked while hidden, inactive (a click in the
                    // maximized tile or another window) or while the chooser is shown. A press
                    // that started there is then not taken as a new press once the grid appears.
                    _nativeLeftButtonDown = IsNativeLeftButtonDown();
                    return;
                }
                bool nowDown = IsNativeLeftButtonDown();
                // Only the moment the button goes down counts (down now, up at the last poll), so
                // holding the button does not reselect on every poll.
                if (nowDown && !_nativeLeftButtonDown && GetCursorPos(out NativePoint pt))
                {
                    try
                    {
                        // Converts screen pixels into this window's coordinates, the same space
                        // that TranslatePoint produces below.
                        Point wpfScreenPoint = PointFromScreen(new Point(pt.X, pt.Y));
                        for (int i = 0; i < _activeSlotCount; i++)
                        {
                            if (_slots[i].Channel == null)
                                continue;
                            if (_slotRoots[i].Visibility != Visibility.Visible)
                                continue;
                            Point loc = _slotRoots[i].TranslatePoint(new Point(0, 0), this);
                            Rect r = new Rect(loc, new Size(_slotRoots[i].ActualWidth, _slotRoots[i].ActualHeight));
                            if (r.Contains(wpfScreenPoint))
                            {
                                SelectSlot(i);
                                Focus();
                                Keyboard.Focus(this);
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Stored after every active poll so the next poll can detect the next press.
                _nativeLeftButtonDown = nowDown;
            };
            _nativeSlotClickWatch.Start();
        }
        /// <summary>
        /// Tests the high bit, which is set while the button is down.
        /// </summary>
        private static bool IsNativeLeftButtonDown()
        {
            return (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
        }
        /// <summary>
        /// The button's Tag must match a MultiLayout member name; other tags are ignored.
        /// </summary>
        private void LayoutChoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string tag && Enum.TryParse(tag, out MultiLayout layout))
            {
                ApplyLayout(layout);
            }
        }
        private void ChangeLayout_Click(object sender, RoutedEventArgs e)
        {
            ShowLayoutChooser();
        }
        /// <summary>
        /// Restores from maximize first. It then pauses and mutes every player but keeps their
        /// channels and media, so ApplyLayout can resume the ones that stay active. With
        /// _activeSlotCount at 0, delayed picker opens, native selection and keyboard moves beyond
        /// slot 0 are disabled.
        /// </summary>
        private void ShowLayoutChooser()
        {
            if (IsMaximized)
                RestoreFromMaximize();
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    SlotState s = _slots[i];
                    try { s.Player.Mute = true; } catch { }
                    try { s.Player.SetPause(true); } catch { }
                }
            }
            catch { }
            LayoutChooserPanel.Visibility = Visibility.Visible;
            MultiViewPanel.Visibility = Visibility.Collapsed;
            _layout = null;
            _activeSlotCount = 0;
            ChooserChannelCountText.Text = $"{_allChannels.Count} channels available";
        }
        /// <summary>
        /// Stops tiles beyond the new count, resets placements, then applies the row and column
        /// sizes and spans. It shows the grid, resumes the remaining assigned players, and
        /// reapplies audio and UI. Picture fitting is deferred until the new tile sizes exist.
        /// </summary>
        private void ApplyLayout(MultiLayout layout)
        {
            _layout = layout;
            int nextCount = layout switch
            {
                MultiLayout.FourEqual => 4,
                MultiLayout.BigTop => 3,
                MultiLayout.BigLeft => 3,
                MultiLayout.BigBottom => 3,
                MultiLayout.TwoVertical => 2,
                MultiLayout.TwoHorizontal => 2,
                _ => 2
            };
            // For example, going from FourEqual to TwoVertical fully clears slots 2 and 3, while
            // slots 0 and 1 keep their channels.
            for (int i = nextCount; i < 4; i++)
            {
                if (_slots[i].Channel != null)
                    StopSlot(i);
            }
            _activeSlotCount = nextCount;
            // Resets to the 2×2 default first, so spans and collapsed tiles from the previous
            // layout do not carry over.
            ResetSlotPlacements();
            switch (layout)
            {
                case MultiLayout.FourEqual:
                    {
                        SlotRow1.Height = new GridLength(1, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(1, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(1, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(1, GridUnitType.Star);
                        break;
                    }
                case MultiLayout.BigTop:
                    {
                        // A 62:38 star split gives the big tile about 62% of the height.
                        SlotRow1.Height = new GridLength(62, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(38, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(1, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(1, GridUnitType.Star);
                        Grid.SetColumnSpan(Slot1Root, 2);
                        Grid.SetRow(Slot2Root, 1);
                        Grid.SetColumn(Slot2Root, 0);
                        Grid.SetRow(Slot3Root, 1);
                        Grid.SetColumn(Slot3Root, 1);
                        Slot4Root.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MultiLayout.BigLeft:
                    {
                        SlotRow1.Height = new GridLength(1, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(1, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(62, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(38, GridUnitType.Star);
                        Grid.SetRowSpan(Slot1Root, 2);
                        Grid.SetRow(Slot2Root, 0);
                        Grid.SetColumn(Slot2Root, 1);
                        Grid.SetRow(Slot3Root, 1);
                        Grid.SetColumn(Slot3Root, 1);
                        Slot4Root.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MultiLayout.BigBottom:
                    {
                        SlotRow1.Height = new GridLength(38, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(62, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(1, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(1, GridUnitType.Star);
                        Grid.SetRow(Slot1Root, 0);
                        Grid.SetColumn(Slot1Root, 0);
                        Grid.SetRow(Slot2Root, 0);
                        Grid.SetColumn(Slot2Root, 1);
                        Grid.SetRow(Slot3Root, 1);
                        Grid.SetColumn(Slot3Root, 0);
                        Grid.SetColumnSpan(Slot3Root, 2);
                        Slot4Root.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MultiLayout.TwoVertical:
                    {
                        SlotRow1.Height = new GridLength(1, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(1, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(1, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(1, GridUnitType.Star);
                        Grid.SetRowSpan(Slot1Root, 2);
                        Grid.SetRowSpan(Slot2Root, 2);
                        Grid.SetRow(Slot1Root, 0);
                        Grid.SetColumn(Slot1Root, 0);
                        Grid.SetRow(Slot2Root, 0);
                        Grid.SetColumn(Slot2Root, 1);
                        Slot3Root.Visibility = Visibility.Collapsed;
                        Slot4Root.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MultiLayout.TwoHorizontal:
                    {
                        SlotRow1.Height = new GridLength(1, GridUnitType.Star);
                        SlotRow2.Height = new GridLength(1, GridUnitType.Star);
                        SlotCol1.Width = new GridLength(1, GridUnitType.Star);
                        SlotCol2.Width = new GridLength(1, GridUnitType.Star);
                        Grid.SetColumnSpan(Slot1Root, 2);
                        Grid.SetColumnSpan(Slot2Root, 2);
                        Grid.SetRow(Slot1Root, 0);
                        Grid.SetColumn(Slot1Root, 0);
                        Grid.SetRow(Slot2Root, 1);
                        Grid.SetColumn(Slot2Root, 0);
                        Slot3Root.Visibility = Visibility.Collapsed;
                        Slot4Root.Visibility = Visibility.Collapsed;
                        break;
                    }
            }
            // Keeps the selection inside the active range, for example index 3 becomes 0 in a
            // three-tile layout.
            if (_selectedSlot >= nextCount)
                _selectedSlot = 0;
            LayoutChooserPanel.Visibility = Visibility.Collapsed;
            MultiViewPanel.Visibility = Visibility.Visible;
            for (int i = 0; i < nextCount; i++)
            {
                SlotState s = _slots[i];
                if (s.Channel != null)
                {
                    // Resumes players that ShowLayoutChooser paused.
                    try { s.Player.SetPause(false); } catch { }
                }
            }
            ApplyAudioPolicy();
            ApplyUiFromState();
            // Deferred to Loaded priority so the tiles report their new sizes before fitting.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < nextCount; i++)
                    ApplyVideoFit(i);
            }), DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Default 2×2 placement: slots 0 and 1 on the top row, slots 2 and 3 on the bottom, all
        /// visible with no spans.
        /// </summary>
        private void ResetSlotPlacements()
        {
            for (int i = 0; i < 4; i++)
            {
                _slotRoots[i].Visibility = Visibility.Visible;
                Grid.SetRowSpan(_slotRoots[i], 1);
                Grid.SetColumnSpan(_slotRoots[i], 1);
            }
            Grid.SetRow(Slot1Root, 0);
            Grid.SetColumn(Slot1Root, 0);
            Grid.SetRow(Slot2Root, 0);
            Grid.SetColumn(Slot2Root, 1);
            Grid.SetRow(Slot3Root, 1);
            Grid.SetColumn(Slot3Root, 0);
            Grid.SetRow(Slot4Root, 1);
            Grid.SetColumn(Slot4Root, 1);
        }
        /// <summary>
        /// Opens the channel picker as a modal dialog owned by this window. Cancelling, or closing
        /// it without a choice, leaves the slot unchanged.
        /// </summary>
        private void AssignAndPlay(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= Math.Max(1, _activeSlotCount))
                return;
            if (_allChannels.Count == 0)
            {
                MessageBox.Show("No channels available. Load/select profile first.", "Multi Screen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MultiScreenChannelPickerWindow picker = new MultiScreenChannelPickerWindow(_allChannels, $"Choose channel for Slot {slotIndex + 1}", "Select category, then channel")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true && picker.SelectedChannel != null)
                PlayInSlot(slotIndex, picker.SelectedChannel);
        }
        /// <summary>
        /// Releases the slot's current media, then makes this slot the selected one with the given
        /// channel unmuted and plays a new Media built from the channel URL. Audio is applied
        /// immediately and again once after 350 ms, if the slot still has a channel. Any failure,
        /// such as a URL that new Uri rejects, leaves the slot empty.
        /// </summary>
        private void PlayInSlot(int slotIndex, LiveViewModel.ChannelItem channel)
        {
            SlotState s = _slots[slotIndex];
            StopSlotMediaOnlyNoUi(slotIndex);
            try
            {
                // Moves the selection to this slot, which means it gets the audio.
                _selectedSlot = slotIndex;
                s.Channel = channel;
                s.Muted = false;
                if (s.Volume <= 0)
                    s.Volume = 100;
                s.Media = new Media(_videoVlc, new Uri(channel.Url));
                s.Player.Play(s.Media);
                ApplyVideoFit(slotIndex);
                ApplyAudioPolicy();
                DispatcherTimer audioStart = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(350)
                };
                // The one-shot timer stops itself on its first tick, so it reapplies the audio
                // policy only once.
                audioStart.Tick += (_, __) =>
                {
                    audioStart.Stop();
                    if (_slots[slotIndex].Channel != null)
                        ApplyAudioPolicy();
                };
                audioStart.Start();
            }
            catch
            {
                StopSlotMediaOnlyNoUi(slotIndex);
                s.Channel = null;
            }
            ApplyUiFromState();
        }
        /// <summary>
        /// Stops the player and disposes its Media, but leaves the channel, volume and mute state
        /// as they are. It is used before replaying and when a stream moves to the maximized
        /// window.
        /// </summary>
        private void StopSlotMediaOnlyNoUi(int slotIndex)
        {
            SlotState s = _slots[slotIndex];
            try
            {
                s.Player.Stop();
            }
            catch
            {
            }
            try
            {
                s.Media?.Dispose();
            }
            catch
            {
            }
            s.Media = null;
        }
        /// <summary>
        /// Fully empties a slot. It restores from maximize first if this slot is the one maximized,
        /// then resets the slot to unmuted at volume 100.
        /// </summary>
        private void StopSlot(int slotIndex)
        {
            if (_maxWin != null && _maxSlot == slotIndex)
                RestoreFromMaximize();
            StopSlotMediaOnlyNoUi(slotIndex);
            SlotState s = _slots[slotIndex];
            s.Channel = null;
            s.Muted = false;
            s.Volume = 100;
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        /// <summary>
        /// The grid tile's own stream is stopped and the maximized window plays the channel URL
        /// itself, so only one decoder runs for that channel. The window is created once, and its
        /// RestoreRequested event is wired back to RestoreFromMaximize.
        /// </summary>
        private void MaximizeSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= Math.Max(1, _activeSlotCount))
                return;
            if (IsMaximized)
                RestoreFromMaximize();
            _maxSlot = slotIndex;
            SlotState s = _slots[slotIndex];
            if (s.Channel == null)
                return;
            StopSlotMediaOnlyNoUi(slotIndex);
            if (_maxWin == null)
            {
                _maxWin = new MultiScreenMaximizedWindow
                {
                    Owner = this
                };
                _maxWin.RestoreRequested += RestoreFromMaximize;
            }
            _maxWin.Show();
            _maxWin.Activate();
            _maxWin.PlayVideo(s.Channel.Url, $"Slot {slotIndex + 1} • {s.Channel.Name}");
            // Carries the slot's current volume and mute state into the maximized window.
            _maxWin.SetAudio(s.Volume, s.Muted);
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        /// <summary>
        /// Pauses, mutes and hides the maximized window, then restarts the tile's stream in the
        /// grid through PlayInSlot. Because PlayInSlot moves the selection to that slot, the
        /// previous selection is saved first and put back afterwards.
        /// </summary>
        private void RestoreFromMaximize()
        {
            if (_maxWin == null || _maxSlot < 0)
                return;
            int max = _maxSlot;
            int selectBefore = _selectedSlot;
            try
            {
                _maxWin.PauseAndMute();
                _maxWin.Hide();
            }
            catch
            {
            }
            // Cleared before PlayInSlot so that IsMaximized is false when PlayInSlot applies
            // audio, and the tile gets grid audio rules.
            _maxSlot = -1;
            if (max >= 0 && max <= 3)
            {
                SlotState s = _slots[max];
                if (s.Channel != null)
                {
                    PlayInSlot(max, s.Channel);
                    _selectedSlot = selectBefore;
                }
            }
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        /// <summary>
        /// Acts only on a selected slot with a channel. Maximizing an already maximized tile
        /// restores the grid, and choosing a different tile swaps which one is maximized.
        /// </summary>
        private void ToggleMaximizeSelected()
        {
            if (_selectedSlot < 0 || _selectedSlot > 3)
                return;
            if (_slots[_selectedSlot].Channel == null)
                return;
            if (!IsMaximized)
                MaximizeSlot(_selectedSlot);
            else if (_maxSlot == _selectedSlot)
                RestoreFromMaximize();
            else
                MaximizeSlot(_selectedSlot);
        }
        private void Assign_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSlot < 0)
                _selectedSlot = 0;
            AssignAndPlay(_selectedSlot);
        }
        /// <summary>
        /// With no channel this opens the picker; otherwise it restarts the slot's current channel
        /// from a fresh Media.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSlot < 0)
                return;
            SlotState s = _slots[_selectedSlot];
            if (s.Channel == null)
                AssignAndPlay(_selectedSlot);
            else
                PlayInSlot(_selectedSlot, s.Channel);
        }
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSlot < 0)
                return;
            StopSlot(_selectedSlot);
        }
        /// <summary>
        /// Flips the selected slot's mute state. Unmuting at volume 0 raises the volume to 50, so
        /// the tile does not stay silent.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSlot < 0 || _selectedSlot > 3)
                return;
            SlotState s = _slots[_selectedSlot];
            s.Muted = !s.Muted;
            if (!s.Muted && s.Volume == 0)
                s.Volume = 50;
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        /// <summary>
        /// Slider values are rounded to whole numbers (42.6 becomes 43), and 0 counts as muted. The
        /// change is applied to the grid at once. The maximized window is updated 120 ms after the
        /// last change when the selected slot is the maximized one.
        /// </summary>
        private void RightVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_uiVolumeInternal)
                return;
            if (_selectedSlot < 0 || _selectedSlot > 3)
                return;
            SlotState s = _slots[_selectedSlot];
            s.Volume = (int)Math.Round(e.NewValue);
            s.Muted = s.Volume <= 0;
            VolumeValueText.Text = s.Volume.ToString();
            ApplyAudioPolicy();
            ApplyUiFromState();
            // Each slider move restarts the 120 ms wait, so during a drag only the value after the
            // pause reaches the maximized window.
            _volumeDebounce?.Stop();
            _volumeDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _volumeDebounce.Tick += (_, __) =>
            {
                _volumeDebounce.Stop();
                _volumeDebounce = null;
                if (_maxWin != null && _maxSlot == _selectedSlot)
                {
                    SlotState cur = _slots[_selectedSlot];
                    _maxWin.SetAudio(cur.Volume, cur.Muted);
                }
            };
            _volumeDebounce.Start();
        }
        private void MaximizeToggle_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeSelected();
        }
        private void RestoreGrid_Click(object sender, RoutedEventArgs e)
        {
            RestoreFromMaximize();
        }
        /// <summary>
        /// Marks every slot muted. The selected slot becomes audible again only when it is
        /// reselected (SelectSlot unmutes it) or toggled with Mute.
        /// </summary>
        private void MuteAll_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 4; i++)
                _slots[i].Muted = true;
            ApplyAudioPolicy();
            ApplyUiFromState();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Minimizing this window also minimizes the maximized one. On restoring, the tiles are
        /// refitted and the maximized window is brought back from minimized, both after pending
        /// layout work.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                if (IsMaximized)
                    _maxWin!.WindowState = WindowState.Minimized;
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < Math.Max(0, _activeSlotCount); i++)
                    ApplyVideoFit(i);
                if (IsMaximized && _maxWin!.WindowState == WindowState.Minimized)
                    _maxWin.WindowState = WindowState.Normal;
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Refits the active tiles at background priority each time the window is activated.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < Math.Max(0, _activeSlotCount); i++)
                    ApplyVideoFit(i);
            }), DispatcherPriority.Background);
        }
        private void Window_Deactivated(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// While the grid is shown: digits 1 to 4 pick a tile, arrows move as in a two-column grid,
        /// and Enter or Space opens the picker. Escape works everywhere and backs out one level:
        /// maximized view, then grid, then the window itself.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (MultiViewPanel.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.D1)
                {
                    SelectSlot(0);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.D2)
                {
                    SelectSlot(1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.D3)
                {
                    SelectSlot(2);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.D4)
                {
                    SelectSlot(3);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left)
                {
                    SelectSlot(Math.Max(0, _selectedSlot - 1));
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Right)
                {
                    SelectSlot(Math.Min(_activeSlotCount - 1, _selectedSlot + 1));
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up)
                {
                    // Up and Down step by 2, matching the two-column order. For example, in
                    // FourEqual, Down from index 0 goes to 2, and Down from 2 is clamped to index
                    // 3.
                    SelectSlot(Math.Max(0, _selectedSlot - 2));
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Down)
                {
                    SelectSlot(Math.Min(_activeSlotCount - 1, _selectedSlot + 2));
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    if (_selectedSlot < 0)
                        _selectedSlot = 0;
                    AssignAndPlay(_selectedSlot);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Escape)
            {
                if (IsMaximized)
                {
                    RestoreFromMaximize();
                    e.Handled = true;
                }
                else if (MultiViewPanel.Visibility == Visibility.Visible)
                {
                    ShowLayoutChooser();
                    e.Handled = true;
                }
                else
                {
                    Close();
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Stops the timers first so no callback runs during teardown, then disposes the maximized
        /// window. Next, each slot's media, view and player are released, and the shared LibVLC
        /// goes last because every player and Media was created from it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                _volumeDebounce?.Stop();
            }
            catch
            {
            }
            try
            {
                _slotClickTimer?.Stop();
            }
            catch
            {
            }
            try
            {
                _nativeSlotClickWatch?.Stop();
            }
            catch
            {
            }
            ActivePlayingCount = 0;
            try
            {
                if (_maxWin != null)
                {
                    _maxWin.RestoreRequested -= RestoreFromMaximize;
                    _maxWin.DisposeHard();
                    _maxWin = null;
                    _maxSlot = -1;
                }
            }
            catch
            {
            }
            for (int i = 0; i < 4; i++)
            {
                StopSlotMediaOnlyNoUi(i);
                // A pending one-shot audio re-apply then finds the slot empty and skips it.
                _slots[i].Channel = null;
                try
                {
                    _slots[i].View?.Dispose();
                }
                catch
                {
                }
                try
                {
                    _slots[i].Player?.Dispose();
                }
                catch
                {
                }
            }
            try
            {
                _videoVlc?.Dispose();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Per-tile state. Player and View are fixed for the window's lifetime, while Media is
        /// replaced on every PlayInSlot. Volume is used in the range 1 to 100, and 0 from the
        /// slider means muted.
        /// </summary>
        private sealed class SlotState
        {
            public int Index { get; init; }
            public LibVLCSharp.Shared.MediaPlayer Player { get; init; } = null!;
            public LibVLCSharp.WPF.VideoView View { get; init; } = null!;
            public LiveViewModel.ChannelItem? Channel { get; set; }
            public Media? Media { get; set; }
            public bool Muted { get; set; }
            public int Volume { get; set; } = 100;
        }
        /// <summary>
        /// Matches the Win32 POINT layout of two 32-bit integers that GetCursorPos fills in, in
        /// screen pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }
    }
}
