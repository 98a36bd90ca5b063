/*
 * Runs the grab skill as a phase machine: Diving toward a target, then LockingChest while a
 * CarryLink holds it, or Striking when it cannot be held. The authority picks the target and
 * drives the dive, and serialization sends the target and direction so every peer seizes on the
 * same contact. Each phase change resets the phase clock and publishes through GrabState. The hold
 * ends by handing over to GraspRelease or by returning to main, after which CarryLink's Holds
 * check lets the victim go.
 */
using EntityStates;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>The grab skill: dives at the selected enemy, then holds it at the chest until primary (slam) or
/// letting go of secondary (throw) hands over to GraspRelease. A target that cannot be held is struck instead.
/// Every peer runs the timeline; the authority moves the body and reads input, the server deals damage.</summary>
public class CrushingGrasp : BaseSkillState
{
    /// <summary>The visual names the dive phase through this class as well as through GraspPresentation.</summary>
    public static class GraspPhase { public const GraspPresentation Diving = GraspPresentation.Diving; }

    /// <summary>
    /// Range is the search radius. Contact is the gap allowed beyond both radii for a seize.
    /// MinHold and AiHold are the seconds before a let-go or an automatic throw counts.
    /// </summary>
    const float Range = 14f, DiveSpeed = 60f, DiveTime = 0.4f, Contact = 1.2f, LockDamage = 2f,
        MinHold = 0.15f, AiHold = 0.6f, StrikeDuration = 0.35f;

    GrabSkillProfile profile;
    CarryLink link;
    CharacterBody target;
    GrabPhase phase;
    float phaseAge;

    /// <summary>
    /// The cast maps by underlying value, so each GrabPhase reads as the GraspPresentation with the
    /// same number.
    /// </summary>
    public GraspPresentation PresentationPhase => (GraspPresentation)phase;
    public Vector3 DiveDirection { get; private set; }

    public override void OnEnter()
    {
        base.OnEnter();
        profile = GetComponent<GrabSkillProfile>();
        link = GetComponent<CarryLink>();
        // Without a profile or a link the state does nothing, and only the authority can end it.
        if (!profile || !link) { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (isAuthority)
        {
            // Only the authority picks the target; other peers receive it through OnDeserialize.
            target = GrabContactGeometry.Target(characterBody, Range);
            DiveDirection = GetAimRay().direction;
        }
        Enter(GrabPhase.Diving);
        profile.BeginGrabDive();
        StartAimMode();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        phaseAge += Time.fixedDeltaTime;
        if (phase == GrabPhase.Diving) Dive();
        else if (phase == GrabPhase.LockingChest) Hold();
        else if (phase == GrabPhase.Striking && isAuthority && phaseAge >= StrikeDuration) outer.SetNextStateToMain();
    }

    void Dive()
    {
        var body = characterBody;
        bool live = target && target.healthComponent && target.healthComponent.alive;
        Vector3 toTarget = live ? target.corePosition - body.corePosition : Vector3.zero;
        if (toTarget.sqrMagnitude > 1e-4f) DiveDirection = toTarget.normalized;
        // Every peer that sees contact seizes. For example, radii of 1 and 0.8 seize once the
        // cores are within 1 + 0.8 + 1.2 = 3 m.
        if (live && toTarget.magnitude <= body.radius + target.radius + Contact) { Seize(); return; }
        if (!isAuthority) return;
        // A dive with no target lasts half as long: 0.2 s instead of 0.4 s, about 12 m at 60 m/s.
        if (phaseAge >= (target ? DiveTime : DiveTime * 0.5f)) outer.SetNextStateToMain();
        else if (characterMotor) characterMotor.velocity = DiveDirection * DiveSpeed;
    }

    void Seize()
    {
        if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
        var health = target.healthComponent;
        // Bosses, champions, physics-immune bodies and targets already reporting IGrabOccupancy
        // are struck instead of held, pushed along the dive by ten times their mass.
        if (target.isBoss || target.isChampion || health.IsImmuneToPhysicsForces() ||
            ComponentPolicies.Find<IGrabOccupancy>(target.gameObject) != null)
        {
            GraspRelease.Hit(characterBody, target, profile.NonGrabbableDamage, DiveDirection * (CombatPhysics.Mass(target) * 10f));
            Enter(GrabPhase.Striking);
            return;
        }
        link.Attach(target);
        GraspRelease.Hit(characterBody, target, LockDamage, Vector3.zero);
        Enter(GrabPhase.LockingChest);
    }

    void Hold()
    {
        if (!isAuthority) return;
        // The grab ends if the link has lost or swapped its victim.
        if (link.Victim != target) { outer.SetNextStateToMain(); return; }
        foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
            if (machine != outer && profile.YieldsTo(machine.state)) { outer.SetNextStateToMain(); return; }
        var input = inputBank;
        bool slam = input && input.skill1.justPressed;
        bool autoThrow = !characterBody.isPlayerControlled && profile.AiAutoThrows;
        // A primary press slams at any time. Otherwise, after 0.15 s, a player throws on letting
        // go of secondary and an auto-throwing AI throws at 0.6 s. A missing input bank counts as
        // let go.
        if (slam || phaseAge >= MinHold && (autoThrow ? phaseAge >= AiHold : !input || !input.skill2.down))
            outer.SetNextState(new GraspRelease { Slam = slam, activatorSkillSlot = activatorSkillSlot });
    }

    void Enter(GrabPhase next)
    {
        phase = next;
        phaseAge = 0f;
        GrabState.Publish(characterBody, next);
    }

    public override void OnExit()
    {
        // Only an exit mid-dive stops the body, since the dive velocity would otherwise carry on.
        if (phase == GrabPhase.Diving && isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
        GrabState.Publish(characterBody, GrabPhase.None);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        // OnDeserialize reads these back in the same order; a missing target is sent as null.
        writer.Write(target ? target.gameObject : null);
        writer.Write(DiveDirection);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        var victim = reader.ReadGameObject();
        target = victim ? victim.GetComponent<CharacterBody>() : null;
        DiveDirection = reader.ReadVector3();
    }
}
