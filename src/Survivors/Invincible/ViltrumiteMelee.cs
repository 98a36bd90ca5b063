/*
 * Gives the survivor's melee attacks shared behaviour: hurtbox-aimed contact reach and
 * camera-facing on the authority. It also yields movement whenever any state machine on the body
 * is in a meteor or blitz state. MeteorStrike sets the dive speeds and turns the first impact into
 * a MeteorImpact state.
 */
using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>Base state for the character's melee attacks.</summary>
public abstract class ViltrumiteMelee : MeleeAttackState
{
    /// <summary>
    /// Reach of 3.6 units, measured to hurtboxes.
    /// </summary>
    protected const float PrimaryReach = 2.4f * 1.5f;
    protected override bool AimAtHurtBoxes => true;
    protected override float ContactReach => PrimaryReach;

    protected void FaceCameraAim()
    {
        if (!isAuthority || !characterDirection) return;
        // Aim is flattened to the horizontal, so looking straight up or down leaves facing
        // unchanged.
        Vector3 aim = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
        if (aim.sqrMagnitude <= 0.01f) return;
        characterDirection.forward = aim;
        characterDirection.moveVector = aim;
    }
    protected override bool YieldMovement
    {
        get
        {
            foreach (EntityStateMachine machine in characterBody.GetComponents<EntityStateMachine>())
                if (machine.state is MeteorLaunchAim or MeteorStrike or MeteorImpact or ViltrumiteBlitz) return true;
            return false;
        }
    }
}

public class MeteorStrike : DiveAttackState
{
    protected override float DiveStartSpeed => 32f;
    protected override float DiveAcceleration => 180f;

    protected override void FinishImpact(Vector3 point, bool groundContact = true)
    {
        // Only the first impact of a dive stops the body and queues MeteorImpact.
        if (impacted) return;
        impacted = true;
        base.characterMotor.velocity = Vector3.zero;
        outer.SetNextState(new MeteorImpact
        {
            Origin = point, Altitude = altitude, Speed = impactSpeed,
            Airborne = IsAirborne, GroundContact = groundContact
        });
    }
}
