/*
 * Pure rules for the Invincible totem: level thresholds, per-level bonus percentages and Going
 * Steady multipliers. They have no state, so every caller gets the same value for the same input.
 */
using System;

namespace RiskOfInvincible.Totems
{
    internal static class InvincibleTotemRules
    {
        internal const int GoingSteadyLevel = 30;
        internal const string GoingSteadyName = "Going Steady";
        internal const string GoingSteadyDescription = "Reduce your team's <style=cIsUtility>skill cooldowns by 7%</style>. Stacks multiplicatively with other Invincibles. While fighting alongside a living <style=cIsUtility>Earth’s Defenders</style> ally, gain <style=cIsDamage>5% damage</style>.";
        internal static bool GoingSteadyActive(int level, bool alive) => level >= GoingSteadyLevel && alive;
        /// <summary>
        /// Negative counts are clamped to 0, which gives a multiplier of 1. For example, 3 sources
        /// give 0.93^3 ≈ 0.804.
        /// </summary>
        internal static float CooldownMultiplier(int sources) => (float)Math.Pow(0.93, Math.Max(0, sources));
        internal static float AllyDamageMultiplier(bool active) => active ? 1.05f : 1f;
        public static decimal DamagePercent(int level) => Math.Max(0, Math.Min(TotemProgressRules.MaxLevel, level)) * 0.3m;
        /// <summary>
        /// Integer division means crit rises only every 10 levels. For example, level 25 gives 25 /
        /// 10 = 2, which becomes 4%.
        /// </summary>
        public static float CritPercent(int level) => Math.Max(0, Math.Min(TotemProgressRules.MaxLevel, level)) / 10 * 2f;
        /// <summary>
        /// Nonzero only where a tier starts. For example, level 30 gives 1.5 − 1 = 0.5, and level
        /// 31 gives 0.
        /// </summary>
        public static float HealingUpgradePercent(int level) => HealingPercent(level) - HealingPercent(level - 1);
        public static float HealingPercent(int level) => level < 10 ? 0f : level < 20 ? 0.5f : level < GoingSteadyLevel ? 1f : level < 40 ? 1.5f : level < 50 ? 2f : 3f;
    }
}
