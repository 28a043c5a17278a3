/*
 * Shows the user's saved payment methods as cards built in code, with per-card actions to make a
 * method the default or delete it. Each successful action calls LoadAsync again. LoadAsync clears
 * the panel before fetching, so the list is rebuilt from the server's latest response instead of
 * being edited in place. Load failures appear inline in the list, while action failures appear in
 * a message box.
 */
using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class PaymentMethodsView : System.Windows.Controls.UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;

    public PaymentMethodsView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first means each reload replaces the old cards, and a failed load leaves only
        // the error text.
        Methods.Children.Clear();
        try
        {
            var response = await _state.Api.PaymentMethodsAsync();
            // A null list from the API is treated as empty.
            foreach (var method in response.PaymentMethods ?? new List<PaymentMethod>())
                AddMethod(method);

            // The placeholder appears when the list is null or has no entries.
            if ((response.PaymentMethods?.Count ?? 0) == 0)
            {
                Methods.Children.Add(new TextBlock
                {
                    Text = LocalizationService.Current.Text("payment_methods.none", "No saved payment methods."),
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppMutedBrush"],
                    Margin = new Thickness(4, 20, 4, 0)
                });
            }
        }
        catch (Exception ex)
        {
            Methods.Children.Add(new TextBlock
            {
                Text = LocalizationService.PublicText(ex.Message),
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppDangerBrush"],
                Margin = new Thickness(4, 20, 4, 0)
            });
        }
    }

    private void AddMethod(PaymentMethod method)
    {
        var card = new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardBorder"],
            Margin = new Thickness(0, 0, 0, 9)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column takes the remaining width for the title and subtitle. The second column
        // is fixed at 220 for the action buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });

        // Without a display label, the title is built from brand and last four digits. For
        // example, brand "Card" with last four "4242" gives "Card •••• 4242".
        var title = string.IsNullOrWhiteSpace(method.DisplayLabel) ? $"{method.CardBrand} •••• {method.CardLast4}" : method.DisplayLabel;
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold });
        left.Children.Add(new TextBlock
        {
            Text = method.IsDefault ? LocalizationService.Current.Text("payment_methods.default", "Default payment method") : $"{LocalizationService.Current.Text("payment_methods.expires", "Expires")} {method.ExpiryMonth:00}/{method.ExpiryYear}",
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppMutedBrush"],
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        });
        grid.Children.Add(left);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The make-default button is offered only on methods that are not already the default.
        if (!method.IsDefault)
        {
            var makeDefault = new System.Windows.Controls.Button { Content = LocalizationService.Current.Text("payment_methods.make_default", "Make default"), Style = (Style)System.Windows.Application.Current.Resources["SecondaryButton"], Margin = new Thickness(0, 0, 7, 0) };
            makeDefault.Click += async (_, _) =>
            {
                try
                {
                    // Each handler captures its own card's method, so the request uses that card's
                    // Id.
                    var response = await _state.Api.MakeDefaultPaymentMethodAsync(method.Id);
                    if (!response.Success) throw new InvalidOperationException(response.Message);
                    await LoadAsync();
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(LocalizationService.PublicText(ex.Message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            actions.Children.Add(makeDefault);
        }
        // Delete is offered only when the method's CanDelete flag is set.
        if (method.CanDelete)
        {
            var delete = new System.Windows.Controls.Button { Content = LocalizationService.Current.Text("common.delete", "Delete"), Style = (Style)System.Windows.Application.Current.Resources["SecondaryButton"], Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppDangerBrush"] };
            delete.Click += async (_, _) =>
            {
                // Any answer other than Yes cancels without calling the API.
                if (System.Windows.MessageBox.Show(LocalizationService.Current.Text("payment_methods.delete_confirm", "Delete this payment method?"), "SolleRia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                try
                {
                    var response = await _state.Api.DeletePaymentMethodAsync(method.Id);
                    if (!response.Success) throw new InvalidOperationException(response.Message);
                    await LoadAsync();
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(LocalizationService.PublicText(ex.Message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            actions.Children.Add(delete);
        }
        // Actions go in the fixed right column. The text panel stays in column 0 by default.
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        card.Child = grid;
        Methods.Children.Add(card);
    }

    /// <summary>
    /// Goes back to the profile page rather than to a secondary page.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.NavigateProfile();
}
