/*
 * Checks InvincibleMomentumRules' dash speed and throw velocity with System.Numerics vectors,
 * including NaN, infinite and negative inputs.
 */
using System.Numerics;
using static RiskOfInvincible.Survivors.Invincible.InvincibleMomentumRules;

namespace Invincible.Tests;

public class InvincibleMomentumRulesTests
{
    [Fact]
    public void DashSpeedNeverSlows()
    {
        // The third argument is a floor, so 90 is kept over the computed 80; NaN and infinite
        // inputs fall back to 65, and a negative second argument gives 0.
        Equal(80f, DashSpeed(.5f, 1f, 0f));
        Equal(90f, DashSpeed(.5f, 1f, 90f));
        Equal(190f, DashSpeed(3f, 2f, -50f));
        Equal(65f, DashSpeed(float.NaN, float.PositiveInfinity, float.NaN));
        Equal(0f, DashSpeed(1f, -1f, 0f));
    }

    [Fact]
    public void ThrowCappedBeforeInherited()
    {
        var heavy = new Vector3(0f, 9f, 50f);
        // At 100 the throw is (0, 9, 50) whatever the aim, and a NaN or infinite aim or a NaN
        // second argument gives the same result.
        Equal(heavy, ThrowVelocity(new Vector3(0f, 0f, 3f), 100f, Vector3.Zero));
        Equal(heavy, ThrowVelocity(Vector3.Zero, float.NaN, new Vector3(float.NaN, 0f, 0f)));
        Equal(heavy, ThrowVelocity(new Vector3(float.PositiveInfinity, 0f, 0f), 100f, Vector3.Zero));
        // At 50 the throw has length 70 along the aim with the same 9 : 50 lift; inherited
        // velocity is added after the cap, and -5 behaves like 50.
        var light = ThrowVelocity(Vector3.UnitX, 50f, Vector3.Zero);
        Equal(70f, light.Length(), 4);
        Equal(9f / 50f, light.Y / light.X, 5);
        Equal(light + new Vector3(0f, 0f, 30f), ThrowVelocity(Vector3.UnitX, 50f, new Vector3(0f, 0f, 30f)));
        Equal(70f, ThrowVelocity(Vector3.UnitX, -5f, Vector3.Zero).Length(), 4);
    }
}
