namespace SolleRia.Windows.HubApi;

/// <summary>
/// The stand-in hub's fixed catalog: regions, texts, paid plans, loopback servers, ticket
/// departments and legal documents.
/// </summary>
public static class Seed
{
    public sealed record Country(string Code, string Name, string DefaultCurrencyCode, string CallingCode);
    public sealed record Locale(string Code, string NativeName);
    public sealed record Currency(string Code, string Name, string Symbol);
    public sealed record Plan(int ProductId, int ProductPriceId, string Name, string Description, string BillingCycle, int Months, double RecurringAmount, int MaxConnections);
    public sealed record Server(long Id, string Name, string CountryCode, string CountryName, string City, string IpAddress);
    public sealed record Department(int Id, string Name);
    public sealed record LegalDocument(string Key, string Title, string Version, string EffectiveDate, string HtmlContent);

    public const string DefaultCountry = "US";
    public const string DefaultLocale = "en";
    public const string PlanCurrency = "USD";

    public static readonly Country[] Countries =
    [
        new("US", "United States", "USD", "+1"),
        new("DE", "Germany", "EUR", "+49"),
        new("GB", "United Kingdom", "GBP", "+44"),
    ];

    public static readonly Locale[] Locales = [new("en", "English"), new("de", "Deutsch")];

    public static readonly Currency[] Currencies =
    [
        new("USD", "US Dollar", "$"),
        new("EUR", "Euro", "€"),
        new("GBP", "Pound Sterling", "£"),
    ];

    public static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["en"] = new()
        {
            ["login.button"] = "LOG IN",
            ["vpn.connected"] = "Connected",
            ["vpn.connect_hint"] = "Click to connect",
            ["settings.saved"] = "Settings saved.",
        },
        ["de"] = new()
        {
            ["login.button"] = "ANMELDEN",
            ["vpn.connected"] = "Verbunden",
            ["vpn.connect_hint"] = "Zum Verbinden klicken",
            ["settings.saved"] = "Einstellungen gespeichert.",
        },
    };

    public static readonly Plan[] Plans =
    [
        new(1, 11, "Monthly", "One device, all servers.", "Monthly", 1, 4.99, 1),
        new(1, 12, "Six Months", "Three devices, all servers.", "Semi-Annually", 6, 24.99, 3),
        new(1, 13, "Yearly", "Five devices, all servers.", "Annually", 12, 39.99, 5),
    ];

    public static readonly Server[] Servers =
    [
        new(1, "us-nyc-01", "US", "United States", "New York", "127.0.0.11"),
        new(2, "de-fra-01", "DE", "Germany", "Frankfurt", "127.0.0.12"),
        new(3, "gb-lon-01", "GB", "United Kingdom", "London", "127.0.0.13"),
    ];

    public static readonly Department[] Departments = [new(1, "Technical Support"), new(2, "Billing")];

    public static readonly LegalDocument[] LegalDocuments =
    [
        new("terms", "Terms of Service", "3", "2026-01-01", "<h1>Terms of Service</h1><p>Use SolleRia lawfully.</p><p>One subscription covers the devices its plan allows.</p>"),
        new("privacy", "Privacy Policy", "2", "2026-01-01", "<h1>Privacy Policy</h1><p>SolleRia keeps no logs of the sites you visit.</p>"),
        new("eula", "End User Licence Agreement", "1", "", "<p>The SolleRia app is licensed, not sold.</p>"),
    ];
}
