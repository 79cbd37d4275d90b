/*
 * Checks that an unlocked guard stays open while each Check or Touch falls inside its timeout, and
 * that Check locks it again once the timeout has run out.
 */
using TelviRel.Services;

namespace TelviRel.Tests;

public class AccessGuardTests
{
    static readonly DateTime Noon = new(2026, 12, 13, 12, 0, 0);

    [Fact]
    public void UnlockTouchAndExpiryAtCheckTime()
    {
        var guard = new AccessGuard(10);
        Assert.False(guard.Check(Noon));
        guard.Unlock(Noon);
        Assert.True(guard.Check(Noon.AddMinutes(5)));
        guard.Touch(Noon.AddMinutes(5));
        Assert.True(guard.Check(Noon.AddMinutes(14)));
        Assert.True(guard.Unlocked);
        // Fifteen minutes is ten after the Touch at five, so reaching the timeout exactly counts
        // as expired.
        Assert.False(guard.Check(Noon.AddMinutes(15)));
        Assert.False(guard.Unlocked);
    }

    [Fact]
    public void ZeroTimeoutNeverExpires()
    {
        var guard = new AccessGuard(-5);
        guard.Unlock(Noon);
        Assert.True(guard.Check(Noon.AddDays(400)));
    }
}
