using RiskOfInvincible.Survivors.Invincible;
using Xunit;

namespace Invincible.Tests;

public class AdrenalineMathTests
{
    [Fact]
    public void MeleeBonusIsContinuousAtTheKnee()
    {
        Assert.Equal(.15f, AdrenalineMath.Melee(75f), 5);
        Assert.Equal(.25f, AdrenalineMath.Melee(100f), 5);
        Assert.Equal(.25f, AdrenalineMath.Melee(150f), 5);
    }
}
