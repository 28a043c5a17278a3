/*
 * Holds the shared state of the VPN client and fills it from SolleRiaApiClient: bootstrap, login
 * or registration, regional texts, accounts, plans and servers, and the checks made before
 * connecting. API results flow into the observable collections and into the CurrentAccount and
 * SelectedServer properties, while Session keeps the chosen service id, server id and last
 * notification id between calls. A 60-second DispatcherTimer runs only while Session reports
 * authenticated. Each tick polls session state and notifications, and ProcessRuntimeSyncAsync
 * turns notification commands into disconnects, banners, reloads or a forced local logout.
 * Listeners follow PropertyChanged plus the AuthenticationChanged, DataChanged and
 * NotificationReceived events.
 */
using SolleRia.Windows.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;

namespace SolleRia.Windows.Services;

public sealed class AppState : Infrastructure.ObservableObject
{
    public AppConfig Config { get; }
    public SessionStore Session { get; }
    public SolleRiaApiClient Api { get; }
    public VpnManager Vpn { get; }
    public VpnStatisticsStore Statistics { get; }
    public LocalizationService L10n => LocalizationService.Current;

    /// <summary>
    /// These three collections are cleared and refilled in place and never replaced, so bindings to
    /// these instances see each reload; ClearAuthenticatedData empties all three.
    /// </summary>
    public ObservableCollection<VpnAccountResponse> Accounts { get; } = new();
    public ObservableCollection<Plan> Plans { get; } = new();
    public ObservableCollection<VpnServer> Servers { get; } = new();

    /// <summary>
    /// Starts as an empty response, so Regional is not null before RefreshRegionalAsync first
    /// succeeds.
    /// </summary>
    private RegionalContextResponse _regional = new();
    public RegionalContextResponse Regional { get => _regional; private set => SetProperty(ref _regional, value); }

    private VpnAccountResponse? _currentAccount;
    public VpnAccountResponse? CurrentAccount
    {
        get => _currentAccount;
        // HasActiveVpnAccount, PlanName and AccountStatusText are derived from this value, so they
        // are re-raised only when SetProperty reports a change.
        private set
        {
            if (SetProperty(ref _currentAccount, value))
                RaiseAccountState();
        }
    }

    private VpnServer? _selectedServer;
    public VpnServer? SelectedServer
    {
        get => _selectedServer;
        // SelectedServerName is derived from the server, so it is raised together with it.
        private set
        {
            if (SetProperty(ref _selectedServer, value))
                OnPropertyChanged(nameof(SelectedServerName));
        }
    }

    private bool _busy;
    public bool Busy { get => _busy; set => SetProperty(ref _busy, value); }
    private string _banner = "";
    public string Banner
    {
        get => _banner;
        // Every assigned text goes through LocalizationService.PublicText before SetProperty
        // stores and compares it.
        set => SetProperty(ref _banner, LocalizationService.PublicText(value));
    }
    public bool IsAuthenticated => Session.IsAuthenticated;
    /// <summary>
    /// False for a null account as well as for one whose IsUsable is false.
    /// </summary>
    public bool HasActiveVpnAccount => CurrentAccount?.IsUsable == true;
    /// <summary>
    /// Example: a usable account with a blank ProductName shows "Active VPN", and an unusable or
    /// absent account shows "No plan"; unlike AccountStatusText, these strings are not looked up
    /// through L10n.
    /// </summary>
    public string PlanName => HasActiveVpnAccount
        ? (!string.IsNullOrWhiteSpace(CurrentAccount?.ProductName) ? CurrentAccount!.ProductName : "Active VPN")
        : "No plan";
    public string AccountStatusText => HasActiveVpnAccount ? L10n.Text("vpn.account_active", "Active VPN account") : L10n.Text("vpn.account_inactive", "No active VPN account");
    public string SelectedServerName => SelectedServer?.DisplayName ?? L10n.Text("servers.choose", "Choose server");
    public event EventHandler? AuthenticationChanged;
    public event EventHandler? DataChanged;
    public event Action<AppNotification>? NotificationReceived;

    private readonly System.Windows.Threading.DispatcherTimer _runtimeTimer;
    /// <summary>
    /// The Tick handler is async, so a new tick can fire while an earlier one is still awaiting;
    /// this flag makes such a tick return at once.
    /// </summary>
    private bool _runtimeSyncBusy;

    public AppState(AppConfig config, SessionStore session, SolleRiaApiClient api, VpnManager vpn)
    {
        Config = config; Session = session; Api = api; Vpn = vpn;
        Statistics = new VpnStatisticsStore(vpn);
        // Fires for any Session property change, and it also starts or stops the runtime timer as
        // authentication changes.
        Session.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsAuthenticated));
            RaiseAccountState();
            UpdateRuntimeTimer();
        };
        // Every VPN property change is forwarded as DataChanged and not as separate property
        // notifications.
        Vpn.PropertyChanged += (_, _) => DataChanged?.Invoke(this, EventArgs.Empty);
        L10n.LanguageChanged += (_, _) =>
        {
            RaiseAccountState();
            DataChanged?.Invoke(this, EventArgs.Empty);
        };
        // The timer is created but not started here; UpdateRuntimeTimer starts it only for an
        // authenticated session.
        _runtimeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _runtimeTimer.Tick += async (_, _) => await RuntimeSyncTickAsync();
    }

    public async Task InitializeAsync()
    {
        // The finally block resets Busy even on the early returns below.
        Busy = true; Banner = "";
        try
        {
            // A configuration problem stops initialization before any network call and leaves its
            // text in the banner.
            if (!string.IsNullOrWhiteSpace(Config.ConfigurationIssue))
            {
                Banner = Config.ConfigurationIssue;
                return;
            }
            var boot = await Api.BootstrapAsync();
            if (!boot.Success) { Banner = string.IsNullOrWhiteSpace(boot.Message) ? "Unable to initialize SolleRia." : boot.Message; return; }
            // refreshData is false because the authenticated data is loaded on the next line,
            // which avoids fetching it twice.
            await RefreshRegionalAsync(Session.CountryCode, Session.LocaleCode, refreshData: false);
            if (Session.IsAuthenticated) await RefreshAuthenticatedDataAsync();
            UpdateRuntimeTimer();
        }
        catch (Exception ex) { Banner = ex.Message; }
        finally { Busy = false; }
    }

    public async Task<CustomerAuthResponse> LoginAsync(string email, string password, bool remember)
    {
        Busy = true; Banner = "";
        try
        {
            // A bootstrap is made first only when there is no anonymous token; its result is not
            // checked before logging in.
            if (string.IsNullOrWhiteSpace(Session.AnonymousToken))
                await Api.BootstrapAsync();
            // A failed response only sets the banner and is returned; thrown exceptions are turned
            // into a response that carries the message.
            var r = await Api.LoginAsync(email, password);
            if (!r.Success) { Banner = r.Message; return r; }
            // The remember settings are stored only after a successful login; turning remember off
            // clears the stored email, and a kept email is trimmed.
            Session.RememberEmail = remember;
            Session.RememberedEmail = remember ? email.Trim() : "";
            // AuthenticationChanged is raised before the account data loads, so listeners see the
            // new state while Accounts is still empty and Busy is still true.
            AuthenticationChanged?.Invoke(this, EventArgs.Empty);
            await RefreshAuthenticatedDataAsync();
            return r;
        }
        catch (Exception ex) { Banner = ex.Message; return new CustomerAuthResponse { Message = ex.Message }; }
        finally { Busy = false; }
    }

    public async Task<CustomerAuthResponse> RegisterAsync(CustomerRegisterRequest request)
    {
        Busy = true; Banner = "";
        try
        {
            if (string.IsNullOrWhiteSpace(Session.AnonymousToken))
                await Api.BootstrapAsync();
            // Follows the same order as LoginAsync but leaves the remembered email unchanged.
            var r = await Api.RegisterAsync(request);
            if (!r.Success) { Banner = r.Message; return r; }
            AuthenticationChanged?.Invoke(this, EventArgs.Empty);
            await RefreshAuthenticatedDataAsync();
            return r;
        }
        catch (Exception ex) { Banner = ex.Message; return new CustomerAuthResponse { Message = ex.Message }; }
        finally { Busy = false; }
    }

    public async Task LogoutAsync()
    {
        try
        {
            // Disconnect errors are swallowed so that logout continues.
            if (Vpn.IsConnected || Vpn.IsConnecting)
                await Vpn.DisconnectAsync();
        }
        catch { }

        // An exception here propagates to the caller before any local data is cleared.
        await Api.LogoutAsync();
        ClearAuthenticatedData();
        Banner = "";
        UpdateRuntimeTimer();
        AuthenticationChanged?.Invoke(this, EventArgs.Empty);
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RefreshRegionalAsync(string country, string locale, bool refreshData = true)
    {
        var regional = await Api.RegionalContextAsync(country, locale);
        // A failed response is still applied when it carries any texts or locales; it throws only
        // when it failed and both lists are empty.
        if (!regional.Success && regional.Texts.Count == 0 && regional.Locales.Count == 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(regional.Message) ? "Could not load regional settings." : regional.Message);
        Regional = regional;
        L10n.Apply(regional);
        if (refreshData && Session.IsAuthenticated)
            await RefreshAuthenticatedDataAsync();
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads every piece of signed-in data in this order: accounts, a fresh copy of the chosen
    /// account, plans, servers, device registration, then the notification sync. Only a failure to
    /// load accounts ends the method early.
    /// </summary>
    public async Task RefreshAuthenticatedDataAsync()
    {
        if (!Session.IsAuthenticated) return;
        Banner = "";
        List<VpnAccountResponse> accounts;
        try
        {
            accounts = await Api.VpnAccountsAsync();
        }
        catch (Exception ex)
        {
            Banner = ex.Message;
            return;
        }
        // The list is replaced only after a successful fetch; a failed fetch leaves the earlier
        // contents and shows the error in the banner.
        Accounts.Clear();
        foreach (var account in accounts) Accounts.Add(account);
        VpnAccountResponse? selected = null;
        // Choice order: the stored service id, then the first usable account, then the first
        // account. Example: with accounts 5 (not usable) and 7 (usable) and a stored id of 9,
        // account 7 is chosen.
        if (Session.SelectedServiceId > 0)
            selected = accounts.FirstOrDefault(a => a.Id == Session.SelectedServiceId);
        selected ??= accounts.FirstOrDefault(a => a.IsUsable) ?? accounts.FirstOrDefault();

        if (selected != null)
        {
            // An account without a positive Id falls back to the stored service id, and it is
            // persisted before the detail fetch.
            var selectedServiceId = selected.Id > 0 ? selected.Id : Session.SelectedServiceId;
            if (selectedServiceId > 0)
            {
                Session.SelectService(selectedServiceId, selected);
                try
                {
                    // The detail response replaces the list entry only when Success is true; a
                    // failure or exception keeps the list entry.
                    var fresh = await Api.VpnAccountAsync(selectedServiceId);
                    if (fresh.Success)
                    {
                        // The fresh copy has no Id of its own, so it is stored again under the id
                        // that is already known.
                        if (fresh.Id <= 0)
                            Session.SelectService(selectedServiceId, fresh);
                        selected = fresh;
                    }
                }
                catch
                {
                }
            }
        }
        // This is set before the servers are fetched, because RefreshServersAsync passes
        // CurrentAccount to the API.
        CurrentAccount = selected;
        try
        {
            // Plans are cleared only after the fetch returns, so a failed fetch keeps the earlier
            // list.
            var plans = await Api.PlansAsync();
            Plans.Clear(); foreach (var p in plans.Plans) Plans.Add(p);
        }
        catch (Exception) { }
        await RefreshServersAsync();
        try { await Api.RegisterDeviceAsync(); } catch { }
        try
        {
            var sync = await Api.SyncNotificationsAsync();
            // LastNotificationId only moves forward and never goes back.
            if (sync.LastNotificationId > Session.LastNotificationId)
                Session.LastNotificationId = sync.LastNotificationId;
            // allowReload is false because this method is itself the reload target. A false result
            // means the session was logged out, and ForceLocalLogoutAsync has already updated the
            // timer and raised the events.
            if (!await ProcessRuntimeSyncAsync(sync, allowReload: false))
                return;
        }
        catch { }
        UpdateRuntimeTimer();
        RaiseAccountState();
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RefreshServersAsync()
    {
        // The list and selection are reset first, so after a failure the list stays empty and no
        // server is selected.
        Servers.Clear(); SelectedServer = null;
        try
        {
            var list = await Api.ServersAsync(CurrentAccount);
            foreach (var s in list.Servers.Where(s => s.IsEnabled)) Servers.Add(s);
            // The stored server id is preferred, and otherwise the first enabled server is used.
            var selected = Servers.FirstOrDefault(x => x.Id == Session.SelectedServerId) ?? Servers.FirstOrDefault();
            if (selected != null) SelectServer(selected);
        }
        catch (Exception) { }
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectServer(VpnServer server)
    {
        SelectedServer = server;
        if (server != null)
        {
            // Persists the choice and points the statistics at this server's IP address and
            // protocol.
            Session.SelectServer(server.Id);
            Statistics.SetServer(server.IpAddress, PreferredProtocol(server));
        }
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the Protocol of the first certificate that matches any OpenVPN hint, or "OpenVPN"
    /// otherwise. Example: a certificate whose Protocol is null but whose DownloadFileName is
    /// "a.ovpn" matches, yet its blank Protocol gives "OpenVPN".
    /// </summary>
    private static string PreferredProtocol(VpnServer server)
    {
        if (server?.Certificates == null) return "OpenVPN";
        var cert = server.Certificates.FirstOrDefault(c =>
            string.Equals(c.Protocol, "OpenVPN", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Protocol, "OVPN", StringComparison.OrdinalIgnoreCase) ||
            (c.Protocol ?? "").Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
            (c.Name ?? "").Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
            (c.DownloadFileName ?? "").EndsWith(".ovpn", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(cert?.Protocol)) return cert.Protocol;
        return "OpenVPN";
    }

    /// <summary>
    /// Checks are made in this order: signed in, usable account (after one refresh attempt), device
    /// registration, then the server session state. Errors from the session-state call allow the
    /// connection.
    /// </summary>
    public async Task<ConnectionAllowance> CheckConnectionAllowanceAsync()
    {
        if (!Session.IsAuthenticated)
            return ConnectionAllowance.Denied(L10n.Text("login.required", "Please sign in first."));

        // A refresh is tried once, and its errors are ignored before the account is checked again.
        if (CurrentAccount == null || !CurrentAccount.IsUsable)
        {
            try { await RefreshAuthenticatedDataAsync(); }
            catch { }
        }
        if (CurrentAccount == null || !CurrentAccount.IsUsable)
            return ConnectionAllowance.Denied(L10n.Text("vpn.no_active", "No active VPN account. Choose a plan first."));

        try
        {
            await Api.RegisterDeviceAsync();
        }
        catch { }

        try
        {
            // Uses the account id when it is positive and otherwise the stored service id.
            var state = await Api.SessionStateAsync(CurrentAccount.Id > 0 ? CurrentAccount.Id : Session.SelectedServiceId);
            if (state.MustRelogin)
            {
                // A relogin demand logs out locally and then denies the connection.
                await ForceLocalLogoutAsync(L10n.Text("auth.relogin_required", "Please sign in again to continue."));
                return ConnectionAllowance.Denied(L10n.Text("auth.relogin_required", "Please sign in again to continue."));
            }
            if (IsAccessDenied(state.AccessState) || IsAccessDenied(state.ServiceStatus))
            {
                return ConnectionAllowance.Denied(string.IsNullOrWhiteSpace(state.AccessMessage)
                    ? L10n.Text("vpn.access_denied", "VPN access is not available for this account.")
                    : state.AccessMessage);
            }
            // The server's limit is used when positive, otherwise the account's limit with a floor
            // of 1. Example: both are 0, so the limit is 1, and one active connection gives
            // Limited unless this device is the one connected.
            var maxConnections = state.MaxConnections > 0 ? state.MaxConnections : Math.Max(1, CurrentAccount.MaxConnections);
            if ((state.ConnectionLimitReached || state.CanConnect == false || state.ActiveConnections >= maxConnections) && !state.CurrentDeviceConnected)
            {
                return ConnectionAllowance.Limited(
                    maxConnections,
                    state.ActiveConnections,
                    string.IsNullOrWhiteSpace(state.ConnectionMessage) ? L10n.Text("vpn.limit_message", "Please upgrade your plan.") : state.ConnectionMessage);
            }
        }
        catch (Exception)
        {
            // Do not block VPN startup because the limit-check endpoint is temporarily unavailable.
        }

        return ConnectionAllowance.Allowed();
    }

    public async Task ConnectOrDisconnectAsync()
    {
        Banner = "";

        // Acts as a toggle: a connected or connecting VPN is disconnected and no checks run.
        if (Vpn.IsConnected || Vpn.IsConnecting)
        {
            await Vpn.DisconnectAsync();
            return;
        }

        var allowance = await CheckConnectionAllowanceAsync();
        if (!allowance.CanConnect)
            throw new ConnectionLimitException(allowance.Title, allowance.Message, allowance.IsLimit);

        if (SelectedServer == null)
            throw new InvalidOperationException(L10n.Text("vpn.choose_server_first", "Choose a server first."));
        // An allowed result is only reached after CurrentAccount was confirmed non-null and
        // usable.
        var account = CurrentAccount!;
        // Missing credentials trigger one detail fetch; the fetched account is used for this
        // connect only and is not stored in CurrentAccount.
        if (!account.HasUsableCredentials && account.Id > 0)
            account = await Api.VpnAccountAsync(account.Id);
        if (!account.HasUsableCredentials)
            throw new InvalidOperationException(L10n.Text("vpn.profile_unavailable", "The VPN profile is not ready yet. Please try again shortly."));

        await Vpn.ConnectAsync(account, SelectedServer, Api);
    }

    public async Task<InvoicePurchasePrepareResponse> ChoosePlanAsync(Plan plan, bool allowStoreBillingMigration = false)
    {
        if (plan == null || plan.ProductPriceId <= 0)
            throw new InvalidOperationException(L10n.Text("plans.invalid", "Choose a valid SolleRia plan."));

        // Re-selecting the currently active/resumable plan is not an upgrade.
        var existing = CurrentAccount;
        // Choosing the plan of the usable current account returns a success without any API call.
        var existingPriceId = existing?.ProductPriceId ?? 0;
        if (existing?.IsUsable == true && existingPriceId > 0 && existingPriceId == plan.ProductPriceId)
            return new InvoicePurchasePrepareResponse
            {
                Success = true,
                ServiceId = existing.Id,
                ProductPriceId = existingPriceId,
                Message = L10n.Text("plans.current", "Current Plan")
            };

        // The self-hosted service id is sent only for a usable account whose id is positive.
        long? selfHostedServiceId = existing?.IsUsable == true && existing.SelfHostedServiceId > 0
            ? existing.SelfHostedServiceId : null;
        var response = await Api.PrepareInvoiceAsync(plan.ProductPriceId, selfHostedServiceId, allowStoreBillingMigration);
        if (!response.Success)
            throw new InvalidOperationException(response.Message);
        // 0.0001 is the tolerance for a zero total. A free plan with a larger total throws, a zero
        // total reloads the account data, and any other total opens the payment URL.
        if (plan.IsZeroCost && response.InvoiceTotal > 0.0001)
            throw new InvalidOperationException(L10n.Text("plans.free_invoice_mismatch", "This free plan returned a non-zero invoice total. Please contact your service provider."));
        if (response.InvoiceTotal <= 0.0001)
        {
            await RefreshAuthenticatedDataAsync();
            return response;
        }
        if (string.IsNullOrWhiteSpace(response.PaymentUrl))
            throw new InvalidOperationException(L10n.Text("plans.invoice_url_missing", "The secure invoice payment page was not returned. Please try again."));
        OpenUrl(response.PaymentUrl);
        return response;
    }

    private void UpdateRuntimeTimer()
    {
        // The Session handler is attached in the constructor before the timer is assigned, so this
        // guard makes an early call a no-op.
        if (_runtimeTimer == null) return;
        if (Session.IsAuthenticated)
        {
            if (!_runtimeTimer.IsEnabled) _runtimeTimer.Start();
        }
        else if (_runtimeTimer.IsEnabled)
        {
            _runtimeTimer.Stop();
        }
    }

    private async Task RuntimeSyncTickAsync()
    {
        // Skips when a previous tick is still running or the user is signed out.
        if (_runtimeSyncBusy || !Session.IsAuthenticated) return;
        _runtimeSyncBusy = true;
        try
        {
            // null is sent when there is neither an account id nor a stored service id.
            var serviceId = CurrentAccount?.Id > 0 ? CurrentAccount.Id : Session.SelectedServiceId;
            try
            {
                var state = await Api.SessionStateAsync(serviceId > 0 ? serviceId : null);
                if (state.MustRelogin)
                {
                    await ForceLocalLogoutAsync(L10n.Text("auth.relogin_required", "Please sign in again to continue."));
                    return;
                }
                // A denied state disconnects and sets the banner but keeps the user signed in.
                if (IsAccessDenied(state.AccessState) || IsAccessDenied(state.ServiceStatus))
                {
                    try
                    {
                        if (Vpn.IsConnected || Vpn.IsConnecting)
                            await Vpn.DisconnectAsync();
                    }
                    catch { }
                    Banner = string.IsNullOrWhiteSpace(state.AccessMessage)
                        ? L10n.Text("vpn.access_denied", "VPN access is not available for this account.")
                        : state.AccessMessage;
                }
            }
            catch (Exception) { }

            var sync = await Api.SyncNotificationsAsync();
            if (sync.LastNotificationId > Session.LastNotificationId)
                Session.LastNotificationId = sync.LastNotificationId;
            await ProcessRuntimeSyncAsync(sync, allowReload: true);
        }
        catch (Exception) { }
        finally { _runtimeSyncBusy = false; }
    }

    private async Task<bool> ProcessRuntimeSyncAsync(NotificationSyncResponse? sync, bool allowReload)
    {
        // A null sync counts as processed, and the result is true so the caller continues.
        if (sync == null) return true;
        var accessState = (sync.AccessState ?? "").Trim().ToLowerInvariant();
        if (IsAccessDenied(accessState))
        {
            try
            {
                if (Vpn.IsConnected || Vpn.IsConnecting)
                    await Vpn.DisconnectAsync();
            }
            catch { }
            Banner = string.IsNullOrWhiteSpace(sync.AccessMessage)
                ? L10n.Text("vpn.access_denied", "VPN access is not available for this account.")
                : sync.AccessMessage;
        }
        bool reload = false;
        // Notifications are handled in ascending Id order; expired ones are skipped without being
        // raised, and an unparseable expiry counts as not expired.
        foreach (var notification in (sync.Notifications ?? new()).OrderBy(x => x.Id))
        {
            if (IsExpired(notification.ExpiresAtUtc)) continue;
            NotificationReceived?.Invoke(notification);
            // Example: "Force-Logout" and "force_re_login" become "forcelogout" and
            // "forcerelogin"; unknown commands only raise NotificationReceived.
            var command = (notification.RuntimeCommand ?? "")
                .Trim()
                .Replace("-", "")
                .Replace("_", "")
                .ToLowerInvariant();
            switch (command)
            {
                case "forcelogout":
                case "forcerelogin":
                    // A forced logout stops processing of the remaining notifications.
                    await ForceLocalLogoutAsync(string.IsNullOrWhiteSpace(notification.Body)
                        ? L10n.Text("auth.relogin_required", "Please sign in again to continue.")
                        : notification.Body);
                    return false;
                case "lock":
                case "block":
                case "suspend":
                    try
                    {
                        if (Vpn.IsConnected || Vpn.IsConnecting)
                            await Vpn.DisconnectAsync();
                    }
                    catch { }
                    // Uses the Body, then the Title, then the localized default.
                    Banner = !string.IsNullOrWhiteSpace(notification.Body) ? notification.Body :
                        !string.IsNullOrWhiteSpace(notification.Title) ? notification.Title :
                        L10n.Text("vpn.access_denied", "VPN access is not available for this account.");
                    break;
                case "restore":
                case "unlock":
                    Banner = "";
                    reload = true;
                    break;
                case "reload":
                    reload = true;
                    break;
            }
        }
        // Any number of reload commands leads to a single refresh after the loop, and only when
        // the caller allows it.
        if (reload && allowReload && Session.IsAuthenticated)
        {
            try { await RefreshAuthenticatedDataAsync(); } catch (Exception) { }
        }
        // Returns false when the user is no longer signed in.
        return Session.IsAuthenticated;
    }

    /// <summary>
    /// Unlike LogoutAsync, makes no API logout call; it clears the session locally and leaves the
    /// message in the banner.
    /// </summary>
    private async Task ForceLocalLogoutAsync(string message)
    {
        try
        {
            if (Vpn.IsConnected || Vpn.IsConnecting)
                await Vpn.DisconnectAsync();
        }
        catch { }

        Session.ClearAuth();
        ClearAuthenticatedData();
        Banner = message;
        UpdateRuntimeTimer();
        AuthenticationChanged?.Invoke(this, EventArgs.Empty);
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Leaves the stored service and server ids in Session unchanged; the property setters raise
    /// the dependent notifications.
    /// </summary>
    private void ClearAuthenticatedData()
    {
        Accounts.Clear();
        Plans.Clear();
        Servers.Clear();
        CurrentAccount = null;
        SelectedServer = null;
    }

    private static bool IsAccessDenied(string? value)
    {
        // Example: " Suspended" becomes "suspended" and counts as denied, "access-denied" becomes
        // "access_denied" and does not, and null becomes "", which does not.
        var normalized = (value ?? "").Trim().Replace("-", "_").Replace(" ", "_").ToLowerInvariant();
        return normalized is "blocked" or "expired" or "denied" or "locked" or "suspended" or "cancelled" or "canceled" or "disabled" or "terminated";
    }

    /// <summary>
    /// A null or unparseable value is never expired; a string without an offset is read as local
    /// time.
    /// </summary>
    private static bool IsExpired(string? value)
        => DateTimeOffset.TryParse(value, out var date) && date <= DateTimeOffset.UtcNow;

    public static void OpenUrl(string url)
    {
        // URLs that are not absolute http or https are ignored without any error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    /// <summary>
    /// Called whenever the account or session changes, because these three properties have no
    /// setters that raise them.
    /// </summary>
    private void RaiseAccountState()
    {
        OnPropertyChanged(nameof(HasActiveVpnAccount));
        OnPropertyChanged(nameof(PlanName));
        OnPropertyChanged(nameof(AccountStatusText));
    }
}
