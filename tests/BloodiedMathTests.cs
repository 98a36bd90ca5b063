/*
 * Pins a smoothstep that rises from 0 at .7 to 1 at .1, and an exponential step toward it with
 * time constant .18 going up and .6 going down.
 */
using static RiskOfInvincible.Survivors.Invincible.BloodiedMath;

namespace Invincible.Tests;

public class BloodiedMathTests
{
    [Fact]
    public void TargetSmoothstepsSeventyToTen()
    {
        Equal(0f, Target(.8f));
        Equal(0f, Target(.7f), 5);
        Equal(.5f, Target(.4f), 5);
        Equal(1f, Target(.1f), 5);
        Equal(1f, Target(-1f));
        Equal(0f, Target(float.NaN));
    }

    [Fact]
    public void StepFastWoundSlowRecovery()
    {
        Equal(1f - MathF.Exp(-1f), Step(0f, 1f, .18f), 5);
        Equal(MathF.Exp(-1f), Step(1f, 0f, .6f), 5);
        // Two .05 steps equal one .1 step, so splitting a frame does not change the result.
        Equal(Step(0f, 1f, .1f), Step(Step(0f, 1f, .05f), 1f, .05f), 5);
        Equal(.3f, Step(.3f, 1f, 0f));
        Equal(.3f, Step(.3f, 1f, -1f));
        Equal(.3f, Step(.3f, 1f, float.NaN));
    }
}
