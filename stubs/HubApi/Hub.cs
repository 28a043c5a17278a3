// Stand-in for the VPN hub that SolleRia talks to: an in-memory hub for local runs and the tests,
// not the real service. Billing takes no payments; only a test's call to MarkInvoicePaid settles
// an invoice.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;

namespace SolleRia.Windows.HubApi;

public sealed class HubException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed record AppTokenBody(string? AppKey);
public sealed record LoginBody(string? Email, string? Password);
public sealed record RegisterBody(string? FirstName, string? LastName, string? Email, string? Password, string? CountryCode);
public sealed record RefreshBody(string? RefreshToken);
public sealed record PasswordBody(string? CurrentPassword, string? NewPassword);
public sealed record PlanChangeBody(int ProductPriceId);
public sealed record CancelBody(string? CancellationType);
public sealed record PrepareBody(int ProductPriceId, long? ExistingServiceId);
public sealed record TicketBody(int DepartmentId, string? Subject, string? Priority, string? Message);
public sealed record MessageBody(string? Message);
public sealed record DeleteBody(string? Confirmation);
public sealed record DeviceBody(string? DeviceId);

public sealed class Hub(string appKey)
{
    public const string DefaultAppKey = "solleria-dev-key";

    // Every request runs alone; the tests' own calls take the same gate.
    internal readonly SemaphoreSlim Gate = new(1, 1);

    private readonly string _caPem = CreateCaPem();
    private long _nextId = 100;
    private readonly Dictionary<string, Token> _tokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly List<Customer> _customers = new();
    private readonly List<Service> _services = new();
    private readonly List<Invoice> _invoices = new();
    private readonly List<PaymentMethod> _paymentMethods = new();
    private readonly List<Ticket> _tickets = new();
    private readonly Dictionary<long, Chat> _chats = new();
    private readonly Dictionary<(long, string), long> _devices = new();
    private readonly List<Notification> _notifications = new();

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;
    private static string Stamp(DateTimeOffset at) => at.ToString("O");
    private long NextId() => ++_nextId;

    // ---- Test-only controls (no HTTP route) ----

    /// <summary>
    /// Settles an invoice as if the card was charged: its services become active with VPN
    /// credentials, the card is saved and the customer is told to reload.
    /// </summary>
    public void MarkInvoicePaid(long invoiceId, string cardBrand = "Visa", string cardLast4 = "4242")
    {
        Gate.Wait();
        try
        {
            var invoice = _invoices.FirstOrDefault(x => x.Id == invoiceId) ?? throw new HubException(404, "Invoice not found.");
            if (invoice.Status == "Paid") return;
            invoice.Status = "Paid";
            invoice.BalanceDue = 0;
            invoice.PaidAtUtc = Stamp(Now);
            foreach (var line in invoice.Lines)
            {
                var service = _services.First(x => x.Id == line.ServiceId);
                service.Plan = line.Plan;
                service.Status = "Active";
                service.CancellationType = "";
                service.NextDueAtUtc = Stamp(Now.AddMonths(line.Plan.Months));
                if (service.Username == "") service.Username = $"sr{service.Id:D6}";
                if (service.Password == "") service.Password = Secret()[..16];
            }
            _paymentMethods.Add(new PaymentMethod
            {
                Id = NextId(), CustomerId = invoice.CustomerId, CardBrand = cardBrand, CardLast4 = cardLast4,
                ExpiryMonth = 12, ExpiryYear = Now.Year + 3,
                IsDefault = !_paymentMethods.Any(x => x.CustomerId == invoice.CustomerId)
            });
            Notify(invoice.CustomerId, "Payment received", $"Invoice {invoice.InvoiceNumber} is paid and your SolleRia plan is active.", "reload");
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Lets every customer access token run out, so the next call needs auth/refresh.
    /// </summary>
    public void ExpireAccessTokens()
    {
        Gate.Wait();
        try { foreach (var token in _tokens.Values.Where(x => x.CustomerId > 0)) token.ExpiresAt = Now.AddSeconds(-1); }
        finally { Gate.Release(); }
    }

    // ---- Authentication ----

    public object AppToken(AppTokenBody b, HttpContext c)
    {
        if (!string.Equals(b.AppKey, appKey, StringComparison.Ordinal))
            throw new HubException(403, "This app key is not registered with the hub.");
        var token = NewToken(0, TimeSpan.FromDays(1));
        return new
        {
            success = true, accessToken = token, appKey, appName = "SolleRia", platformCode = "windows",
            apiBaseUrl = $"{c.Request.Scheme}://{c.Request.Host}/api/vpn/v1/", expiresAtUtc = Stamp(_tokens[token].ExpiresAt)
        };
    }

    public object Login(LoginBody b, HttpContext c)
    {
        RequireToken(c);
        var customer = _customers.FirstOrDefault(x => x.Email.Equals((b.Email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (customer is null || customer.Password != b.Password)
            throw new HubException(400, "The email or password is incorrect.");
        return IssueCustomerTokens(customer);
    }

    public object Register(RegisterBody b, HttpContext c)
    {
        RequireToken(c);
        var email = (b.Email ?? "").Trim();
        if (string.IsNullOrWhiteSpace(b.FirstName) || string.IsNullOrWhiteSpace(b.LastName) || !email.Contains('@'))
            throw new HubException(400, "First name, last name and a valid email are required.");
        RequirePassword(b.Password);
        if (!Seed.Countries.Any(x => x.Code == b.CountryCode)) throw new HubException(400, "Choose a country.");
        if (_customers.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            throw new HubException(409, "An account with this email already exists.");
        var customer = new Customer { Id = NextId(), Email = email, Password = b.Password! };
        _customers.Add(customer);
        return IssueCustomerTokens(customer);
    }

    /// <summary>
    /// Takes the refresh token alone, since the access token sent with it has usually run out.
    /// The used pair is revoked.
    /// </summary>
    public object Refresh(RefreshBody b)
    {
        if (b.RefreshToken is null || !_refreshTokens.Remove(b.RefreshToken, out var access) || !_tokens.Remove(access, out var old))
            throw new HubException(401, "Your session has ended. Please sign in again.");
        return IssueCustomerTokens(_customers.First(x => x.Id == old.CustomerId));
    }

    public object Logout(HttpContext c)
    {
        CustomerOf(c);
        var access = BearerOf(c);
        _tokens.Remove(access);
        foreach (var refresh in _refreshTokens.Where(x => x.Value == access).Select(x => x.Key).ToList()) _refreshTokens.Remove(refresh);
        return new { success = true, message = "Signed out." };
    }

    public object ChangePassword(PasswordBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        if (customer.Password != b.CurrentPassword) throw new HubException(400, "The current password is incorrect.");
        RequirePassword(b.NewPassword);
        customer.Password = b.NewPassword!;
        return new { success = true, message = "Your password was changed." };
    }

    public object DeleteAccount(DeleteBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        if (b.Confirmation != "DELETE") throw new HubException(400, "Confirm the deletion with DELETE.");
        _customers.Remove(customer);
        foreach (var token in _tokens.Where(x => x.Value.CustomerId == customer.Id).Select(x => x.Key).ToList()) _tokens.Remove(token);
        foreach (var service in _services.Where(x => x.CustomerId == customer.Id)) service.Status = "Terminated";
        return new { success = true, deletedAtUtc = Stamp(Now) };
    }

    // ---- Catalog ----

    public object Context(HttpContext c, string? countryCode, string? localeCode)
    {
        RequireToken(c);
        var country = Seed.Countries.FirstOrDefault(x => x.Code.Equals(countryCode, StringComparison.OrdinalIgnoreCase)) ?? Seed.Countries.First(x => x.Code == Seed.DefaultCountry);
        var locale = Seed.Locales.FirstOrDefault(x => x.Code.Equals(localeCode, StringComparison.OrdinalIgnoreCase)) ?? Seed.Locales.First(x => x.Code == Seed.DefaultLocale);
        return new
        {
            success = true, selectedCountryCode = country.Code, effectiveLocaleCode = locale.Code, effectiveCurrencyCode = country.DefaultCurrencyCode,
            defaultCountryCode = Seed.DefaultCountry, defaultLocaleCode = Seed.DefaultLocale, defaultCurrencyCode = Seed.PlanCurrency,
            registrationEnabled = true, countries = Seed.Countries, locales = Seed.Locales, currencies = Seed.Currencies, texts = Seed.Texts[locale.Code]
        };
    }

    public object Plans(HttpContext c, string? countryCode, string? localeCode)
    {
        RequireToken(c);
        return new { success = true, selectedCountryCode = countryCode ?? Seed.DefaultCountry, effectiveLocaleCode = localeCode ?? Seed.DefaultLocale, effectiveCurrencyCode = Seed.PlanCurrency, plans = Seed.Plans.Select(PlanJson) };
    }

    public object Servers(HttpContext c)
    {
        CustomerOf(c);
        return new { success = true, servers = Seed.Servers.Select(ServerJson) };
    }

    /// <summary>
    /// The OpenVPN profile of a server, for a customer whose chosen service is active.
    /// </summary>
    public object Certificate(HttpContext c, long serverId, long certificateId)
    {
        var service = ServiceOf(c, CustomerOf(c));
        var server = Seed.Servers.FirstOrDefault(x => x.Id == serverId && CertificateId(x) == certificateId) ?? throw new HubException(404, "This server profile was not found.");
        if (service?.Status != "Active") throw new HubException(403, "An active VPN service is needed to download server profiles.");
        var bytes = Encoding.UTF8.GetBytes(Profile(server));
        return new
        {
            success = true, fileName = server.Name + ".ovpn", contentType = "application/x-openvpn-profile",
            base64Content = Convert.ToBase64String(bytes), sha256 = Convert.ToHexString(SHA256.HashData(bytes))
        };
    }

    // ---- VPN services ----

    public object Account(HttpContext c)
        => ServiceOf(c, CustomerOf(c)) is { } service ? AccountJson(service) : throw new HubException(404, "No VPN service was found for this account.");

    public object Accounts(HttpContext c)
    {
        var customer = CustomerOf(c);
        var mine = _services.Where(x => x.CustomerId == customer.Id).ToList();
        return new { success = true, hasServices = mine.Count > 0, accounts = mine.Select(AccountJson) };
    }

    public object ChangePlan(PlanChangeBody b, HttpContext c)
    {
        var service = ActiveService(c);
        service.Plan = PlanOf(b.ProductPriceId);
        return new { success = true, serviceId = service.Id, message = $"Your plan is now {service.Plan.Name}." };
    }

    /// <summary>
    /// EndOfPeriod keeps the service until its due date; Immediate ends it now.
    /// </summary>
    public object Cancel(CancelBody b, HttpContext c)
    {
        var service = ActiveService(c);
        var immediate = string.Equals(b.CancellationType, "Immediate", StringComparison.OrdinalIgnoreCase);
        service.CancellationType = immediate ? "Immediate" : "EndOfPeriod";
        if (immediate) service.Status = "Cancelled";
        Notify(service.CustomerId, "Subscription cancelled", immediate ? "Your SolleRia plan has ended." : $"Your SolleRia plan ends on {service.NextDueAtUtc}.", "reload");
        return new
        {
            success = true, serviceId = service.Id, requestId = NextId(), status = service.Status, cancellationType = service.CancellationType,
            effectiveAtUtc = immediate ? Stamp(Now) : service.NextDueAtUtc
        };
    }

    public object SessionState(HttpContext c)
    {
        var service = ServiceOf(c, CustomerOf(c));
        var status = service?.Status ?? "";
        return new
        {
            success = true, mustRelogin = false, accessState = service is null ? "Active" : status, serviceStatus = status,
            entitlementEndsAtUtc = service?.NextDueAtUtc ?? "", maxConnections = service?.Plan.MaxConnections ?? 0,
            activeConnections = 0, canConnect = status == "Active", connectionLimitReached = false, currentDeviceConnected = false
        };
    }

    public object RegisterDevice(DeviceBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        var key = (customer.Id, b.DeviceId ?? "");
        if (!_devices.TryGetValue(key, out var id)) _devices[key] = id = NextId();
        return new { success = true, deviceRegistrationId = id };
    }

    public object SyncNotifications(HttpContext c, long afterId)
    {
        var customer = CustomerOf(c);
        var list = _notifications.Where(x => x.CustomerId == customer.Id && x.Id > afterId).ToList();
        return new { success = true, lastNotificationId = list.Count > 0 ? list.Max(x => x.Id) : afterId, accessState = "Active", notifications = list };
    }

    // ---- Billing ----

    /// <summary>
    /// Orders a plan: a new pending service, or the given service of the customer for a change,
    /// with an unpaid invoice that only MarkInvoicePaid settles.
    /// </summary>
    public object PrepareInvoice(PrepareBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        var plan = PlanOf(b.ProductPriceId);
        var service = b.ExistingServiceId is > 0
            ? _services.FirstOrDefault(x => x.Id == b.ExistingServiceId && x.CustomerId == customer.Id) ?? throw new HubException(404, "This VPN service was not found.")
            : null;
        if (service is null)
        {
            service = new Service { Id = NextId(), CustomerId = customer.Id, Plan = plan, Status = "Pending" };
            _services.Add(service);
        }
        var invoice = new Invoice
        {
            Id = NextId(), CustomerId = customer.Id, Status = "Unpaid", Total = plan.RecurringAmount, BalanceDue = plan.RecurringAmount,
            IssuedAtUtc = Stamp(Now), DueAtUtc = Stamp(Now.AddDays(7)),
            Lines = [new InvoiceLine { Id = NextId(), ServiceId = service.Id, Plan = plan, Description = $"SolleRia {plan.Name} ({plan.BillingCycle})", Quantity = 1, UnitAmount = plan.RecurringAmount, LineTotal = plan.RecurringAmount }]
        };
        invoice.InvoiceNumber = $"INV-{invoice.Id:D6}";
        invoice.PaymentUrl = $"{c.Request.Scheme}://{c.Request.Host}/pay/{invoice.Id}";
        _invoices.Add(invoice);
        return new
        {
            success = true, customerId = customer.Id, serviceId = service.Id, invoiceId = invoice.Id, invoiceNumber = invoice.InvoiceNumber,
            productId = plan.ProductId, productPriceId = plan.ProductPriceId, invoiceTotal = invoice.Total, currencyCode = invoice.CurrencyCode,
            paymentUrl = invoice.PaymentUrl, paymentUrlExpiresAtUtc = invoice.DueAtUtc
        };
    }

    public object Invoices(HttpContext c)
    {
        var customer = CustomerOf(c);
        return new { success = true, invoices = _invoices.Where(x => x.CustomerId == customer.Id).OrderByDescending(x => x.Id) };
    }

    public object InvoiceDetail(HttpContext c, long id)
    {
        var customer = CustomerOf(c);
        return _invoices.FirstOrDefault(x => x.Id == id && x.CustomerId == customer.Id) ?? throw new HubException(404, "Invoice not found.");
    }

    /// <summary>
    /// The page a payment URL opens; the stand-in takes no payments, so the invoice stays unpaid.
    /// </summary>
    public string PaymentPage(long id)
        => $"<html><body><h1>SolleRia invoice {id}</h1><p>This hub stand-in takes no payments; the invoice stays unpaid.</p></body></html>";

    public object PaymentMethods(HttpContext c)
    {
        var customer = CustomerOf(c);
        return new { success = true, paymentMethods = _paymentMethods.Where(x => x.CustomerId == customer.Id) };
    }

    public object MakeDefaultPaymentMethod(HttpContext c, long id)
    {
        var method = PaymentMethodOf(c, id);
        foreach (var other in _paymentMethods.Where(x => x.CustomerId == method.CustomerId)) other.IsDefault = other == method;
        return new { success = true, message = "Default payment method changed." };
    }

    /// <summary>
    /// Removing the default card makes the next one the default.
    /// </summary>
    public object DeletePaymentMethod(HttpContext c, long id)
    {
        var method = PaymentMethodOf(c, id);
        _paymentMethods.Remove(method);
        if (method.IsDefault && _paymentMethods.FirstOrDefault(x => x.CustomerId == method.CustomerId) is { } next) next.IsDefault = true;
        return new { success = true, message = "Payment method deleted." };
    }

    // ---- Support ----

    public object Departments(HttpContext c)
    {
        CustomerOf(c);
        return new { success = true, departments = Seed.Departments };
    }

    public object Tickets(HttpContext c)
    {
        var customer = CustomerOf(c);
        return new { success = true, tickets = _tickets.Where(x => x.CustomerId == customer.Id).OrderByDescending(x => x.Id) };
    }

    public object CreateTicket(TicketBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        var department = Seed.Departments.FirstOrDefault(x => x.Id == b.DepartmentId) ?? throw new HubException(400, "Choose a department.");
        if (string.IsNullOrWhiteSpace(b.Subject) || string.IsNullOrWhiteSpace(b.Message)) throw new HubException(400, "A subject and a message are required.");
        var ticket = new Ticket
        {
            Id = NextId(), CustomerId = customer.Id, DepartmentId = department.Id, DepartmentName = department.Name, Subject = b.Subject.Trim(),
            Status = "Open", Priority = string.IsNullOrWhiteSpace(b.Priority) ? "Medium" : b.Priority, OpenedAtUtc = Stamp(Now)
        };
        ticket.TicketNumber = $"TKT-{ticket.Id:D6}";
        AddTicketMessage(ticket, b.Message);
        _tickets.Add(ticket);
        return new { success = true, ticket };
    }

    public object TicketDetail(HttpContext c, long id) => new { success = true, ticket = TicketOf(c, id) };

    public object ReplyTicket(MessageBody b, HttpContext c, long id)
    {
        var ticket = TicketOf(c, id);
        if (string.IsNullOrWhiteSpace(b.Message)) throw new HubException(400, "A message is required.");
        AddTicketMessage(ticket, b.Message);
        ticket.Status = "Customer-Reply";
        return new { success = true, ticket };
    }

    public object LiveChat(HttpContext c)
    {
        var customer = CustomerOf(c);
        return _chats.TryGetValue(customer.Id, out var chat)
            ? new { success = true, conversationId = (long?)chat.Id, status = "Open", messages = chat.Messages }
            : new { success = true, conversationId = (long?)null, status = "", messages = new List<ChatMessage>() };
    }

    /// <summary>
    /// The first message opens the customer's conversation.
    /// </summary>
    public object SendLiveChat(MessageBody b, HttpContext c)
    {
        var customer = CustomerOf(c);
        if (string.IsNullOrWhiteSpace(b.Message)) throw new HubException(400, "A message is required.");
        if (!_chats.TryGetValue(customer.Id, out var chat)) _chats[customer.Id] = chat = new Chat { Id = NextId() };
        chat.Messages.Add(new ChatMessage { SenderType = "Customer", Body = b.Message.Trim(), CreatedAtUtc = Stamp(Now) });
        return LiveChat(c);
    }

    public object Legal(HttpContext c)
    {
        CustomerOf(c);
        return new { success = true, documents = Seed.LegalDocuments };
    }

    // ---- Helpers ----

    private static string BearerOf(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    private Token? TokenOf(HttpContext c) => _tokens.TryGetValue(BearerOf(c), out var token) && token.ExpiresAt > Now ? token : null;

    private void RequireToken(HttpContext c)
    {
        if (TokenOf(c) is null) throw new HubException(401, "The access token is missing or has expired.");
    }

    private Customer CustomerOf(HttpContext c)
        => TokenOf(c) is { CustomerId: > 0 } token ? _customers.First(x => x.Id == token.CustomerId) : throw new HubException(401, "Please sign in to continue.");

    /// <summary>
    /// The service named by the X-SolleRia-Service-Id header or the serviceId query; without one,
    /// the newest active service, else the newest of any state.
    /// </summary>
    private Service? ServiceOf(HttpContext c, Customer customer)
    {
        var raw = c.Request.Headers["X-SolleRia-Service-Id"].ToString();
        if (raw == "") raw = c.Request.Query["serviceId"].ToString();
        var mine = _services.Where(x => x.CustomerId == customer.Id).ToList();
        if (long.TryParse(raw, out var id)) return mine.FirstOrDefault(x => x.Id == id) ?? throw new HubException(404, "This VPN service was not found.");
        return mine.LastOrDefault(x => x.Status == "Active") ?? mine.LastOrDefault();
    }

    private Service ActiveService(HttpContext c)
        => ServiceOf(c, CustomerOf(c)) is { Status: "Active" } service ? service : throw new HubException(409, "This needs an active VPN service.");

    private static Seed.Plan PlanOf(int productPriceId)
        => Seed.Plans.FirstOrDefault(x => x.ProductPriceId == productPriceId) ?? throw new HubException(400, "This plan is not offered.");

    private PaymentMethod PaymentMethodOf(HttpContext c, long id)
    {
        var customer = CustomerOf(c);
        return _paymentMethods.FirstOrDefault(x => x.Id == id && x.CustomerId == customer.Id) ?? throw new HubException(404, "Payment method not found.");
    }

    private Ticket TicketOf(HttpContext c, long id)
    {
        var customer = CustomerOf(c);
        return _tickets.FirstOrDefault(x => x.Id == id && x.CustomerId == customer.Id) ?? throw new HubException(404, "Ticket not found.");
    }

    private void AddTicketMessage(Ticket ticket, string message)
    {
        ticket.Messages.Add(new TicketMessage { Id = NextId(), SenderType = "Customer", MessageBody = message.Trim(), CreatedAtUtc = Stamp(Now) });
        ticket.LastUpdatedAtUtc = Stamp(Now);
    }

    private static void RequirePassword(string? password)
    {
        if ((password ?? "").Length < 8) throw new HubException(400, "The password needs at least 8 characters.");
    }

    private void Notify(long customerId, string title, string body, string command)
        => _notifications.Add(new Notification { Id = NextId(), CustomerId = customerId, Title = title, Body = body, RuntimeCommand = command, ExpiresAtUtc = Stamp(Now.AddDays(7)) });

    private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private string NewToken(long customerId, TimeSpan lifetime)
    {
        var value = Secret();
        _tokens[value] = new Token { CustomerId = customerId, ExpiresAt = Now + lifetime };
        return value;
    }

    private object IssueCustomerTokens(Customer customer)
    {
        var access = NewToken(customer.Id, TimeSpan.FromHours(1));
        var refresh = Secret();
        _refreshTokens[refresh] = access;
        return new
        {
            success = true, accessToken = access, refreshToken = refresh, accessTokenExpiresAtUtc = Stamp(_tokens[access].ExpiresAt),
            refreshTokenExpiresAtUtc = Stamp(Now.AddDays(30)), customerId = customer.Id, email = customer.Email, emailVerified = true
        };
    }

    private static object PlanJson(Seed.Plan p) => new
    {
        p.ProductId, p.ProductPriceId, p.Name, p.Description, p.BillingCycle, p.MaxConnections, p.RecurringAmount,
        dueToday = p.RecurringAmount, currencyCode = Seed.PlanCurrency, serverAccessMode = "All"
    };

    /// <summary>
    /// Credentials are handed out only while the service is active.
    /// </summary>
    private static object AccountJson(Service s) => new
    {
        success = true, selfHostedServiceId = s.Id, productId = s.Plan.ProductId, productPriceId = s.Plan.ProductPriceId,
        productName = s.Plan.Name, billingCycle = s.Plan.BillingCycle, currencyCode = Seed.PlanCurrency, recurringAmount = s.Plan.RecurringAmount,
        maxConnections = s.Plan.MaxConnections, status = s.Status, accessState = s.Status, billingProvider = "Web", serverAccessMode = "All",
        username = s.Status == "Active" ? s.Username : "", password = s.Status == "Active" ? s.Password : "",
        cancellationPending = s.CancellationType != "", cancellationType = s.CancellationType, nextDueAtUtc = s.NextDueAtUtc
    };

    private static long CertificateId(Seed.Server s) => s.Id * 10 + 1;

    private static object ServerJson(Seed.Server s) => new
    {
        s.Id, s.Name, s.CountryCode, s.CountryName, s.City, s.IpAddress, isActive = true,
        countryIconUrl = $"media/flags/{s.CountryCode.ToLowerInvariant()}.png",
        certificates = new[] { new { id = CertificateId(s), name = "OpenVPN UDP", protocol = "OpenVPN", platform = "All", downloadFileName = s.Name + ".ovpn" } }
    };

    private string Profile(Seed.Server s)
        => $"client\ndev tun\nproto udp\nremote {s.IpAddress} 1194\nresolv-retry infinite\nnobind\nremote-cert-tls server\nauth-user-pass\nverb 3\n<ca>\n{_caPem}\n</ca>\n";

    /// <summary>
    /// A self-signed CA made at start, so every profile carries a real certificate.
    /// </summary>
    private static string CreateCaPem()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SolleRia hub stand-in CA", key, HashAlgorithmName.SHA256);
        using var ca = request.CreateSelfSigned(Now.AddDays(-1), Now.AddYears(5));
        return ca.ExportCertificatePem();
    }

    private sealed class Token
    {
        // 0 for an anonymous app token.
        public long CustomerId { get; init; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    private sealed class Customer
    {
        public long Id { get; init; }
        public string Email { get; init; } = "";
        public string Password { get; set; } = "";
    }

    private sealed class Service
    {
        public long Id { get; init; }
        public long CustomerId { get; init; }
        public Seed.Plan Plan { get; set; } = Seed.Plans[0];
        public string Status { get; set; } = "Pending";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string CancellationType { get; set; } = "";
        public string NextDueAtUtc { get; set; } = "";
    }

    private sealed class Invoice
    {
        public long Id { get; init; }
        [JsonIgnore] public long CustomerId { get; init; }
        public bool Success => true;
        public string InvoiceNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public double Total { get; init; }
        public double BalanceDue { get; set; }
        public string CurrencyCode => Seed.PlanCurrency;
        public string PaymentUrl { get; set; } = "";
        public string IssuedAtUtc { get; init; } = "";
        public string DueAtUtc { get; init; } = "";
        public string PaidAtUtc { get; set; } = "";
        public List<InvoiceLine> Lines { get; init; } = new();
    }

    private sealed class InvoiceLine
    {
        public long Id { get; init; }
        public long ServiceId { get; init; }
        [JsonIgnore] public Seed.Plan Plan { get; init; } = Seed.Plans[0];
        public string Description { get; init; } = "";
        public double Quantity { get; init; }
        public double UnitAmount { get; init; }
        public double LineTotal { get; init; }
    }

    private sealed class PaymentMethod
    {
        public long Id { get; init; }
        [JsonIgnore] public long CustomerId { get; init; }
        public string CardBrand { get; init; } = "";
        public string CardLast4 { get; init; } = "";
        public int ExpiryMonth { get; init; }
        public int ExpiryYear { get; init; }
        public bool IsDefault { get; set; }
        public bool CanDelete => true;
    }

    private sealed class Ticket
    {
        public long Id { get; init; }
        [JsonIgnore] public long CustomerId { get; init; }
        public string TicketNumber { get; set; } = "";
        public int DepartmentId { get; init; }
        public string DepartmentName { get; init; } = "";
        public string Subject { get; init; } = "";
        public string Status { get; set; } = "";
        public string Priority { get; init; } = "";
        public string OpenedAtUtc { get; init; } = "";
        public string LastUpdatedAtUtc { get; set; } = "";
        public List<TicketMessage> Messages { get; } = new();
    }

    private sealed class TicketMessage
    {
        public long Id { get; init; }
        public string SenderType { get; init; } = "";
        public string MessageBody { get; init; } = "";
        public string CreatedAtUtc { get; init; } = "";
    }

    private sealed class Chat
    {
        public long Id { get; init; }
        public List<ChatMessage> Messages { get; } = new();
    }

    private sealed class ChatMessage
    {
        public string SenderType { get; init; } = "";
        public string Body { get; init; } = "";
        public string CreatedAtUtc { get; init; } = "";
    }

    private sealed class Notification
    {
        public long Id { get; init; }
        [JsonIgnore] public long CustomerId { get; init; }
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
        public string RuntimeCommand { get; init; } = "";
        public string ExpiresAtUtc { get; init; } = "";
    }
}
