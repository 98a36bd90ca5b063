using RiskOfInvincible.Totems;
using Xunit;

namespace Invincible.Tests;

public class TotemRulesTests
{
    [Theory]
    [InlineData(0, 0f), InlineData(9, 0f), InlineData(10, .5f), InlineData(29, 1f), InlineData(30, 1.5f), InlineData(49, 2f), InlineData(50, 3f), InlineData(80, 3f)]
    public void KillHealStepsUpEveryTenLevels(int level, float percent) => Assert.Equal(percent, InvincibleTotemRules.HealingPercent(level));

    [Fact]
    public void GoingSteadyNeedsLevelThirtyAndALivingSource()
    {
        Assert.False(InvincibleTotemRules.GoingSteadyActive(29, true));
        Assert.True(InvincibleTotemRules.GoingSteadyActive(30, true));
        Assert.False(InvincibleTotemRules.GoingSteadyActive(50, false));
    }

    [Fact]
    public void GoingSteadyCooldownStacksMultiplicativelyPerSource()
    {
        Assert.Equal(1f, InvincibleTotemRules.CooldownMultiplier(0));
        Assert.Equal(1f, InvincibleTotemRules.CooldownMultiplier(-2));
        Assert.Equal(.93f, InvincibleTotemRules.CooldownMultiplier(1), 5);
        Assert.Equal(.93f * .93f * .93f, InvincibleTotemRules.CooldownMultiplier(3), 5);
        Assert.Equal(1.05f, InvincibleTotemRules.AllyDamageMultiplier(true));
        Assert.Equal(1f, InvincibleTotemRules.AllyDamageMultiplier(false));
    }

    [Fact]
    public void StillStandingPaysTwentyPercentOnceWhenImmunityEndsAtLevelFifty()
    {
        var recovery = new StillStandingRecovery();
        recovery.Arm(50);
        Assert.Equal(0f, recovery.Finish(1f, .5f, 50, true));
        Assert.Equal(.2f, recovery.Finish(.01f, 0f, 50, true));
        Assert.Equal(0f, recovery.Finish(.01f, 0f, 50, true));
    }

    [Fact]
    public void StillStandingPaysNothingBelowFiftyOrAfterDeathOrCancel()
    {
        var recovery = new StillStandingRecovery();
        recovery.Arm(49);
        Assert.Equal(0f, recovery.Finish(.01f, 0f, 50, true));
        recovery.Arm(50);
        Assert.Equal(0f, recovery.Finish(1f, .9f, 50, false));
        Assert.Equal(0f, recovery.Finish(.01f, 0f, 50, true));
        recovery.Arm(50); recovery.Cancel();
        Assert.Equal(0f, recovery.Finish(.01f, 0f, 50, true));
        recovery.Arm(50);
        Assert.Equal(0f, recovery.Finish(.01f, 0f, 40, true));
    }
}
