namespace EVSAREL.Presentation.Views.Activation;

public class DeviceActivationPanel : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
    internal System.Windows.Controls.TextBlock DeviceIdText;
    internal System.Windows.Controls.TextBlock DeviceKeyText;
    internal System.Windows.Controls.TextBlock KeyHintText;
    internal System.Windows.Controls.Border StatusBadge;
    internal System.Windows.Controls.TextBlock StatusText;
    internal System.Windows.Controls.TextBlock ExpiryText;
    internal System.Windows.Controls.TextBlock MessageText;
    internal System.Windows.Controls.Button RefreshButton;
    private bool _contentLoaded;

    public DeviceActivationPanel() {
        InitializeComponent();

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
        StatusText.Text = entitlement?.Status switch {
            "ACTIVE" => "ACTIVATED",
            "TRIAL" => "TRIAL ACTIVE",
            "UNAVAILABLE" => "UNAVAILABLE",
            "CONFIGURATION_ERROR" => "SETUP REQUIRED",
            null => "CHECKING…",
            _ => (entitlement.Status ?? "UNKNOWN").ToUpperInvariant()
        };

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

        ExpiryText.Text = entitlement?.ValidUntil is { } expiry
            ? $"Valid until {expiry.LocalDateTime:dd.MM.yyyy}"
            : "Valid until —";

        var message = entitlement?.Message ?? (entitlement?.Offline == true
            ? "Verified offline activation"
            : string.Empty);
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private async System.Threading.Tasks.Task RefreshAsync() {
        RefreshButton.IsEnabled = false;
        try {
            await EVSAREL.Presentation.Services.Activation.DeviceActivationService.Instance.CheckAsync();
        } catch {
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

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        var resourceLocater = new System.Uri("/EVSAREL.Presentation;V1.11.13.0;component/views/activation/deviceactivationpanel.xaml", System.UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId) {
            case 1:
                DeviceIdText = (System.Windows.Controls.TextBlock)target;
                return;
            case 2:
                ((System.Windows.Controls.Button)target).Click += this.CopyDeviceId_Click;
                return;
            case 3:
                DeviceKeyText = (System.Windows.Controls.TextBlock)target;
                return;
            case 4:
                ((System.Windows.Controls.Button)target).Click += this.CopyDeviceKey_Click;
                return;
            case 5:
                KeyHintText = (System.Windows.Controls.TextBlock)target;
                return;
            case 6:
                StatusBadge = (System.Windows.Controls.Border)target;
                return;
            case 7:
                StatusText = (System.Windows.Controls.TextBlock)target;
                return;
            case 8:
                ExpiryText = (System.Windows.Controls.TextBlock)target;
                return;
            case 9:
                MessageText = (System.Windows.Controls.TextBlock)target;
                return;
            case 10:
                RefreshButton = (System.Windows.Controls.Button)target;
                RefreshButton.Click += this.Refresh_Click;
                return;
            case 11:
                ((System.Windows.Controls.Button)target).Click += this.ManageActivation_Click;
                return;
            default:
                _contentLoaded = true;
                return;
        }
    }
}
