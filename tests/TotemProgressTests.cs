/*
 * Fixes points on the totem level curve: 0 at zero kills, 10 first at 720 of 18000, 49 one short,
 * 50 at the total.
 */
using static RiskOfInvincible.Totems.TotemProgressRules;

namespace Invincible.Tests;

public class TotemProgressTests
{
    [Fact]
    public void LevelRunsFromZeroAtNoKillsToFiftyAtTheMasteryTotal()
    {
        Equal(0, Level(0, 18000));
        // Level ten needs one hundredth of the total.
        Equal(9, Level(719, 18000));
        Equal(10, Level(720, 18000));
        Equal(49, Level(17999, 18000));
        Equal(50, Level(18000, 18000));
    }
}
