/*
 * Steps the seeded IdleHandTiming in 0.1 s frames and groups frames with positive weight into
 * motions. It checks the three-motion rotation, each motion's length and shape, the waits between
 * motions, and how leaving idle fades the weight and delays the next motion.
 */
namespace Invincible.Tests;

public class IdleHandTimingTests
{
    record Motion(float Start, float End, bool Right, bool Neck, float Turn, float MaxRoll, float MinRoll);

    [Fact]
    public void MotionsRotateWithWaits()
    {
        var h = new IdleHandTiming(11);
        var motions = new List<Motion>();
        for (int i = 1; i <= 1500; i++)
        {
            h.Step(.1f, true);
            if (h.Weight <= 0f) continue;
            float t = i * .1f;
            // A new motion begins once more than 0.15 s has passed since the last weighted frame,
            // that is, after at least one frame with zero weight.
            if (motions.Count == 0 || t - motions[^1].End > .15f) motions.Add(new Motion(t, t, h.RightHand, h.NeckStretch, 0f, 0f, 0f));
            var m = motions[^1];
            motions[^1] = m with { End = t, Turn = Math.Max(m.Turn, h.Turn), MaxRoll = Math.Max(m.MaxRoll, h.NeckRoll), MinRoll = Math.Min(m.MinRoll, h.NeckRoll) };
        }
        True(motions.Count >= 4);
        InRange(motions[0].Start, 5f, 9.2f);
        for (int i = 0; i < motions.Count; i++)
        {
            var m = motions[i];
            // The motions rotate with period 3: a turn (Turn 1), then the right hand, then a neck
            // stretch rolling to ±22.
            Equal(i % 3 == 1, m.Right);
            Equal(i % 3 == 2, m.Neck);
            float length = m.Neck ? IdleHandTiming.StretchDuration : m.Right ? IdleHandTiming.QuickDuration : IdleHandTiming.Duration;
            // Adding one 0.1 s step turns the frame span into a duration, which may fall up to 0.2
            // short of the constant.
            InRange(m.End - m.Start + .1f, length - .2f, length);
            Equal(i % 3 == 0 ? 1f : 0f, m.Turn, 4);
            Equal(m.Neck ? 22f : 0f, m.MaxRoll, 4);
            Equal(m.Neck ? -22f : 0f, m.MinRoll, 4);
            // Waits between motions run from 14 to 24.3 s.
            if (i > 0) InRange(m.Start - motions[i - 1].End, 14f, 24.3f);
        }
    }

    [Fact]
    public void LeavingIdleFadesAndDefers()
    {
        var h = new IdleHandTiming(2);
        while (h.Weight < 1f) h.Step(.1f, true);
        False(h.RightHand || h.NeckStretch);
        h.Step(1f, false);
        // Each step out of idle, whether 1 s or 0.1 s, lowers the weight by 0.4.
        Equal(.6f, h.Weight, 4);
        h.Step(.1f, false);
        Equal(.2f, h.Weight, 4);
        h.Step(.1f, false);
        Equal(0f, h.Weight);
        // Back in idle, 29 steps (2.9 s) show no motion; it resumes within 3 more steps with the
        // right hand, the motion that follows the first turn.
        for (int i = 0; i < 29; i++) { h.Step(.1f, true); Equal(0f, h.Weight); }
        for (int i = 0; i < 3 && h.Weight == 0f; i++) h.Step(.1f, true);
        True(h.Weight > 0f && h.RightHand);
    }
}
