/*
 * Configures the shared grab skill for this survivor. It sets fixed hammer and throw timings,
 * animated and synchronized throws, AI auto-throw, and fallback damage for targets that cannot be
 * grabbed. Apex Strike states cancel the hold. Throw velocity combines aim, victim mass and the
 * thrower's momentum through InvincibleMomentumRules; momentum can be captured earlier and passed
 * in, or it is read at throw time. PrepareThrowPlayback starts fast network playback of the
 * victim's position.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;

/// <summary>The deliberate, animated form of Invincible's heavy grab. The
/// victim's own grabbable controller waits for the release frame.</summary>
internal sealed class InvincibleGrabProfile : GrabSkillProfile
{
    internal const float FallbackDamage = 8f;
    public override float NonGrabbableDamage => FallbackDamage;

    /// <summary>
    /// The hold persists through the Apex Strike states as well as the base set.
    /// </summary>
    public override bool HoldsDuring(EntityState state) =>
        base.HoldsDuring(state) || YieldsTo(state);

    // Apex Strike is the cancellation case inside the normal movement carveout:
    // launch aim, the dive, and the impact outrank the throw.
    public override bool YieldsTo(EntityState state) =>
        state is MeteorLaunchAim || state is MeteorStrike || state is MeteorImpact;

    public override void BeginGrabDive()
    {
        GetComponent<InvincibleVisualController>()?.BeginGrabDive();
    }

    public override bool AnimatedThrow => true;
    public override bool SynchronizeThrow => true;
    public override bool AiAutoThrows => true;
    public override float HammerContact => 0.26f;
    public override float HammerDuration => 0.46f;
    public override float ThrowRelease => 0.42f;
    public override float ThrowDuration => 0.82f;

    public override Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim) =>
        ThrowVelocity(victim, slam, aim, null);

    // The thrower's own momentum: flight velocity when flying, otherwise body velocity.
    public override Vector3 CaptureThrowMomentum()
    {
        global::RiskOfInvincible.Flight.FlightController flight =
            GetComponent<global::RiskOfInvincible.Flight.FlightController>();
        // A flight controller supplies flight velocity, and otherwise the body's physics velocity
        // is used.
        return flight == null
            ? global::RiskOfInvincible.Combat.CombatPhysics.Velocity(GetComponent<CharacterBody>())
            : flight.Velocity;
    }

    public override Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim,
        Vector3? capturedMomentum)
    {
        // A slam always goes straight down at 70, regardless of aim or momentum.
        if (slam) return Vector3.down * 70f;
        global::RiskOfInvincible.Flight.FlightController flight =
            GetComponent<global::RiskOfInvincible.Flight.FlightController>();
        Vector3 momentum = capturedMomentum ?? CaptureThrowMomentum();
        // Non-finite captured momentum is replaced by a fresh reading.
        if (!float.IsFinite(momentum.sqrMagnitude)) momentum = CaptureThrowMomentum();
        // The momentum cap is 180, or 1.25 times maximum flight speed if higher: a maximum of 200
        // gives 250.
        float ceiling = flight ? Mathf.Max(180f, flight.MaximumSpeed * 1.25f) : 180f;
        momentum = Vector3.ClampMagnitude(momentum, ceiling);
        // The rules class works in System.Numerics vectors, so values are converted there and
        // back.
        System.Numerics.Vector3 combined = InvincibleMomentumRules.ThrowVelocity(
            new System.Numerics.Vector3(aim.x, aim.y, aim.z),
            RiskOfInvincible.Combat.CombatPhysics.Mass(victim),
            new System.Numerics.Vector3(momentum.x, momentum.y, momentum.z));
        return new Vector3(combined.X, combined.Y, combined.Z);
    }

    public override void PrepareThrowPlayback(CharacterBody victim)
    {
        InvincibleKnockbackPlayback.OnThrow(victim);
    }
}
