/*
 * Drives the real API client end to end against a hub web app started in-process on a loopback
 * port, with one test for each client job. xUnit builds a new instance of this class for each
 * test, so InitializeAsync gives every test its own hub, and customers, invoices and tokens never
 * carry over between tests. Clients come from NewClient, SignedInAsync or PaidCustomerAsync. These
 * point environment variables at the hub and at a user folder before building a SessionStore, so a
 * restart is simulated by reusing the current XDG_DATA_HOME folder. Refusals from the client
 * surface as InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Tests;

/// <summary>
/// One test a job of the API client, against the hub stand-in.
/// </summary>
public sealed class HubJobTests : IAsyncLifetime
{
    /// <summary>
    /// Null-forgiving start value, because InitializeAsync runs before each test body and sets the
    /// hub.
    /// </summary>
    private TestHub _hub = null!;

    public async Task InitializeAsync() => _hub = await TestHub.StartAsync();
    /// <summary>
    /// Stops the hub's web app after each test so its port and state are released.
    /// </summary>
    public async Task DisposeAsync() => await _hub.DisposeAsync();

    [Fact]
    public async Task Bootstrap_gets_an_app_token_only_for_the_registered_app_key()
    {
        var (session, api) = _hub.NewClient();
        var token = await api.BootstrapAsync();
        Assert.True(token.Success);
        Assert.Equal(token.AccessToken, session.AnonymousToken);

        // A key the hub was not started with must throw, and it must leave the anonymous token on
        // that session empty.
        var (wrongSession, wrongApi) = _hub.NewClient(appKey: "someone-elses-key");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => wrongApi.BootstrapAsync());
        Assert.StartsWith("This app key is not registered", refused.Message);
        Assert.Equal("", wrongSession.AnonymousToken);
    }

    [Fact]
    public async Task Register_login_and_the_remembered_session_after_a_restart()
    {
        var (session, api) = _hub.NewClient();
        await api.BootstrapAsync();
        // Email and currency are sent padded and in mixed case, and the session ends up with the
        // trimmed email.
        var registered = await api.RegisterAsync(new CustomerRegisterRequest
        {
            FirstName = " Ada ", LastName = "Lovelace", Email = " ada@example.test ", Password = "analytical", CountryCode = "de", PreferredCurrencyCode = " eur "
        });
        Assert.True(registered.Success);
        Assert.Equal("ada@example.test", session.CustomerEmail);
        await api.LogoutAsync();

        // LogoutAsync ran just before, so a wrong password must both throw and keep the session
        // signed out.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("ada@example.test", "wrong-password"));
        Assert.StartsWith("The email or password is incorrect.", refused.Message);
        Assert.False(session.IsAuthenticated);
        // A padded, upper-case email still signs in, so email matching ignores surrounding spaces
        // and letter case.
        Assert.True((await api.LoginAsync(" ADA@example.test ", "analytical")).Success);

        // Reusing this XDG_DATA_HOME folder makes the new SessionStore read the file the first one
        // wrote, as an app restart would. The device id and signed-in state must come back, and
        // the saved token must still work against the hub.
        var folder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var (restarted, restartedApi) = _hub.NewClient(userFolder: folder);
        Assert.True(restarted.IsAuthenticated);
        Assert.Equal(session.DeviceId, restarted.DeviceId);
        Assert.Empty((await restartedApi.InvoicesAsync()).Invoices);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_a_spent_refresh_token_signs_out()
    {
        var (session, api) = await _hub.SignedInAsync();
        // A second app instance on the same session file holds the same refresh token.
        var (twin, twinApi) = _hub.NewClient(userFolder: Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        var before = session.AccessToken;
        // Expiring every access token on the hub forces the next call from either client through
        // the refresh path.
        _hub.Hub.ExpireAccessTokens();

        // The first client's call succeeds after one refresh, and its session now holds a new
        // access token.
        Assert.Empty((await api.InvoicesAsync()).Invoices);
        Assert.True(session.IsAuthenticated);
        Assert.NotEqual(before, session.AccessToken);

        // The twin still holds the refresh token that was just spent, so its refresh fails, the
        // call throws and the twin's session is signed out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => twinApi.InvoicesAsync());
        Assert.False(twin.IsAuthenticated);
    }

    [Fact]
    public async Task The_regional_context_is_stored_and_applied_to_the_texts()
    {
        var (session, api) = _hub.NewClient();
        await api.BootstrapAsync();
        var l10n = new LocalizationService();

        // RegionalContextAsync records country, locale and currency on the session, and Apply
        // loads the returned texts and culture into the localization service.
        l10n.Apply(await api.RegionalContextAsync("DE", "de"));

        Assert.Equal("ANMELDEN", l10n.Text("login.button", "LOG IN"));
        Assert.Equal("de", l10n.Culture.Name);
        // EUR is never passed in; it comes from the hub's answer for DE.
        Assert.Equal(("DE", "de", "EUR"), (session.CountryCode, session.LocaleCode, session.CurrencyCode));

        // Codes the hub does not know fall back to its defaults.
        var fallback = await api.RegionalContextAsync("ZZ", "xx");
        Assert.Equal(("US", "en"), (fallback.SelectedCountryCode, fallback.EffectiveLocaleCode));
        // A fallback selection still returns the full country list.
        Assert.Contains(fallback.Countries, x => x.Code == "GB");
    }

    [Fact]
    public async Task A_plan_is_ordered_unpaid_and_usable_with_credentials_once_paid()
    {
        var (session, api) = await _hub.SignedInAsync();
        // Single throws unless the hub offers exactly one annual plan.
        var yearly = (await api.PlansAsync()).Plans.Single(x => x.BillingCycle == "Annually");

        // Preparing an invoice creates a service that is not yet paid, and the client selects that
        // service on the session.
        var order = await api.PrepareInvoiceAsync(yearly.ProductPriceId);
        Assert.StartsWith("http://127.0.0.1:", order.PaymentUrl);
        Assert.Equal(yearly.RecurringAmount, order.InvoiceTotal);
        Assert.Equal(order.ServiceId, session.SelectedServiceId);
        // Until its invoice is paid, the service exists but is not usable.
        Assert.False((await api.VpnAccountAsync(order.ServiceId)).IsUsable);
        var listed = Assert.Single((await api.InvoicesAsync()).Invoices);
        Assert.Equal(("Unpaid", order.InvoiceTotal), (listed.Status, listed.BalanceDue));
        var detail = await api.InvoiceAsync(order.InvoiceId);
        Assert.Equal(order.ServiceId, Assert.Single(detail.Lines).ServiceId);

        // Payment happens directly on the hub object, not through the API. After it, the service
        // lists as usable with credentials, and the balance falls to zero.
        _hub.Hub.MarkInvoicePaid(order.InvoiceId);

        var account = Assert.Single(await api.VpnAccountsAsync());
        Assert.True(account.IsUsable);
        Assert.True(account.HasUsableCredentials);
        Assert.Equal(yearly.ProductPriceId, account.ProductPriceId);
        Assert.Equal(0, (await api.InvoiceAsync(order.InvoiceId)).BalanceDue);
        // An unknown price id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.PrepareInvoiceAsync(999));
    }

    [Fact]
    public async Task A_server_profile_decodes_and_matches_its_hash_for_an_active_service_only()
    {
        // A signed-in customer with no paid service may list servers, but must be refused a
        // profile download.
        var (_, unpaidApi) = await _hub.SignedInAsync();
        var server = (await unpaidApi.ServersAsync()).Servers.First();
        var certificate = Assert.Single(server.Certificates);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unpaidApi.CertificateAsync(server.Id, certificate.Id));

        // A second customer with a paid yearly plan downloads the same server's certificate.
        var (_, api) = await _hub.PaidCustomerAsync();
        var profile = await api.CertificateAsync(server.Id, certificate.Id);

        var bytes = Convert.FromBase64String(profile.EncodedPayload);
        // Convert.ToHexString yields upper-case hex, so the hub's Sha256 must be in that form to
        // match.
        Assert.Equal(profile.Sha256, Convert.ToHexString(SHA256.HashData(bytes)));
        var text = Encoding.UTF8.GetString(bytes);
        // The decoded profile must name the server's own address on its remote line and embed a
        // certificate.
        Assert.Contains($"remote {server.IpAddress} 1194", text);
        Assert.Contains("-----BEGIN CERTIFICATE-----", text);
    }

    [Fact]
    public async Task Payment_methods_are_listed_made_default_and_deleted()
    {
        var (_, api) = await _hub.PaidCustomerAsync();
        var monthly = (await api.PlansAsync()).Plans.Single(x => x.BillingCycle == "Monthly");
        // Paying a monthly invoice with a second card adds a second method. The listing puts the
        // first one as default and the new one after it.
        _hub.Hub.MarkInvoicePaid((await api.PrepareInvoiceAsync(monthly.ProductPriceId)).InvoiceId, "Mastercard", "4444");
        var methods = (await api.PaymentMethodsAsync()).PaymentMethods;
        Assert.Equal(new[] { true, false }, methods.Select(x => x.IsDefault));

        // Making the second method default clears the flag on the first, so only one stays
        // default.
        Assert.True((await api.MakeDefaultPaymentMethodAsync(methods[1].Id)).Success);
        Assert.Equal(new[] { false, true }, (await api.PaymentMethodsAsync()).PaymentMethods.Select(x => x.IsDefault));

        // Deleting the now-default method leaves the first method, which becomes default again.
        Assert.True((await api.DeletePaymentMethodAsync(methods[1].Id)).Success);
        var left = Assert.Single((await api.PaymentMethodsAsync()).PaymentMethods);
        Assert.Equal((methods[0].Id, true), (left.Id, left.IsDefault));
        // Deleting an id that is already gone throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.DeletePaymentMethodAsync(methods[1].Id));
    }

    [Fact]
    public async Task A_ticket_is_created_listed_read_and_replied_to()
    {
        var (_, api) = await _hub.SignedInAsync();
        var department = (await api.TicketDepartmentsAsync()).Departments.First();
        // An unknown department is refused, so the ticket list later holds only the ticket created
        // below.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateTicketAsync(999, "Subject", "Low", "Message"));

        var created = (await api.CreateTicketAsync(department.Id, "Cannot connect", "High", "It times out.")).Ticket!;
        Assert.Equal(("High", department.Name), (created.Priority, created.DepartmentName));
        Assert.Equal(created.Id, Assert.Single((await api.TicketsAsync()).Tickets).Id);
        await api.ReplyTicketAsync(created.Id, "Still failing.");

        var detail = (await api.TicketAsync(created.Id)).Ticket!;
        // The detail holds the opening message and the reply, oldest first.
        Assert.Equal(new[] { "It times out.", "Still failing." }, detail.Messages.Select(x => x.MessageBody));
    }

    [Fact]
    public async Task Live_chat_messages_are_sent_and_loaded_back()
    {
        var (_, api) = await _hub.SignedInAsync();
        // Before anything is sent there is no conversation, so ConversationId is null.
        var empty = await api.LiveChatAsync();
        Assert.Null(empty.ConversationId);
        // A message of only spaces is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.SendLiveChatAsync("  "));

        await api.SendLiveChatAsync("Hello there");

        var chat = await api.LiveChatAsync();
        Assert.NotNull(chat.ConversationId);
        var message = Assert.Single(chat.Messages);
        Assert.Equal(("Customer", "Hello there"), (message.SenderType, message.Body));
        // CreatedAtUtc arrives as a string, and it must parse as a date and time.
        Assert.True(DateTimeOffset.TryParse(message.CreatedAtUtc, out _));
    }

    [Fact]
    public async Task Legal_documents_need_a_signed_in_customer()
    {
        var (session, anonymous) = _hub.NewClient();
        await anonymous.BootstrapAsync();
        // A bootstrapped client holds only an app token, which the hub refuses for legal
        // documents.
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.LegalDocumentsAsync());

        var (_, api) = await _hub.SignedInAsync();
        var documents = (await api.LegalDocumentsAsync()).Documents;

        // Exactly these three document keys come back, in this order.
        Assert.Equal(new[] { "terms", "privacy", "eula" }, documents.Select(x => x.Key));
        Assert.All(documents, x => Assert.False(string.IsNullOrWhiteSpace(x.HtmlContent)));
    }

    [Fact]
    public async Task A_changed_password_refuses_the_old_one()
    {
        var (session, api) = await _hub.SignedInAsync();
        var email = session.CustomerEmail;
        // A wrong current password is refused and leaves the password unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ChangePasswordAsync("not-my-password", "second-password"));

        Assert.True((await api.ChangePasswordAsync("first-password", "second-password")).Success);
        await api.LogoutAsync();

        // After the change, the old password is refused and the new one signs in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync(email, "first-password"));
        Assert.True((await api.LoginAsync(email, "second-password")).Success);
    }

    [Fact]
    public async Task A_deleted_account_cannot_sign_in_again()
    {
        var (session, api) = await _hub.SignedInAsync();
        var email = session.CustomerEmail;

        Assert.True((await api.DeleteAccountAsync()).Success);
        // LogoutAsync still clears the local session after the account is gone.
        await api.LogoutAsync();

        Assert.False(session.IsAuthenticated);
        // The deleted account's email and password no longer sign in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync(email, "first-password"));
    }

    [Fact]
    public async Task Session_state_device_registration_and_notifications_after_the_last_id()
    {
        var (session, api) = await _hub.PaidCustomerAsync();

        var state = await api.SessionStateAsync();
        // A freshly paid customer is active, with five connections allowed and none in use.
        Assert.Equal(("Active", 5, 0, true), (state.AccessState, state.MaxConnections, state.ActiveConnections, state.CanConnect));
        var device = await api.RegisterDeviceAsync();
        // Registering the same device twice returns the same registration id.
        Assert.Equal(device.DeviceRegistrationId, (await api.RegisterDeviceAsync()).DeviceRegistrationId);

        var first = await api.SyncNotificationsAsync();
        // The first sync returns a single notification, which carries the reload command.
        Assert.Equal("reload", Assert.Single(first.Notifications).RuntimeCommand);
        // Saving LastNotificationId on the session makes the next sync ask only for newer
        // notifications, so it comes back empty.
        session.LastNotificationId = first.LastNotificationId;
        Assert.Empty((await api.SyncNotificationsAsync()).Notifications);

        await api.CancelSubscriptionAsync();
        var next = await api.SyncNotificationsAsync();
        // Cancelling raises a notification whose id is above the saved one, and the response's
        // LastNotificationId equals that newest id.
        Assert.True(Assert.Single(next.Notifications).Id > first.LastNotificationId);
        Assert.Equal(next.Notifications[0].Id, next.LastNotificationId);
    }

    [Fact]
    public async Task A_plan_change_applies_and_an_immediate_cancellation_ends_the_service()
    {
        var (session, api) = await _hub.PaidCustomerAsync();
        var account = await api.CurrentVpnAccountAsync();
        var monthly = (await api.PlansAsync()).Plans.Single(x => x.BillingCycle == "Monthly");
        // ChangePlanAsync is given only the plan, so the service selected on the session here is
        // the one expected to change.
        session.SelectService(account.Id, account);

        var change = await api.ChangePlanAsync(monthly);
        Assert.Equal(account.Id, change.ServiceId);
        Assert.Equal(monthly.ProductPriceId, (await api.CurrentVpnAccountAsync()).ProductPriceId);

        // Passing endOfPeriod false asks for an immediate end, after which the service is neither
        // usable nor has usable credentials.
        var cancelled = await api.CancelSubscriptionAsync(endOfPeriod: false);
        Assert.Equal(("Cancelled", "Immediate"), (cancelled.Status, cancelled.CancellationType));
        var after = await api.CurrentVpnAccountAsync();
        Assert.False(after.IsUsable);
        Assert.False(after.HasUsableCredentials);
        // Cancelling the already ended service throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CancelSubscriptionAsync());
    }

    [Fact]
    public async Task After_logout_the_old_token_is_refused()
    {
        var (session, api) = await _hub.SignedInAsync();
        var oldToken = session.AccessToken;

        await api.LogoutAsync();

        Assert.False(session.IsAuthenticated);
        // A raw HttpClient sends the old bearer token directly, because the API client has already
        // dropped it; the hub must answer 401.
        using var http = new HttpClient();
        // ApiBaseUrl ends with a slash, so appending invoices yields the invoices route.
        using var request = new HttpRequestMessage(HttpMethod.Get, _hub.ApiBaseUrl + "invoices");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oldToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task A_server_flag_downloads_from_its_relative_path()
    {
        var (_, api) = await _hub.SignedInAsync();
        var server = (await api.ServersAsync()).Servers.First();

        // CountryIconUrl is a relative path that the client resolves against the hub before
        // downloading.
        var png = await api.DownloadImageAsync(server.CountryIconUrl);

        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        // A missing image comes back as an empty array, not as an exception.
        Assert.Empty(await api.DownloadImageAsync("media/flags/nowhere.png"));
    }

    [Fact]
    public async Task An_http_error_carries_the_hub_message_and_a_request_reference()
    {
        var (_, api) = await _hub.SignedInAsync();

        // No ticket has this id, so the hub answers with an error.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.TicketAsync(424242));

        // The message is the hub's text followed by a reference of eight hex digits, a dash and
        // three more.
        Assert.Matches(@"^Ticket not found\. \(Ref: [0-9A-F]{8}-[0-9A-F]{3}\)$", error.Message);
    }

    [Fact]
    public async Task A_hub_of_other_shapes_gives_string_or_null_counts_and_invoice_services()
    {
        // A hub that sends its numbers as strings or null, and lists services only on invoices.
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port; app.Urls reports the bound address
        // after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        // Counts come as strings or null. The asserts expect "3" to read as 3, the null
        // activeConnections to fall back to activeConnectionCount "2", and "yes" to count as a
        // reached limit.
        app.MapGet("/api/vpn/v1/session/state", () => Results.Text("""{"success":true,"maxConnections":"3","activeConnections":null,"activeConnectionCount":"2","limitReached":"yes"}""", "application/json"));
        // Without a serviceId query value this route answers with a failure; with one, it returns
        // an active account carrying that id.
        app.MapGet("/api/vpn/v1/vpn/account", (long? serviceId) => Results.Text(serviceId is null ? """{"success":false}""" : $$"""{"success":true,"selfHostedServiceId":{{serviceId}},"status":"Active"}""", "application/json"));
        // The accounts list has no services, so the client must take the service ids from invoice
        // lines.
        app.MapGet("/api/vpn/v1/vpn/accounts", () => Results.Text("""{"success":true}""", "application/json"));
        app.MapGet("/api/vpn/v1/invoices", () => Results.Text("""{"success":true,"invoices":[{"id":1,"lines":[{"serviceId":5},{"serviceId":6}]}]}""", "application/json"));
        await app.StartAsync();
        TestFolders.UseUserFolder(TestFolders.NewUserFolder());
        // Points AppConfig.Load at this app rather than at the per-test hub.
        Environment.SetEnvironmentVariable("SOLLERIA_API_BASE_URL", app.Urls.First() + "/api/vpn/v1");
        var session = new SessionStore();
        var api = new SolleRiaApiClient(AppConfig.Load(), session);

        var state = await api.SessionStateAsync(7);
        Assert.Equal((3, 2, true), (state.MaxConnections, state.ActiveConnections, state.ConnectionLimitReached));

        session.SelectService(5, null);
        // Services 5 and 6 come back in invoice-line order, and the selection stays on 5.
        Assert.Equal([5L, 6L], (await api.VpnAccountsAsync()).Select(x => x.Id));
        Assert.Equal(5, session.SelectedServiceId);
    }
}
