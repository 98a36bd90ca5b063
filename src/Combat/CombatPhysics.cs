using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Mass and velocity reads, segment math, the dash sweep and the pushes.</summary>
public static class CombatPhysics
{
    const float DefaultMass = 100f;
    const float SonicRadius = 14f;

    public static Vector3 Closest(Vector3 start, Vector3 end, Vector3 point)
    {
        Vector3 segment = end - start;
        float length = segment.sqrMagnitude;
        if (length < 1e-12f) return start;
        return start + segment * Mathf.Clamp01(Vector3.Dot(point - start, segment) / length);
    }

    public static Vector3 Velocity(CharacterBody body)
    {
        if (!body) return Vector3.zero;
        CharacterMotor motor = body.characterMotor;
        if (motor) return motor.velocity;
        Rigidbody rigidbody = body.GetComponent<Rigidbody>();
        return rigidbody ? rigidbody.velocity : Vector3.zero;
    }

    public static float Mass(CharacterBody body)
    {
        float mass = 0f;
        if (body)
        {
            CharacterMotor motor = body.characterMotor;
            Rigidbody rigidbody = motor ? null : body.GetComponent<Rigidbody>();
            mass = motor ? motor.mass : rigidbody ? rigidbody.mass : DefaultMass;
        }
        return mass > 0f && !float.IsInfinity(mass) && !float.IsNaN(mass) ? mass : DefaultMass;
    }

    /// <summary>Pushes a killed victim's corpse; a missing or living victim is left alone.</summary>
    public static void DeathImpulse(CharacterBody victim, Vector3 force)
    {
        if (!victim || !victim.healthComponent || victim.healthComponent.alive) return;
        Push(victim, force);
    }

    /// <summary>
    /// Scatters enemies near <paramref name="origin"/> radially, strongest at the centre. Called on every peer, so only the
    /// server pushes.
    /// </summary>
    public static void SonicPush(CharacterBody source, Vector3 origin)
    {
        if (!NetworkServer.active || !source) return;
        foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
        {
            if (!MeleeCombat.AimEnemy(source, body) || body.healthComponent.IsImmuneToPhysicsForces()) continue;
            Vector3 away = body.corePosition - origin;
            float distance = away.magnitude;
            if (distance > SonicRadius) continue;
            Vector3 flat = Vector3.ProjectOnPlane(away, Vector3.up);
            Vector3 direction = (flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero) + Vector3.up * 0.35f;
            float speed = Mathf.Lerp(30f, 10f, distance / SonicRadius);
            Push(body, direction.normalized * (speed * Mass(body)));
        }
    }

    /// <summary>
    /// Server only: sweeps a body-sized capsule from <paramref name="from"/> to <paramref name="to"/> and damages each
    /// enemy once per dash (<paramref name="struck"/> lives for the whole dash), knocking it along the dash harder with speed.
    /// </summary>
    public static void Dash(CharacterBody attacker, Vector3 from, Vector3 to, HashSet<HealthComponent> struck, float damageCoefficient, float speed)
    {
        if (!NetworkServer.active || !attacker) return;
        float radius = Mathf.Max(attacker.radius, attacker.characterMotor ? attacker.characterMotor.capsuleRadius : 0f) + 0.5f;
        Vector3 travel = to - from;
        Vector3 direction = travel.sqrMagnitude > 1e-6f ? travel.normalized : attacker.inputBank ? attacker.inputBank.aimDirection : attacker.transform.forward;
        ICombatPresentation presentation = attacker.GetComponent<ICombatPresentation>();
        foreach (Collider collider in Physics.OverlapCapsule(from, to, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
            if (!health || struck.Contains(health) || !MeleeCombat.AimEnemy(attacker, health.body) || !GrabContactGeometry.Valid(hurtBox, health)) continue;
            Vector3 point = GrabContactGeometry.Surface(collider, Closest(from, to, collider.bounds.center));
            if (!GrabContactGeometry.ClearPath(Closest(from, to, point), point, health.body)) continue;
            struck.Add(health);
            // The knockback speed (at least 10) times the victim's mass stays well above the 2 × mass that marks a launch.
            Vector3 force = (direction + Vector3.up * 0.3f).normalized * ((10f + speed * 0.2f) * Mass(health.body));
            DamageInfo damage = new()
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = attacker.damage * damageCoefficient,
                crit = Util.CheckRoll(attacker.crit), position = point, force = force, inflictedHurtbox = hurtBox,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility)
            };
            health.TakeDamage(damage);
            if (!damage.rejected) presentation?.Hit(health.body, damageCoefficient, false);
        }
    }

    static void Push(CharacterBody body, Vector3 force)
    {
        CharacterMotor motor = body.characterMotor;
        if (motor) { motor.ApplyForce(force, true); return; }
        Rigidbody rigidbody = body.GetComponent<Rigidbody>();
        if (rigidbody) rigidbody.velocity += force / Mass(body);
    }
}
