using EntityStates;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Per-character tuning of the shared grab, read from the grabbing body. Timings are seconds from
/// the start of GraspRelease.</summary>
public abstract class GrabSkillProfile : MonoBehaviour
{
    /// <summary>Damage coefficient dealt instead of a grab when the target cannot be held.</summary>
    public abstract float NonGrabbableDamage { get; }

    /// <summary>The grab's own states, movement and flight (any state that is not a skill, stun or
    /// freeze) keep the hold.</summary>
    public virtual bool HoldsDuring(EntityState state) =>
        state is CrushingGrasp or GraspRelease || state is not (BaseSkillState or StunState or FrozenState);

    /// <summary>A state the grab state gives way to; the victim stays held while HoldsDuring allows.</summary>
    public abstract bool YieldsTo(EntityState state);
    public abstract void BeginGrabDive();
    public abstract bool AnimatedThrow { get; }
    /// <summary>True: the victim stays in the hand until ThrowRelease; false: it leaves as the throw starts.</summary>
    public abstract bool SynchronizeThrow { get; }
    public abstract bool AiAutoThrows { get; }
    public abstract float HammerContact { get; }
    public abstract float HammerDuration { get; }
    public abstract float ThrowRelease { get; }
    public abstract float ThrowDuration { get; }
    public abstract Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim);
    public abstract Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim, Vector3? capturedMomentum);
    public abstract Vector3 CaptureThrowMomentum();
    public abstract void PrepareThrowPlayback(CharacterBody victim);
}
