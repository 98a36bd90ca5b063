using RiskOfInvincible.Totems;
using Xunit;

namespace Invincible.Tests;

public class TotemProgressTests
{
    [Fact]
    public void LevelRunsFromZeroAtNoKillsToFiftyAtTheMasteryTotal()
    {
        Assert.Equal(0, TotemProgressRules.Level(0, 18000));
        Assert.Equal(0, TotemProgressRules.Level(1, 18000));
        Assert.Equal(49, TotemProgressRules.Level(17999, 18000));
        Assert.Equal(50, TotemProgressRules.Level(18000, 18000));
        Assert.Equal(50, TotemProgressRules.Level(ulong.MaxValue, 18000));
    }

    [Fact]
    public void LevelTenNeedsOneHundredthOfTheTotal()
    {
        Assert.Equal(9, TotemProgressRules.Level(719, 18000));
        Assert.Equal(10, TotemProgressRules.Level(720, 18000));
    }

    [Fact]
    public void EachLevelCostsMoreKillsThanTheOneBefore()
    {
        int level = 0; ulong reached = 0, lastCost = 0;
        for (ulong kills = 1; kills <= 3000; kills++)
        {
            int now = TotemProgressRules.Level(kills, 3000);
            Assert.InRange(now, level, level + 1);
            if (now == level) continue;
            Assert.True(kills - reached > lastCost, "level " + now + " costs no more than the one before");
            lastCost = kills - reached; reached = kills; level = now;
        }
        Assert.Equal(50, level);
    }

    [Fact]
    public void ChangingTheTotalRescalesTheSameKills()
    {
        for (ulong kills = 0; kills <= 5000; kills += 37)
            Assert.Equal(TotemProgressRules.Level(kills, 5000), TotemProgressRules.Level(kills * 3, 15000));
        Assert.True(TotemProgressRules.Level(4000, 18000) < TotemProgressRules.Level(4000, 9000));
    }

    [Fact]
    public void RegisteredTargetIsTheDefaultAndOthersGetOneInRange()
    {
        TotemProgressRules.RegisterMasteryTarget("TestBody", 42000);
        Assert.Equal(42000, TotemProgressRules.DefaultMasteryKillsForBody("TestBody"));
        Assert.InRange(TotemProgressRules.DefaultMasteryKillsForBody("UnknownBody"), 3000, 3000000);
    }
}
