/*
 * Pins a set of static curves at sample inputs: a melee bonus that reaches .25 at 100, attack
 * speed and reduction scales, a crossing test, a multiplier that applies below .4, and a decay
 * loss that waits out a delay and then ramps up.
 */
using static RiskOfInvincible.Survivors.Invincible.AdrenalineMath;

namespace Invincible.Tests;

public class AdrenalineMathTests
{
    [Fact]
    public void MeleeBonusIsContinuousAtTheKnee()
    {
        Equal(.15f, Melee(75f), 5);
        Equal(.25f, Melee(100f), 5);
        Equal(.25f, Melee(150f), 5);
    }

    [Fact]
    public void AttackSpeedAndReductionFollowTheirScales()
    {
        Equal(.2f, AttackSpeed(100f), 5);
        Equal(0f, AttackSpeed(-10f));
        Equal(0f, Reduction(10f));
        Equal(.15f, Reduction(100f), 5);
    }

    [Fact]
    public void CrossesOnlyStrictDrop()
    {
        True(Crosses(10f, 4f, 100f));
        False(Crosses(10f, 5f, 100f));
        False(Crosses(5f, 4f, 100f));
        False(Crosses(10f, -1f, 0f));
    }

    [Fact]
    public void GenerationMultiplierBelowThreshold()
    {
        Equal(3f, GenerationMultiplier(.39f, 3f));
        Equal(1f, GenerationMultiplier(.4f, 3f));
    }

    [Fact]
    public void DecayRampsFromAQuarterToTheFullRate()
    {
        Equal(0f, DecayLoss(1f, 1f, 2f, 4f));
        Equal(.25f * 4f * .001f, DecayLoss(2f, .001f, 2f, 4f), 6);
        // Past the delay of 2, the factor climbs linearly from .25 to 1 over 6 seconds and
        // averages .625. A 6-second frame at rate 4 therefore loses 3.75 × 4 = 15.
        Equal(3.75f * 4f, DecayLoss(2f, 6f, 2f, 4f), 4);
        Equal(4f * .001f, DecayLoss(7.999f, .001f, 2f, 4f), 5);
        Equal(4f, DecayLoss(20f, 1f, 2f, 4f), 4);
        // Only the part of the frame after the delay counts.
        Equal(DecayLoss(2f, 1f, 2f, 4f), DecayLoss(1f, 2f, 2f, 4f), 6);
        // A negative time step or a negative rate gives 0, never a gain.
        Equal(0f, DecayLoss(5f, -1f, 2f, 4f));
        Equal(0f, DecayLoss(5f, 1f, 2f, -4f));
    }
}
