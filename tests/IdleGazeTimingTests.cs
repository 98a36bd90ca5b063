/*
 * Steps the seeded IdleGazeTiming in 0.05 s frames and checks its angle limits, its cycle of rest
 * and turn holds, its decay after leaving idle, and that clamped frame times trace the same path
 * as steady 0.1 s steps.
 */
namespace Invincible.Tests;

public class IdleGazeTimingTests
{
    [Fact]
    public void CyclesRestTurnHoldReturnWithinRanges()
    {
        var g = new IdleGazeTiming(7);
        var runs = new List<(float yaw, int frames)>();
        for (int i = 0; i < 1200; i++)
        {
            g.Step(.05f, true);
            InRange(g.Yaw, -22f, 22f);
            InRange(g.Pitch, -8f, 8f);
            InRange(g.Roll, -2.5f, 2.5f);
            // Groups consecutive frames with equal yaw into runs; runs shorter than 4 frames are
            // the blends between holds and are dropped next.
            if (runs.Count > 0 && runs[^1].yaw == g.Yaw) runs[^1] = (g.Yaw, runs[^1].frames + 1);
            else runs.Add((g.Yaw, 1));
        }
        runs.RemoveAll(r => r.frames < 4);
        True(runs.Count >= 9);
        Equal(0f, runs[0].yaw);
        InRange(runs[0].frames * .05f, 2.5f, 5.6f);
        // After the first rest, odd runs are turn holds of 10 to 22 degrees lasting 0.7 to 1.9 s,
        // and even runs are rests near 0 lasting 3 to 7.1 s; the last run is skipped because the
        // loop may cut it short.
        for (int i = 1; i < runs.Count - 1; i++)
            if (i % 2 == 1)
            {
                InRange(Math.Abs(runs[i].yaw), 10f, 22f);
                InRange(runs[i].frames * .05f, .7f, 1.9f);
            }
            else
            {
                // Stage 3 never evaluates its final blend, so the rest pose keeps a small residue.
                InRange(runs[i].yaw, -.1f, .1f);
                InRange(runs[i].frames * .05f, 3f, 7.1f);
            }
    }

    [Fact]
    public void LeavingIdleDecaysAndRestartsRest()
    {
        var g = new IdleGazeTiming(3);
        float previous = float.NaN;
        // Steps until the yaw is at least 10 and unchanged from the previous frame, that is,
        // inside a turn hold.
        while (Math.Abs(g.Yaw) < 10f || g.Yaw != previous) { previous = g.Yaw; g.Step(.05f, true); }
        float yaw = g.Yaw;
        g.Step(1f, false);
        // One second out of idle scales the yaw by exp(-0.8).
        Equal(yaw * MathF.Exp(-.8f), g.Yaw, 4);
        yaw = g.Yaw;
        // For 49 frames (2.45 s) back in idle the yaw stays at the decayed value, so rest restarts
        // from there.
        for (int i = 0; i < 49; i++) { g.Step(.05f, true); Equal(yaw, g.Yaw); }
    }

    [Fact]
    public void LongAndNegativeFrames()
    {
        IdleGazeTiming a = new(5), b = new(5);
        for (int i = 0; i < 300; i++)
        {
            // A -1 s step changes nothing and a 5 s step acts as 0.1 s, so a keeps pace with b
            // stepped by 0.1; the final check shows that b did move.
            a.Step(-1f, true); a.Step(5f, true); b.Step(.1f, true);
            Equal(b.Yaw, a.Yaw);
        }
        NotEqual(0f, b.Yaw + b.Pitch);
    }
}
