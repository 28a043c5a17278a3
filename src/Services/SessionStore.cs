using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SolleRia.Windows.Models;

namespace SolleRia.Windows.Services;

/// <summary>
/// The signed-in session and the user's choices, kept as session.json beside statistics.json so a
/// restart resumes where the user left. Free of WPF types so the tests can compile it.
/// </summary>
public sealed class SessionStore : Infrastructure.ObservableObject
{
    private readonly string _path = Path.Combine(AppConfig.UserConfigDirectory, "session.json");
    private readonly SessionData _data;

    public SessionStore()
    {
        // A missing or damaged file starts a fresh session instead of failing the start.
        try { _data = File.Exists(_path) ? JsonSerializer.Deserialize<SessionData>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { _data = new(); }
        if (string.IsNullOrWhiteSpace(_data.DeviceId))
        {
            _data.DeviceId = Guid.NewGuid().ToString("N");
            Save();
        }
    }

    /// <summary>
    /// The anonymous token is asked for again at every start, so it is not written to disk.
    /// </summary>
    private string _anonymousToken = "";
    public string AnonymousToken { get => _anonymousToken; set => SetProperty(ref _anonymousToken, value ?? ""); }
    public string AccessToken => _data.AccessToken;
    public string RefreshToken => _data.RefreshToken;
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_data.AccessToken);
    public string DeviceId => _data.DeviceId;
    public string CustomerEmail => _data.CustomerEmail;
    public bool RememberEmail { get => _data.RememberEmail; set => Change(() => _data.RememberEmail = value); }
    public string RememberedEmail { get => _data.RememberedEmail; set => Change(() => _data.RememberedEmail = value ?? ""); }
    public string CountryCode { get => _data.CountryCode; set => Change(() => _data.CountryCode = value ?? ""); }
    public string LocaleCode { get => _data.LocaleCode; set => Change(() => _data.LocaleCode = value ?? ""); }
    public string CurrencyCode { get => _data.CurrencyCode; set => Change(() => _data.CurrencyCode = value ?? ""); }
    public long SelectedServiceId => _data.SelectedServiceId;
    public long SelectedServerId => _data.SelectedServerId;
    public long LastNotificationId { get => _data.LastNotificationId; set => Change(() => _data.LastNotificationId = value); }
    public string Theme { get => _data.Theme; set => Change(() => _data.Theme = value ?? "System"); }

    /// <summary>
    /// Held in memory only, because it carries the VPN password.
    /// </summary>
    private VpnAccountResponse? _vpnAccount;
    public VpnAccountResponse? VpnAccount { get => _vpnAccount; set => SetProperty(ref _vpnAccount, value); }

    public void SaveAuth(CustomerAuthResponse auth) => Change(() =>
    {
        _data.AccessToken = auth.AccessToken;
        _data.RefreshToken = auth.RefreshToken;
        _data.CustomerEmail = auth.Email;
    }, nameof(IsAuthenticated));

    /// <summary>
    /// A refresh answer without a new refresh token keeps the one already held.
    /// </summary>
    public void SaveRefresh(RefreshResponse refresh) => Change(() =>
    {
        _data.AccessToken = refresh.AccessToken;
        if (!string.IsNullOrWhiteSpace(refresh.RefreshToken)) _data.RefreshToken = refresh.RefreshToken;
    }, nameof(IsAuthenticated));

    /// <summary>
    /// Signs out locally. The device id, remembered email, regional choices and theme stay, since
    /// they belong to this computer rather than to the customer.
    /// </summary>
    public void ClearAuth()
    {
        _vpnAccount = null;
        Change(() =>
        {
            _data.AccessToken = "";
            _data.RefreshToken = "";
            _data.CustomerEmail = "";
            _data.SelectedServiceId = 0;
            _data.SelectedServerId = 0;
            _data.LastNotificationId = 0;
        }, nameof(IsAuthenticated));
    }

    public void SelectService(long serviceId, VpnAccountResponse? account)
    {
        _vpnAccount = account;
        Change(() => _data.SelectedServiceId = serviceId, nameof(SelectedServiceId));
    }

    public void SelectServer(long serverId) => Change(() => _data.SelectedServerId = serverId, nameof(SelectedServerId));

    private void Change(Action apply, [CallerMemberName] string? name = null)
    {
        apply();
        Save();
        OnPropertyChanged(name);
    }

    private void Save()
    {
        // A failed write keeps the session in memory; the next change tries again.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data));
        }
        catch { }
    }

    private sealed class SessionData
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string CustomerEmail { get; set; } = "";
        public bool RememberEmail { get; set; }
        public string RememberedEmail { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string LocaleCode { get; set; } = "en";
        public string CurrencyCode { get; set; } = "";
        public long SelectedServiceId { get; set; }
        public long SelectedServerId { get; set; }
        public long LastNotificationId { get; set; }
        public string Theme { get; set; } = "System";
    }
}
