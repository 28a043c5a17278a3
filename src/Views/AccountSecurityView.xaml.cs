using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class AccountSecurityView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;

    /// <summary>
    /// deleteMode opens the delete tab, for the profile's "Delete account" link.
    /// </summary>
    public AccountSecurityView(AppState state, ShellView shell, bool deleteMode = false)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        if (deleteMode) Sections.SelectedItem = DeleteSection;
    }

    private async void Change_Click(object sender, RoutedEventArgs e)
    {
        ChangeButton.IsEnabled = false;
        try
        {
            var response = await _state.Api.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password);
            if (!response.Success) throw new InvalidOperationException(response.Message);
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            Show(LocalizationService.Current.Text("security.password_changed", "Your password was changed."), error: false);
        }
        catch (Exception ex) { Show(ex.Message, error: true); }
        finally { ChangeButton.IsEnabled = true; }
    }

    /// <summary>
    /// After the hub deletes the account the local session is signed out, which shows the sign-in
    /// form.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(LocalizationService.Current.Text("security.delete_confirm", "Delete your SolleRia account permanently?"), "SolleRia",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        DeleteButton.IsEnabled = false;
        try
        {
            var response = await _state.Api.DeleteAccountAsync();
            if (!response.Success) throw new InvalidOperationException(response.Message);
            await _state.LogoutAsync();
        }
        catch (Exception ex)
        {
            Show(ex.Message, error: true);
            DeleteButton.IsEnabled = true;
        }
    }

    private void Show(string message, bool error)
    {
        MessageText.Text = LocalizationService.PublicText(message);
        MessageText.Foreground = (Brush)Application.Current.Resources[error ? "AppDangerBrush" : "AppSuccessBrush"];
        MessageText.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.NavigateProfile();
}
