/*
 * Builds the profile page: a header with the session email and plan status, and three groups of
 * rows that each open a secondary view on the shell. Build runs on every Loaded event and clears
 * the groups first, so rows are not duplicated when the page is shown again. Each row creates its
 * view when clicked, passing the same state and shell. Sign-out asks for confirmation before
 * calling the state's logout, and delete opens the security view in its delete mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class ProfileView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;

    public ProfileView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += (_, _) => Build();
    }

    private void Build()
    {
        // Falls back to a generic localized label when the session has no email.
        EmailText.Text = string.IsNullOrWhiteSpace(_state.Session.CustomerEmail) ? LocalizationService.Current.Text("profile.account", "SolleRia account") : _state.Session.CustomerEmail;
        PlanText.Text = $"{_state.PlanName} · {_state.AccountStatusText}";

        SubscriptionGroup.Children.Clear();
        SupportGroup.Children.Clear();
        AccountGroup.Children.Clear();
        // Views are constructed inside the lambdas, so nothing is built until a row is clicked and
        // each click gets a new instance.
        Add(SubscriptionGroup, "★", LocalizationService.Current.Text("profile.plans_subscription", "Plans & subscription"), () => _shell.NavigateSecondary(new PlansView(_state, _shell)));
        Add(SubscriptionGroup, "▤", LocalizationService.Current.Text("profile.invoices_payments", "Invoices & payments"), () => _shell.NavigateSecondary(new InvoicesView(_state, _shell)));
        Add(SubscriptionGroup, "▣", LocalizationService.Current.Text("payment_methods.title", "Payment methods"), () => _shell.NavigateSecondary(new PaymentMethodsView(_state, _shell)));
        Add(SupportGroup, "✉", LocalizationService.Current.Text("tickets.title", "Tickets"), () => _shell.NavigateSecondary(new TicketsView(_state, _shell)));
        Add(SupportGroup, "●", LocalizationService.Current.Text("chat.title", "Live Chat"), () => _shell.NavigateSecondary(new LiveChatView(_state, _shell)));
        Add(AccountGroup, "⚿", LocalizationService.Current.Text("security.title", "Account & Security"), () => _shell.NavigateSecondary(new AccountSecurityView(_state, _shell)));
        Add(AccountGroup, "§", LocalizationService.Current.Text("profile.legal", "Terms, Privacy & EULA"), () => _shell.NavigateSecondary(new LegalView(_state, _shell)));
        Add(AccountGroup, "⚙", LocalizationService.Current.Text("profile.settings", "Appearance & settings"), () => _shell.NavigateSecondary(new SettingsView(_state, _shell)));
        Add(AccountGroup, "ⓘ", LocalizationService.Current.Text("about.title", "About SolleRia"), () => _shell.NavigateSecondary(new AboutView(_shell)));
    }

    /// <summary>
    /// Each row is a link-styled button wrapping a card: a fixed 42-unit icon column, a label
    /// filling the remaining width, and a 24-unit chevron column.
    /// </summary>
    private void Add(Panel panel, string icon, string title, System.Action click)
    {
        var button = new Button { Style = (Style)Application.Current.Resources["LinkButton"], Margin = new Thickness(0, 0, 0, 7), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var border = new Border { Style = (Style)Application.Current.Resources["CardBorder"], Padding = new Thickness(14, 12, 14, 12) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        var iconText = new TextBlock { Text = icon, FontSize = 20, Foreground = (Brush)Application.Current.Resources["BananaBrush"], VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        var label = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        var arrow = new TextBlock { Text = "›", FontSize = 24, Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(iconText);
        grid.Children.Add(label);
        grid.Children.Add(arrow);
        border.Child = grid;
        button.Content = border;
        // The event arguments are ignored, and the click just runs the supplied action.
        button.Click += (_, _) => click();
        panel.Children.Add(button);
    }

    private async void Logout_Click(object s, RoutedEventArgs e)
    {
        // Only Yes signs out; No or closing the dialog leaves the session untouched.
        if (MessageBox.Show(LocalizationService.Current.Text("profile.logout_confirm", "Sign out of SolleRia?"), "SolleRia",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await _state.LogoutAsync();
    }

    /// <summary>
    /// Deletion has no page of its own here; it reuses the security view with deleteMode set.
    /// </summary>
    private void Delete_Click(object s, RoutedEventArgs e) => _shell.NavigateSecondary(new AccountSecurityView(_state, _shell, deleteMode: true));
}
