/*
 * Drives FreefallLandingSequence directly in 0.02 s steps to test when a touchdown starts a slide
 * and when the slide ends. It also runs InvincibleLandingSlide on a bare state machine to time
 * that state. The engine loop is reset before and after each test.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace Invincible.Tests;

public class LandingSlideTests : IDisposable
{
    const float Step = .02f;
    public LandingSlideTests() => EngineLoop.Reset();
    public void Dispose() => EngineLoop.Reset();

    /// <summary>Flies, lets go of flight in the air, then touches down at <paramref name="speed"/> with move speed 7.</summary>
    static FreefallLandingSequence Land(float speed, bool flew = true)
    {
        var fall = new FreefallLandingSequence();
        // Three frames: flying in the air, then falling at -6 without flight, then grounded at the
        // given speed with move speed 7.
        fall.Step(false, flew, false, false, 0f, speed, 7f, Step);
        fall.Step(false, false, false, false, -6f, speed, 7f, Step);
        fall.Step(true, false, false, false, 0f, speed, 7f, Step);
        return fall;
    }

    static void Hold(FreefallLandingSequence fall, float seconds, bool moving = false)
    {
        // Subtracting 1e-4 keeps float drift from adding an extra step, so 1.68 s is exactly 84
        // steps.
        for (float t = 0f; t < seconds - 1e-4f; t += Step) fall.Step(true, false, false, false, 0f, 3f, 7f, Step, moving);
    }

    [Fact]
    public void OnlyAFastTouchdownOutOfFlightStartsASlide()
    {
        // With move speed 7 the landing must reach 12.
        Equal(FallPose.Slide, Land(12f).Pose);
        // 11.9 does not start a slide, and a landing that never flew does not slide at any speed.
        Equal(FallPose.None, Land(11.9f).Pose);
        Equal(FallPose.None, Land(20f, flew: false).Pose);
    }

    [Fact]
    public void TheSlideEndsAt1_7sOr1_3sOnceMoving()
    {
        var still = Land(20f);
        Hold(still, 1.68f);
        Equal(FallPose.Slide, still.Pose);
        Hold(still, .04f);
        // Still, the slide lasts through 1.68 s, and two more steps end it; moving, the limit is
        // 1.3 s; a jump ends it at once.
        Equal(FallPose.None, still.Pose);
        var moving = Land(20f);
        Hold(moving, 1.28f, moving: true);
        Equal(FallPose.Slide, moving.Pose);
        Hold(moving, .04f, moving: true);
        Equal(FallPose.None, moving.Pose);
        var jumped = Land(20f);
        jumped.Step(true, false, false, true, 0f, 3f, 7f, Step);
        Equal(FallPose.None, jumped.Pose);
    }

    [Fact]
    public void TheReplicatedSlideStateEndsAfter1_7s()
    {
        var machine = new GameObject("Body").AddComponent<EntityStateMachine>();
        machine.customName = InvincibleLandingSlide.MachineName;
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
        // One step first, so the machine enters its initial Idle before the slide is queued.
        EngineLoop.FixedStep();
        machine.SetNextState(new InvincibleLandingSlide { Heading = Vector3.forward });
        // 80 steps keep the slide and 10 more return to Idle, which brackets 1.7 s if the fixed
        // step is 0.02 s.
        for (int i = 0; i < 80; i++) EngineLoop.FixedStep();
        IsType<InvincibleLandingSlide>(machine.state);
        for (int i = 0; i < 10; i++) EngineLoop.FixedStep();
        IsType<Idle>(machine.state);
    }
}
