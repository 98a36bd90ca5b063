/*
 * Pins the segment timing table: a segment's frame moves between key times and holds outside them,
 * segment indexes wrap at the table length, chained segments meet frame for frame, and random
 * picks skip the previous segment.
 */
using static RiskOfInvincible.Survivors.Invincible.AssaultTiming;

namespace Invincible.Tests;

public class AssaultTimingTests
{
    [Fact]
    public void FrameIsPiecewiseLinearAndHolds()
    {
        Equal(8f, Frame(1, -1f));
        Equal(10.5f, Frame(1, .06f), 4);
        Equal(13f, Frame(1, ContactTime), 4);
        Equal(15.5f, Frame(1, .23f), 4);
        Equal(18f, Frame(1, 5f));
        Equal(Frame(1, .06f), Frame(1 + SegmentCount, .06f));
    }

    [Fact]
    public void NextChainsPosesWithinAClipAndWraps()
    {
        int n = SegmentCount;
        Equal(0, Next(n - 1));
        Equal(Clip(0), Clip(n));
        // Where two neighbours share a clip, the first ends on the frame the next starts on. Where
        // the clip changes, the next segment starts at frame 0.
        for (int s = 0; s < n - 1; s++)
            if (Clip(s) == Clip(s + 1))
                Equal(Frame(s, Duration), Frame(Next(s), 0f));
            else Equal(0f, Frame(s + 1, 0f));
    }

    [Fact]
    public void RandomSegmentMapsDrawsOntoEveryOtherEntry()
    {
        int n = SegmentCount;
        for (int previous = 0; previous < n; previous++)
        {
            var seen = new bool[n];
            for (int draw = 0; draw <= n - 2; draw++) seen[RandomSegment(previous, draw)] = true;
            for (int s = 0; s < n; s++) Equal(s != previous, seen[s]);
        }
        // Out-of-range inputs are clamped: a draw of 99 gives the last segment, and a draw of -3
        // gives segment 0.
        Equal(n - 1, RandomSegment(0, 99));
        Equal(n - 1, RandomSegment(-1, 99));
        Equal(0, RandomSegment(n, -3));
    }
}
