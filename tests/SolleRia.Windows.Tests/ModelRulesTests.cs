/*
 * Pins how VpnAccountResponse.IsUsable reads its status: any blocking word wins over Active, an
 * empty status counts as usable, and a failed response is never usable.
 */
using SolleRia.Windows.Models;

namespace SolleRia.Windows.Tests;

public sealed class ModelRulesTests
{
    [Theory]
    [InlineData("Active", true)]
    [InlineData("Past Due", true)]
    [InlineData("Inactive", false)]
    [InlineData("Active Suspended", false)]
    [InlineData("Pending", false)]
    [InlineData("", true)]
    public void IsUsable_reads_the_status_words_blocking_first(string status, bool usable)
    {
        var account = new VpnAccountResponse { Success = true, Status = status, Username = "u", Password = "p" };

        Assert.Equal(usable, account.IsUsable);
    }

    [Fact]
    public void A_failed_response_is_never_usable()
        => Assert.False(new VpnAccountResponse { Success = false, Status = "Active", Username = "u", Password = "p" }.IsUsable);
}
