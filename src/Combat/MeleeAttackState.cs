using EntityStates;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Shared punch state: the authority picks a target, closes on it at <see cref="ApproachSpeed"/> until
/// <see cref="StandOff"/> (or the contact reach, if shorter) from its surface, and runs either the barrage tick or the subclass's animation chain.
/// </summary>
public abstract class MeleeAttackState : BaseSkillState, IFlightSkillPolicy
{
    protected const float ApproachSpeed = 60f, StandOff = 2.5f;
    protected CharacterBody target;
    protected abstract bool AimAtHurtBoxes { get; }
    protected abstract float ContactReach { get; }
    /// <summary>True while another state owns the motor; the approach then leaves the body alone.</summary>
    protected abstract bool YieldMovement { get; }
    protected abstract bool Barrage { get; }
    protected abstract bool RetargetFromAim { get; }
    protected virtual bool AnimationDriven => false;
    protected virtual bool FollowMovingTarget => false;
    /// <summary>Gap from the attacker's core to the target's surface at entry.</summary>
    protected float TargetClearance { get; private set; }
    protected float PunchDamage => 2f;
    protected float FinisherDamage => 4f;
    /// <summary>Height of the attacker's core over the contact point, carried from punch to punch while airborne.</summary>
    protected float ContactAltitude { get; set; }
    Vector3 goal;
    bool approaching;
    float Reach => Mathf.Min(StandOff, ContactReach);
    /// <summary>The approach drives the motor, so flight writes no velocity meanwhile.</summary>
    public FlightSkillMode FlightMode => YieldMovement ? FlightSkillMode.Sustain : FlightSkillMode.OverrideMotion;

    public override void OnEnter()
    {
        base.OnEnter();
        if (!isAuthority) return;
        // 16 and 18 are the ranges the target highlight shows.
        target = GrabContactGeometry.Select(characterBody, Barrage ? 18f : 16f, RetargetFromAim);
        if (!target || !Contact(out Vector3 contact)) return;
        TargetClearance = (contact - characterBody.corePosition).magnitude;
        goal = contact;
        approaching = TargetClearance > Reach;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority) Approach();
        if (Barrage)
        {
            TickBarrage();
            bool held = inputBank.skill1.down || (GetComponent<SkillInputOverride>()?.Primary ?? false);
            if (isAuthority && !held) outer.SetNextStateToMain();
        }
        else if (AnimationDriven) StepAnimationChain();
    }

    protected virtual void StepAnimationChain() { }
    protected virtual void TickBarrage() { }

    void Approach()
    {
        CharacterMotor motor = characterMotor;
        if (!approaching || !motor) return;
        if (!target || !target.healthComponent.alive || YieldMovement) { Stop(motor); return; }
        if (FollowMovingTarget && Contact(out Vector3 contact)) goal = contact;
        Vector3 core = characterBody.corePosition;
        Vector3 offset = goal - core;
        if (!motor.isGrounded) offset.y += ContactAltitude;
        else offset.y = 0f;
        float gap = offset.magnitude - Reach;
        if (gap <= 0.05f)
        {
            if (!motor.isGrounded) ContactAltitude = core.y - goal.y;
            // A moving target is chased again when it gets away; a fixed goal is done.
            if (FollowMovingTarget) motor.velocity = Vector3.zero; else Stop(motor);
            return;
        }
        motor.velocity = offset.normalized * Mathf.Min(ApproachSpeed, gap / Time.fixedDeltaTime);
    }

    void Stop(CharacterMotor motor)
    {
        approaching = false;
        motor.velocity = new Vector3(0f, Mathf.Min(0f, motor.velocity.y), 0f);
    }

    bool Contact(out Vector3 contact)
    {
        contact = target.corePosition;
        return !AimAtHurtBoxes || GrabContactGeometry.TryClosest(target, characterBody.corePosition, out _, out contact);
    }

    public override void OnExit()
    {
        if (approaching && isAuthority && characterMotor) Stop(characterMotor);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(target ? target.gameObject : null);
        writer.Write(ContactAltitude);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        GameObject body = reader.ReadGameObject();
        target = body ? body.GetComponent<CharacterBody>() : null;
        ContactAltitude = reader.ReadSingle();
    }
}
