/*
 * Drives StillStandingRecovery through Arm, Finish and Cancel: armed at 50, Finish returns 0.2
 * exactly once, while arming at 49, cancelling, a false last argument or a third argument of 49
 * yields nothing.
 */
namespace Invincible.Tests;

public class StillStandingRecoveryTests
{
    [Fact]
    public void GrantsOnceWhenImmunityEnds()
    {
        var r = new StillStandingRecovery();
        r.Arm(50);
        Equal(0f, r.Finish(1f, .5f, 50, true));
        Equal(0f, r.Finish(0f, 0f, 50, true));
        Equal(.2f, r.Finish(.5f, 0f, 50, true));
        Equal(0f, r.Finish(.5f, 0f, 50, true));
    }

    [Fact]
    public void NothingUnarmedCancelledDeadOrBelowFifty()
    {
        var r = new StillStandingRecovery();
        r.Arm(49);
        Equal(0f, r.Finish(1f, 0f, 50, true));
        r.Arm(50); r.Cancel();
        Equal(0f, r.Finish(1f, 0f, 50, true));
        r.Arm(50);
        Equal(0f, r.Finish(1f, .5f, 50, false));
        // The failed Finish above also disarms, so this call, which would otherwise grant, returns
        // zero.
        Equal(0f, r.Finish(.5f, 0f, 50, true));
        r.Arm(50);
        Equal(0f, r.Finish(1f, .5f, 49, true));
        Equal(0f, r.Finish(.5f, 0f, 50, true));
    }
}
