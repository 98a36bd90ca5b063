/*
 * Checks the curves of InvincibleCapeMotion and CapeFlutterState against exponential easing, 1 -
 * exp(-rate·dt), as computed by Ease. In these motion classes a NaN or zero-length frame changes
 * nothing, and a frame longer than 0.1 s is treated as 0.1 s. The flutter state's amplitude uses
 * the full frame.
 */
using static RiskOfInvincible.Survivors.Invincible.InvincibleCapeMotion;

namespace Invincible.Tests;

public class InvincibleCapeMotionTests
{
    static float Ease(float rate, float dt) => 1f - MathF.Exp(-rate * dt);

    [Fact]
    public void DrapeAndEntranceFlightCurves()
    {
        Equal(0f, RestDrape(0f, true));
        Equal(1f, RestDrape(.04f, false));
        Equal(0f, RestDrape(.3f, false));
        Equal(0f, EntranceFlight(float.NaN));
        Equal(0f, EntranceFlight(-1f));
        Equal(1f, EntranceFlight(0f));
    }

    [Fact]
    public void TorsoSeedsThenFlaresSwaysAndLeans()
    {
        var c = new InvincibleCapeMotion();
        c.ObserveTorso(float.NaN, 0f, 0f, .1f);
        c.ObserveTorso(0f, 0f, 0f, 0f);
        c.ObserveTorso(350f, .5f, .2f, .1f);
        // The NaN and zero-length calls change nothing; the first real observation only seeds the
        // leans, with no flare or sway.
        Equal((.5f, .2f, 0f, 0f), (c.ForwardLean, c.SideLean, c.Flare, c.Sway));
        // 350 to 10 wraps to a 20 degree turn: capped flare, sway against the turn.
        c.ObserveTorso(10f, .5f, .2f, .1f);
        // Flare eases toward 0.2 at rate 16, and sway toward -7 at rate 10.
        float flare = .2f * Ease(16f, .1f), sway = -7f * Ease(10f, .1f);
        Equal(flare, c.Flare, 5);
        Equal(sway, c.Sway, 4);
        // No change over a long frame (clamped to 0.1 s): flare settles slowly, sway returns.
        c.ObserveTorso(10f, .5f, .2f, 5f);
        // The 5 s frame counts as 0.1 s: flare decays at rate 4 and sway at rate 10.
        Equal(flare * MathF.Exp(-.4f), c.Flare, 5);
        Equal(sway * MathF.Exp(-1f), c.Sway, 4);
        c.ObserveTorso(10f, 1.5f, .2f, .1f);
        // Forward lean eases from 0.5 toward 1.5 at rate 6, and the harder lean raises the flare.
        Equal(.5f + Ease(6f, .1f), c.ForwardLean, 5);
        True(c.Flare > flare);
        c.Reset();
        c.ObserveTorso(90f, 0f, 0f, .1f);
        // After Reset the next observation seeds again, so a 90 degree jump gives no flare or
        // sway.
        Equal((0f, 0f, 0f), (c.Flare, c.Sway, c.ForwardLean));
    }

    [Fact]
    public void StepStreamlinesHangsAndDrivesTheFlutter()
    {
        var c = new InvincibleCapeMotion();
        c.Step(float.NaN, 0f, 0f, true, .1f);
        c.Step(1f, 0f, 0f, true, 0f);
        c.Step(5f, 2f, 0f, true, 1f);
        // The 1 s frame is clamped to 0.1 s: streamline eases at rate 8, amplitude toward 22 at
        // rate 6, and phase advances 2π·4.85·0.1.
        Equal(Ease(8f, .1f), c.Streamline, 5);
        Equal(0f, c.Hang);
        Equal(22f * Ease(6f, .1f), c.Amplitude, 4);
        Equal(2f * MathF.PI * 4.85f * .1f, c.Phase, 4);

        // Hang rises at 1.35, drops at 3 when landed and at 10 when streamlined.
        c = new InvincibleCapeMotion();
        c.Step(0f, 0f, 1f, true, .1f);
        float hang = Ease(1.35f, .1f);
        Equal(hang, c.Hang, 5);
        c.Step(0f, 0f, 1f, false, .1f);
        Equal(hang *= MathF.Exp(-.3f), c.Hang, 5);
        c.Step(1f, 0f, 1f, true, .1f);
        Equal(hang * MathF.Exp(-1f), c.Hang, 5);
    }

    [Fact]
    public void FlutterPhaseWrapsAndAmplitudeEases()
    {
        var s = new CapeFlutterState();
        s.Step(.75f, 10f, 2f);
        Equal(10f * Ease(6f, 2f), s.Amplitude, 4);
        // A frequency of 0.75 over 2 s is 1.5 cycles, which wraps to half a cycle, giving a phase
        // of π.
        Equal(MathF.PI, s.Phase, 4);
    }
}
