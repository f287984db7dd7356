namespace EVSAREL.Presentation.Views.Activation;

/// <summary>
/// Hosts the settings view as its only content, with the given view model as its data context.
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
        Content = new EVSAREL.Presentation.Views.Settings.UserSettingsView {
            DataContext = settings
        };
    }
}
