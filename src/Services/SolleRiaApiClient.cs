/*
 * Wraps a JSON HTTP API for a desktop VPN client. Each public method picks a path, a body and a
 * token mode, then goes through RequestAsync, which deserializes the JsonDocument that
 * RequestDocumentAsync returns. RequestDocumentAsync takes bearer tokens from the shared
 * SessionStore. On a 401 it refreshes the customer token (one refresh at a time, guarded by a
 * semaphore) or re-runs the anonymous bootstrap, then retries once. Many methods write results
 * back into the session (tokens, country/locale/currency, the selected service), and later calls
 * read those values. Service-scoped calls send a service id header, and several fall back to an
 * unscoped request when the scoped one fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleRia.Windows.Models;

namespace SolleRia.Windows.Services;

/// <summary>
/// HTTP client for the VPN service API used by the Windows desktop client.
/// </summary>
public sealed class SolleRiaApiClient
{
    /// <summary>
    /// Owned by this instance for its whole life. The handler decompresses gzip/deflate and
    /// replaces pooled connections after ten minutes.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SessionStore _session;
    private readonly AppConfig _config;
    /// <summary>
    /// Mutable. It starts from config.ApiBaseUrl and BootstrapAsync may replace it. Every relative
    /// path and every same-host image check uses the current value.
    /// </summary>
    private Uri _baseUri;
    private readonly JsonSerializerOptions _json;
    /// <summary>
    /// Capacity 1, so only one refresh-token exchange runs at a time. Other 401 handlers wait here
    /// until it finishes.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public SolleRiaApiClient(AppConfig config, SessionStore session)
    {
        _config = config;
        _session = session;
        _baseUri = new Uri(config.ApiBaseUrl, UriKind.Absolute);
        // The 35-second timeout covers every request made through this client, including image
        // downloads.
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, PooledConnectionLifetime = TimeSpan.FromMinutes(10) });
        _http.Timeout = TimeSpan.FromSeconds(35);
        // Responses may use any casing and may carry numbers as strings. On write, null properties
        // are omitted, so a null optional field such as PreferredCurrencyCode is simply not sent.
        _json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    public async Task<AppTokenResponse> BootstrapAsync()
    {
        // TokenMode.None sends no bearer, and retry false stops a 401 from re-entering recovery.
        // Any HTTP error here is thrown rather than returned as Success false.
        var token = await RequestAsync<AppTokenResponse>("auth/app-token", HttpMethod.Post, new AppTokenRequest
        {
            AppKey = _config.AppKey,
            DeviceId = _session.DeviceId,
            AppVersion = _config.Version,
            LocaleCode = _session.LocaleCode
        }, TokenMode.None, retry: false);

        if (token.Success)
        {
            _session.AnonymousToken = token.AccessToken;
            // Only an absolute https URL from the server replaces the base. An http, blank or
            // malformed value keeps the current one.
            if (Uri.TryCreate(token.ApiBaseUrl, UriKind.Absolute, out var cfgBase) && cfgBase.Scheme == Uri.UriSchemeHttps)
            {
                var s = cfgBase.ToString();
                // The trailing slash matters for relative resolution. A base path ending in /v2
                // becomes /v2/, so "plans" resolves to /v2/plans instead of replacing the v2
                // segment.
                _baseUri = new Uri(s.EndsWith('/') ? s : s + "/");
            }
        }
        return token;
    }

    public async Task<CustomerAuthResponse> LoginAsync(string email, string password)
    {
        // The email is trimmed but the password is sent exactly as typed.
        var response = await RequestAsync<CustomerAuthResponse>("auth/customer/login", HttpMethod.Post, new CustomerLoginRequest
        {
            Email = email.Trim(),
            Password = password,
            DeviceId = _session.DeviceId
        }, TokenMode.Anonymous);
        // Auth is stored only on success. A response with Success false is returned unchanged,
        // while HTTP-level failures arrive as exceptions from RequestAsync.
        if (response.Success) _session.SaveAuth(response);
        return response;
    }

    public async Task<CustomerAuthResponse> RegisterAsync(CustomerRegisterRequest body)
    {
        // Mutates the caller's request object. Null text fields become empty strings, and country
        // and currency codes are upper-cased invariantly.
        body.FirstName = (body.FirstName ?? "").Trim();
        body.LastName = (body.LastName ?? "").Trim();
        body.Email = (body.Email ?? "").Trim();
        body.PhoneNumber = (body.PhoneNumber ?? "").Trim();
        body.CountryCode = (body.CountryCode ?? "").Trim().ToUpperInvariant();
        // A blank currency becomes null, so the JSON options drop it from the body instead of
        // sending an empty string.
        body.PreferredCurrencyCode = string.IsNullOrWhiteSpace(body.PreferredCurrencyCode) ? null : body.PreferredCurrencyCode.Trim().ToUpperInvariant();
        body.DeviceId = _session.DeviceId;
        var response = await RequestAsync<CustomerAuthResponse>("auth/customer/register", HttpMethod.Post, body, TokenMode.Anonymous);
        if (response.Success) _session.SaveAuth(response);
        return response;
    }

    public async Task LogoutAsync()
    {
        // Server-side logout is best effort. retry false avoids a refresh attempt on 401, and any
        // exception is swallowed so local auth is always cleared afterwards.
        try { await RequestAsync<ApiResponseBase>("auth/logout", HttpMethod.Post, new { }, TokenMode.Customer, retry: false); }
        catch { }
        _session.ClearAuth();
    }

    public Task<ApiResponseBase> ChangePasswordAsync(string current, string next)
        => RequestAsync<ApiResponseBase>("auth/customer/change-password", HttpMethod.Post,
            new ChangePasswordRequest { CurrentPassword = current, NewPassword = next, DeviceId = _session.DeviceId },
            TokenMode.Customer);

    public async Task<RegionalContextResponse> RegionalContextAsync(string? country = null, string? locale = null)
    {
        // A blank argument falls back to the session value, and both values are escaped for the
        // query string.
        country = Uri.EscapeDataString(string.IsNullOrWhiteSpace(country) ? _session.CountryCode : country);
        locale = Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? _session.LocaleCode : locale);
        var response = await RequestAsync<RegionalContextResponse>(
            $"catalog/context?countryCode={country}&localeCode={locale}", HttpMethod.Get, null, TokenMode.Best);
        // A payload that carries any country, locale, currency or text entries counts as
        // successful even when its success flag is false.
        if (!response.Success && (response.Countries.Count > 0 || response.Locales.Count > 0 || response.Currencies.Count > 0 || response.Texts.Count > 0))
            response.Success = true;
        // Each missing effective code is filled from the session first, then from the server
        // default. For example, a blank SelectedCountryCode with session country "DE" becomes
        // "DE"; with a blank session it becomes DefaultCountryCode.
        if (string.IsNullOrWhiteSpace(response.SelectedCountryCode))
            response.SelectedCountryCode = string.IsNullOrWhiteSpace(_session.CountryCode) ? response.DefaultCountryCode : _session.CountryCode;
        if (string.IsNullOrWhiteSpace(response.EffectiveLocaleCode))
            response.EffectiveLocaleCode = string.IsNullOrWhiteSpace(_session.LocaleCode) ? response.DefaultLocaleCode : _session.LocaleCode;
        if (string.IsNullOrWhiteSpace(response.EffectiveCurrencyCode))
            response.EffectiveCurrencyCode = string.IsNullOrWhiteSpace(_session.CurrencyCode) ? response.DefaultCurrencyCode : _session.CurrencyCode;
        // Only a successful context is written back to the session. PlansAsync and other calls
        // then use these codes.
        if (response.Success)
        {
            _session.CountryCode = response.SelectedCountryCode;
            _session.LocaleCode = response.EffectiveLocaleCode;
            _session.CurrencyCode = response.EffectiveCurrencyCode;
        }
        return response;
    }

    public async Task<PlanListResponse> PlansAsync()
    {
        // Country and locale come only from the session, which RegionalContextAsync keeps up to
        // date.
        var country = Uri.EscapeDataString(_session.CountryCode);
        var locale = Uri.EscapeDataString(_session.LocaleCode);
        var response = await RequestAsync<PlanListResponse>(
            $"plans?countryCode={country}&localeCode={locale}", HttpMethod.Get, null, TokenMode.Best);
        // A non-empty plan list is treated as success regardless of the flag.
        if (!response.Success && response.Plans.Count > 0)
            response.Success = true;
        return response;
    }

    public async Task<VpnAccountResponse> VpnAccountAsync(long? serviceId = null)
    {
        // Null, zero or negative ids all mean no service. For example, 0 produces the plain
        // "vpn/account" path and no service header.
        var sid = serviceId is > 0 ? serviceId : null;
        var path = sid.HasValue ? $"vpn/account?serviceId={sid.Value}" : "vpn/account";
        var account = await RequestAsync<VpnAccountResponse>(path, HttpMethod.Get, null, TokenMode.Customer, sid);
        // inheritedSuccess is false, so the flag from the server stands and only MaxConnections is
        // raised to at least 1.
        NormalizeAccount(account, inheritedSuccess: false);

        if (account.Success)
        {
            // Selection order: the returned Id, else the requested id, else the account is cached
            // as unscoped without selecting anything. This side effect is why other code avoids
            // calling this method in loops.
            if (account.Id > 0) _session.SelectService(account.Id, account);
            else if (sid.HasValue) _session.SelectService(sid.Value, account);
            else _session.VpnAccount = account;
        }

        return account;
    }

    /// <summary>
    /// Returns every active VPN service visible to the signed-in customer.
    /// Combines vpn/account, vpn/accounts and the services referenced by invoices.
    /// </summary>
    public async Task<List<VpnAccountResponse>> VpnAccountsAsync()
    {
        // The default account and its error are kept across every fallback stage below. They
        // decide the final answer when nothing else yields usable services.
        VpnAccountResponse? canonical = null;
        Exception? canonicalError = null;

        try
        {
            // Default-service vpn/account is asked first.
            canonical = await VpnAccountAsync();
        }
        catch (Exception ex)
        {
            // The error is remembered, not thrown, so the collection and invoice sources still get
            // a chance.
            canonicalError = ex;
        }

        // If the canonical endpoint returns a usable service, never let the collection endpoint
        // overwrite it with an empty success payload. Merge additional package services only.
        if (canonical?.IsUsable == true)
        {
            // The default account goes first, so Unique keeps it over a collection entry with the
            // same positive Id.
            var directMerged = new List<VpnAccountResponse> { canonical };
            try
            {
                var directCollection = await RequestAsync<VpnAccountsResponse>(
                    "vpn/accounts", HttpMethod.Get, null, TokenMode.Customer);
                // Collection entries inherit success from the collection. Failures of this extra
                // request are ignored, and the default account is still returned.
                if (directCollection.Success || directCollection.AllAccounts.Any())
                    directMerged.AddRange(directCollection.AllAccounts.Select(x => NormalizeAccount(x, inheritedSuccess: true)));
            }
            catch { }
            return UsableUnique(directMerged);
        }

        // Reached when the default account threw or is not usable.
        VpnAccountsResponse? collection = null;
        Exception? collectionError = null;
        try
        {
            collection = await RequestAsync<VpnAccountsResponse>("vpn/accounts", HttpMethod.Get, null, TokenMode.Customer);
            if (collection.Success || collection.AllAccounts.Any())
            {
                var list = collection.AllAccounts.Select(x => NormalizeAccount(x, inheritedSuccess: true)).ToList();
                var usable = UsableUnique(list);
                if (usable.Count > 0) return usable;

                // When nothing is usable but the server says services exist, every entry is
                // returned after de-duplication, including unusable ones.
                if (collection.HasServices && list.Count > 0) return Unique(list);
            }
        }
        catch (Exception ex) { collectionError = ex; }

        try
        {
            // Third source: service ids from invoice lines. Only positive ids are kept, duplicates
            // are removed, and at most 24 are fetched, one request after another.
            var serviceIds = (await InvoicesAsync()).Invoices
                .SelectMany(x => x.Lines)
                .Where(x => x.ServiceId is > 0)
                .Select(x => x.ServiceId!.Value)
                .Distinct()
                .Take(24)
                .ToList();

            var merged = new List<VpnAccountResponse>();
            foreach (var serviceId in serviceIds)
            {
                try
                {
                    // Read directly, since VpnAccountAsync would select each service in turn.
                    var account = NormalizeAccount(await RequestAsync<VpnAccountResponse>($"vpn/account?serviceId={serviceId}", HttpMethod.Get, null, TokenMode.Customer, serviceId), inheritedSuccess: false);
                    // Only usable accounts are kept, and a failure for one service skips just that
                    // service.
                    if (account.IsUsable) merged.Add(account);
                }
                catch { }
            }
            var usable = UsableUnique(merged);
            if (usable.Count > 0) return usable;
        }
        catch { }

        // Last resort: if vpn/account works, return its service.
        if (canonical?.Success == true && (canonical.Id > 0 || canonical.ProductId > 0 || canonical.ProductPriceId is > 0))
            return new List<VpnAccountResponse> { canonical };

        // An explicitly successful but empty collection yields an empty list rather than an error.
        if (collection?.Success == true)
            return new List<VpnAccountResponse>();

        // The default account's error takes precedence over the collection's. Invoice-stage errors
        // are never surfaced.
        if (canonicalError is not null) throw canonicalError;
        if (collectionError is not null) throw collectionError;
        return new List<VpnAccountResponse>();
    }

    public async Task<VpnAccountResponse> CurrentVpnAccountAsync()
    {
        // Tries the stored selection first and accepts the result when it has no Id or the same
        // Id.
        var selected = _session.SelectedServiceId;
        if (selected > 0)
        {
            try
            {
                var account = await VpnAccountAsync(selected);
                if (account.Success && (account.Id <= 0 || account.Id == selected))
                    return account;
            }
            catch { }
            // The selected service could not be loaded; clear the selection and
            // fall back to vpn/account.
            _session.SelectService(0, null);
        }
        // Runs after a failed or mismatched selection has been cleared, or when nothing was
        // selected.
        return await VpnAccountAsync();
    }

    public async Task<PlanChangeResponse> ChangePlanAsync(Plan plan)
    {
        // Scoped to the selected service through the header. On success the selection moves to the
        // returned ServiceId and the cached account is dropped (null).
        var response = await RequestAsync<PlanChangeResponse>("subscription/change", HttpMethod.Post, new PlanChangeRequest
        {
            ProductId = plan.ProductId,
            ProductPriceId = plan.ProductPriceId
        }, TokenMode.Customer, _session.SelectedServiceId > 0 ? _session.SelectedServiceId : null);
        if (response.Success && response.ServiceId > 0) _session.SelectService(response.ServiceId, null);
        return response;
    }

    /// <summary>
    /// Uses the same service scoping as ChangePlanAsync. endOfPeriod picks one of the two
    /// cancellation type strings.
    /// </summary>
    public Task<CancellationResponse> CancelSubscriptionAsync(bool endOfPeriod = true)
        => RequestAsync<CancellationResponse>("subscription/cancel", HttpMethod.Post,
            new CancellationRequest
            {
                CancellationType = endOfPeriod ? "EndOfPeriod" : "Immediate",
                Reason = "Cancelled from SolleRia Windows app."
            }, TokenMode.Customer, _session.SelectedServiceId > 0 ? _session.SelectedServiceId : null);

    public async Task<ServerListResponse> ServersAsync(VpnAccountResponse? account = null)
    {
        // Service id precedence: the passed account's Id, then the session selection, else 0,
        // which means unscoped only.
        long sid = 0;
        if (account?.Id > 0) sid = account.Id;
        else if (_session.SelectedServiceId > 0) sid = _session.SelectedServiceId;

        if (sid > 0)
        {
            try
            {
                var scoped = await RequestAsync<ServerListResponse>("servers", HttpMethod.Get, null, TokenMode.Customer, sid);
                // A scoped list is accepted if it succeeded or has servers. Otherwise, or on any
                // exception, the unscoped request below runs.
                if (scoped.Success || scoped.Servers.Count > 0)
                {
                    if (!scoped.Success && scoped.Servers.Count > 0) scoped.Success = true;
                    return scoped;
                }
            }
            catch { }
        }

        // The unscoped request lets its exceptions propagate to the caller.
        var response = await RequestAsync<ServerListResponse>("servers", HttpMethod.Get, null, TokenMode.Customer);
        if (!response.Success && response.Servers.Count > 0) response.Success = true;
        return response;
    }

    public async Task<CertificateResponse> CertificateAsync(long serverId, long certificateId, long? serviceId = null)
    {
        // Precedence: a positive argument, then the session selection, else null, which skips the
        // scoped attempt.
        var sid = serviceId is > 0 ? serviceId : (_session.SelectedServiceId > 0 ? _session.SelectedServiceId : null);
        var path = $"servers/{serverId}/certificates/{certificateId}";
        if (sid.HasValue)
        {
            try
            {
                var scoped = await RequestAsync<CertificateResponse>(path, HttpMethod.Get, null, TokenMode.Customer, sid);
                // A scoped response counts as success if either payload field is non-blank, and it
                // is then forced to Success true.
                if (scoped.Success || !string.IsNullOrWhiteSpace(scoped.EncodedPayload) || !string.IsNullOrWhiteSpace(scoped.RawPayload))
                {
                    scoped.Success = true;
                    return scoped;
                }
            }
            catch { }
        }

        // Unscoped fallback, also run after the scoped call threw.
        var response = await RequestAsync<CertificateResponse>(path, HttpMethod.Get, null, TokenMode.Customer);
        if (!response.Success && (!string.IsNullOrWhiteSpace(response.EncodedPayload) || !string.IsNullOrWhiteSpace(response.RawPayload)))
            response.Success = true;
        return response;
    }

    public async Task<InvoicePurchasePrepareResponse> PrepareInvoiceAsync(int productPriceId, long? existingServiceId = null, bool allowStoreBillingMigration = false)
    {
        // existingServiceId goes both into the body and into the service header (only when
        // positive).
        var response = await RequestAsync<InvoicePurchasePrepareResponse>(
            "billing/invoice/prepare",
            HttpMethod.Post,
            new InvoicePurchasePrepareRequest
            {
                ProductPriceId = productPriceId,
                ExistingServiceId = existingServiceId,
                AllowStoreBillingMigration = allowStoreBillingMigration
            },
            TokenMode.Customer,
            existingServiceId);
        // A successful prepare switches the session selection to the returned service and clears
        // its cached account.
        if (response.Success && response.ServiceId > 0) _session.SelectService(response.ServiceId, null);
        return response;
    }

    /// <summary>
    /// Also used by VpnAccountsAsync to discover service ids from invoice lines.
    /// </summary>
    public Task<InvoiceListResponse> InvoicesAsync()
        => RequestAsync<InvoiceListResponse>("invoices", HttpMethod.Get, null, TokenMode.Customer);

    public Task<Invoice> InvoiceAsync(long id)
        => RequestAsync<Invoice>($"invoices/{id}", HttpMethod.Get, null, TokenMode.Customer);

    public Task<TicketDepartmentsResponse> TicketDepartmentsAsync() => RequestAsync<TicketDepartmentsResponse>("tickets/departments", HttpMethod.Get, null, TokenMode.Customer);

    public Task<TicketListResponse> TicketsAsync() => RequestAsync<TicketListResponse>("tickets", HttpMethod.Get, null, TokenMode.Customer);

    public Task<TicketResponse> TicketAsync(long id) => RequestAsync<TicketResponse>($"tickets/{id}", HttpMethod.Get, null, TokenMode.Customer);

    public Task<TicketResponse> CreateTicketAsync(int departmentId, string subject, string priority, string message)
        => RequestAsync<TicketResponse>("tickets", HttpMethod.Post, new CreateTicketRequest
        {
            DepartmentId = departmentId,
            Subject = subject,
            Priority = priority,
            Message = message
        }, TokenMode.Customer);

    public Task<TicketResponse> ReplyTicketAsync(long id, string message)
        => RequestAsync<TicketResponse>($"tickets/{id}/reply", HttpMethod.Post, new TicketReplyRequest { Message = message }, TokenMode.Customer);

    public Task<LiveChatResponse> LiveChatAsync() => RequestAsync<LiveChatResponse>("live-chat/messages", HttpMethod.Get, null, TokenMode.Customer);

    public Task<LiveChatResponse> SendLiveChatAsync(string message) => RequestAsync<LiveChatResponse>("live-chat/messages", HttpMethod.Post, new LiveChatSendRequest { Message = message, LocaleCode = _session.LocaleCode }, TokenMode.Customer);

    public Task<PaymentMethodListResponse> PaymentMethodsAsync() => RequestAsync<PaymentMethodListResponse>("payment-methods", HttpMethod.Get, null, TokenMode.Customer);

    /// <summary>
    /// The empty anonymous object serializes to "{}", so a JSON body is still sent.
    /// </summary>
    public Task<PaymentMethodActionResponse> MakeDefaultPaymentMethodAsync(long id) => RequestAsync<PaymentMethodActionResponse>($"payment-methods/{id}/default", HttpMethod.Post, new { }, TokenMode.Customer);

    public Task<PaymentMethodActionResponse> DeletePaymentMethodAsync(long id) => RequestAsync<PaymentMethodActionResponse>($"payment-methods/{id}", HttpMethod.Delete, null, TokenMode.Customer);

    public Task<LegalDocumentsResponse> LegalDocumentsAsync() => RequestAsync<LegalDocumentsResponse>("legal", HttpMethod.Get, null, TokenMode.Customer);

    /// <summary>
    /// The confirmation literal is serialized with the lower-case name exactly as written, since
    /// the options set no naming policy.
    /// </summary>
    public Task<AccountDeletionResponse> DeleteAccountAsync()
        => RequestAsync<AccountDeletionResponse>("account/delete", HttpMethod.Post, new { confirmation = "DELETE" }, TokenMode.Customer);

    /// <summary>
    /// Reads the signed-in customer's current device/connection allowance for the selected
    /// service.
    /// </summary>
    public async Task<SessionStateResponse> SessionStateAsync(long? serviceId = null)
    {
        // Uses the same service id precedence as CertificateAsync.
        var sid = serviceId is > 0 ? serviceId : (_session.SelectedServiceId > 0 ? _session.SelectedServiceId : null);
        // Disposed when the method returns. GetRawText below copies the JSON first, so
        // deserializing is independent of the document's lifetime.
        using var doc = await RequestDocumentAsync("session/state", HttpMethod.Get, null, TokenMode.Customer, sid);
        var root = doc.RootElement;
        // Typed deserialization runs first. The lines below then override fields from alternate
        // key names, because JsonElement lookups are case-sensitive and look for the exact names
        // listed.
        var response = JsonSerializer.Deserialize<SessionStateResponse>(root.GetRawText(), _json) ?? new SessionStateResponse();

        // Each lookup takes the first listed key that converts. When none is present the
        // deserialized value stays.
        response.MaxConnections = FirstInt(root, "maxConnections", "connectionLimit", "simultaneousConnectionLimit") ?? response.MaxConnections;
        // Unlike the other fields, a missing count becomes -1 rather than keeping the deserialized
        // value. This lets callers tell "unknown" from zero connections.
        response.ActiveConnections = FirstInt(root, "activeConnections", "activeConnectionCount", "connectionCount", "currentConnections") ?? -1;
        response.CanConnect = FirstBool(root, "canConnect", "connectionAllowed") ?? response.CanConnect;
        response.ConnectionLimitReached = FirstBool(root, "connectionLimitReached", "limitReached", "maxConnectionsReached") ?? response.ConnectionLimitReached;
        response.CurrentDeviceConnected = FirstBool(root, "currentDeviceConnected", "deviceConnected", "thisDeviceConnected") ?? response.CurrentDeviceConnected;
        response.ConnectionMessage = FirstString(root, "connectionMessage", "connectionLimitMessage") ?? response.ConnectionMessage;
        return response;
    }

    /// <summary>
    /// Anonymous property names go out exactly as written, in camelCase, since the options set no
    /// naming policy. The machine name is sent as the device name.
    /// </summary>
    public Task<DeviceRegistrationResponse> RegisterDeviceAsync()
        => RequestAsync<DeviceRegistrationResponse>("devices/register", HttpMethod.Post, new
        {
            deviceId = _session.DeviceId,
            platform = AppConfig.PlatformCode,
            brand = "Polling",
            model = "",
            osVersion = "",
            localeCode = _session.LocaleCode,
            appVersion = _config.Version,
            manufacturer = "Microsoft",
            deviceName = Environment.MachineName,
            authProvider = "direct",
            isSimulator = false
        }, TokenMode.Customer);

    /// <summary>
    /// Asks only for notifications after the session's last id. This method does not advance that
    /// id.
    /// </summary>
    public Task<NotificationSyncResponse> SyncNotificationsAsync()
        => RequestAsync<NotificationSyncResponse>($"notifications/sync?afterId={_session.LastNotificationId}", HttpMethod.Get, null, TokenMode.Customer);

    /// <summary>
    /// Mutates and returns the same instance so it can be used inside Select. A null input yields a
    /// fresh, unsuccessful account.
    /// </summary>
    private VpnAccountResponse NormalizeAccount(VpnAccountResponse account, bool inheritedSuccess)
    {
        if (account is null) return new VpnAccountResponse();
        if (!account.Success && inheritedSuccess) account.Success = true;
        // A zero or negative connection limit is raised to 1.
        if (account.MaxConnections < 1) account.MaxConnections = 1;
        return account;
    }

    private static List<VpnAccountResponse> UsableUnique(IEnumerable<VpnAccountResponse> x)
        => Unique(x.Where(a => a.IsUsable));

    /// <summary>
    /// Entries with Id 0 or less are all kept. For positive ids only the first occurrence is kept.
    /// Example ids [5, 0, 5, 0] give [5, 0, 0].
    /// </summary>
    private static List<VpnAccountResponse> Unique(IEnumerable<VpnAccountResponse> x)
    {
        var list = new List<VpnAccountResponse>();
        var ids = new HashSet<long>();
        foreach (var a in x.Where(a => a is not null))
        {
            if (a.Id <= 0 || ids.Add(a.Id)) list.Add(a);
        }
        return list;
    }

    /// <summary>
    /// A root that deserializes to null (JSON null) yields a default-constructed T. A shape
    /// mismatch becomes InvalidOperationException with the deserializer error as inner exception.
    /// </summary>
    private async Task<T> RequestAsync<T>(string path, HttpMethod method, object? body, TokenMode mode,
        long? serviceId = null, bool retry = true)
    {
        using var doc = await RequestDocumentAsync(path, method, body, mode, serviceId, retry);
        try
        {
            return JsonSerializer.Deserialize<T>(doc.RootElement.GetRawText(), _json) ?? Activator.CreateInstance<T>()!;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The service returned an unreadable response.", ex);
        }
    }
    /// <summary>
    /// Tries each candidate URL in turn. Any failure status, empty body or exception moves on to
    /// the next candidate, and an empty array means no candidate produced bytes.
    /// </summary>
    public async Task<byte[]> DownloadImageAsync(string urlOrPath)
    {
        var raw = (urlOrPath ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw)) return [];

        foreach (var target in MediaCandidates(raw))
        {
            // Scheme and host are both compared, so an http URL on the API's host is not treated
            // as the same host when the API uses https.
            var sameApiHost = string.Equals(target.Scheme, _baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, _baseUri.Host, StringComparison.OrdinalIgnoreCase);
            // The second attempt is reached only through continue after a successful 401 recovery.
            // Every other outcome breaks out to the next candidate.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, target);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));
                    req.Headers.TryAddWithoutValidation("User-Agent", "SolleRia-Windows/" + _config.Version);

                    // The bearer token is attached only when the image lives on the API host under
                    // its scheme, so tokens never go to third-party image hosts or over plain http
                    // from an https API.
                    if (sameApiHost)
                    {
                        var bearer = Bearer(TokenMode.Best);
                        if (!string.IsNullOrWhiteSpace(bearer))
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    }

                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                    // Recovery is chosen by sign-in state rather than token mode: a customer
                    // refresh when signed in, otherwise a new anonymous bootstrap.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized && sameApiHost && attempt == 0)
                    {
                        var recovered = _session.IsAuthenticated
                            ? await RecoverCustomerAsync()
                            : await RecoverAnonymousAsync();
                        if (recovered) continue;
                    }

                    if (!resp.IsSuccessStatusCode) break;

                    var bytes = await resp.Content.ReadAsByteArrayAsync();
                    if (bytes.Length > 0) return bytes;
                    break;
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        return [];
    }

    /// <summary>
    /// Only http and https URIs are collected, and duplicates are skipped by case-insensitive
    /// absolute URI comparison.
    /// </summary>
    private IEnumerable<Uri> MediaCandidates(string raw)
    {
        var result = new List<Uri>();
        void add(Uri? uri)
        {
            if (uri is null || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
            if (!result.Any(x => Uri.Compare(x, uri, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0))
                result.Add(uri);
        }

        // A protocol-relative value such as "//host/x" is tried over https only.
        if (raw.StartsWith("//", StringComparison.Ordinal))
        {
            if (Uri.TryCreate("https:" + raw, UriKind.Absolute, out var protoRelative)) add(protoRelative);
        }
        else if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute))
        {
            add(absolute);
            // An http URL is also tried over https.
            if (absolute.Scheme == Uri.UriSchemeHttp && Uri.TryCreate("https://" + absolute.Authority + absolute.PathAndQuery, UriKind.Absolute, out var upgraded))
                add(upgraded);
        }
        else
        {
            // A relative value is resolved twice: against the base path, and against the host
            // root. With base path /api/v1/, "img/a.png" gives /api/v1/img/a.png and /img/a.png,
            // while "/img/a.png" gives /img/a.png twice and is kept once.
            if (Uri.TryCreate(_baseUri, raw, out var apiRelative)) add(apiRelative);
            if (Uri.TryCreate(new Uri(_baseUri.GetLeftPart(UriPartial.Authority) + "/"), raw.TrimStart('/'), out var rootRelative)) add(rootRelative);
        }
        return result;
    }

    /// <summary>
    /// Performs one HTTP request and returns its successfully-parsed JSON document. The caller
    /// owns disposal. HTTP and business-level API errors are thrown as InvalidOperationException.
    /// </summary>
    private async Task<JsonDocument> RequestDocumentAsync(string path, HttpMethod method, object? body, TokenMode mode,
        long? serviceId = null, bool retry = true)
    {
        // A fresh id for each attempt, including the one retry. Its first 12 characters are shown
        // in error messages as a reference.
        var requestId = Guid.NewGuid().ToString("D");
        // Resolved against the current base, so a base replaced by BootstrapAsync applies to every
        // later call.
        using var req = new HttpRequestMessage(method, new Uri(_baseUri, path));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.TryAddWithoutValidation("User-Agent", "SolleRia-Windows/" + _config.Version);
        req.Headers.TryAddWithoutValidation("X-SolleRia-Request-Id", requestId);
        // The service header is sent only for positive ids.
        if (serviceId is > 0) req.Headers.TryAddWithoutValidation("X-SolleRia-Service-Id", serviceId.Value.ToString());
        var bearer = Bearer(mode);
        if (!string.IsNullOrWhiteSpace(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // A null body sends no content, which is the case for GET and DELETE calls here.
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body, _json), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        // Transport failures, including timeouts, are rethrown as InvalidOperationException
        // carrying the original message.
        try { resp = await _http.SendAsync(req); }
        catch (Exception ex) { throw new InvalidOperationException(ex.Message, ex); }

        using (resp)
        {
        var text = await resp.Content.ReadAsStringAsync();
        JsonDocument doc;
        try
        {
            // An empty or whitespace body is parsed as "{}", so an empty successful response
            // deserializes to a default object.
            doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
        catch
        {
            // When the body isn't JSON, a failed status is reported by its code and a successful
            // status as unreadable.
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Request failed (HTTP {(int)resp.StatusCode}).");
            throw new InvalidOperationException("The service returned an unreadable response.");
        }

        // Customer mode refreshes. Anonymous mode, or Best while signed out, re-bootstraps. None,
        // or Best while signed in, does not recover. The recursive call passes retry false, so
        // there is at most one retry, and it builds a new request message.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && retry)
        {
            var recovered = mode == TokenMode.Customer
                ? await RecoverCustomerAsync()
                : mode == TokenMode.Anonymous || (mode == TokenMode.Best && !_session.IsAuthenticated)
                    ? await RecoverAnonymousAsync()
                    : false;
            // The old document is disposed before the retry. The outer response is still disposed
            // by its using block.
            if (recovered) { doc.Dispose(); return await RequestDocumentAsync(path, method, body, mode, serviceId, false); }
        }
        if (!resp.IsSuccessStatusCode)
        {
            // The message comes from the body's message, detail or title. For example, a 404 with
            // none of these becomes "Request failed (HTTP 404). (Ref: ...)", with the 12-character
            // id appended.
            var message = ExtractMessage(doc.RootElement, $"Request failed (HTTP {(int)resp.StatusCode}).");
            doc.Dispose();
            throw new InvalidOperationException(message + " (Ref: " + Short(requestId) + ")");
        }
        // The document was parsed from a string, so it stays valid after the response is disposed.
        // The caller must dispose it.
        return doc;
        } // end using HttpResponseMessage
    }

    private async Task<bool> RecoverCustomerAsync()
    {
        // SemaphoreSlim isn't reentrant. The refresh call below uses retry false, so a 401 on
        // refresh cannot call back into this method and wait on the lock it already holds.
        await _refreshLock.WaitAsync();
        try
        {
            // Without a refresh token the session is signed out at once.
            if (string.IsNullOrWhiteSpace(_session.RefreshToken)) { _session.ClearAuth(); return false; }
            try
            {
                var next = await RequestAsync<RefreshResponse>("auth/refresh", HttpMethod.Post,
                    new RefreshRequest { RefreshToken = _session.RefreshToken, DeviceId = _session.DeviceId }, TokenMode.Customer, retry: false);
                // On success the new tokens are stored, and the caller retries with them.
                if (next.Success) { _session.SaveRefresh(next); return true; }
            }
            catch { }
            // Any failed or unsuccessful refresh signs the session out, so later Customer calls go
            // without a usable token.
            _session.ClearAuth();
            return false;
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Not serialized by the lock. Success requires both a successful bootstrap and a non-blank
    /// anonymous token, and the bootstrap may also switch the base URI.
    /// </summary>
    private async Task<bool> RecoverAnonymousAsync()
    {
        try
        {
            var next = await BootstrapAsync();
            return next.Success && !string.IsNullOrWhiteSpace(_session.AnonymousToken);
        }
        catch { return false; }
    }

    private enum TokenMode { None, Anonymous, Customer, Best }
    /// <summary>
    /// None maps to an empty string, which leaves the Authorization header unset. Best prefers the
    /// customer token whenever the session is authenticated.
    /// </summary>
    private string Bearer(TokenMode m) => m switch
    {
        TokenMode.Anonymous => _session.AnonymousToken,
        TokenMode.Customer => _session.AccessToken,
        TokenMode.Best => _session.IsAuthenticated ? _session.AccessToken : _session.AnonymousToken,
        _ => ""
    };

    /// <summary>
    /// Checks message, detail and title in that order. The first non-blank string is passed through
    /// LocalizationService.PublicText.
    /// </summary>
    private static string ExtractMessage(JsonElement root, string fallback)
    {
        foreach (var name in new[] { "message", "detail", "title" })
        {
            if (root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
                return LocalizationService.PublicText(p.GetString());
        }
        return fallback;
    }

    /// <summary>
    /// Returns the first 12 characters upper-cased. For a "D"-format GUID that is eight hex digits,
    /// a hyphen and three more.
    /// </summary>
    private static string Short(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s![..Math.Min(12, s.Length)].ToUpperInvariant();
    private static string Shape(JsonElement root) => root.ValueKind == JsonValueKind.Object ? "keys=[" + string.Join(',', root.EnumerateObject().Select(x => x.Name).OrderBy(x => x)) + "]" : root.ValueKind == JsonValueKind.Array ? $"array[count={root.GetArrayLength()}]" : root.ValueKind.ToString();

    /// <summary>
    /// Keys are tried in order. A key whose value doesn't convert is skipped rather than ending the
    /// search. For example, {"connectionLimit":"3"} yields 3, and a fractional or out-of-range
    /// number falls through to the next key.
    /// </summary>
    private static int? FirstInt(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var p)) continue;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i)) return i;
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out i)) return i;
        }
        return null;
    }

    /// <summary>
    /// Numbers count as true when non-zero, so 2 gives true. Strings are trimmed and lower-cased
    /// before matching, so " Enabled " gives true. Unrecognized strings and nulls fall through to
    /// the next key.
    /// </summary>
    private static bool? FirstBool(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var p)) continue;
            if (p.ValueKind == JsonValueKind.True) return true;
            if (p.ValueKind == JsonValueKind.False) return false;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)) return n != 0;
            if (p.ValueKind == JsonValueKind.String)
            {
                var v = (p.GetString() ?? "").Trim().ToLowerInvariant();
                if (new[] { "true", "yes", "1", "active", "enabled", "allowed" }.Contains(v)) return true;
                if (new[] { "false", "no", "0", "inactive", "disabled", "blocked", "denied" }.Contains(v)) return false;
            }
        }
        return null;
    }

    /// <summary>
    /// Numbers and booleans are returned as text, and a JSON null is skipped in favour of the next
    /// key.
    /// </summary>
    private static string? FirstString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var p)) continue;
            if (p.ValueKind == JsonValueKind.String) return p.GetString();
            if (p.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return p.ToString();
        }
        return null;
    }
}
