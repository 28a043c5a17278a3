using System.IO;

namespace SolleRia.Windows.Services;

/// <summary>
/// Finds the OpenVPN engine that VpnManager starts: the configured path first, then the usual
/// install folder, then the folders on PATH.
/// </summary>
public static class OpenVpnRuntimeService
{
    private const string ExeName = "openvpn.exe";

    public static Task<string> EnsureAvailableAsync(string? configuredPath, Action<string> progress)
    {
        progress(LocalizationService.Current.Text("vpn.checking_runtime", "Checking VPN engine…"));
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // A folder is accepted too, with the executable looked up inside it.
            var configured = Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"'));
            candidates.Add(configured);
            candidates.Add(Path.Combine(configured, ExeName));
        }
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(root)) candidates.Add(Path.Combine(root, "OpenVPN", "bin", ExeName));
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir.Trim().Trim('"'), ExeName));

        var found = candidates.FirstOrDefault(File.Exists);
        if (found is null)
            throw new InvalidOperationException(LocalizationService.Current.Text("vpn.openvpn_missing",
                "OpenVPN is not installed. Install OpenVPN for Windows, or set OpenVpnPath in the SolleRia settings file, then connect again."));
        return Task.FromResult(found);
    }
}
