using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class RegisterView : UserControl
{
    private readonly AppState _state;

    /// <summary>
    /// Registration form; countries and currencies come from the regional context loaded at start,
    /// preselected from the session's country.
    /// </summary>
    public RegisterView(AppState state)
    {
        InitializeComponent();
        _state = state;
        CountryBox.ItemsSource = state.Regional.Countries;
        CurrencyBox.ItemsSource = state.Regional.Currencies;
        // Choosing the country selects its default currency too (Country_Changed).
        CountryBox.SelectedItem = state.Regional.Countries.FirstOrDefault(x => x.Code.Equals(state.Session.CountryCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A newly chosen country brings its default currency along; the user may still change it.
    /// </summary>
    private void Country_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CountryBox.SelectedItem is CountryOption country)
            CurrencyBox.SelectedItem = _state.Regional.Currencies.FirstOrDefault(x => x.Code.Equals(country.DefaultCurrencyCode, StringComparison.OrdinalIgnoreCase)) ?? CurrencyBox.SelectedItem;
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        RegisterButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        // On success AppState raises AuthenticationChanged and the window shows the shell.
        var r = await _state.RegisterAsync(new CustomerRegisterRequest
        {
            FirstName = FirstNameBox.Text,
            LastName = LastNameBox.Text,
            Email = EmailBox.Text,
            Password = PasswordBox.Password,
            PhoneNumber = PhoneBox.Text,
            CountryCode = (CountryBox.SelectedItem as CountryOption)?.Code ?? _state.Session.CountryCode,
            LocaleCode = _state.Session.LocaleCode,
            PreferredCurrencyCode = (CurrencyBox.SelectedItem as CurrencyOption)?.Code
        });
        if (!r.Success)
        {
            ErrorText.Text = LocalizationService.PublicText(string.IsNullOrWhiteSpace(r.Message) ? _state.Banner : r.Message);
            ErrorText.Visibility = Visibility.Visible;
        }
        RegisterButton.IsEnabled = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow m) m.ShowLogin();
    }
}
