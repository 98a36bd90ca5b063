/*
 * Speeds up how knockback from this survivor's secondary, utility and special skills appears over
 * the network, for living non-boss, non-champion, non-player victims. For a strong hit or a throw,
 * the side with authority forces the victim's transform to transmit at once and then about every
 * 0.039 s for a short window. Clients drop the interpolation factor to 0.7 for 0.2 s and then
 * restore it gradually. The component is added to the victim on demand and disables itself once
 * neither effect is active. Initialize and Shutdown subscribe and unsubscribe the global damage
 * events.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Shortens only knockback presentation. Damage, force, collision,
/// acceleration, active movement, and reconciliation remain authoritative.</summary>
[DefaultExecutionOrder(-100)]
internal sealed class InvincibleKnockbackPlayback : MonoBehaviour
{
    private CharacterNetworkTransform movement;
    /// <summary>
    /// This is the fixed time at which forced sending ends.
    /// </summary>
    private float sendUntil;
    private float nextSend;
    private float catchUpUntil;
    /// <summary>
    /// This is the interpolation factor to restore once easing ends.
    /// </summary>
    private float normalFactor;
    /// <summary>
    /// This is the value this component last wrote; if the transform holds another value, other
    /// code changed it and easing yields.
    /// </summary>
    private float appliedFactor;
    private bool easing;

    internal static void Initialize()
    {
        GlobalEventManager.onServerDamageDealt += OnServerDamage;
        GlobalEventManager.onClientDamageNotified += OnClientDamage;
    }

    internal static void Shutdown()
    {
        GlobalEventManager.onServerDamageDealt -= OnServerDamage;
        GlobalEventManager.onClientDamageNotified -= OnClientDamage;
    }

    private static bool KnockbackSkill(DamageSource source) => source switch
    {
        DamageSource.Secondary or DamageSource.Utility => true,
        _ => source == DamageSource.Special,
    };

    private static CharacterNetworkTransform EligibleMovement(CharacterBody victim)
    {
        if (!victim || !victim.healthComponent || !victim.healthComponent.alive || victim.isBoss ||
            victim.isChampion || victim.isPlayerControlled || victim.healthComponent.IsImmuneToPhysicsForces()) return null;
        return victim.GetComponent<CharacterNetworkTransform>();
    }

    private static InvincibleKnockbackPlayback OnTarget(CharacterNetworkTransform movement)
    {
        InvincibleKnockbackPlayback playback = movement.GetComponent<InvincibleKnockbackPlayback>();
        if (!playback) playback = movement.gameObject.AddComponent<InvincibleKnockbackPlayback>();
        playback.movement = movement;
        playback.enabled = true;
        return playback;
    }

    private static void OnServerDamage(DamageReport report)
    {
        if (report.damageInfo.rejected || !KnockbackSkill(report.damageInfo.damageType.damageSource) ||
            !report.attackerBody || !report.attackerBody.GetComponent<HumanAdrenaline>()) return;
        CharacterNetworkTransform movement = EligibleMovement(report.victimBody);
        // Sending is forced only where this side has authority and the transmit interval exceeds
        // 0.04 s.
        if (!movement || !movement.hasEffectiveAuthority || movement.positionTransmitInterval <= 0.04f) return;
        // The force must reach twice the victim's mass: a mass of 100 needs a force magnitude of
        // at least 200.
        float threshold = CombatPhysics.Mass(report.victimBody) * 2f;
        if (report.damageInfo.force.sqrMagnitude < threshold * threshold) return;
        OnTarget(movement).sendUntil = Time.fixedTime + 0.18f;     // immediate opening packet plus a tail
    }

    private static void OnClientDamage(DamageDealtMessage report)
    {
        // This runs on clients only, because the server side is handled by OnServerDamage.
        if (NetworkServer.active || report.damage <= 0f || report.delayedHit ||
            !KnockbackSkill(report.damageType.damageSource) || !report.attacker ||
            !report.attacker.GetComponent<HumanAdrenaline>() || !report.victim) return;
        AccelerateClient(EligibleMovement(report.victim.GetComponent<CharacterBody>()));
    }

    /// <summary>When a victim is thrown, the server sends its position at once
    /// and clients interpolate it faster.</summary>
    internal static void OnThrow(CharacterBody victim)
    {
        CharacterNetworkTransform movement = victim
            ? victim.GetComponent<CharacterNetworkTransform>() : null;
        if (!movement) return;
        if (NetworkServer.active && movement.hasEffectiveAuthority)
        {
            InvincibleKnockbackPlayback playback = OnTarget(movement);
            // A negative-infinity last send time makes the transform treat a send as overdue.
            movement.lastPositionTransmitTime = float.NegativeInfinity;
            playback.sendUntil = Time.fixedTime + 0.25f;
        }
        else if (!NetworkServer.active) AccelerateClient(movement);
    }

    private static void AccelerateClient(CharacterNetworkTransform movement)
    {
        if (!movement || movement.hasEffectiveAuthority) return;
        // When the factor is already at or below 0.7, only the catch-up window is extended, and
        // only if this component's easing still owns the value.
        if (movement.interpolationFactor <= 0.7f)
        {
            InvincibleKnockbackPlayback active = movement.GetComponent<InvincibleKnockbackPlayback>();
            if (active && active.easing && active.appliedFactor == movement.interpolationFactor)
                active.catchUpUntil = Time.fixedTime + 0.2f;
            return;
        }
        InvincibleKnockbackPlayback playback = OnTarget(movement);
        // The restore target is recaptured unless this component is already easing with its own
        // value in place.
        if (!playback.easing || movement.interpolationFactor != playback.appliedFactor)
            playback.normalFactor = movement.interpolationFactor;
        playback.appliedFactor = 0.7f;
        movement.interpolationFactor = playback.appliedFactor;
        playback.catchUpUntil = Time.fixedTime + 0.2f;
        playback.easing = true;
    }

    private void FixedUpdate()
    {
        if (!movement) { enabled = false; return; }
        float now = Time.fixedTime;
        // Forced sends are throttled to one per 0.039 s inside the window.
        if (now <= sendUntil && movement.hasEffectiveAuthority && now >= nextSend)
        {
            movement.lastPositionTransmitTime = float.NegativeInfinity;
            nextSend = now + 0.039f;
        }
        if (easing && movement.interpolationFactor != appliedFactor) easing = false;
        if (easing && (now >= catchUpUntil || movement.hasEffectiveAuthority))
        {
            // With authority the factor returns at once; otherwise RestoreInterpolation steps it
            // toward the normal value.
            appliedFactor = movement.hasEffectiveAuthority ? normalFactor :
                InvincibleMeleeContactRules.RestoreInterpolation(appliedFactor, normalFactor,
                    movement.positionTransmitInterval, Time.fixedDeltaTime);
            movement.interpolationFactor = appliedFactor;
            easing = appliedFactor < normalFactor;
        }
        if (now > sendUntil && !easing) enabled = false;
    }

    private void OnDisable()
    {
        // The factor is restored only if the transform still holds the value this component wrote.
        if (easing && movement && movement.interpolationFactor == appliedFactor)
            movement.interpolationFactor = normalFactor;
        easing = false;
    }
}
