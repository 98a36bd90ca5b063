using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>After a grab: a slam (straight down at HammerContact) or a throw along the aim (at ThrowRelease,
/// or at once without SynchronizeThrow). A thrown victim strikes the enemies it passes through until the
/// state ends.</summary>
public class GraspRelease : BaseSkillState
{
    const float SlamDamage = 6f, ThrowDamage = 4f, CrowdDamage = 3f;

    GrabSkillProfile profile;
    CarryLink link;
    CharacterBody victim;
    DashCollisionGuard thrownGuard;
    Vector3 momentum, lastVictimPosition;
    bool released;
    readonly HashSet<HealthComponent> struck = new();

    public bool Slam { get; internal set; }
    public bool AnimatedThrow => !Slam && profile && profile.AnimatedThrow;
    public float PoseAge => fixedAge;
    public float ThrowPoseAge => Slam ? 0f : fixedAge;
    public Vector3 ThrowDirection { get; private set; }

    float ReleaseTime => Slam ? profile.HammerContact : profile.SynchronizeThrow ? profile.ThrowRelease : 0f;
    float Duration => Slam ? profile.HammerDuration : profile.ThrowDuration;

    public override void OnEnter()
    {
        base.OnEnter();
        profile = GetComponent<GrabSkillProfile>();
        link = GetComponent<CarryLink>();
        if (!profile) { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (link && link.Victim) victim = link.Victim;
        if (isAuthority) ThrowDirection = GetAimRay().direction;
        if (!Slam) momentum = profile.CaptureThrowMomentum();
        StartAimMode();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!profile) return;
        if (!released && !Slam && isAuthority) ThrowDirection = GetAimRay().direction;
        if (!released && fixedAge >= ReleaseTime) LetGo();
        else if (released && !Slam) StrikeCrowd();
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    void LetGo()
    {
        released = true;
        if (!victim) return;
        // A client's throw: the server takes the owner's aim from the body's newest CharacterNetworkTransform snapshot.
        if (!Slam && !isAuthority && NetworkServer.active && GetComponent<CharacterNetworkTransform>() is { } owner)
            ThrowDirection = owner.newestNetSnapshot.aimDirection;
        Vector3 velocity = Slam ? profile.ThrowVelocity(victim, true, ThrowDirection)
            : profile.ThrowVelocity(victim, false, ThrowDirection, momentum);
        profile.PrepareThrowPlayback(victim);
        Hit(characterBody, victim, Slam ? SlamDamage : ThrowDamage, velocity * CombatPhysics.Mass(victim));
        if (link && link.Victim == victim) link.Release(velocity);
        // A thrown victim goes through the crowd, as a launch does.
        if (!Slam) (thrownGuard = victim.GetComponent<DashCollisionGuard>() ?? victim.gameObject.AddComponent<DashCollisionGuard>()).Launch = this;
        lastVictimPosition = victim.corePosition;
    }

    public override void OnExit()
    {
        // The guard is cleared only if it still refers to this throw.
        if (thrownGuard && thrownGuard.Launch == this) thrownGuard.Launch = null;
        base.OnExit();
    }

    /// <summary>Server: each enemy the thrown victim's core sweeps within both radii is struck once.</summary>
    void StrikeCrowd()
    {
        if (!NetworkServer.active || !victim) return;
        Vector3 from = lastVictimPosition, to = victim.corePosition, push = CombatPhysics.Velocity(victim) * 0.5f;
        lastVictimPosition = to;
        foreach (var other in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
        {
            if (other == victim || !other.healthComponent || struck.Contains(other.healthComponent) ||
                !MeleeCombat.AimEnemy(characterBody, other)) continue;
            float reach = victim.radius + other.radius;
            if ((other.corePosition - CombatPhysics.Closest(from, to, other.corePosition)).sqrMagnitude > reach * reach) continue;
            struck.Add(other.healthComponent);
            Hit(characterBody, other, CrowdDamage, push * CombatPhysics.Mass(other));
        }
    }

    /// <summary>Grab, slam and throw hits: secondary-skill melee damage on the victim's main hurtbox (server).</summary>
    internal static bool Hit(CharacterBody attacker, CharacterBody victim, float coefficient, Vector3 force) =>
        victim && victim.mainHurtBox && MeleeCombat.HitHurtBox(attacker, victim.mainHurtBox, victim.corePosition,
            coefficient, force, DamageSource.Secondary);

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(Slam);
        writer.Write(ThrowDirection);
        writer.Write(victim ? victim.gameObject : null);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        Slam = reader.ReadBoolean();
        ThrowDirection = reader.ReadVector3();
        var held = reader.ReadGameObject();
        victim = held ? held.GetComponent<CharacterBody>() : null;
    }
}
