/*
 * Sign-in panel that pre-fills the email and remember checkbox from the saved session, sends the
 * entered credentials to the shared app state, and shows failure text in place; the register link
 * hands off to the hosting main window.
 */
using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class LoginView : System.Windows.Controls.UserControl
{
    private readonly AppState _state;
    public LoginView(AppState state)
    {
        InitializeComponent();
        _state = state;
        EmailBox.Text = state.Session.RememberedEmail;
        RememberCheck.IsChecked = state.Session.RememberEmail;
        // A banner already waiting in the shared state is shown as an error as soon as the panel
        // is built.
        if (!string.IsNullOrWhiteSpace(state.Banner)) ShowError(state.Banner);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        var r = await _state.LoginAsync(EmailBox.Text, PasswordBox.Password, RememberCheck.IsChecked == true);
        // When a failed login carries no message, the state's banner text is shown instead.
        if (!r.Success) ShowError(string.IsNullOrWhiteSpace(r.Message) ? _state.Banner : r.Message);
        SetBusy(false);
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the hosting window is a MainWindow.
        if (Window.GetWindow(this) is MainWindow m) m.ShowRegistration();
    }

    private void SetBusy(bool b) { LoginButton.IsEnabled = !b; LoginButton.Content = b ? "Signing in…" : LocalizationService.Current.Text("login.button", "LOG IN"); }
    private void ShowError(string m) { ErrorText.Text = LocalizationService.PublicText(m); ErrorText.Visibility = Visibility.Visible; }
}
