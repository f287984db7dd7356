/*
 * Code-behind for a live channel view that binds a LibVLC preview surface to the view model's
 * player, switches the preview to a borderless fullscreen mode, and turns mouse and keyboard input
 * on the channel lists into play, navigation and context-menu actions. Loaded and
 * DataContextChanged both go through AttachToViewModel, which subscribes to the view model's three
 * preview events so it can detach, attach or fullscreen the surface without holding a reference to
 * this view. Entering fullscreen saves the host window's state, collapses every panel but the
 * preview, and starts a native mouse-polling timer that leaves fullscreen on a fresh click.
 * Unloaded undoes all of this in order: long press first, then fullscreen and the window, then the
 * subscriptions, then the surface.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVSAREL.Presentation.ViewModels.Live;
using EVSAREL.Presentation.Services;
using LibVLCSharp.Shared;

namespace EVSAREL.Presentation.Views.Live;

public partial class LiveView : UserControl
{
    /// <summary>
    /// The only view model this view is subscribed to; DetachFromViewModel unsubscribes and nulls
    /// it, so a later Loaded subscribes again.
    /// </summary>
    private LiveViewModel? _vm;
    /// <summary>
    /// Makes entering and leaving fullscreen idempotent; the key handler and the click-watch tick
    /// also read it and do nothing once it is false.
    /// </summary>
    private bool _isPreviewFullscreen;

    /// <summary>
    /// Captured when fullscreen starts and cleared on exit; the four saved fields below hold its
    /// state from before the change so that exit can put it back.
    /// </summary>
    private Window? _hostWindow;
    private WindowStyle _savedWindowStyle;
    private ResizeMode _savedResizeMode;
    private WindowState _savedWindowState;
    private bool _savedTopmost;

    /// <summary>
    /// Long-press state lives from button-down until release or the tick; the tick reads the
    /// remembered channel and container to open the menu, and the triggered flag tells the release
    /// handler to swallow the click instead of playing.
    /// </summary>
    private DispatcherTimer? _channelLongPressTimer;
    private LiveViewModel.ChannelItem? _pressedChannel;
    private ListBoxItem? _pressedChannelContainer;
    private bool _channelLongPressTriggered;
    /// <summary>
    /// Previous sampled state of the physical left button, so only an up-to-down edge counts as a
    /// click; VkLButton is the Win32 virtual-key code for the left mouse button.
    /// </summary>
    private DispatcherTimer? _fullscreenClickWatch;
    private bool _nativeLeftButtonDown;
    private const int VkLButton = 0x01;

    public LiveView()
    {
        InitializeComponent();

        Loaded += LiveView_Loaded;
        Unloaded += LiveView_Unloaded;
        DataContextChanged += LiveView_DataContextChanged;
        // Keeps video scaling in step with the control's size, including the jump into and out of
        // fullscreen.
        SizeChanged += (_, _) => ApplyPreviewPictureMode();
    }

    private void LiveView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded and DataContextChanged can both deliver the same view model; AttachToViewModel
        // treats the repeat as a surface refresh, not a second subscription.
        AttachToViewModel(DataContext as LiveViewModel);
    }

    private void LiveView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Fullscreen is left while _hostWindow is still known so the window gets its style back,
        // and it happens before unsubscribing; the player is then removed from the surface.
        StopChannelLongPress();
        ExitPreviewFullscreen(restoreWindow: true);
        DetachFromViewModel();

        try
        {
            PreviewVlcView.MediaPlayer = null;
        }
        catch
        {
            // Ignore UI cleanup errors.
        }
    }

    private void LiveView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachToViewModel(e.NewValue as LiveViewModel);
    }

    private void AttachToViewModel(LiveViewModel? vm)
    {
        // Same instance: subscribing again would double every handler, so only the surface is
        // rebound, and only when a channel is playing.
        if (ReferenceEquals(_vm, vm))
        {
            if (_vm?.PlayingChannel != null)
            {
                AttachPreviewSurface();
            }

            return;
        }

        // The old view model is unsubscribed before being replaced, so it can no longer drive this
        // view.
        DetachFromViewModel();

        _vm = vm;

        // With no view model the surface is emptied so it does not keep showing a previous player.
        if (_vm == null)
        {
            try
            {
                PreviewVlcView.MediaPlayer = null;
            }
            catch
            {
                // Ignore UI cleanup errors.
            }

            return;
        }

        // These events let the view model control the surface and fullscreen; each is removed
        // again in DetachFromViewModel.
        _vm.PreviewSurfaceDetachRequested += DetachPreviewSurface;
        _vm.PreviewSurfaceAttachRequested += AttachPreviewSurface;
        _vm.PreviewFullscreenRequested += EnterPreviewFullscreen;

        if (_vm.PlayingChannel != null)
        {
            AttachPreviewSurface();
        }
        else
        {
            try
            {
                PreviewVlcView.MediaPlayer = null;
            }
            catch
            {
                // Ignore UI cleanup errors.
            }
        }
    }

    private void DetachFromViewModel()
    {
        if (_vm == null)
        {
            return;
        }

        _vm.PreviewSurfaceDetachRequested -= DetachPreviewSurface;
        _vm.PreviewSurfaceAttachRequested -= AttachPreviewSurface;
        _vm.PreviewFullscreenRequested -= EnterPreviewFullscreen;
        _vm = null;
    }

    /// <summary>
    /// Queued with BeginInvoke, so the caller returns at once and the player is read when the
    /// queued action runs, from whatever _vm is at that moment; the reference check avoids
    /// reassigning the player already set.
    /// </summary>
    private void AttachPreviewSurface()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var player = _vm?.PreviewMediaPlayer;

                if (!ReferenceEquals(PreviewVlcView.MediaPlayer, player))
                {
                    PreviewVlcView.MediaPlayer = player;
                }

                ApplyPreviewPictureMode();
            }
            catch
            {
                // Ignore UI surface attach errors.
            }
        }));
    }

    /// <summary>
    /// Unlike attach, this uses the blocking Invoke, so the caller waits until the surface has let
    /// go of the player, and a call from another thread is marshalled to the UI thread.
    /// </summary>
    private void DetachPreviewSurface()
    {
        Dispatcher.Invoke(new Action(() =>
        {
            try
            {
                PreviewVlcView.MediaPlayer = null;
            }
            catch
            {
                // Ignore UI surface detach errors.
            }
        }));
    }

    private void ApplyPreviewPictureMode()
    {
        try
        {
            // Both sizes are clamped to at least 1, so a collapsed or not-yet-measured preview
            // whose ActualWidth is 0 is passed as 1, never 0.
            VideoPictureMode.Apply(_vm?.PreviewMediaPlayer, Math.Max(1d, PreviewVlcView.ActualWidth), Math.Max(1d, PreviewVlcView.ActualHeight));
        }
        catch
        {
            // Picture mode is preview-only. Never break Live UI if this call is delayed or blocked.
        }
    }

    /// <summary>
    /// Needs a playing channel and a player; the flag is set before any change so a second request
    /// returns early, and any exception runs the exit path to undo whatever was already applied.
    /// </summary>
    private void EnterPreviewFullscreen()
    {
        if (_isPreviewFullscreen)
        {
            return;
        }

        if (_vm?.PlayingChannel == null || _vm.PreviewMediaPlayer == null)
        {
            return;
        }

        _isPreviewFullscreen = true;

        try
        {
            // Style, resize mode, state and Topmost are saved before they change; the window-level
            // PreviewKeyDown catches Escape and Back wherever focus is.
            _hostWindow = Window.GetWindow(this);

            if (_hostWindow != null)
            {
                _savedWindowStyle = _hostWindow.WindowStyle;
                _savedResizeMode = _hostWindow.ResizeMode;
                _savedWindowState = _hostWindow.WindowState;
                _savedTopmost = _hostWindow.Topmost;

                _hostWindow.PreviewKeyDown += HostWindow_PreviewKeyDown;

                _hostWindow.WindowStyle = WindowStyle.None;
                _hostWindow.ResizeMode = ResizeMode.NoResize;
                // Through Normal, so a window that was already maximized covers the whole screen
                // under its new style.
                _hostWindow.WindowState = WindowState.Normal;
                _hostWindow.WindowState = WindowState.Maximized;
            }

            // The top bar, both side panels and the dividers collapse to zero size, and the
            // star-sized preview column takes all remaining width.
            TopBarBorder.Visibility = Visibility.Collapsed;
            TopBarRow.Height = new GridLength(0);

            CategoriesPanel.Visibility = Visibility.Collapsed;
            FirstDivider.Visibility = Visibility.Collapsed;
            ChannelsPanel.Visibility = Visibility.Collapsed;
            SecondDivider.Visibility = Visibility.Collapsed;

            CategoriesColumn.Width = new GridLength(0);
            FirstDividerColumn.Width = new GridLength(0);
            ChannelsColumn.Width = new GridLength(0);
            SecondDividerColumn.Width = new GridLength(0);
            PreviewColumn.Width = new GridLength(1, GridUnitType.Star);

            PreviewLayoutGrid.Margin = new Thickness(0);
            PreviewSpacerRow.Height = new GridLength(0);
            PreviewInfoRow.Height = new GridLength(0);
            PreviewInfoPanel.Visibility = Visibility.Collapsed;

            PreviewVideoBorder.CornerRadius = new CornerRadius(0);
            PreviewVideoBorder.BorderThickness = new Thickness(0);

            // Keyboard focus is moved here so key input keeps reaching the view once the lists are
            // collapsed.
            Focus();
            Keyboard.Focus(this);

            // Picture mode is queued rather than applied inline; SizeChanged will also reapply it
            // if this control's size changes.
            StartFullscreenClickWatch();
            Dispatcher.BeginInvoke(new Action(ApplyPreviewPictureMode));
        }
        catch
        {
            ExitPreviewFullscreen(restoreWindow: true);
        }
    }

    /// <summary>
    /// The flag check makes a second call a no-op. The sizes below are fixed values, not read back
    /// from the layout before fullscreen, so changing the normal layout sizes means changing them
    /// here too.
    /// </summary>
    private void ExitPreviewFullscreen(bool restoreWindow)
    {
        if (!_isPreviewFullscreen)
        {
            return;
        }

        _isPreviewFullscreen = false;
        // Polling stops first so a tick cannot call back into this method while the layout is
        // being restored.
        StopFullscreenClickWatch();

        try
        {
            TopBarRow.Height = new GridLength(66);
            TopBarBorder.Visibility = Visibility.Visible;

            CategoriesColumn.Width = new GridLength(260);
            FirstDividerColumn.Width = new GridLength(1);
            ChannelsColumn.Width = new GridLength(430);
            SecondDividerColumn.Width = new GridLength(1);
            PreviewColumn.Width = new GridLength(1, GridUnitType.Star);

            CategoriesPanel.Visibility = Visibility.Visible;
            FirstDivider.Visibility = Visibility.Visible;
            ChannelsPanel.Visibility = Visibility.Visible;
            SecondDivider.Visibility = Visibility.Visible;

            PreviewLayoutGrid.Margin = new Thickness(18);
            PreviewSpacerRow.Height = new GridLength(12);
            PreviewInfoRow.Height = new GridLength(112);
            PreviewInfoPanel.Visibility = Visibility.Visible;

            PreviewVideoBorder.CornerRadius = new CornerRadius(18);
            PreviewVideoBorder.BorderThickness = new Thickness(1);
        }
        catch
        {
            // Layout restore is cosmetic. Ignore errors and still restore the player.
        }

        // With restoreWindow false the window is left as it is, but the reference is still dropped
        // below; every call shown passes true.
        if (restoreWindow && _hostWindow != null)
        {
            try
            {
                _hostWindow.PreviewKeyDown -= HostWindow_PreviewKeyDown;
            }
            catch
            {
                // Ignore event cleanup failures.
            }

            try
            {
                // WindowState is restored last, after style and resize mode, the same order entry
                // used.
                _hostWindow.WindowStyle = _savedWindowStyle;
                _hostWindow.ResizeMode = _savedResizeMode;
                _hostWindow.Topmost = _savedTopmost;
                _hostWindow.WindowState = _savedWindowState;
            }
            catch
            {
                // Ignore window restore failures.
            }
        }

        // Cleared whatever the branch did, so the next fullscreen captures the window and its
        // state afresh.
        _hostWindow = null;

        // After the restore, picture mode is reapplied and focus goes back to the channel list,
        // scrolled to its selection, so arrow keys work again at once.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyPreviewPictureMode();

            try
            {
                ChannelsListBox.Focus();

                if (ChannelsListBox.SelectedItem != null)
                {
                    ChannelsListBox.ScrollIntoView(ChannelsListBox.SelectedItem);
                }
            }
            catch
            {
                // Ignore focus/scroll issues after returning from fullscreen.
            }
        }));
    }

    /// <summary>
    /// The key is marked handled so Escape or Back does nothing else while leaving fullscreen.
    /// </summary>
    private void HostWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_isPreviewFullscreen)
        {
            return;
        }

        if (e.Key == Key.Escape || e.Key == Key.Back)
        {
            ExitPreviewFullscreen(restoreWindow: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A press selects the item at once and starts a 650 ms timer; if the button is still down when
    /// it ticks, the context menu opens. The container is found by walking up from the element that
    /// was hit, so a press on empty list space finds no channel.
    /// </summary>
    private void ChannelsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var container = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        var channel = container?.DataContext as LiveViewModel.ChannelItem;

        if (channel == null)
        {
            return;
        }

        // Any earlier timer is stopped so only one long press is ever pending.
        StopChannelLongPress();

        ChannelsListBox.SelectedItem = channel;
        _pressedChannel = channel;
        _pressedChannelContainer = container;
        _channelLongPressTriggered = false;

        _channelLongPressTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(650)
        };

        _channelLongPressTimer.Tick += (_, _) =>
        {
            // The timer is stopped and dropped first so the tick fires only once per press.
            StopChannelLongPressTimerOnly();

            var pressedChannel = _pressedChannel;
            var pressedContainer = _pressedChannelContainer;

            if (pressedChannel == null || pressedContainer == null)
            {
                return;
            }

            _channelLongPressTriggered = true;
            OpenChannelContextMenu(pressedContainer, pressedChannel);
        };

        _channelLongPressTimer.Start();
    }

    /// <summary>
    /// A release before the 650 ms tick is a plain click. The channel comes from the release point,
    /// falling back to the pressed one if the pointer left the item; after a long press the click
    /// is swallowed and nothing plays.
    /// </summary>
    private void ChannelsListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        StopChannelLongPressTimerOnly();

        var container = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        var channel = container?.DataContext as LiveViewModel.ChannelItem ?? _pressedChannel;

        if (_channelLongPressTriggered)
        {
            ClearChannelLongPressState();
            e.Handled = true;
            return;
        }

        if (channel == null)
        {
            ClearChannelLongPressState();
            return;
        }

        ChannelsListBox.SelectedItem = channel;
        // The surface attach is queued, so it runs after this handler and after the play command
        // has been issued.
        AttachPreviewSurface();

        if (_vm.PlayChannelCommand.CanExecute(channel))
        {
            _vm.PlayChannelCommand.Execute(channel);
        }

        ClearChannelLongPressState();
        e.Handled = true;
    }

    /// <summary>
    /// Arrow keys wrap around. With 5 categories, Down at index 4 gives (4+1+5)%5 = 0 and Up at 0
    /// gives (0-1+5)%5 = 4; adding count keeps the left operand non-negative, since C# % of a
    /// negative number is negative. With no selection, Down starts from count-1 so it lands on 0,
    /// and Up starts from 0 so it lands on count-1.
    /// </summary>
    private void CategoriesListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down))
        {
            return;
        }

        var count = CategoriesListBox.Items.Count;

        if (count == 0)
        {
            return;
        }

        var currentIndex = CategoriesListBox.SelectedIndex;

        if (currentIndex < 0)
        {
            currentIndex = e.Key == Key.Down ? count - 1 : 0;
        }

        var delta = e.Key == Key.Down ? 1 : -1;
        var nextIndex = (currentIndex + delta + count) % count;

        CategoriesListBox.SelectedIndex = nextIndex;
        CategoriesListBox.ScrollIntoView(CategoriesListBox.Items[nextIndex]);
        e.Handled = true;
    }

    private void ChannelsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (e.Key is Key.Up or Key.Down)
        {
            var count = ChannelsListBox.Items.Count;

            if (count <= 0)
            {
                return;
            }

            // Unlike categories, no selection counts as index 0, so with 5 channels Down selects
            // index 1 and Up selects index 4.
            var currentIndex = ChannelsListBox.SelectedIndex;

            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            var delta = e.Key == Key.Down ? 1 : -1;
            var nextIndex = (currentIndex + delta + count) % count;

            ChannelsListBox.SelectedIndex = nextIndex;
            ChannelsListBox.ScrollIntoView(ChannelsListBox.Items[nextIndex]);
            e.Handled = true;
            return;
        }

        // Enter and Space play the selected channel by the same path as a mouse click.
        if (e.Key is not (Key.Enter or Key.Space))
        {
            return;
        }

        var channel = ChannelsListBox.SelectedItem as LiveViewModel.ChannelItem;

        if (channel == null)
        {
            return;
        }

        AttachPreviewSurface();

        if (_vm.PlayChannelCommand.CanExecute(channel))
        {
            _vm.PlayChannelCommand.Execute(channel);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only the sign of Delta is used: each wheel event moves one line, whatever its size, and
    /// marking it handled stops the list's own scrolling from running as well.
    /// </summary>
    private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        // Scroll exactly one line per wheel notch.
        var scrollViewer = FindVisualChild<ScrollViewer>(listBox);

        if (scrollViewer == null)
        {
            return;
        }

        if (e.Delta < 0)
        {
            scrollViewer.LineDown();
        }
        else
        {
            scrollViewer.LineUp();
        }

        e.Handled = true;
    }

    /// <summary>
    /// A right-click opens the same menu at once, with no timer; container cannot be null here
    /// because channel was read from its DataContext.
    /// </summary>
    private void ChannelsListBox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        var container = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        var channel = container?.DataContext as LiveViewModel.ChannelItem;

        if (channel == null)
        {
            return;
        }

        ChannelsListBox.SelectedItem = channel;
        OpenChannelContextMenu(container!, channel);
        e.Handled = true;
    }

    /// <summary>
    /// The menu is rebuilt on each opening from the channel's current favorite and recording state,
    /// attached to the item and opened directly with the item as placement target.
    /// </summary>
    private void OpenChannelContextMenu(ListBoxItem container, LiveViewModel.ChannelItem channel)
    {
        if (_vm == null)
        {
            return;
        }

        var menu = new ContextMenu
        {
            Background = new SolidColorBrush(Color.FromRgb(16, 23, 34)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(102, 255, 178)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(5)
        };

        var favoriteItem = new MenuItem
        {
            Header = channel.IsFavorite ? "Remove from Favorites" : "Add to Favorites",
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            Padding = new Thickness(14, 10, 20, 10),
            FontSize = 14,
            Icon = new TextBlock
            {
                Text = channel.IsFavorite ? "♥" : "♡",
                Foreground = channel.IsFavorite
                    ? Brushes.IndianRed
                    : new SolidColorBrush(Color.FromRgb(102, 217, 255)),
                FontSize = 18
            }
        };

        favoriteItem.Click += (_, _) =>
        {
            if (_vm.ToggleFavoriteCommand.CanExecute(channel))
            {
                _vm.ToggleFavoriteCommand.Execute(channel);
            }
        };

        // Recording state is read once when the menu is built, so the label shows the state at
        // opening.
        var isRecordingThisChannel = _vm.IsRecordingChannel(channel);

        var recordingItem = new MenuItem
        {
            Header = isRecordingThisChannel ? "Stop Recording" : "Start Recording",
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            Padding = new Thickness(14, 10, 20, 10),
            FontSize = 14,
            Icon = new TextBlock
            {
                Text = isRecordingThisChannel ? "■" : "●",
                Foreground = isRecordingThisChannel
                    ? Brushes.Red
                    : new SolidColorBrush(Color.FromRgb(102, 217, 255)),
                FontSize = 17
            }
        };

        recordingItem.Click += async (_, _) =>
        {
            // A non-blank error string from the toggle is shown in a warning box; a null or blank
            // result counts as success.
            var error = await _vm.ToggleRecordingAsync(channel);

            if (!string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(
                    error,
                    "BumPlayer Recording",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };

        menu.Items.Add(favoriteItem);
        menu.Items.Add(recordingItem);

        container.ContextMenu = menu;
        menu.PlacementTarget = container;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Full reset; the release handler instead stops only the timer, because it still needs the
    /// pressed channel and the triggered flag afterwards.
    /// </summary>
    private void StopChannelLongPress()
    {
        StopChannelLongPressTimerOnly();
        ClearChannelLongPressState();
    }

    private void StopChannelLongPressTimerOnly()
    {
        try
        {
            _channelLongPressTimer?.Stop();
        }
        catch
        {
            // Ignore pointer cleanup errors.
        }

        // Nulled so each press creates its own new timer.
        _channelLongPressTimer = null;
    }

    private void ClearChannelLongPressState()
    {
        _pressedChannel = null;
        _pressedChannelContainer = null;
        _channelLongPressTriggered = false;
    }

    private void PreviewVlcView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // In fullscreen, a click on the preview only leaves fullscreen; otherwise it re-runs the
        // play command for the channel already playing.
        if (_isPreviewFullscreen)
        {
            ExitPreviewFullscreen(restoreWindow: true);
            e.Handled = true;
            return;
        }

        var channel = _vm.PlayingChannel;

        if (channel == null)
        {
            return;
        }

        if (_vm.PlayChannelCommand.CanExecute(channel))
        {
            _vm.PlayChannelCommand.Execute(channel);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Samples the physical left button every 25 ms. The first sample is taken at start, so a
    /// button already held when fullscreen begins is not treated as a click.
    /// </summary>
    private void StartFullscreenClickWatch()
    {
        StopFullscreenClickWatch();

        _nativeLeftButtonDown = IsNativeLeftButtonDown();

        _fullscreenClickWatch = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(25)
        };

        _fullscreenClickWatch.Tick += (_, _) =>
        {
            if (!_isPreviewFullscreen)
            {
                StopFullscreenClickWatch();
                return;
            }

            var current = IsNativeLeftButtonDown();

            // While the host window is inactive the state is tracked but ignored, so clicks in
            // other windows do not end fullscreen.
            if (_hostWindow?.IsActive != true)
            {
                _nativeLeftButtonDown = current;
                return;
            }

            // Only an up-to-down change in an active window leaves fullscreen.
            if (current && !_nativeLeftButtonDown)
            {
                ExitPreviewFullscreen(restoreWindow: true);
                return;
            }

            _nativeLeftButtonDown = current;
        };

        _fullscreenClickWatch.Start();
    }

    private void StopFullscreenClickWatch()
    {
        try
        {
            _fullscreenClickWatch?.Stop();
        }
        catch
        {
            // Ignore native mouse polling cleanup errors.
        }

        _fullscreenClickWatch = null;
        // Reset so the next watch starts from a fresh sample.
        _nativeLeftButtonDown = false;
    }

    private static bool IsNativeLeftButtonDown()
    {
        // GetAsyncKeyState sets the high bit, 0x8000, while the key is physically down, whichever
        // window has focus.
        return (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Depth-first search in child order; it returns the first match at any depth, or null if none
    /// is found.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent)
        where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }

        var total = VisualTreeHelper.GetChildrenCount(parent);

        for (var i = 0; i < total; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typed)
            {
                return typed;
            }

            var nested = FindVisualChild<T>(child);

            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up visual parents starting from source itself, which is returned if it already is T;
    /// it returns null when the root is reached with no match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source)
        where T : DependencyObject
    {
        while (source != null)
        {
            if (source is T typed)
            {
                return typed;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }
}
