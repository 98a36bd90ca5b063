using System.Collections.Generic;
using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>
/// Apex Strike's landing blast, dealt once by the server where the dive struck. Its radius is the
/// one the aim preview draws: higher and faster dives reach farther.
/// </summary>
public class MeteorImpact : BaseSkillState
{
    internal const float DamageCoefficient = 10f;
    private const float Duration = 0.5f;
    public Vector3 Origin { get; set; }
    public float Altitude { get; set; }
    public float Speed { get; set; }
    public bool Airborne { get; set; }
    public bool GroundContact { get; set; }

    /// <summary>12 for a low, slow landing up to 25 at full impact scale.</summary>
    internal static float Radius(float altitude, float speed) => Mathf.Lerp(12f, 25f, MeteorTiming.ImpactScale(altitude, speed));

    public override void OnEnter()
    {
        base.OnEnter();
        if (!NetworkServer.active) return;
        // A client's reported point counts only near where the server sees the body.
        Vector3 core = InvincibleMeleeContactNetwork.LatestCore(characterBody, GetComponent<CharacterNetworkTransform>());
        if (!isAuthority && !InvincibleMeleeContactRules.NearbyOrigin(Origin.Numeric(), core.Numeric(), 9f)) Origin = characterBody.footPosition;
        Blast(characterBody, Origin, Radius(Altitude, Speed));
    }

    /// <summary>Each enemy in the sphere is struck once, thrown outward and up.</summary>
    internal static void Blast(CharacterBody attacker, Vector3 origin, float radius)
    {
        var struck = new HashSet<HealthComponent>();
        foreach (Collider collider in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurt = collider.GetComponent<HurtBox>();
            HealthComponent health = hurt ? hurt.healthComponent : null;
            if (!health || !MeleeCombat.AimEnemy(attacker, health.body) || !struck.Add(health)) continue;
            Vector3 point = GrabContactGeometry.Surface(collider, origin);
            Vector3 outward = Vector3.ProjectOnPlane(point - origin, Vector3.up).normalized;
            MeleeCombat.HitHurtBox(attacker, hurt, point, DamageCoefficient,
                (outward * 15f + Vector3.up * 20f) * CombatPhysics.Mass(health.body), DamageSource.Special);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(Origin);
        writer.Write(Altitude);
        writer.Write(Speed);
        writer.Write(Airborne);
        writer.Write(GroundContact);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        Origin = reader.ReadVector3();
        Altitude = reader.ReadSingle();
        Speed = reader.ReadSingle();
        Airborne = reader.ReadBoolean();
        GroundContact = reader.ReadBoolean();
    }
}
