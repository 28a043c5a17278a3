/*
 * Hosts the app's pages and switches between a 220-pixel side rail at widths of 900 and up and a
 * 78-pixel bottom bar below that. Each tab navigation builds a new page view, records the tab and
 * re-marks both navigation bars. Secondary pages replace the content without changing the marked
 * tab. The status panel is refreshed from AppState whenever its data, its properties or its VPN
 * object report a change.
 */
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;

namespace SolleRia.Windows.Views;

public partial class ShellView : UserControl
{
    private readonly AppState _state;
    /// <summary>
    /// Holds one of the four tab keys that Mark compares against.
    /// </summary>
    private string _tab = "home";

    /// <summary>
    /// Set by the constructor, so it holds the most recently built shell.
    /// </summary>
    public static ShellView? Current { get; private set; }

    public ShellView(AppState state)
    {
        InitializeComponent();
        Current=this;
        _state = state;
        Loaded += (_, _) =>
        {
            Adapt();
            NavigateHome();
            UpdateStatus();
        };
        SizeChanged += (_, _) => Adapt();
        // Dispatcher.Invoke runs UpdateStatus on the UI thread and waits for it, so these events
        // may be raised from other threads.
        _state.DataChanged += (_, _) => Dispatcher.Invoke(UpdateStatus);
        _state.PropertyChanged += (_, _) => Dispatcher.Invoke(UpdateStatus);
        _state.Vpn.PropertyChanged += (_, _) => Dispatcher.Invoke(UpdateStatus);
    }

    /// <summary>
    /// Adapt lays the shell out by this too, so callers agree with the shown layout.
    /// </summary>
    public bool IsWide => ActualWidth >= 900;

    /// <summary>
    /// Runs on load and on every resize. Only the active layout is visible: the rail column or the
    /// bottom row collapses to zero.
    /// </summary>
    private void Adapt()
    {
        var wide = IsWide;
        RailColumn.Width = wide ? new GridLength(220) : new GridLength(0);
        SideRail.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        BottomNav.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        BottomRow.Height = wide ? new GridLength(0) : new GridLength(78);
        Grid.SetColumn(PageContent, wide ? 1 : 0);
        Grid.SetColumnSpan(PageContent, wide ? 1 : 2);
        // The content fills 90% of the width left beside the rail, with 320 as the floor. For
        // example, at 1000 wide this gives 780 and then 702, and at 600 wide it gives 600 and then
        // 540.
        var available = Math.Max(320, ActualWidth - (wide ? 220 : 0));
        PageContent.Width = Math.Max(320, available * 0.90);
        PageContent.Margin = wide
            ? new Thickness(0, 12, 0, 14)
            : new Thickness(0, 10, 0, 8);
    }

    private void UpdateStatus()
    {
        PlanText.Text     = _state.PlanName;
        SideUserText.Text = string.IsNullOrWhiteSpace(_state.Session.CustomerEmail) ? "SolleRia User" : _state.Session.CustomerEmail;
        AccountStatusText.Text = _state.AccountStatusText;
        var hasVpn = _state.HasActiveVpnAccount;
        var statusBrush = (Brush)Application.Current.Resources[hasVpn ? "AppSuccessBrush" : "AppDangerBrush"];
        AccountDot.Fill = statusBrush;
        // Clamped to at least 1, so the text reads "1 connection allowed" or, with 3, "3
        // connections allowed".
        var max = Math.Max(1, _state.CurrentAccount?.MaxConnections ?? 1);
        SideAllowanceText.Text = hasVpn
            ? $"{max} connection{(max == 1 ? "" : "s")} allowed"
            : LocalizationService.Current.Text("vpn.account_inactive_short", "No active VPN account");
    }

    public void Navigate(UserControl view) => PageContent.Content = view;

    /// <summary>
    /// A new HomeView is created on each call, so the page's earlier state is not kept.
    /// </summary>
    public void NavigateHome()
    {
        _tab = "home";
        Mark();
        Navigate(new HomeView(_state, this));
    }

    public void NavigateServers()
    {
        _tab = "servers";
        Mark();
        Navigate(new ServersView(_state, this));
    }

    public void NavigateStatistics()
    {
        _tab = "statistics";
        Mark();
        Navigate(new StatisticsView(_state));
    }

    public void NavigateProfile()
    {
        _tab = "profile";
        Mark();
        Navigate(new ProfileView(_state, this));
    }

    /// <summary>Navigates to a secondary page without changing the tab selection.</summary>
    public void NavigateSecondary(UserControl view) => Navigate(view);

    /// <summary>
    /// Both the rail and the bottom bar are updated, so the highlight is right whichever layout is
    /// shown after a resize.
    /// </summary>
    private void Mark()
    {
        var b = (Brush)Application.Current.Resources["BananaBrush"];
        var none = Brushes.Transparent;

        SideHomeBorder.BorderBrush      = _tab == "home"       ? b : none;
        SideServersBorder.BorderBrush   = _tab == "servers"    ? b : none;
        SideStatisticsBorder.BorderBrush = _tab == "statistics" ? b : none;
        SideProfileBorder.BorderBrush   = _tab == "profile"    ? b : none;

        BottomHomeBorder.BorderBrush       = _tab == "home"       ? b : none;
        BottomServersBorder.BorderBrush    = _tab == "servers"    ? b : none;
        BottomStatisticsBorder.BorderBrush = _tab == "statistics" ? b : none;
        BottomProfileBorder.BorderBrush    = _tab == "profile"    ? b : none;

        SideHomeIcon.Source        = Icon("home",       _tab == "home");
        SideServersIcon.Source     = Icon("servers",    _tab == "servers");
        SideStatisticsIcon.Source  = Icon("statistics", _tab == "statistics");
        SideProfileIcon.Source     = Icon("profile",    _tab == "profile");

        BottomHomeIcon.Source       = Icon("home",       _tab == "home");
        BottomServersIcon.Source    = Icon("servers",    _tab == "servers");
        BottomStatisticsIcon.Source = Icon("statistics", _tab == "statistics");
        BottomProfileIcon.Source    = Icon("profile",    _tab == "profile");
    }

    /// <summary>
    /// Loads a new image from the relative asset path, using the "_on" suffix for the selected tab
    /// and "_off" for the others.
    /// </summary>
    private static BitmapImage Icon(string name, bool selected)
        => new(new Uri($"/Assets/nav_{name}_{(selected ? "on" : "off")}.png", UriKind.Relative));

    private void Home_Click(object sender, RoutedEventArgs e)    => NavigateHome();
    private void Servers_Click(object sender, RoutedEventArgs e) => NavigateServers();
    private void Statistics_Click(object sender, RoutedEventArgs e) => NavigateStatistics();
    private void Profile_Click(object sender, RoutedEventArgs e) => NavigateProfile();
}
