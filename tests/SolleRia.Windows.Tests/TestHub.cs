using Microsoft.AspNetCore.Builder;
using SolleRia.Windows.HubApi;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

// AppConfig and SessionStore read the environment and the user folder, which are shared by the
// whole test process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolleRia.Windows.Tests;

/// <summary>
/// The hub stand-in started in-process on a free loopback port, and clients joined to it the way
/// App.OnStartup joins them: AppConfig.Load from the environment, a SessionStore, the API client.
/// </summary>
public sealed class TestHub : IAsyncDisposable
{
    public const string AppKey = "test-windows-key";

    private readonly WebApplication _app;
    public Hub Hub { get; }
    public string ApiBaseUrl { get; }

    private TestHub(WebApplication app, Hub hub)
    {
        _app = app;
        Hub = hub;
        ApiBaseUrl = app.Urls.First() + "/api/vpn/v1/";
    }

    public static async Task<TestHub> StartAsync()
    {
        var app = HubApp.Build(["--urls", "http://127.0.0.1:0", "--AppKey", AppKey], out var hub);
        await app.StartAsync();
        return new TestHub(app, hub);
    }

    /// <summary>
    /// A new user folder for the SessionStore, unless one from an earlier client is given.
    /// </summary>
    public (SessionStore Session, SolleRiaApiClient Api) NewClient(string? appKey = null, string? userFolder = null)
    {
        TestFolders.UseUserFolder(userFolder ?? TestFolders.NewUserFolder());
        Environment.SetEnvironmentVariable("SOLLERIA_API_BASE_URL", ApiBaseUrl);
        Environment.SetEnvironmentVariable("SOLLERIA_WINDOWS_APP_KEY", appKey ?? AppKey);
        var session = new SessionStore();
        return (session, new SolleRiaApiClient(AppConfig.Load(), session));
    }

    public async Task<(SessionStore Session, SolleRiaApiClient Api)> SignedInAsync()
    {
        var (session, api) = NewClient();
        await api.BootstrapAsync();
        var auth = await api.RegisterAsync(new CustomerRegisterRequest
        {
            FirstName = "Test", LastName = "Customer", Email = $"{Guid.NewGuid():N}@example.test", Password = "first-password", CountryCode = "US"
        });
        Assert.True(auth.Success);
        return (session, api);
    }

    /// <summary>
    /// A signed-in customer whose yearly plan the test's own call has paid.
    /// </summary>
    public async Task<(SessionStore Session, SolleRiaApiClient Api)> PaidCustomerAsync()
    {
        var (session, api) = await SignedInAsync();
        var yearly = (await api.PlansAsync()).Plans.Single(x => x.BillingCycle == "Annually");
        Hub.MarkInvoicePaid((await api.PrepareInvoiceAsync(yearly.ProductPriceId)).InvoiceId);
        return (session, api);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public static class TestFolders
{
    /// <summary>
    /// On Linux the user's local data folder follows XDG_DATA_HOME, so each test gets its own.
    /// </summary>
    public static string NewUserFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solleria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void UseUserFolder(string folder) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
}
