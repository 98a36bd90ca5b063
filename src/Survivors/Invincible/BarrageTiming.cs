using System;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// Timing constants for the metronome-locked Rush barrage.
    /// </summary>
    internal static class BarrageTiming
    {
        internal const float FramesPerSecond = 30f;
        internal const float LoopFrames = 58f;
        internal const int FirstPoseFrame = 2;
        private const float PlaybackMultiplier = 1.2670285f;
        /// <summary>
        /// 22 punches in one 58-frame loop.
        /// </summary>
        internal static readonly int[] PunchFrames = { 2, 4, 7, 10, 13, 15, 18, 20, 23, 25, 27, 29, 32, 35, 38, 40, 43, 46, 49, 51, 54, 57 };

        /// <summary>
        /// 22 * 30 * 1.267 / 58 ≈ 14.4 punches per second.
        /// </summary>
        internal static float BasePunchesPerSecond => PunchFrames.Length * FramesPerSecond * PlaybackMultiplier / LoopFrames;

        internal static float Rate(float attackSpeed, bool rush)
            => PlaybackMultiplier * Math.Max(.1f, attackSpeed) * (rush ? 1.1f : 1f);

        /// <summary>The exact Rush metronome instant. This is deliberately rate independent: attack speed
        /// changes clip playback and punch effects, not the locked body passes through the stream.</summary>
        internal static float PunchTime(int index)
            => (index / PunchFrames.Length * LoopFrames + PunchFrames[index % PunchFrames.Length]) / FramesPerSecond;

        /// <summary>
        /// Normalized measured-source frame, counted from the first body pose.
        /// </summary>
        internal static float PoseFrame(float animationTime)
        {
            float offset = (animationTime * FramesPerSecond - FirstPoseFrame) % LoopFrames;
            // C# float % keeps the dividend's sign, so negatives are wrapped into [0, 58). Time 0
            // gives -2, which becomes 56.
            return offset < 0f ? offset + LoopFrames : offset;
        }

        /// <summary>
        /// Signed waist wave. Consecutive punches use opposite signs and every punch continues through
        /// zero, so the waist alternates from one punch to the next.
        /// </summary>
        internal static float WaistWave(float animationTime)
        {
            double frame = Math.Max(0d, animationTime) * FramesPerSecond;
            long cycle = (long)Math.Floor(frame / LoopFrames);
            double local = frame - cycle * LoopFrames;
            int nextIndex = 0;
            while (nextIndex < PunchFrames.Length && PunchFrames[nextIndex] <= local) nextIndex++;
            // A global punch count whose parity flips the sign at every punch.
            long sequence = cycle * PunchFrames.Length + nextIndex;
            double nextFrame = nextIndex < PunchFrames.Length
                ? cycle * LoopFrames + PunchFrames[nextIndex]
                : (cycle + 1d) * LoopFrames + PunchFrames[0];
            double previousFrame = nextIndex > 0
                ? cycle * LoopFrames + PunchFrames[nextIndex - 1]
                : (cycle - 1d) * LoopFrames + PunchFrames[PunchFrames.Length - 1];
            float progress = (float)Math.Clamp((frame - previousFrame) / (nextFrame - previousFrame), 0d, 1d);
            float sign = (sequence & 1L) == 0L ? 1f : -1f;
            // dwell runs from 0 at the previous punch to 2 at the next, so dwell - 1 runs from -1
            // to +1. It passes 0 at the midpoint. The sign flip at each punch keeps the wave
            // continuous.
            float dwell = 2f * progress * progress * (3f - 2f * progress);
            return sign * (dwell - 1f);
        }
    }
}
