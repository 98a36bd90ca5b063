/*
 * Turns a health fraction into a 0..1 blood amount and eases the shown amount toward it at a
 * frame-rate-independent speed.
 */
using System;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class BloodiedMath
    {
        internal const float StartHealth = .7f;
        internal const float FullHealth = .1f;

        internal static float Target(float healthFraction)
        {
            if (float.IsNaN(healthFraction)) return 0f;
            // The amount is 0 at 70% health or more and 1 at 10% or less. At 40% health the linear
            // value is 0.5, and smoothstep leaves it at 0.5.
            float value = Math.Max(0f, Math.Min(1f, (StartHealth - healthFraction) / (StartHealth - FullHealth)));
            return value * value * (3f - 2f * value);
        }

        /// <summary>Frame-rate independent response: taking damage shows quickly; recovery lags.</summary>
        internal static float Step(float current, float target, float deltaTime)
        {
            if (deltaTime <= 0f || float.IsNaN(deltaTime)) return current;
            // Quick wounding, slow visible recovery.
            double timeConstant = target > current ? 0.18d : 0.6d;
            // After one time constant the gap shrinks to about 37%, and splitting a step into
            // smaller frames gives the same result.
            return target + (current - target) * (float)Math.Exp(-deltaTime / timeConstant);
        }
    }
}
