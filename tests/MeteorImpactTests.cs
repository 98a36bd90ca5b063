using RoR2;
using UnityEngine;

namespace Invincible.Tests;

public class MeteorImpactTests : IDisposable
{
    public MeteorImpactTests() => EngineLoop.Reset();
    public void Dispose() => EngineLoop.Reset();

    [Fact]
    public void RadiusIsTheOneTheAimPreviewDraws()
    {
        Equal(12f, MeteorImpact.Radius(0f, 0f));
        // The preview's own example: 30 above the floor, 40 away, spans about 20.2.
        Equal(20.2f, MeteorImpact.Radius(30f, MeteorTiming.PredictedSpeed(40f)), 1);
        Equal(25f, MeteorImpact.Radius(500f, 500f));
    }

    [Fact]
    public void BlastStrikesOnlyEnemiesInsideTheRadius()
    {
        var attacker = new GameObject("Invincible", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
        attacker.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        attacker.GetComponent<CharacterBody>().baseCrit = 0f;
        // Hurtbox surfaces at 11.5 and 12.5 from the origin.
        CharacterBody inside = ViltrumiteSkillsTests.Enemy(new Vector3(12f, 0f, 0f));
        CharacterBody outside = ViltrumiteSkillsTests.Enemy(new Vector3(0f, 0f, -13f));
        EngineLoop.FixedStep();
        float full = inside.healthComponent.health;
        MeteorImpact.Blast(attacker.GetComponent<CharacterBody>(), Vector3.zero, MeteorImpact.Radius(0f, 0f));
        Equal(full - attacker.GetComponent<CharacterBody>().damage * MeteorImpact.DamageCoefficient, inside.healthComponent.health, 3);
        Equal(full, outside.healthComponent.health);
    }
}
