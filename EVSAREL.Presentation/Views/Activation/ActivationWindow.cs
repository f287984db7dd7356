namespace EVSAREL.Presentation.Views.Activation;

/// <summary>
/// Hosts the settings view, with the given view model as its data context, above a Continue button
/// that closes the dialog with true only when the device is activated and the active profile has a
/// playlist source.
/// </summary>
public sealed class ActivationWindow : System.Windows.Window {
    public ActivationWindow(
            EVSAREL.Presentation.ViewModels.Settings.SettingsViewModel settings) {
        Title = "BumPlayer — Activation & Playlists";
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(3, 18, 34));
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
        ResizeMode = System.Windows.ResizeMode.CanResize;
        ShowInTaskbar = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        WindowState = System.Windows.WindowState.Normal;
        // The minimum size keeps the same proportions as the default size, close to 16:9, so the
        // layout does not collapse when resized.
        Width = 1500; Height = 850; MinWidth = 980; MinHeight = 552;
        // The window's own dark background needs light text; the settings view inherits it.
        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 238, 246));
        var view = new EVSAREL.Presentation.Views.Settings.UserSettingsView {
            DataContext = settings
        };
        var reasonText = new System.Windows.Controls.TextBlock {
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };
        var continueButton = new System.Windows.Controls.Button {
            Content = "Continue",
            MinWidth = 120,
            Padding = new System.Windows.Thickness(16, 6, 16, 6)
        };
        // The window closes with true only while the device entitlement allows playback and the
        // active profile has a playlist source; otherwise it says why and stays open.
        continueButton.Click += (_, _) => {
            var activated = EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Current
                ?.AllowsPlayback(System.DateTimeOffset.UtcNow) == true;
            if (!activated) {
                reasonText.Text = "Device is not activated.";
                return;
            }
            var activeProfile = System.Linq.Enumerable.FirstOrDefault(settings.Profiles, p => p.IsActive);
            if (activeProfile?.PlaylistSource == null) {
                reasonText.Text = "Choose a profile with a playlist source.";
                return;
            }
            reasonText.Text = string.Empty;
            DialogResult = true;
        };
        var footer = new System.Windows.Controls.DockPanel {
            Margin = new System.Windows.Thickness(16, 8, 16, 16)
        };
        System.Windows.Controls.DockPanel.SetDock(continueButton, System.Windows.Controls.Dock.Right);
        footer.Children.Add(continueButton);
        footer.Children.Add(reasonText);
        var root = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(view);
        Content = root;
    }
}
