/*
 * Shows six account values passed in by the caller and closes when its button is clicked.
 */
namespace EVSAREL.Presentation.Views.Account;

public partial class AccountInfoWindow : System.Windows.Window {
    public AccountInfoWindow(string playlist, string status, string expires, string daysLeft, string connections, string username) {
        InitializeComponent();
        // Only null falls back to the dash; an empty string shows as blank.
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
}
