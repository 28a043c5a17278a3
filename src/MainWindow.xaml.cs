using System.Windows;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
using SolleRia.Windows.Views;

namespace SolleRia.Windows;

public partial class MainWindow : Window
{
    private readonly AppState _state;

    public MainWindow(AppState state)
    {
        InitializeComponent();
        _state = state;
        Host.Content = new SplashView();
        _state.AuthenticationChanged += (_, _) => Dispatcher.Invoke(ShowMain);
        _state.NotificationReceived += n => Dispatcher.Invoke(() => ShowNotice(n));
        Loaded += async (_, _) =>
        {
            await _state.InitializeAsync();
            ShowMain();
        };
    }

    /// <summary>
    /// The shell once signed in, otherwise the sign-in form. A shell already shown stays, so its
    /// page is kept when the session only changes its tokens.
    /// </summary>
    private void ShowMain()
    {
        if (_state.IsAuthenticated && Host.Content is ShellView) return;
        Host.Content = _state.IsAuthenticated ? new ShellView(_state) : new LoginView(_state);
    }

    public void ShowRegistration() => Host.Content = new RegisterView(_state);

    public void ShowLogin() => Host.Content = new LoginView(_state);

    private void ShowNotice(AppNotification notification)
    {
        // A bare runtime command, such as a silent reload, has nothing to show.
        if (string.IsNullOrWhiteSpace(notification.Title) && string.IsNullOrWhiteSpace(notification.Body)) return;
        NoticeTitle.Text = LocalizationService.PublicText(string.IsNullOrWhiteSpace(notification.Title) ? "SolleRia" : notification.Title);
        NoticeBody.Text = LocalizationService.PublicText(notification.Body);
        NoticeBar.Visibility = Visibility.Visible;
    }

    private void DismissNotice_Click(object sender, RoutedEventArgs e) => NoticeBar.Visibility = Visibility.Collapsed;
}
