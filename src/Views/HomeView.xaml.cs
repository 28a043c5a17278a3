/*
 * Shows the home screen of a VPN client: connection status, the selected server and its flag, plan
 * and account details, and a connect button ringed by animated halos. The constructor subscribes
 * to the shared state's change events while the view is loaded, and every change runs Update,
 * which rebuilds texts, pin visibility, the flag image and the connector colors from that state.
 * Wave animations start on load and are cleared on unload, with a flag so they are neither stacked
 * nor stopped twice. The server flag is downloaded asynchronously, and a request counter discards
 * results that a newer selection has superseded. The connect button toggles the connection through
 * the state, reports failures in message boxes and then refreshes the view.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class HomeView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;
    /// <summary>
    /// Guards StartConnectorWaves and StopConnectorWaves, so a second Loaded does not stack new
    /// animations and an Unloaded before any start does nothing.
    /// </summary>
    private bool _waveAnimationStarted;

    /// <summary>
    /// URL of the flag now shown, compared case-insensitively with the selected server's URL so an
    /// unchanged flag is not downloaded again; empty means no flag is loaded.
    /// </summary>
    private string _loadedServerFlagUrl = "";
    /// <summary>
    /// Raised for each new download and each clear; a download whose captured number no longer
    /// matches drops its result, so request 3 finishing after request 4 began changes nothing.
    /// </summary>
    private int _serverFlagRequestVersion;

    public HomeView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        // Both events may fire off the UI thread; Dispatcher.Invoke runs Update on the UI thread,
        // where the controls live. They are held only while the view is loaded, so a left view is
        // not kept alive by the long-lived state.
        EventHandler onData = (_, _) => Dispatcher.Invoke(Update);
        System.ComponentModel.PropertyChangedEventHandler onVpn = (_, _) => Dispatcher.Invoke(Update);
        Loaded += (_, _) =>
        {
            _state.DataChanged += onData;
            _state.Vpn.PropertyChanged += onVpn;
            UpdateViewportCentering();
            Update();
            StartConnectorWaves();
        };
        Unloaded += (_, _) =>
        {
            StopConnectorWaves();
            _state.DataChanged -= onData;
            _state.Vpn.PropertyChanged -= onVpn;
        };
        // A resize can change both the viewport height and the shell's wide flag, so the minimum
        // height and the compact layout are both recomputed.
        SizeChanged += (_, _) =>
        {
            UpdateViewportCentering();
            UpdateCompact();
        };
    }

    private void UpdateCompact()
    {
        // True only when a shell exists and reports not wide; a null shell makes the comparison
        // false and keeps the wide layout.
        var compact = _shell?.IsWide == false;
        CompactLogo.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        AccountText.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        // VPN status and the connect control stay visible in both layouts.
        ConnectionText.Visibility = Visibility.Visible;
        ConnectPanel.Visibility = Visibility.Visible;
        ActionHint.Visibility = Visibility.Visible;
        ContentStack.Width = compact ? 440 : 560;

        ServerText.Margin = compact
            ? new Thickness(0, 7, 0, 12)
            : new Thickness(0, 0, 0, 18);

    }

    private void UpdateViewportCentering()
    {
        if (HomeScroller is null || HomeRoot is null)
        {
            return;
        }

        // Before layout the scroller can report a zero viewport, so the control's own height is
        // used. The result is at least 680: a 500 viewport gives 680, a 900 viewport gives 900.
        var viewportHeight = HomeScroller.ViewportHeight > 0
            ? HomeScroller.ViewportHeight
            : ActualHeight;
        HomeRoot.MinHeight = Math.Max(680, viewportHeight);
    }

    private void Update()
    {
        UpdateCompact();
        var vpn = _state.Vpn;
        // Failed is tested only after connected and connecting, so the status text and the hint
        // are chosen in that order of priority.
        var failed = vpn.State == VpnConnectionState.Failed;
        ConnectionText.Text = vpn.IsConnected
            ? LocalizationService.Current.Text("vpn.connected", "Connected")
            : vpn.IsConnecting
                ? LocalizationService.Current.Text("vpn.connecting", "Connecting…")
                : failed
                    ? LocalizationService.Current.Text("vpn.connection_failed", "Connection Failed")
                    : LocalizationService.Current.Text("vpn.disconnected_short", "Not Connected");
        ServerText.Text = _state.SelectedServerName;
        ActionHint.Text = vpn.IsConnected
            ? LocalizationService.Current.Text("vpn.disconnect_hint", "Click to disconnect")
            : vpn.IsConnecting
                ? LocalizationService.Current.Text("vpn.connecting", "Connecting…")
                : failed
                    ? LocalizationService.Current.Text("vpn.retry_hint", "Click to retry")
                    : LocalizationService.Current.Text("vpn.connect_hint", "Click to connect");
        // The IP shows only while connected and when the selected server has a non-blank address;
        // otherwise a dash.
        IpText.Text = vpn.IsConnected && !string.IsNullOrWhiteSpace(_state.SelectedServer?.IpAddress) ? _state.SelectedServer!.IpAddress : "—";
        // Started without awaiting; the request counter keeps a late download from overwriting the
        // flag of a newer selection.
        _ = UpdateServerFlagAsync(_state.SelectedServer);
        MapPinImage.Visibility = vpn.IsConnected ? Visibility.Collapsed : Visibility.Visible;
        ConnectedPin.Visibility = vpn.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        PlanText.Text = _state.PlanName;
        AccountText.Text = _state.AccountStatusText;
        // Shows at least 1, so a MaxConnections of 0 or less displays as 1; no account shows a
        // dash.
        ConnectionsText.Text = _state.CurrentAccount is null
            ? "—"
            : $"{Math.Max(1, _state.CurrentAccount.MaxConnections)}";
        // The app banner (access, lock and account notices) shows while the VPN is neither
        // connected nor connecting; otherwise, or without a banner, the VPN status message shows.
        FeedbackText.Text = !string.IsNullOrWhiteSpace(_state.Banner) && !vpn.IsConnected && !vpn.IsConnecting
            ? _state.Banner
            : vpn.StatusMessage;
        ApplyConnectorStateVisual(vpn.IsConnected, vpn.IsConnecting);
    }

    private void ApplyConnectorStateVisual(bool connected, bool connecting)
    {
        // Connected = green, connecting = amber, disconnected = red. Wave rings
        // take the accent color; the core halo and back glow take the softer tint.
        var primary = connected
            ? Color.FromRgb(53, 185, 99)       // green
            : connecting
                ? Color.FromRgb(245, 158, 11)  // amber
                : Color.FromRgb(255, 114, 114); // red
        var soft = connected
            ? Color.FromRgb(134, 227, 165)
            : connecting
                ? Color.FromRgb(255, 189, 102)
                : Color.FromRgb(255, 157, 157);
        // Frozen brushes cannot change afterwards, so one instance can be shared by several
        // shapes.
        var ringBrush = new SolidColorBrush(primary);
        var softBrush = new SolidColorBrush(soft);
        if (ringBrush.CanFreeze) ringBrush.Freeze();
        if (softBrush.CanFreeze) softBrush.Freeze();
        Halo2.Stroke = ringBrush;
        Halo3.Stroke = ringBrush;
        Halo4.Stroke = ringBrush;
        Halo1.Fill = softBrush;
        ConnectBackGlow.Fill = softBrush;

        // The button brushes always come from the application resources.
        ConnectButton.Background = (System.Windows.Media.Brush)
            System.Windows.Application.Current.Resources["BananaBrush"];
        ConnectButton.BorderBrush = (System.Windows.Media.Brush)
            System.Windows.Application.Current.Resources["BananaPressedBrush"];
    }

    private void StartConnectorWaves()
    {
        if (_waveAnimationStarted) return;
        _waveAnimationStarted = true;
        // The rings start 1050 ms apart, one third of the 3150 ms cycle, so they spread evenly at
        // 0, 1050 and 2100 ms.
        AnimateWave(Halo2, Halo2Scale, TimeSpan.Zero);
        AnimateWave(Halo3, Halo3Scale, TimeSpan.FromMilliseconds(1050));
        AnimateWave(Halo4, Halo4Scale, TimeSpan.FromMilliseconds(2100));
        // With AutoReverse each pulse runs 850 ms up and 850 ms down, a 1700 ms cycle; the core
        // uses 950 ms each way.
        var glow = new DoubleAnimation { From = 0.12, To = 0.40, Duration = TimeSpan.FromMilliseconds(850), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        var core = new DoubleAnimation { From = 0.12, To = 0.28, Duration = TimeSpan.FromMilliseconds(950), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        ConnectBackGlow.BeginAnimation(OpacityProperty, glow);
        Halo1.BeginAnimation(OpacityProperty, core);
    }

    private static void AnimateWave(System.Windows.Shapes.Ellipse ring, System.Windows.Media.ScaleTransform scale, TimeSpan beginTime)
    {
        // Each ring grows from 92% to 156% while fading out over a 3150 ms cycle.
        var duration = TimeSpan.FromMilliseconds(3150);
        var x = new DoubleAnimation { From = 0.92, To = 1.56, BeginTime = beginTime, Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        var y = new DoubleAnimation { From = 0.92, To = 1.56, BeginTime = beginTime, Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        var opacity = new DoubleAnimation { From = 0.52, To = 0, BeginTime = beginTime, Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, x);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, y);
        ring.BeginAnimation(OpacityProperty, opacity);
    }

    private void StopConnectorWaves()
    {
        if (!_waveAnimationStarted) return;
        _waveAnimationStarted = false;
        // Passing null removes an animation and returns the property to its base value; every
        // property animated in StartConnectorWaves is cleared here.
        Halo2.BeginAnimation(OpacityProperty, null);
        Halo3.BeginAnimation(OpacityProperty, null);
        Halo4.BeginAnimation(OpacityProperty, null);
        Halo1.BeginAnimation(OpacityProperty, null);
        ConnectBackGlow.BeginAnimation(OpacityProperty, null);
        Halo2Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Halo2Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Halo3Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Halo3Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Halo4Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Halo4Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    private async Task UpdateServerFlagAsync(VpnServer? server)
    {
        // A null server, a null URL or a blank one all lead to the fallback branch.
        var raw = server?.CountryIconUrl?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            _loadedServerFlagUrl = "";
            // Raising the counter here also makes any download still running for an earlier server
            // discard its result.
            _serverFlagRequestVersion++;
            ServerFlagImage.Source = null;
            ServerFlagImage.Visibility = Visibility.Collapsed;
            ServerFlagFallback.Visibility = Visibility.Visible;
            return;
        }

        // The same flag is already shown, so only visibility is restored and no download starts.
        if (string.Equals(raw, _loadedServerFlagUrl, StringComparison.OrdinalIgnoreCase) &&
            ServerFlagImage.Source is not null)
        {
            ServerFlagImage.Visibility = Visibility.Visible;
            ServerFlagFallback.Visibility = Visibility.Collapsed;
            return;
        }

        var requestVersion = ++_serverFlagRequestVersion;
        try
        {
            // Load the flag on demand and reuse it while the selected
            // server's flag stays the same.
            var bytes = await _state.Api.DownloadImageAsync(raw);
            // An empty download or a newer request leaves the current image untouched.
            if (bytes.Length == 0 || requestVersion != _serverFlagRequestVersion)
            {
                return;
            }

            using var stream = new MemoryStream(bytes, writable: false);
            // OnLoad decodes the whole image now, so the stream can be closed by the using at the
            // end of the method.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count <= 0)
            {
                return;
            }

            BitmapSource source = decoder.Frames[0];
            if (source.CanFreeze)
            {
                source.Freeze();
            }

            // Checked again after decoding, since the selection can change during the download;
            // the URL is also compared with the server selected now.
            if (requestVersion != _serverFlagRequestVersion ||
                !string.Equals(raw, _state.SelectedServer?.CountryIconUrl?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _loadedServerFlagUrl = raw;
            ServerFlagImage.Source = source;
            ServerFlagImage.Visibility = Visibility.Visible;
            ServerFlagFallback.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // A failure of a superseded request is ignored. For the latest one the cached URL is
            // cleared, so the next Update tries the download again.
            if (requestVersion != _serverFlagRequestVersion)
            {
                return;
            }

            _loadedServerFlagUrl = "";
            ServerFlagImage.Source = null;
            ServerFlagImage.Visibility = Visibility.Collapsed;
            ServerFlagFallback.Visibility = Visibility.Visible;
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so repeated clicks cannot start overlapping calls; the finally block enables it
        // again on every path.
        ConnectButton.IsEnabled = false;
        FeedbackText.Text = _state.Vpn.IsConnected ? "Disconnecting…" : "Checking your VPN access…";
        string? error = null;
        try
        {
            await _state.ConnectOrDisconnectAsync();
        }
        catch (ConnectionLimitException limit)
        {
            MessageBox.Show(
                LocalizationService.PublicText(limit.Message),
                LocalizationService.PublicText(limit.DialogTitle),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // The dialog shows the localized text, while the feedback line and the kept error take
            // the exception's own message.
            FeedbackText.Text = error = limit.Message;
        }
        catch (Exception ex)
        {
            var message = LocalizationService.PublicText(ex.Message);
            // Other failures whose localized message mentions "limit", or both "connection" and
            // "upgrade", get the generic limit dialog; anything else is shown as an error with the
            // app name as title.
            if (message.Contains("limit", StringComparison.OrdinalIgnoreCase)
                || (message.Contains("connection", StringComparison.OrdinalIgnoreCase)
                    && message.Contains("upgrade", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    LocalizationService.Current.Text("vpn.limit_message", "Please upgrade your plan."),
                    LocalizationService.Current.Text("vpn.limit_title", "Reached limitation"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(
                    message,
                    "SolleRia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            FeedbackText.Text = error = message;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
            // Refreshes the whole view from state; an error stays shown when the VPN has no status
            // message of its own.
            Update();
            // The error is set only in the catch blocks, so after a success the text chosen by
            // Update stays.
            if (error is not null && string.IsNullOrWhiteSpace(_state.Vpn.StatusMessage)) FeedbackText.Text = error;
        }
    }

    private void ChangeServer_Click(object sender, RoutedEventArgs e) => _shell.NavigateServers();
}
