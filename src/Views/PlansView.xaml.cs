/*
 * Shows the plans held in the shared app state as a row of cards, each with art, name, price,
 * cycle, connection count and one action button, and sends a chosen plan to the state's
 * plan-change call. On load it fetches authenticated data only when no plans are held, then builds
 * the cards. Render also runs after a refresh click and after a plan change that needs no payment.
 * A card's label comes from matching the plan against the current account by price id, then
 * product id with cycle, then name with cycle. Plans that are not current are ranked by
 * monthly-equivalent price, or by connection limit when a price is missing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class PlansView : UserControl
{
    /// <summary>
    /// Shared state that owns the plan list and the current account; every render and match reads
    /// it afresh, so a rebuild shows its latest values.
    /// </summary>
    private readonly AppState _state;
    private readonly ShellView _shell;

    public PlansView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        // Loaded can fire again when the control re-enters the visual tree, and the count check
        // keeps a repeat load from fetching again when plans are already held.
        Loaded += async (_, _) =>
        {
            if (_state.Plans.Count == 0) await _state.RefreshAuthenticatedDataAsync();
            Render();
        };
    }

    /// <summary>
    /// Only Current changes how a card looks, with a thicker accent border and a disabled button;
    /// the other kinds differ only in their label.
    /// </summary>
    private enum PlanActionKind { Subscribe, Current, Upgrade, Downgrade }

    private void Render()
    {
        // Old cards are cleared first so repeated renders do not stack duplicates, and an empty
        // list shows a muted placeholder instead.
        PlanPanel.Children.Clear();
        foreach (var plan in _state.Plans) PlanPanel.Children.Add(Card(plan));
        if (_state.Plans.Count == 0) PlanPanel.Children.Add(new TextBlock { Text = LocalizationService.Current.Text("plans.none", "No plans are currently available."), Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], Margin = new Thickness(10, 20, 0, 0) });
    }

    private UIElement Card(Plan plan)
    {
        var (kind, action) = ActionFor(plan);
        bool isCurrent = kind == PlanActionKind.Current;
        var outer = new Border { Width = 300, Margin = new Thickness(0, 0, 16, 16), Style = (Style)Application.Current.Resources["CardBorder"], BorderThickness = new Thickness(isCurrent ? 2 : 1), BorderBrush = (Brush)Application.Current.Resources[isCurrent ? "BananaBrush" : "AppBorderBrush"] };
        var panel = new StackPanel();
        panel.Children.Add(new Image { Source = new BitmapImage(new Uri(Art(plan), UriKind.Relative)), Width = 92, Height = 92, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = plan.Name, FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 4) });
        if (!string.IsNullOrWhiteSpace(plan.Description)) panel.Children.Add(new TextBlock { Text = plan.Description, Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], TextAlignment = TextAlignment.Center, FontSize = 12, MaxHeight = 50 });
        // Zero-cost plans show a localized Free; other amounts keep at most two decimals, so 9.5
        // shows as 9.5 and 10 as 10.
        var price = plan.IsZeroCost ? LocalizationService.Current.Text("plans.free", "Free") : $"{plan.RecurringAmount:0.##} {plan.CurrencyCode}";
        panel.Children.Add(new TextBlock { Text = price, FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 1) });
        // Connection limits below one are shown as one, so 0 reads as "1 connection", and only
        // values above one get the plural s.
        panel.Children.Add(new TextBlock { Text = plan.BillingCycle + " · " + Math.Max(1, plan.MaxConnections) + " connection" + (Math.Max(1, plan.MaxConnections) == 1 ? "" : "s"), Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], TextAlignment = TextAlignment.Center, FontSize = 12, Margin = new Thickness(0, 0, 0, 14) });
        // The plan rides in Tag so the single shared click handler can tell which card was
        // pressed.
        var button = new Button { Content = action, Style = (Style)Application.Current.Resources["PrimaryButton"], IsEnabled = !isCurrent, Tag = plan };
        button.Click += Choose_Click;
        panel.Children.Add(button);
        outer.Child = panel;
        return outer;
    }

    /// <summary>
    /// Current wins over everything. With no identifiable active plan, every other card offers
    /// Subscribe; otherwise IsDowngrade picks between Downgrade and Upgrade, so an equal-priced
    /// plan shows Upgrade.
    /// </summary>
    private (PlanActionKind Kind, string Label) ActionFor(Plan plan)
    {
        if (IsCurrent(plan)) return (PlanActionKind.Current, LocalizationService.Current.Text("plans.current", "Current Plan"));
        if (!HasActivePlanIdentity()) return (PlanActionKind.Subscribe, LocalizationService.Current.Text("plans.subscribe", "Subscribe"));
        return IsDowngrade(plan)
            ? (PlanActionKind.Downgrade, LocalizationService.Current.Text("plans.downgrade", "Downgrade"))
            : (PlanActionKind.Upgrade, LocalizationService.Current.Text("plans.upgrade", "Upgrade"));
    }

    /// <summary>
    /// Returns false unless the account lookup succeeded. If both sides carry a positive price id,
    /// that alone decides, so the same product on another price id is not current.
    /// </summary>
    private bool IsCurrent(Plan? plan)
    {
        var account = _state.CurrentAccount;
        if (plan is null || account?.Success != true) return false;
        int currentPriceId = account.ProductPriceId ?? 0;
        if (currentPriceId > 0 && plan.ProductPriceId > 0) return currentPriceId == plan.ProductPriceId;
        // A product id match counts unless both cycles are given and differ as trimmed,
        // case-insensitive text; a blank cycle on either side counts as a match.
        if (account.ProductId > 0 && plan.ProductId > 0 && account.ProductId == plan.ProductId)
            return string.IsNullOrWhiteSpace(account.BillingCycle) || string.IsNullOrWhiteSpace(plan.BillingCycle) || Same(account.BillingCycle, plan.BillingCycle);
        // Last resort: equal names plus cycles that are blank, equal, or normalize alike, so
        // "Yearly" and "annual" match because both become "yearly".
        return !string.IsNullOrWhiteSpace(account.ProductName) && !string.IsNullOrWhiteSpace(plan.Name) && Same(account.ProductName, plan.Name) && (string.IsNullOrWhiteSpace(account.BillingCycle) || string.IsNullOrWhiteSpace(plan.BillingCycle) || Same(account.BillingCycle, plan.BillingCycle) || NormalizedCycle(account.BillingCycle) == NormalizedCycle(plan.BillingCycle));
    }

    private bool IsDowngrade(Plan plan)
    {
        var account = _state.CurrentAccount;
        // Prices are compared per month, so 60 per six months (10 a month) against 15 monthly
        // counts as a downgrade.
        if (account is null || IsCurrent(plan)) return false;
        double proposed = MonthlyEquivalent(plan.RecurringAmount, plan.BillingCycle);
        double current = MonthlyEquivalent(account.RecurringAmount, account.BillingCycle);
        if (proposed > 0.0001 && current > 0.0001) return proposed < current;
        // If either monthly price is zero or missing, the connection limit decides instead; equal
        // limits are not a downgrade.
        return plan.MaxConnections < account.MaxConnections;
    }

    /// <summary>
    /// True when a successful account names a plan by price id, product id or product name; without
    /// any of these there is nothing to compare against.
    /// </summary>
    private bool HasActivePlanIdentity()
    {
        var account = _state.CurrentAccount;
        return account?.Success == true && (((account.ProductPriceId ?? 0) > 0) || account.ProductId > 0 || !string.IsNullOrWhiteSpace(account.ProductName));
    }

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not Plan plan) return;
        // The button stays disabled during the request so a second click cannot place a second
        // order; finally re-enables it after errors and early returns too.
        button.IsEnabled = false;
        try
        {
            bool confirmedBillingChange = false;
            var current = _state.CurrentAccount;
            // Store-billed accounts must confirm before switching to another plan; the flag set
            // here is passed to the state with the order.
            if (current?.StoreManaged == true && !IsCurrent(plan))
            {
                // Maps the billing provider to a display name, with a generic wording for any
                // other value.
                string provider = string.Equals(current.BillingProvider, "Google", StringComparison.OrdinalIgnoreCase)
                    ? "Google Play" : string.Equals(current.BillingProvider, "Apple", StringComparison.OrdinalIgnoreCase)
                    ? "Apple App Store" : "the app store";
                var result = MessageBox.Show(
                    $"Your current SolleRia plan is billed through {provider}.\n\nThis Windows plan change will keep the SAME SolleRia service and VPN credentials. After the website invoice is paid, future billing moves to the SolleRia website.\n\nBefore continuing, cancel automatic renewal in {provider} so you are not charged there again. Your current VPN access remains active while you do this.\n\nYES = I already cancelled renewal and want to continue.\nNO = Open {provider} subscription management.\nCANCEL = Stay on this page.",
                    LocalizationService.Current.Text("plans.switch_billing_title", "Switch billing to SolleRia website"),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);
                // No opens a subscription page and stops without ordering; providers other than
                // Google get the second page. Cancel or closing the box also stops, and only Yes
                // continues.
                if (result == MessageBoxResult.No)
                {
                    AppState.OpenUrl(string.Equals(current.BillingProvider, "Google", StringComparison.OrdinalIgnoreCase)
                        ? "https://play.google.com/store/account/subscriptions"
                        : "https://apps.apple.com/account/subscriptions");
                    return;
                }
                if (result != MessageBoxResult.Yes) return;
                confirmedBillingChange = true;
            }

            // The returned invoice total decides the outcome: at or below 0.0001 the plan counts
            // as active and the cards are rebuilt so the Current marker moves. A larger total
            // means payment is pending, so the cards stay as they are.
            var account = await _state.ChoosePlanAsync(plan, confirmedBillingChange);
            string message = account.InvoiceTotal <= 0.0001 ? LocalizationService.Current.Text("plans.active_message", "Your plan is active.") : LocalizationService.Current.Text("plans.invoice_opened", "Your order was created and the invoice payment page was opened in your browser. Complete payment there to activate your SolleRia plan.");
            if (account.InvoiceTotal <= 0.0001) Render();
            // Success and error text both pass through PublicText before they are shown.
            MessageBox.Show(LocalizationService.PublicText(message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(LocalizationService.PublicText(ex.Message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Zero or negative amounts return 0, which IsDowngrade reads as no usable price.
    /// </summary>
    private static double MonthlyEquivalent(double amount, string cycle)
    {
        if (amount <= 0) return 0;
        string c = (cycle ?? "").Trim().ToLowerInvariant();
        // The order matters. "trien", "bien" and "semi" must be tested before "annual", or
        // "triennially", "biennially" and "semi-annually" would divide by 12. Unknown cycles count
        // as one month. Weekly becomes 7/30.4375 months, so 10 per week is about 43.48 per month.
        double months = c.Contains("trien") ? 36 : c.Contains("bien") ? 24 : c.Contains("semi") || c.Contains("6 month") || c.Contains("six") ? 6 : c.Contains("annual") || c.Contains("year") ? 12 : c.Contains("quarter") ? 3 : c.Contains("week") ? 7.0 / 30.4375 : 1;
        return amount / months;
    }

    /// <summary>
    /// Used only to compare cycles in IsCurrent. Values that match no bucket keep their text
    /// without spaces, so "two weeks" becomes "twoweeks".
    /// </summary>
    private static string NormalizedCycle(string? value)
    {
        // Hyphens and underscores become spaces, so "semi-annual" and "6_month" match the spaced
        // checks. "semi" is tested before "annual", so "semi-annual" normalizes to "6month".
        string c = (value ?? "").Trim().ToLowerInvariant().Replace("-", " ").Replace("_", " ");
        if (c.Contains("semi") || c.Contains("6 month") || c.Contains("six month")) return "6month";
        if (c.Contains("annual") || c.Contains("year") || c.Contains("12 month")) return "yearly";
        if (c.Contains("quarter") || c.Contains("3 month")) return "3month";
        if (c.Contains("month")) return "monthly";
        if (c.Contains("free") || c.Contains("trial")) return "free";
        if (c.Contains("one time") || c.Contains("onetime")) return "onetime";
        return c.Replace(" ", "");
    }

    /// <summary>
    /// Trimmed, case-insensitive equality where null counts as empty, so two blank values are
    /// equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks card art from the name and cycle text. Zero cost or "free" is checked first, and
    /// anything unmatched falls back to the monthly image.
    /// </summary>
    private static string Art(Plan plan)
    {
        var text = (plan.Name + " " + plan.BillingCycle).ToLowerInvariant();
        if (plan.IsZeroCost || text.Contains("free")) return "/Assets/plan_free.png";
        if (text.Contains("six") || text.Contains("6 month") || text.Contains("semi")) return "/Assets/plan_six_month.png";
        if (text.Contains("year") || text.Contains("annual")) return "/Assets/plan_yearly.png";
        return "/Assets/plan_month.png";
    }
    /// <summary>
    /// Unlike the load handler, this always fetches again before rebuilding the cards.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) { await _state.RefreshAuthenticatedDataAsync(); Render(); }
    private void Back_Click(object sender, RoutedEventArgs e) => _shell.NavigateProfile();
}
