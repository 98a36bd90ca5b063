/*
 * Holds the blitz's numeric rules: reach and range checks that reject non-finite or negative
 * input, and large-target classification. It also covers attack-speed scaling of strike count and
 * playback rate, per-strike damage and proc, knockback and recoil speed, the target priority tuple
 * and capped life steal.
 */
using System;

namespace RiskOfInvincible.Survivors.Invincible;

internal static class ViltrumiteBlitzRules
{
    internal const int BaseStrikeCount = 6;
    internal const float Damage = 4.4f;
    internal const float BonusDamage = 2.2f;
    internal const float ProcCoefficient = 0.5f, BonusProcCoefficient = 0.25f;
    internal const float Cooldown = 16f;
    internal const float LifeSteal = 0.12f;
    internal const float HealCap = 0.12f;
    internal const float ImpactDuration = 0.115f;
    internal const float RecoilDuration = 0.065f;
    private const float RecoilDistance = 0.30f;
    private const float MaxOutwardSpeed = 12f;

    internal const float PunchReach = 1.5f;

    internal static bool WithinPunchReach(float surfaceDistanceSquared, float attackerRadius)
    {
        if (!float.IsFinite(surfaceDistanceSquared) || !float.IsFinite(attackerRadius) ||
            surfaceDistanceSquared < 0f) return false;
        // A radius of 1 gives a reach of 2.5, so squared surface distances up to 6.25 pass.
        float reach = Math.Max(0.1f, attackerRadius) + PunchReach;
        return surfaceDistanceSquared <= reach * reach;
    }
    internal static bool WithinTargetRange(float surfaceDistanceSquared, float range) =>
        float.IsFinite(surfaceDistanceSquared) && float.IsFinite(range) &&
        surfaceDistanceSquared >= 0f && range >= 0f && surfaceDistanceSquared <= range * range;

    internal static bool LargeTarget(bool boss, bool champion, float radius) =>
        boss || champion || radius >= 2.5f;

    /// <summary>
    /// Rounds half up: attack speed 1.5 gives 9 strikes, and 1.2 gives floor(7.7) = 7.
    /// </summary>
    internal static int StrikeCount(float attackSpeed) =>
        (int)Math.Min(Math.Floor(BaseStrikeCount * (double)ValidRate(attackSpeed) + 0.5),
            int.MaxValue);

    /// <summary>
    /// Only a quarter of the bonus attack speed scales playback: 1.5 gives 1.125.
    /// </summary>
    internal static float SequenceRate(float attackSpeed) =>
        1f + BonusProcCoefficient * (ValidRate(attackSpeed) - 1f);

    internal static float ValidRate(float rate)
        => float.IsNaN(rate) || float.IsInfinity(rate) ? 1f : Math.Max(1f, rate);
    internal static float StrikeDamage(int strike) => strike < BaseStrikeCount ? Damage : BonusDamage;
    internal static float StrikeProc(int strike) => strike < BaseStrikeCount ? ProcCoefficient : BonusProcCoefficient;

    internal static float KnockbackSpeed(float punchSpeed, float outwardSpeed) =>
        Math.Clamp(MaxOutwardSpeed - outwardSpeed, 0f, punchSpeed);
    /// <summary>
    /// Profile is the share of the 0.3-unit recoil still left at an age, and the speed is the
    /// distance covered over the last step. At rate 1 and a 0.02 s step, the first step after
    /// impact gives 0.3 × (1 − 0.479) / 0.02 ≈ 7.8 units per second.
    /// </summary>
    internal static float RecoilSpeed(float impactAge, float fixedStep, float sequenceRate)
    {
        float Profile(float age)
        {
            float t = 1f - Math.Clamp(age * sequenceRate / RecoilDuration, 0f, 1f);
            return t * t;
        }
        return RecoilDistance * (Profile(impactAge - fixedStep) - Profile(impactAge)) / fixedStep;
    }
    /// <summary>
    /// Negating focusedLarge makes the focused body sort first.
    /// </summary>
    internal static (bool notFocusedLarge, bool extended, bool previous, int visits, float distance)
        TargetPriority(bool extended, bool previous, int visits, float distance, bool focusedLarge = false) =>
        (!focusedLarge, extended, previous, visits, distance);
    /// <summary>
    /// Steal applies to no more than the health the victim had.
    /// </summary>
    internal static float Healing(float damageDealt, float healthBefore, float remaining) =>
        Math.Max(0f, Math.Min(remaining, Math.Min(damageDealt, healthBefore) * LifeSteal));
}
