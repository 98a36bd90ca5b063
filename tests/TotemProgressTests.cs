using static RiskOfInvincible.Totems.TotemProgressRules;

namespace Invincible.Tests;

public class TotemProgressTests
{
    [Fact]
    public void LevelRunsFromZeroAtNoKillsToFiftyAtTheMasteryTotal()
    {
        Equal(0, Level(0, 18000));
        Equal(0, Level(1, 18000));
        Equal(49, Level(17999, 18000));
        Equal(50, Level(18000, 18000));
        Equal(50, Level(ulong.MaxValue, 18000));
    }

    [Fact]
    public void LevelTenNeedsOneHundredthOfTheTotal()
    {
        Equal(9, Level(719, 18000));
        Equal(10, Level(720, 18000));
    }

    [Fact]
    public void EachLevelCostsMoreKillsThanTheOneBefore()
    {
        int level = 0; ulong reached = 0, lastCost = 0;
        for (ulong kills = 1; kills <= 3000; kills++)
        {
            int now = Level(kills, 3000);
            InRange(now, level, level + 1);
            if (now == level) continue;
            True(kills - reached > lastCost, "level " + now + " costs no more than the one before");
            lastCost = kills - reached; reached = kills; level = now;
        }
        Equal(50, level);
    }

    [Fact]
    public void ChangingTheTotalRescalesTheSameKills()
    {
        for (ulong kills = 0; kills <= 5000; kills += 37)
            Equal(Level(kills, 5000), Level(kills * 3, 15000));
        True(Level(4000, 18000) < Level(4000, 9000));
    }

    [Fact]
    public void RegisteredTargetIsTheDefaultAndOthersGetOneInRange()
    {
        RegisterMasteryTarget("TestBody", 42000);
        Equal(42000, DefaultMasteryKillsForBody("TestBody"));
        InRange(DefaultMasteryKillsForBody("UnknownBody"), 3000, 3000000);
    }
}
