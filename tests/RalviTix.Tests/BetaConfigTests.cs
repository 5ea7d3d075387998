using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public class BetaConfigTests
{
    [Fact]
    public void BuildExpiresOnceItsBetaPeriodHasPassed()
    {
        var built = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.False(BetaConfig.IsExpiredAt(built, built + BetaConfig.BetaPeriod - TimeSpan.FromMinutes(1)));
        Assert.True(BetaConfig.IsExpiredAt(built, built + BetaConfig.BetaPeriod));
        Assert.True(BetaConfig.IsExpiredAt(null, built));   // an unstamped build never counts as fresh
        Assert.False(BetaConfig.IsExpired);                  // this build was stamped just now
    }
}
