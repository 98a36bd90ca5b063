/*
 * Checks InvincibleTotemRules' level thresholds and scaling: Going Steady, the compounding
 * cooldown cut per stack, damage at 0.3 per level with the level clamped to 0 through 50, and
 * healing in steps with upgrades only at levels 30 and 50.
 */
using static RiskOfInvincible.Totems.InvincibleTotemRules;

namespace Invincible.Tests;

public class InvincibleTotemRulesTests
{
    [Fact]
    public void GoingSteadyNeedsLevelThirtyAndALivingBody()
    {
        True(GoingSteadyActive(30, true));
        False(GoingSteadyActive(29, true));
        False(GoingSteadyActive(30, false));
        Equal(1.05f, AllyDamageMultiplier(true));
        Equal(1f, AllyDamageMultiplier(false));
    }

    [Fact]
    public void CooldownMultiplierStacksMultiplicatively()
    {
        Equal(1f, CooldownMultiplier(-2));
        Equal(.93f, CooldownMultiplier(1), 5);
        // Each stack multiplies by 0.93, so three stacks give 0.93³ = 0.804357, and negative
        // counts give 1.
        Equal(.804357f, CooldownMultiplier(3), 5);
    }

    [Fact]
    public void DamageScalesWithClampedLevel()
    {
        // 10 × 0.3 = 3; 60 is clamped to 50, and 50 × 0.3 = 15.
        Equal(3m, DamagePercent(10));
        Equal(15m, DamagePercent(60));
        Equal(0m, DamagePercent(-5));
    }

    [Fact]
    public void HealingStepsAndUpgrades()
    {
        float[] expected = { 0f, .5f, .5f, 1f, 1.5f, 2f, 3f };
        int[] levels = { 9, 10, 19, 20, 30, 40, 50 };
        // Healing is 0 below level 10 and 0.5 from 10, then 1, 1.5, 2 and 3 at levels 20, 30, 40
        // and 50.
        for (int i = 0; i < levels.Length; i++) Equal(expected[i], HealingPercent(levels[i]));
        Equal(.5f, HealingUpgradePercent(30));
        Equal(1f, HealingUpgradePercent(50));
        Equal(0f, HealingUpgradePercent(31));
    }
}
