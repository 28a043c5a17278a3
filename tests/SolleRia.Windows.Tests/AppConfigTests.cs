/*
 * Checks how AppConfig.Load merges the saved per-user copy with environment variables, how it
 * copes with a damaged copy, and when ConfigurationIssue reports a problem. xUnit builds a new
 * instance for each test, so the constructor runs before every test: it points the user folder at
 * a fresh one and clears the three SOLLERIA_ variables, so no test starts with an earlier saved
 * copy or override.
 */
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Tests;

public sealed class AppConfigTests
{
    public AppConfigTests()
    {
        TestFolders.UseUserFolder(TestFolders.NewUserFolder());
        foreach (var name in new[] { "SOLLERIA_API_BASE_URL", "SOLLERIA_WINDOWS_APP_KEY", "SOLLERIA_OPENVPN_PATH" })
            Environment.SetEnvironmentVariable(name, null);
    }

    [Fact]
    public void Environment_overrides_the_user_copy_trimmed_and_blank_values_are_ignored()
    {
        new AppConfig { ApiBaseUrl = "http://127.0.0.1:5080/api/vpn/v1", AppKey = "from-file", OpenVpnPath = @"C:\OpenVPN" }.SaveUserCopy();
        Environment.SetEnvironmentVariable("SOLLERIA_API_BASE_URL", "  http://localhost:6000/api/vpn/v1  ");
        // A whitespace-only value counts as unset, so the key saved in the file ("from-file")
        // survives.
        Environment.SetEnvironmentVariable("SOLLERIA_WINDOWS_APP_KEY", "   ");
        Environment.SetEnvironmentVariable("SOLLERIA_OPENVPN_PATH", " D:\\vpn\\openvpn.exe ");

        var config = AppConfig.Load();

        // The trailing slash keeps relative API paths beneath the base path.
        Assert.Equal("http://localhost:6000/api/vpn/v1/", config.ApiBaseUrl);
        Assert.Equal("from-file", config.AppKey);
        Assert.Equal("D:\\vpn\\openvpn.exe", config.OpenVpnPath);
    }

    [Fact]
    public void A_damaged_user_copy_falls_back_to_the_defaults()
    {
        Directory.CreateDirectory(AppConfig.UserConfigDirectory);
        // Invalid JSON at the user path must not throw; Load then returns the same values as a new
        // AppConfig.
        File.WriteAllText(AppConfig.UserConfigPath, "{ not json");

        var config = AppConfig.Load();

        Assert.Equal(new AppConfig().AppKey, config.AppKey);
        Assert.Equal(new AppConfig().ApiBaseUrl, config.ApiBaseUrl);
    }

    [Theory]
    [InlineData("REPLACE_WITH_HUB_WINDOWS_APP_KEY", true)]
    [InlineData("  ", true)]
    [InlineData("real-key", false)]
    public void ConfigurationIssue_names_the_user_copy_until_a_real_key_is_set(string key, bool hasIssue)
    {
        var issue = new AppConfig { AppKey = key }.ConfigurationIssue;

        Assert.Equal(hasIssue, issue.Contains(AppConfig.UserConfigPath));
        // With a real key the issue is exactly the empty string, not null.
        Assert.Equal(hasIssue, issue != "");
    }
}
