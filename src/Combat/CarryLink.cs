/*
 * Keeps a grabbed body pinned in front of its carrier and lets it go with a chosen velocity.
 * Attach first releases any earlier victim. It then suspends the new victim's gravity, enables its
 * GrabbedBody marker and, on the server, stuns its state machines; Release undoes each of these.
 * Each physics tick, FixedUpdate asks Holds whether the carrier's states still keep the grab, then
 * either places the victim again or releases it with the carrier's own velocity. LateUpdate places
 * it once more each frame.
 */
using EntityStates;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Carrier side of a grab: holds the victim in place each frame and lets it go with a velocity.</summary>
public class CarryLink : MonoBehaviour
{
    /// <summary>
    /// victim is null when nothing is held; Unity's destroyed-object check makes a destroyed victim
    /// test false before the field is cleared.
    /// </summary>
    CharacterBody body, victim;

    public bool HasVictim => victim;
    public bool HasLiveVictim => victim && victim.healthComponent && victim.healthComponent.alive;
    /// <summary>
    /// Returns a true null for a destroyed victim, so reference comparisons against it behave.
    /// </summary>
    internal CharacterBody Victim => victim ? victim : null;

    void Awake() => body = GetComponent<CharacterBody>();

    /// <summary>The victim floats without gravity, its machines stunned (server), and reports IGrabOccupancy.</summary>
    internal void Attach(CharacterBody target)
    {
        // Releasing first keeps the anti-gravity count balanced when one grab replaces another.
        Release(Vector3.zero);
        victim = target;
        (target.GetComponent<GrabbedBody>() ?? target.gameObject.AddComponent<GrabbedBody>()).enabled = true;
        if (target.characterMotor is { } motor)
        {
            var gravity = motor.gravityParameters;
            // This is a counter, not a flag, so Release's decrement leaves any other anti-gravity
            // grants in place.
            gravity.channeledAntiGravityGranterCount++;
            motor.gravityParameters = gravity;
            motor.moveDirection = Vector3.zero;
        }
        // Only machines with a main state are stunned, which are the same machines Release can
        // send back to main.
        if (NetworkServer.active)
            foreach (var machine in target.GetComponents<EntityStateMachine>())
                if (machine.mainStateType.stateType != null) machine.SetInterruptState(new StunState(), InterruptPriority.Vehicle);
        Place();
    }

    internal void Release(Vector3 velocity)
    {
        var held = Victim;
        victim = null;
        if (!held) return;
        // Attach always added or enabled this marker, so disabling it ends the victim's
        // IGrabOccupancy report.
        held.GetComponent<GrabbedBody>().enabled = false;
        if (held.characterMotor is { } motor)
        {
            var gravity = motor.gravityParameters;
            gravity.channeledAntiGravityGranterCount--;
            motor.gravityParameters = gravity;
            motor.velocity = velocity;
            if (velocity.y > 0f) motor.Motor.ForceUnground();
        }
        else if (held.GetComponent<Rigidbody>() is { } rigidbody) rigidbody.velocity = velocity;
        // Machines that are still stunned, or about to be, return to main; machines that have
        // already moved on are left alone.
        if (NetworkServer.active)
            foreach (var machine in held.GetComponents<EntityStateMachine>())
                if ((machine.state is StunState || machine.nextState is StunState) && machine.mainStateType.stateType != null) machine.SetNextStateToMain();
    }

    void FixedUpdate()
    {
        // A destroyed victim is dropped without Release, since no body is left to restore.
        if (!HasVictim) victim = null;
        else if (!Holds()) Release(CombatPhysics.Velocity(body));
        else Place();
    }

    void LateUpdate() { if (HasVictim) Place(); }

    /// <summary>Held while a grab state or a state the grab yielded to runs and every machine's state keeps the hold.</summary>
    bool Holds()
    {
        var profile = GetComponent<GrabSkillProfile>();
        if (!profile || !body || !body.healthComponent || !body.healthComponent.alive) return false;
        bool owned = false;
        foreach (var machine in GetComponents<EntityStateMachine>())
        {
            if (!profile.HoldsDuring(machine.state)) return false;
            owned |= machine.state is CrushingGrasp or GraspRelease || profile.YieldsTo(machine.state);
        }
        // At least one machine must run the grab itself or a state it yielded to; a carrier doing
        // neither drops the victim.
        return owned;
    }

    /// <summary>At the visual's carry point, else in front of the chest along the aim.</summary>
    void Place()
    {
        var presentation = ComponentPolicies.Find<ICarryPresentation>(gameObject);
        Vector3 facing = Vector3.ProjectOnPlane(body.inputBank ? body.inputBank.aimDirection : transform.forward, Vector3.up);
        // Aiming almost straight up or down leaves no usable horizontal part, so the body's
        // forward is used instead.
        if (facing.sqrMagnitude < 1e-4f) facing = transform.forward;
        // For example, a carrier radius of 1 and a victim radius of 0.8 put the victim 1 + 0.8 +
        // 0.3 = 2.1 m out from the core and 0.3 m up.
        victim.transform.position = presentation != null ? presentation.CarryPosition(victim)
            : body.corePosition + facing.normalized * (body.radius + victim.radius + 0.3f) + Vector3.up * 0.3f;
        var model = victim.modelLocator ? victim.modelLocator.modelTransform : null;
        if (presentation != null && model) model.rotation = presentation.CarryFrameRotation;
        // Velocity is zeroed at each placement so the victim's motor builds no speed while it is
        // moved by position.
        if (victim.characterMotor) victim.characterMotor.velocity = Vector3.zero;
    }
}

/// <summary>Victim side of a grab: enabled while held.</summary>
sealed class GrabbedBody : MonoBehaviour, IGrabOccupancy { }
