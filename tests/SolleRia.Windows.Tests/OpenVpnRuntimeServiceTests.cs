/*
 * Checks where EnsureAvailableAsync finds openvpn.exe: first the configured folder, then the
 * folders on PATH, and if neither has it, an exception.
 */
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Tests;

public sealed class OpenVpnRuntimeServiceTests
{
    [Fact]
    public async Task The_engine_is_found_in_the_configured_folder_then_on_PATH_else_reported_missing()
    {
        var configured = TestFolders.NewUserFolder();
        var onPath = TestFolders.NewUserFolder();
        File.WriteAllText(Path.Combine(configured, "openvpn.exe"), "");
        File.WriteAllText(Path.Combine(onPath, "openvpn.exe"), "");
        // PATH is shared by the whole process, so it is saved here and put back in the finally
        // block.
        var path = Environment.GetEnvironmentVariable("PATH");
        var progress = new List<string>();
        try
        {
            Environment.SetEnvironmentVariable("PATH", onPath);
            // Both folders hold the file, so getting the configured one shows that folder is
            // searched before PATH.
            Assert.Equal(Path.Combine(configured, "openvpn.exe"), await OpenVpnRuntimeService.EnsureAvailableAsync(configured, progress.Add));
            Assert.Equal(Path.Combine(onPath, "openvpn.exe"), await OpenVpnRuntimeService.EnsureAvailableAsync(Path.Combine(configured, "missing"), progress.Add));

            Environment.SetEnvironmentVariable("PATH", TestFolders.NewUserFolder());
            // With no configured folder and PATH on an empty folder, the lookup throws. The three
            // calls together wrote three progress messages.
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenVpnRuntimeService.EnsureAvailableAsync(null, progress.Add));
            Assert.StartsWith("OpenVPN is not installed.", missing.Message);
            Assert.Equal(3, progress.Count);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
