/*
 * Shows the device activation state held by a shared activation service. It lets the user refresh
 * that state, copy the device id or key, or open an activation page in the browser. While loaded,
 * the panel listens to the service's Changed event, and Render redraws every field from the
 * service's current entitlement. Unloading detaches the handler.
 */
namespace EVSAREL.Presentation.Views.Activation;

public partial class DeviceActivationPanel : System.Windows.Controls.UserControl {
    public DeviceActivationPanel() {
        InitializeComponent();

        // Subscribes on each load and unsubscribes on each unload, so a detached panel holds no
        // handler; a check starts only when no entitlement is known yet.
        Loaded += async (_, _) => {
            EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Changed += Render;
            Render();
            if (EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Current == null) {
                await RefreshAsync();
            }
        };
        Unloaded += (_, _) => EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Changed -= Render;
    }

    private void Render() {
        // When called from another thread, Render re-queues itself on the panel's dispatcher
        // before touching any control.
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.BeginInvoke(new System.Action(Render));
            return;
        }

        var entitlement = EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.Current;
        var allowed = entitlement?.AllowsPlayback(System.DateTimeOffset.UtcNow) == true;
        DeviceIdText.Text = string.IsNullOrWhiteSpace(entitlement?.DeviceId)
            ? "—"
            : entitlement!.DeviceId;
        DeviceKeyText.Text = string.IsNullOrWhiteSpace(entitlement?.DeviceKey)
            ? "—"
            : entitlement!.DeviceKey;
        KeyHintText.Text = string.IsNullOrWhiteSpace(entitlement?.DeviceKey)
            ? "Available after device registration succeeds."
            : string.Empty;
        // A null entitlement and a null status both show the checking text; unlisted statuses are
        // shown upper-cased, so "expired" becomes "EXPIRED".
        StatusText.Text = entitlement?.Status switch {
            "ACTIVE" => "ACTIVATED",
            "TRIAL" => "TRIAL ACTIVE",
            "UNAVAILABLE" => "UNAVAILABLE",
            "CONFIGURATION_ERROR" => "SETUP REQUIRED",
            null => "CHECKING…",
            _ => (entitlement.Status ?? "UNKNOWN").ToUpperInvariant()
        };

        // The first brush set is used only when the entitlement allows playback at the current UTC
        // time; a null entitlement or one that refuses playback gets the second set.
        if (allowed) {
            StatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 59, 42));
            StatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 216, 111));
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 255, 232));
        }
        else {
            StatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 40, 13));
            StatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 176, 70));
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 184));
        }

        // The expiry is shown in local time as day.month.year.
        ExpiryText.Text = entitlement?.ValidUntil is { } expiry
            ? $"Valid until {expiry.LocalDateTime:dd.MM.yyyy}"
            : "Valid until —";

        // The service's message wins; without one, an offline entitlement gets a fixed note and
        // anything else gets empty text, which collapses the line.
        var message = entitlement?.Message ?? (entitlement?.Offline == true
            ? "Verified offline activation"
            : string.Empty);
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private async System.Threading.Tasks.Task RefreshAsync() {
        // Disabled for the whole check so repeated clicks cannot start overlapping checks; finally
        // re-enables it even on failure.
        RefreshButton.IsEnabled = false;
        try {
            await EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.CheckAsync();
        } catch {
            // Any exception lands here, and the next Render overwrites this text with the
            // entitlement's own message.
            MessageText.Text =
                "Activation could not be refreshed. Your existing device identity was preserved.";
            MessageText.Visibility = System.Windows.Visibility.Visible;
        } finally {
            RefreshButton.IsEnabled = true;
        }
    }

    private async void Refresh_Click(
            object sender,
            System.Windows.RoutedEventArgs e) {
        await RefreshAsync();
    }

    private void CopyDeviceId_Click(
            object sender,
            System.Windows.RoutedEventArgs e) {
        CopyText(DeviceIdText.Text);
    }

    private void CopyDeviceKey_Click(
            object sender,
            System.Windows.RoutedEventArgs e) {
        CopyText(DeviceKeyText.Text);
    }

    private static void CopyText(string value) {
        // Skips the dash placeholder that Render writes for missing values; clipboard exceptions
        // are swallowed.
        if (string.IsNullOrWhiteSpace(value) || value == "—") {
            return;
        }

        try {
            System.Windows.Clipboard.SetText(value);
        } catch { }
    }

    private void ManageActivation_Click(
            object sender,
            System.Windows.RoutedEventArgs e) {
        try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                FileName = "https://activation.example",
                UseShellExecute = true
            });
        } catch {
            MessageText.Text = "Open activation.example in your browser.";
            MessageText.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
