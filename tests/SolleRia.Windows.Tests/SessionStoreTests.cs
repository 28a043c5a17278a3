/*
 * Checks what SessionStore saves by building a second store on the same user folder, as an app
 * restart would. The constructor points XDG_DATA_HOME at a fresh folder for each test. SignedIn
 * fills every saved field, so both tests can see which values survive a restart and which survive
 * a sign-out.
 */
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Tests;

public sealed class SessionStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from an empty folder.
    /// </summary>
    public SessionStoreTests() => TestFolders.UseUserFolder(TestFolders.NewUserFolder());

    private static SessionStore SignedIn()
    {
        var session = new SessionStore();
        session.SaveAuth(new CustomerAuthResponse { Success = true, AccessToken = "access", RefreshToken = "refresh", Email = "ada@example.test" });
        session.RememberEmail = true;
        session.RememberedEmail = "ada@example.test";
        session.CountryCode = "DE";
        session.LocaleCode = "de";
        session.CurrencyCode = "EUR";
        // These VPN credentials are kept only in memory, and a new store reads VpnAccount as null.
        session.SelectService(7, new VpnAccountResponse { Username = "u", Password = "p" });
        session.SelectServer(3);
        session.LastNotificationId = 9;
        session.Theme = "Dark";
        return session;
    }

    [Fact]
    public void A_restart_keeps_the_signed_in_session_and_choices_but_not_the_vpn_credentials()
    {
        var before = SignedIn();

        // The new store reads back everything the first one saved, except the VPN credentials.
        var after = new SessionStore();

        Assert.True(after.IsAuthenticated);
        Assert.Equal(("access", "refresh", "ada@example.test"), (after.AccessToken, after.RefreshToken, after.CustomerEmail));
        Assert.Equal(before.DeviceId, after.DeviceId);
        Assert.True(after.RememberEmail);
        Assert.Equal("ada@example.test", after.RememberedEmail);
        Assert.Equal(("DE", "de", "EUR"), (after.CountryCode, after.LocaleCode, after.CurrencyCode));
        Assert.Equal((7L, 3L, 9L), (after.SelectedServiceId, after.SelectedServerId, after.LastNotificationId));
        Assert.Equal("Dark", after.Theme);
        Assert.Null(after.VpnAccount);
    }

    [Fact]
    public void ClearAuth_signs_out_but_keeps_what_belongs_to_this_computer()
    {
        var session = SignedIn();
        var changed = new List<string?>();
        session.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // ClearAuth must drop the tokens, the email, the selected service and server and the last
        // notification id. It must keep the device id, the remembered email, the region codes and
        // the theme.
        session.ClearAuth();
        var after = new SessionStore();

        Assert.Contains(nameof(SessionStore.IsAuthenticated), changed);
        Assert.False(after.IsAuthenticated);
        Assert.Equal(("", "", ""), (after.AccessToken, after.RefreshToken, after.CustomerEmail));
        Assert.Equal((0L, 0L, 0L), (after.SelectedServiceId, after.SelectedServerId, after.LastNotificationId));
        Assert.Null(session.VpnAccount);
        Assert.Equal(session.DeviceId, after.DeviceId);
        Assert.Equal("ada@example.test", after.RememberedEmail);
        Assert.Equal(("DE", "de", "EUR"), (after.CountryCode, after.LocaleCode, after.CurrencyCode));
        Assert.Equal("Dark", after.Theme);
    }
}
