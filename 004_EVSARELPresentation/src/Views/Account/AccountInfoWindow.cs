namespace EVSAREL.Presentation.Views.Account;

public class AccountInfoWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
    internal System.Windows.Controls.TextBlock PlaylistText;
    internal System.Windows.Controls.TextBlock StatusText;
    internal System.Windows.Controls.TextBlock ExpiresText;
    internal System.Windows.Controls.TextBlock DaysLeftText;
    internal System.Windows.Controls.TextBlock ConnectionsText;
    internal System.Windows.Controls.TextBlock UsernameText;
    private bool _contentLoaded;

    public AccountInfoWindow(string playlist, string status, string expires, string daysLeft, string connections, string username) {
        InitializeComponent();
        PlaylistText.Text = playlist ?? "—";
        StatusText.Text = status ?? "—";
        ExpiresText.Text = expires ?? "—";
        DaysLeftText.Text = daysLeft ?? "—";
        ConnectionsText.Text = connections ?? "—";
        UsernameText.Text = username ?? "—";
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) {
        Close();
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        var resourceLocater = new System.Uri("/EVSAREL.Presentation;V1.11.13.0;component/views/account/accountinfowindow.xaml", System.UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId) {
            case 1:
                PlaylistText = (System.Windows.Controls.TextBlock)target;
                return;
            case 2:
                StatusText = (System.Windows.Controls.TextBlock)target;
                return;
            case 3:
                ExpiresText = (System.Windows.Controls.TextBlock)target;
                return;
            case 4:
                DaysLeftText = (System.Windows.Controls.TextBlock)target;
                return;
            case 5:
                ConnectionsText = (System.Windows.Controls.TextBlock)target;
                return;
            case 6:
                UsernameText = (System.Windows.Controls.TextBlock)target;
                return;
            case 7:
                ((System.Windows.Controls.Button)target).Click += this.Close_Click;
                return;
            default:
                _contentLoaded = true;
                return;
        }
    }
}
