// Stand-in for the VPN hub's HTTP API: the routes SolleRiaApiClient calls, under /api/vpn/v1/.
namespace SolleRia.Windows.HubApi;

public static class HubApp
{
    /// <summary>
    /// Settings: --urls (default http://127.0.0.1:5080) and AppKey, the only app key accepted, from
    /// the command line (--AppKey KEY) or the environment (AppKey=KEY).
    /// </summary>
    public static WebApplication Build(string[] args, out Hub hub)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var key = builder.Configuration["AppKey"];
        var h = hub = new Hub(string.IsNullOrWhiteSpace(key) ? Hub.DefaultAppKey : key);
        var app = builder.Build();

        // Refusals answer in the hub's error shape, which the client reads its message from.
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (HubException e)
            {
                context.Response.StatusCode = e.Status;
                await context.Response.WriteAsJsonAsync(new { success = false, code = e.Status.ToString(), message = e.Message });
            }
        });

        app.MapGet("/pay/{id:long}", (long id) => Results.Content(h.PaymentPage(id), "text/html"));

        var api = app.MapGroup("/api/vpn/v1").AddEndpointFilter(async (context, next) =>
        {
            await h.Gate.WaitAsync();
            try { return await next(context); }
            finally { h.Gate.Release(); }
        });
        api.MapPost("auth/app-token", (AppTokenBody b, HttpContext c) => h.AppToken(b, c));
        api.MapPost("auth/customer/login", (LoginBody b, HttpContext c) => h.Login(b, c));
        api.MapPost("auth/customer/register", (RegisterBody b, HttpContext c) => h.Register(b, c));
        api.MapPost("auth/refresh", (RefreshBody b) => h.Refresh(b));
        api.MapPost("auth/logout", (HttpContext c) => h.Logout(c));
        api.MapPost("auth/customer/change-password", (PasswordBody b, HttpContext c) => h.ChangePassword(b, c));
        api.MapPost("account/delete", (DeleteBody b, HttpContext c) => h.DeleteAccount(b, c));
        api.MapGet("catalog/context", (HttpContext c, string? countryCode, string? localeCode) => h.Context(c, countryCode, localeCode));
        api.MapGet("plans", (HttpContext c, string? countryCode, string? localeCode) => h.Plans(c, countryCode, localeCode));
        api.MapGet("vpn/account", (HttpContext c) => h.Account(c));
        api.MapGet("vpn/accounts", (HttpContext c) => h.Accounts(c));
        api.MapPost("subscription/change", (PlanChangeBody b, HttpContext c) => h.ChangePlan(b, c));
        api.MapPost("subscription/cancel", (CancelBody b, HttpContext c) => h.Cancel(b, c));
        api.MapGet("servers", (HttpContext c) => h.Servers(c));
        api.MapGet("servers/{id:long}/certificates/{certificateId:long}", (HttpContext c, long id, long certificateId) => h.Certificate(c, id, certificateId));
        api.MapPost("billing/invoice/prepare", (PrepareBody b, HttpContext c) => h.PrepareInvoice(b, c));
        api.MapGet("invoices", (HttpContext c) => h.Invoices(c));
        api.MapGet("invoices/{id:long}", (HttpContext c, long id) => h.InvoiceDetail(c, id));
        api.MapGet("tickets/departments", (HttpContext c) => h.Departments(c));
        api.MapGet("tickets", (HttpContext c) => h.Tickets(c));
        api.MapPost("tickets", (TicketBody b, HttpContext c) => h.CreateTicket(b, c));
        api.MapGet("tickets/{id:long}", (HttpContext c, long id) => h.TicketDetail(c, id));
        api.MapPost("tickets/{id:long}/reply", (MessageBody b, HttpContext c, long id) => h.ReplyTicket(b, c, id));
        api.MapGet("live-chat/messages", (HttpContext c) => h.LiveChat(c));
        api.MapPost("live-chat/messages", (MessageBody b, HttpContext c) => h.SendLiveChat(b, c));
        api.MapGet("payment-methods", (HttpContext c) => h.PaymentMethods(c));
        api.MapPost("payment-methods/{id:long}/default", (HttpContext c, long id) => h.MakeDefaultPaymentMethod(c, id));
        api.MapDelete("payment-methods/{id:long}", (HttpContext c, long id) => h.DeletePaymentMethod(c, id));
        api.MapGet("legal", (HttpContext c) => h.Legal(c));
        api.MapGet("session/state", (HttpContext c) => h.SessionState(c));
        api.MapPost("devices/register", (DeviceBody b, HttpContext c) => h.RegisterDevice(b, c));
        api.MapGet("notifications/sync", (HttpContext c, long? afterId) => h.SyncNotifications(c, afterId ?? 0));
        // Country flags, which servers name by a path relative to the API base.
        api.MapGet("media/flags/{file}", (string file) =>
            typeof(HubApp).Assembly.GetManifestResourceStream("flags." + file.ToLowerInvariant()) is { } png
                ? Results.Stream(png, "image/png")
                : Results.NotFound());
        return app;
    }
}
