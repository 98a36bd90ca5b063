using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Clip requests, the enemy test and the server's hurtbox hit.</summary>
public static class MeleeCombat
{
    public static void Clip(GameObject body, string clipName)
    {
        if (body) body.GetComponent<ICombatPresentation>()?.PlaySkillClip(clipName);
    }

    /// <summary>A living body of another team.</summary>
    public static bool AimEnemy(CharacterBody attacker, CharacterBody candidate) =>
        attacker && candidate && candidate != attacker && candidate.gameObject.activeInHierarchy &&
        candidate.healthComponent && candidate.healthComponent.alive &&
        TeamComponent.GetObjectTeam(candidate.gameObject) != TeamComponent.GetObjectTeam(attacker.gameObject);

    /// <summary>
    /// Server only: damages the hurtbox's owner directly with HealthComponent.TakeDamage. This path is not an OverlapAttack,
    /// which the Adrenaline patch already multiplies, so the presentation's melee multiplier is applied here, once.
    /// </summary>
    public static bool HitHurtBox(CharacterBody attacker, HurtBox hurtBox, Vector3 point, float damageCoefficient, Vector3 force,
        DamageSource source, float procCoefficient = 1f)
    {
        HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
        if (!NetworkServer.active || !GrabContactGeometry.Valid(hurtBox, health) || !AimEnemy(attacker, health.body)) return false;
        ICombatPresentation presentation = attacker.GetComponent<ICombatPresentation>();
        DamageInfo damage = new()
        {
            attacker = attacker.gameObject, inflictor = attacker.gameObject, position = point, force = force,
            damage = attacker.damage * damageCoefficient * (presentation?.MeleeMultiplier ?? 1f),
            crit = Util.CheckRoll(attacker.crit), procCoefficient = procCoefficient, inflictedHurtbox = hurtBox,
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
        };
        health.TakeDamage(damage);
        if (damage.rejected) return false;
        if (presentation != null)
        {
            presentation.Hit(health.body, damageCoefficient, false);
            presentation.PauseImpact(damageCoefficient >= 2.5f ? 0.08f : 0.04f);
        }
        return true;
    }
}
