/*
 * Tests the ViltrumiteBlitzRules helpers with fixed inputs. It covers reach and range checks,
 * strike count and damage against attack speed, knockback and recoil speeds, target ordering and
 * healing. It also checks how NaN, infinite and negative inputs come out.
 */
using static RiskOfInvincible.Survivors.Invincible.ViltrumiteBlitzRules;

namespace Invincible.Tests;

public class ViltrumiteBlitzRulesTests
{
    [Fact]
    public void ReachAndRangeChecks()
    {
        // With a second argument of 1 the reach limit lies between 6.25 and 6.3; negative and NaN
        // inputs fail.
        True(WithinPunchReach(6.25f, 1f));
        False(WithinPunchReach(6.3f, 1f));
        True(WithinPunchReach(2.56f, 0f));
        False(WithinPunchReach(-1f, 1f));
        False(WithinPunchReach(1f, float.NaN));
        True(WithinTargetRange(4f, 2f));
        False(WithinTargetRange(4.01f, 2f));
        False(WithinTargetRange(-1f, 2f));
        False(WithinTargetRange(0f, -2f));
        False(WithinTargetRange(float.NaN, 2f));
        True(LargeTarget(false, false, 2.5f));
        False(LargeTarget(false, false, 2.49f));
        True(LargeTarget(true, false, 0f));
        True(LargeTarget(false, true, 0f));
    }

    [Fact]
    public void StrikesScaleWithValidatedAttackSpeed()
    {
        // Eight strikes start at exactly 1.25. Low, NaN and infinite speeds fall to six. A huge
        // finite speed gives int.MaxValue.
        Equal(8, StrikeCount(1.25f));
        Equal(7, StrikeCount(1.24f));
        Equal(6, StrikeCount(.5f));
        Equal(6, StrikeCount(float.NaN));
        Equal(6, StrikeCount(float.PositiveInfinity));
        Equal(int.MaxValue, StrikeCount(1e30f));
        Equal(1.25f, SequenceRate(2f));
        Equal(1f, SequenceRate(.5f));
        // Six strikes give half the per-strike damage and proc of five.
        Equal((4.4f, .5f), (StrikeDamage(5), StrikeProc(5)));
        Equal((2.2f, .25f), (StrikeDamage(6), StrikeProc(6)));
    }

    [Fact]
    public void KnockbackFillsUpToTheOutwardCap()
    {
        // A request of 20 is cut to 12 and 5 passes unchanged; with 15 already outward nothing is
        // added.
        Equal(12f, KnockbackSpeed(20f, 0f));
        Equal(5f, KnockbackSpeed(5f, 0f));
        Equal(0f, KnockbackSpeed(20f, 15f));
    }

    [Fact]
    public void RecoilCoversDistanceOnScaledCurve()
    {
        Equal(0f, RecoilSpeed(0f, .01f, 2f));
        float total = 0f;
        // Twenty 0.01 s samples, each speed times the step, add up to a distance of 0.3.
        for (int k = 1; k <= 20; k++) total += RecoilSpeed(k * .01f, .01f, 2f) * .01f;
        Equal(.3f, total, 4);
        Equal(0f, RecoilSpeed(.045f, .01f, 2f));
        True(RecoilSpeed(.045f, .01f, 1f) > 0f);
    }

    [Fact]
    public void TargetPriorityOrdersFieldsInTurn()
    {
        static void Before(bool e1, bool p1, int v1, float d1, bool l1, bool e2, bool p2, int v2, float d2)
            => True(TargetPriority(e1, p1, v1, d1, l1).CompareTo(TargetPriority(e2, p2, v2, d2)) < 0);
        // Across these cases a set fifth flag outranks every other field. After it, a clear first
        // flag sorts earlier, then a clear second flag, then the lower count, then the lower
        // float.
        Before(true, true, 9, 99f, true, false, false, 0, 0f);
        Before(false, true, 9, 99f, false, true, false, 0, 0f);
        Before(false, false, 9, 99f, false, false, true, 0, 0f);
        Before(false, false, 1, 99f, false, false, false, 2, 0f);
        Before(false, false, 0, 0f, false, false, false, 0, 1f);
    }

    [Fact]
    public void HealingIsCappedByHealthTakenAndThePool()
    {
        // With a pool of 100, 500 heals 24 and 100 heals 12; a pool of 10 caps the result and a
        // negative pool gives zero.
        Equal(24f, Healing(500f, 200f, 100f), 4);
        Equal(12f, Healing(100f, 200f, 100f), 4);
        Equal(10f, Healing(500f, 200f, 10f));
        Equal(0f, Healing(500f, 200f, -5f));
    }
}
