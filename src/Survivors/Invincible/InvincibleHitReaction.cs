/*
 * Plays a flinch when the character takes direct damage from another body. The server filters each
 * damage report, stamps the hit time, marks the component dirty and flinches locally. Clients
 * receive the timestamp and flinch only if the hit is recent and no relevant state machine is in a
 * skill, stun or frozen state. The machine named ROI_Flight is ignored in that check.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.Projectile;
using UnityEngine.Networking;

/// <summary>A networked, single-use reaction to actual Mark damage.
/// The server owns deduplication; the visual controller owns animation fusion.</summary>
internal sealed class InvincibleHitReaction : NetworkBehaviour
{
    private const float MaxReactionDelay = 0.3f;
    private Run.FixedTimeStamp lastHit = Run.FixedTimeStamp.negativeInfinity;
    private EntityStateMachine[] machines;

    private void Awake()
    {
        // The machines are cached once, so machines added later are not checked.
        machines = GetComponents<EntityStateMachine>();
    }

    /// <summary>Only final, non-DoT primary-body damage qualifies. Damage-over-time
    /// zones are excluded.</summary>
    internal void OnDamage(DamageReport report)
    {
        if (!NetworkServer.active || !IsDirectHit(report) || !CanReact()) return;
        lastHit = Run.FixedTimeStamp.now;
        SetDirtyBit(1u);
        GetComponent<InvincibleVisualController>()?.PlayDirectHitFlinch();
    }

    private static bool IsDirectHit(DamageReport report)
    {
        DamageInfo info = report.damageInfo;
        // This rejects zero damage, rejected hits, missing or self attackers, DoT ticks and
        // delayed second halves.
        if (report.damageDealt <= 0f || info.rejected || !report.attackerBody ||
            report.attackerBody == report.victimBody || info.dotIndex != DotController.DotIndex.None ||
            info.delayedDamageSecondHalf) return false;
        const uint nonDirect = 0x84220800u;
        const uint excludedExtended = 0x4010u;
        // A hit with any flag from either mask set counts as not direct, as does one inflicted by
        // a damage zone.
        if (((uint)info.damageType.damageType & nonDirect) != 0 ||
            ((uint)info.damageType.damageTypeExtended & excludedExtended) != 0 ||
            (bool)info.inflictor && info.inflictor.GetComponent<ProjectileDotZone>()) return false;
        // Any remaining hit must have struck a hurtbox or come from a projectile.
        return info.inflictedHurtbox || (bool)info.inflictor &&
            info.inflictor.GetComponent<ProjectileController>();
    }

    private bool CanReact()
    {
        foreach (EntityStateMachine machine in machines)
        {
            if (machine.customName == "ROI_Flight") continue;
            if (machine.state is BaseSkillState || machine.state is StunState ||
                machine.state is FrozenState) return false;
        }
        return true;
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // The timestamp is written only when NetworkDelta.Write allows it for this update.
        if (!NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0u)) return false;
        Run.FixedTimeStamp.Serialize(writer, lastHit);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (!NetworkDelta.Read(reader, initialState)) return;
        lastHit = Run.FixedTimeStamp.Deserialize(reader);
        // A late initial read must not recreate an old impact without witnessing
        // that fixed-time occurrence; dirty updates occur only for current hits.
        if (!initialState && !NetworkServer.active && lastHit.timeSince <= MaxReactionDelay &&
            CanReact()) GetComponent<InvincibleVisualController>()?.PlayDirectHitFlinch();
    }
}
