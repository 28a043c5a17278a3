/*
 * Shows a single invoice, fetched by id once the control has loaded. LoadAsync stores the result
 * in _invoice and sets the title. It then adds rows to DetailPanel in a fixed order: status, issue
 * date, due date, one row per invoice line with a separator above each, and finally the total and
 * balance in bold. The Pay button appears only when there is money owing and a payment link, and
 * Pay_Click opens the link stored during loading. Back replaces this view with a fresh invoice
 * list.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
namespace SolleRia.Windows.Views;

public partial class InvoiceDetailView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;
    private readonly long _id;
    /// <summary>
    /// Stays null if loading failed, and in that case Pay_Click does nothing.
    /// </summary>
    private Invoice? _invoice;
    public InvoiceDetailView(AppState state, ShellView shell, long id)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        _id = id;
        // Loaded can fire again when the control is re-added to the tree, which is why LoadAsync
        // clears DetailPanel first so rows are not duplicated.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        DetailPanel.Children.Clear();
        try
        {
            _invoice = await _state.Api.InvoiceAsync(_id);
            // A blank invoice number falls back to the localized word plus the id, e.g. "Invoice
            // #42".
            TitleText.Text = string.IsNullOrWhiteSpace(_invoice.InvoiceNumber)
                ? $"{LocalizationService.Current.Text("invoice.title", "Invoice")} #{_invoice.Id}"
                : _invoice.InvoiceNumber;
            AddRow(LocalizationService.Current.Text("common.status", "Status"), LocalizeStatus(_invoice.Status));
            AddRow(LocalizationService.Current.Text("invoice.issued", "Issued"), FormatDate(_invoice.IssuedAtUtc));
            AddRow(LocalizationService.Current.Text("invoice.due", "Due"), FormatDate(_invoice.DueAtUtc));
            // A null Lines list counts as empty, so only the header rows and the totals are shown.
            foreach (var line in _invoice.Lines ?? new())
            {
                AddSeparator();
                // A blank description falls back to a localized "Service" label. Amounts use two
                // decimals with the current culture's separator, e.g. 12.5 in EUR gives "12.50
                // EUR".
                AddRow(string.IsNullOrWhiteSpace(line.Description) ? LocalizationService.Current.Text("invoice.service", "Service") : line.Description, $"{line.LineTotal:0.00} {_invoice.CurrencyCode}");
            }
            AddSeparator();
            AddRow(LocalizationService.Current.Text("invoice.total", "Total"), $"{_invoice.Total:0.00} {_invoice.CurrencyCode}", bold: true);
            AddRow(LocalizationService.Current.Text("invoice.balance", "Balance"), $"{_invoice.BalanceDue:0.00} {_invoice.CurrencyCode}", bold: true);
            // Collapsed when the balance is zero or negative, or when there is no payment URL.
            PayButton.Visibility = _invoice.BalanceDue > 0 && !string.IsNullOrWhiteSpace(_invoice.PaymentUrl) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Rows added before the failure stay in place, and the message is appended after them.
            DetailPanel.Children.Add(new TextBlock { Text = LocalizationService.PublicText(ex.Message), Foreground = (Brush)Application.Current.Resources["AppDangerBrush"] });
        }
    }

    /// <summary>
    /// Uses two equal columns: a muted label on the left and a right-aligned value on the right.
    /// When bold is set, both turn bold; otherwise the value is semibold. A null value shows as a
    /// dash.
    /// </summary>
    private void AddRow(string label, string value, bool bold = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        var valueText = new TextBlock { Text = value ?? "—", TextAlignment = TextAlignment.Right, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
        DetailPanel.Children.Add(grid);
    }

    private void AddSeparator() => DetailPanel.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.Resources["AppBorderBrush"], Margin = new Thickness(0, 8, 0, 8) });


    /// <summary>
    /// Parses the text as an offset time and shows it as a local short date in the app culture.
    /// Text that does not parse is shown unchanged, and null becomes a dash.
    /// </summary>
    private static string FormatDate(string? value)
        => DateTimeOffset.TryParse(value, out var d) ? d.LocalDateTime.ToString("d", LocalizationService.Current.Culture) : value ?? "—";

    /// <summary>
    /// Matches known statuses case-insensitively after trimming, and accepts both spellings of
    /// cancelled. Any other value goes through PublicText unchanged, and null becomes an empty
    /// string.
    /// </summary>
    private static string LocalizeStatus(string? status)
    {
        var normalized = (status ?? "").Trim();
        if (normalized.Equals("Paid", StringComparison.OrdinalIgnoreCase)) return LocalizationService.Current.Text("invoice.paid", "Paid");
        if (normalized.Equals("Unpaid", StringComparison.OrdinalIgnoreCase)) return LocalizationService.Current.Text("invoice.unpaid", "Unpaid");
        if (normalized.Equals("Pending", StringComparison.OrdinalIgnoreCase)) return LocalizationService.Current.Text("common.pending", "Pending");
        if (normalized.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) || normalized.Equals("Canceled", StringComparison.OrdinalIgnoreCase)) return LocalizationService.Current.Text("common.cancelled", "Cancelled");
        return LocalizationService.PublicText(normalized);
    }


    private void Pay_Click(object s, RoutedEventArgs e) { if (_invoice != null) AppState.OpenUrl(_invoice.PaymentUrl); }
    /// <summary>
    /// A new list view is built here, so the invoice list loads again.
    /// </summary>
    private void Back_Click(object s, RoutedEventArgs e) => _shell.NavigateSecondary(new InvoicesView(_state, _shell));
}
