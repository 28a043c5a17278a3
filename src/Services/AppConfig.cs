/*
 * Loads app settings from the first readable JSON file, trying a per-user copy under local
 * application data before a copy beside the executable. Non-blank environment variables then
 * override the API base URL, the key and the executable path. ConfigurationIssue reports a setup
 * message while the key is blank or still holds the placeholder. SaveUserCopy writes the current
 * values as indented JSON to the per-user path, which Load reads first on the next start.
 */
namespace SolleRia.Windows.Services;

using System;
using System.IO;
using System.Text.Json;

public sealed class AppConfig
{
    public const string PlatformCode = "windows";

    public static string UserConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolleRia");
    public static string UserConfigPath => Path.Combine(UserConfigDirectory, "appsettings.json");

    public static AppConfig Load()
    {
        // The folder is created even though Load itself only reads.
        Directory.CreateDirectory(UserConfigDirectory);

        AppConfig? loaded = null;
        // The per-user file is tried first, so it wins over the install copy. A missing file is
        // skipped, and one that fails to read or parse falls through to the next path.
        foreach (var path in new[] { UserConfigPath, Path.Combine(AppContext.BaseDirectory, "appsettings.json") })
        {
            if (!File.Exists(path)) continue;
            try
            {
                // A file whose JSON is literally null gives defaults rather than a null result. A
                // successful read reaches the break below and ends the search.
                loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions()) ?? new AppConfig();
            }
            catch
            {
                // A damaged install config must not prevent the app from opening.
                continue;
            }
            break;
        }

        // If neither file was usable, the built-in defaults are used.
        loaded ??= new AppConfig();

        var apiBaseUrl = Environment.GetEnvironmentVariable("SOLLERIA_API_BASE_URL");
        var appKey = Environment.GetEnvironmentVariable("SOLLERIA_WINDOWS_APP_KEY");
        var openVpnPath = Environment.GetEnvironmentVariable("SOLLERIA_OPENVPN_PATH");

        if (!string.IsNullOrWhiteSpace(apiBaseUrl))
            loaded.ApiBaseUrl = apiBaseUrl.Trim();
        if (!string.IsNullOrWhiteSpace(appKey))
            loaded.AppKey = appKey.Trim();
        if (!string.IsNullOrWhiteSpace(openVpnPath))
            loaded.OpenVpnPath = openVpnPath.Trim();

        // Only a missing trailing slash is added, so "…/v1" becomes "…/v1/" and a value already
        // ending in a slash is left as it is.
        if (!loaded.ApiBaseUrl.EndsWith('/'))
            loaded.ApiBaseUrl += "/";

        return loaded;
    }

    /// <summary>
    /// An empty string means the app is configured. The placeholder check ignores case, so a key
    /// containing "replace_with_" also counts as unconfigured.
    /// </summary>
    public string ConfigurationIssue =>
        string.IsNullOrWhiteSpace(AppKey) || AppKey.Contains("REPLACE_WITH_", StringComparison.OrdinalIgnoreCase)
            ? $"SolleRia Windows is not configured yet. Create the Windows app in Hub Available Apps (platform code: {PlatformCode}), then set AppKey in {UserConfigPath}."
            : "";

    public void SaveUserCopy()
    {
        Directory.CreateDirectory(UserConfigDirectory);
        File.WriteAllText(UserConfigPath, JsonSerializer.Serialize(this, JsonOptions(writeIndented: true)));
    }

    private static JsonSerializerOptions JsonOptions(bool writeIndented = false) => new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = writeIndented,
    };

    public string ApiBaseUrl { get; set; } = "https://api.vpnhub.example/api/vpn/v1/";
    public string AppKey { get; set; } = "REPLACE_WITH_HUB_WINDOWS_APP_KEY";
    public string Version { get; set; } = "1.01";
    public string OpenVpnPath { get; set; } = "";
}
