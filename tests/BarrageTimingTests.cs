/*
 * Pins the barrage schedule on a 30 fps clock: 22 punch frames that repeat after 58 frames, the
 * rate formula, a pose frame with the same period, and a waist wave alternating sign on punches.
 */
using static RiskOfInvincible.Survivors.Invincible.BarrageTiming;

namespace Invincible.Tests;

public class BarrageTimingTests
{
    [Fact]
    public void PunchScheduleAndRates()
    {
        Equal(22, PunchFrames.Length);
        Equal(14.4f, BasePunchesPerSecond, 1);
        Equal(2f / 30f, PunchTime(0), 5);
        Equal(60f / 30f, PunchTime(22), 5);
        Equal(1.2670285f * 2f * 1.1f, Rate(2f, true), 5);
        Equal(.12670285f, Rate(0f, false), 5);
    }

    [Fact]
    public void PoseFrameCountsFromTheFirstPoseAndWraps()
    {
        Equal(56f, PoseFrame(0f), 4);
        // Frames 3 and 61 both map to pose 1, so poses repeat every 58 frames, and time 0, two
        // frames before the first pose, maps to 56.
        Equal(1f, PoseFrame(3f / 30f), 4);
        Equal(1f, PoseFrame(61f / 30f), 4);
    }

    [Fact]
    public void WaistWaveAlternatesThroughZero()
    {
        for (int i = 0; i < 44; i++)
        {
            float t = PunchTime(i), sign = i % 2 == 0 ? 1f : -1f;
            Equal(sign, WaistWave(t - .001f), 2);
            Equal(sign, WaistWave(t + .001f), 2);
            Equal(0f, WaistWave((t + PunchTime(i + 1)) / 2f), 3);
        }
        Equal(WaistWave(0f), WaistWave(-1f));
    }
}
