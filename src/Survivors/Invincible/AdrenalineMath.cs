using System;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// Shared by generation and the HUD so the bar and its boundary effects cannot disagree.
    /// </summary>
    internal static class AdrenalineMath
    {
        internal const float LowHealthThreshold = 0.4f;
        internal const float DecayRampSeconds = 6f;
        internal const float InitialDecayFraction = 0.25f;

        /// <summary>
        /// At 100: +0.2 attack speed.
        /// </summary>
        internal static float AttackSpeed(float value) => Clamp(value) * .002f;
        /// <summary>
        /// 0.002 per point up to 75 (0.15), then 0.004 per point. This is continuous at 75 and
        /// gives 0.25 at 100.
        /// </summary>
        internal static float Melee(float value) => Clamp(value) <= 75f ? Clamp(value) * .002f : .15f + (Clamp(value) - 75f) * .004f;
        /// <summary>
        /// Nothing below 25; at 100 it gives 0.15.
        /// </summary>
        internal static float Reduction(float value) => Math.Max(0f, Clamp(value) - 25f) * .002f;
        internal static float Clamp(float value) => Math.Max(0f, Math.Min(100f, value));
        /// <summary>
        /// Counts only a strict drop from above 5% of maximum to below it. Landing exactly on 5%,
        /// or a maximum of 0, never counts.
        /// </summary>
        internal static bool Crosses(float before, float after, float maximum) => maximum > 0f && before > maximum * .05f && after < maximum * .05f;
        internal static float GenerationMultiplier(float healthFraction, float lowHealthMultiplier)
            => healthFraction < AdrenalineMath.LowHealthThreshold ? lowHealthMultiplier : 1f;

        /// <summary>
        /// Decay after leaving combat: 25% of the normal rate at first, rising smoothly across a
        /// 6-second ramp to the full base rate, and staying there afterwards.
        /// </summary>
        internal static float DecayLoss(float combatAge, float deltaTime, float delay, float rate)
        {
            // Elapsed decay time at the frame's start and end, both floored at 0. A negative
            // deltaTime counts as 0, so the loss is never negative.
            double a = Math.Max(0d, combatAge - delay);
            double b = Math.Max(0d, combatAge + Math.Max(0f, deltaTime) - delay);
            return (float)(Math.Max(0f, rate) * (DecaySeconds(b) - DecaySeconds(a)));
        }

        /// <summary>Closed-form antiderivative of the ramp, so one frame's exact integral is the
        /// difference of two evaluations rather than a sum over subdivisions.</summary>
        private static double DecaySeconds(double elapsed)
        {
            // The rate is 0.25 + 0.75 * smoothstep(a / 6), and this is its integral. The full
            // 6-second ramp loses 1.5 + 2.25 = 3.75 rate-seconds, then 1 per second afterwards.
            double a = Math.Min(elapsed, DecayRampSeconds);
            double u = a / DecayRampSeconds;
            return InitialDecayFraction * a
                 + (1d - InitialDecayFraction) * (DecayRampSeconds * (u * u * u - .5d * u * u * u * u))
                 + Math.Max(0d, elapsed - DecayRampSeconds);
        }
    }
}
