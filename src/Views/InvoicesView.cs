/*
 * Lists the account's invoices as clickable cards. Load clears the list and fetches the invoices,
 * then adds one card per invoice. If there are none it shows a muted notice, and if the fetch
 * fails it shows one centered error. Clicking a card opens the detail view for that invoice's id
 * in the secondary area. Refresh runs Load again, and Back returns to the profile.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
namespace SolleRia.Windows.Views;

public partial class InvoicesView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;
    public InvoicesView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // Clearing first keeps Refresh and repeated Loaded events from stacking duplicate cards.
        InvoiceList.Children.Clear();
        try
        {
            var r = await _state.Api.InvoicesAsync();
            foreach (var i in r.Invoices) Add(i);
            // Runs after the loop, so the notice appears only when the list is truly empty.
            if (r.Invoices.Count == 0) InvoiceList.Children.Add(Muted(LocalizationService.Current.Text("invoice.none", "No invoices yet.")));
        }
        catch (Exception e) { InvoiceList.Children.Add(Error(e.Message)); }
    }


    private void Add(Invoice i)
    {
        // The click handler below captures the invoice directly rather than reading it from Tag.
        var button = new Button { Style = (Style)Application.Current.Resources["LinkButton"], HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 9), Tag = i };
        var card = new Border { Style = (Style)Application.Current.Resources["CardBorder"], Padding = new Thickness(15, 13, 15, 13) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The right column is a fixed 150 pixels, and the left column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var left = new StackPanel();
        // This fallback title is the fixed text "Invoice #" plus the id, and the status next to it
        // is shown raw.
        left.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(i.InvoiceNumber) ? $"Invoice #{i.Id}" : i.InvoiceNumber, FontWeight = FontWeights.Bold, FontSize = 15 });
        left.Children.Add(new TextBlock { Text = Date(i.IssuedAtUtc) + " · " + i.Status, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"], FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        grid.Children.Add(left);
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(new TextBlock { Text = $"{i.Total:0.00} {i.CurrencyCode}", FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
        // A positive balance shows as, e.g., "Balance 12.50" in the danger brush, with no currency
        // code. A balance of zero or below shows a localized "Paid" in the success brush.
        right.Children.Add(new TextBlock { Text = i.BalanceDue > 0 ? $"{LocalizationService.Current.Text("invoice.balance", "Balance")} {i.BalanceDue:0.00}" : LocalizationService.Current.Text("invoice.paid", "Paid"), Foreground = (System.Windows.Media.Brush)Application.Current.Resources[i.BalanceDue > 0 ? "AppDangerBrush" : "AppSuccessBrush"], FontSize = 12, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        card.Child = grid;
        button.Content = card;
        button.Click += (_, _) => _shell.NavigateSecondary(new InvoiceDetailView(_state, _shell, i.Id));
        InvoiceList.Children.Add(button);
    }

    private TextBlock Muted(string s) => new() { Text = s, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"], Margin = new Thickness(4, 20, 4, 0), TextAlignment = TextAlignment.Center };
    private TextBlock Error(string s) => new() { Text = LocalizationService.PublicText(s), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppDangerBrush"], Margin = new Thickness(4, 20, 4, 0), TextAlignment = TextAlignment.Center };
    /// <summary>
    /// A date that does not parse is passed through as it was received.
    /// </summary>
    private static string Date(string s) => DateTimeOffset.TryParse(s, out var d) ? d.LocalDateTime.ToString("d", LocalizationService.Current.Culture) : s;
    private async void Refresh_Click(object s, RoutedEventArgs e) => await Load();
    private void Back_Click(object s, RoutedEventArgs e) => _shell.NavigateProfile();
}
