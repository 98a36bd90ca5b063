/*
 * Checks HoverStanceTiming's static selection and turn rules, and its stateful hold timer stepped
 * at 0.1 s through Run, which returns RightBack after the last step. It covers the two-second hold
 * before RightBack switches either way, how gaps and ineligible steps affect that hold, and how
 * Mirror eases with a clamped time step.
 */
using static RiskOfInvincible.Survivors.Invincible.HoverStanceTiming;

namespace Invincible.Tests;

public class HoverStanceTimingTests
{
    static bool Run(HoverStanceTiming h, float rate, int steps, bool eligible = true)
    {
        for (int i = 0; i < steps; i++) h.Step(rate, eligible, .1f);
        return h.RightBack;
    }

    [Fact]
    public void SelectionConditions()
    {
        True(AllowsSelection(false, true, false, 5f, true, false));
        False(AllowsSelection(false, false, false, 0f, true, true));
        True(AllowsSelection(true, true, true, 5f, false, false));
        True(AllowsSelection(true, false, false, .89f, false, false));
        // With these flags the fourth argument has its cutoff between 0.89 and 0.9.
        False(AllowsSelection(true, false, false, .9f, false, false));
        False(AllowsSelection(true, true, false, 0f, false, false));
        False(AllowsSelection(false, false, false, 0f, false, false));
    }

    [Fact]
    public void TurnIntentPrefersYawRateThenLateralInput()
    {
        Equal(-7f, TurnIntent(-7f, .5f));
        // A yaw rate of 7 is used as is, while 6 falls back to lateral input: 0.3 either way gives
        // ±30, and 0.25 gives nothing.
        Equal(30f, TurnIntent(6f, .3f));
        Equal(-30f, TurnIntent(0f, -.3f));
        Equal(0f, TurnIntent(0f, .25f));
    }

    [Fact]
    public void RightBackNeedsTwoSecondHold()
    {
        var h = new HoverStanceTiming();
        // Rate 6 never counts; at rate 10, 19 steps (1.9 s) are not enough but 2 more (2.1 s) are,
        // and a reversed rate of -10 switches it back the same way.
        False(Run(h, 6f, 30));
        False(Run(h, 10f, 19));
        True(Run(h, 10f, 2));
        True(Run(h, -10f, 19));
        False(Run(h, -10f, 2));
    }

    [Fact]
    public void GapsAndIneligibilityVersusHold()
    {
        var h = new HoverStanceTiming();
        // A one-step gap plus 0.05 s keeps the first 1 s of hold, so 11 more steps reach 2.1 s; in
        // the next case a two-step gap loses it.
        Run(h, 10f, 10); Run(h, 0f, 1); h.Step(0f, true, .05f);
        True(Run(h, 10f, 11));
        h = new HoverStanceTiming();
        Run(h, 10f, 10); Run(h, 0f, 2);
        False(Run(h, 10f, 11));
        // One ineligible step restarts the hold: 15 steps afterwards are not enough, 21 are, and
        // once set RightBack survives an ineligible step.
        Run(h, 10f, 5); Run(h, 10f, 1, false);
        False(Run(h, 10f, 15));
        True(Run(h, 10f, 6));
        True(Run(h, 10f, 1, false));
    }

    [Fact]
    public void MirrorEasesWithClampedTimeAndResetClears()
    {
        var h = new HoverStanceTiming();
        Run(h, 10f, 21);
        // Mirror moves by dt / 0.65; the 5 s step counts as 0.1 s and the negative step as
        // nothing, so both checks expect the same value.
        float m = h.Mirror + .1f / .65f;
        h.Step(10f, true, 5f);
        Equal(m, h.Mirror, 5);
        h.Step(10f, true, -1f);
        Equal(m, h.Mirror, 5);
        Run(h, 10f, 10);
        // Mirror saturates at 1.
        Equal(1f, h.Mirror);
        h.Reset();
        False(h.RightBack);
        Equal(0f, h.Mirror);
    }
}
