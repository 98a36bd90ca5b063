using EntityStates;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>
/// An accelerating dive toward <see cref="TargetPoint"/> (or straight down) whose speed follows v² = v0² + 2·a·d; at
/// contact the authority calls <see cref="FinishImpact"/> with the fall height and the contact speed.
/// </summary>
public abstract class DiveAttackState : BaseSkillState, IFlightSkillPolicy
{
    public FlightSkillMode FlightMode => FlightSkillMode.ReferenceDive;
    const float Timeout = 5f;
    protected bool impacted;
    /// <summary>Height of the dive start above the impact point (m).</summary>
    protected float altitude;
    /// <summary>Speed at contact (m/s).</summary>
    protected float impactSpeed;
    protected abstract float DiveStartSpeed { get; }
    protected abstract float DiveAcceleration { get; }
    protected abstract void FinishImpact(Vector3 point, bool groundContact = true);
    public bool IsAirborne { get; private set; }
    public bool Targeted { get; set; }
    public Vector3 TargetPoint { get; set; }
    public float PoseAge => fixedAge;
    public Vector3 DiveDirection { get; private set; } = Vector3.down;
    Vector3 start;
    float speed;

    public override void OnEnter()
    {
        base.OnEnter();
        speed = DiveStartSpeed;
        if (!isAuthority) return;
        Vector3 feet = characterBody.footPosition;
        start = feet;
        IsAirborne = !characterMotor.isGrounded;
        Vector3 toTarget = TargetPoint - feet;
        DiveDirection = Targeted && toTarget.sqrMagnitude > 1e-4f ? toTarget.normalized : Vector3.down;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority || impacted) return;
        if (fixedAge >= Timeout) { outer.SetNextStateToMain(); return; }
        Vector3 feet = characterBody.footPosition;
        float step = speed * Time.fixedDeltaTime;
        // At the target the motor carries the feet the rest of the way, so the body lands where the blast goes off.
        if (Targeted && (TargetPoint - feet).magnitude <= step) { characterMotor.rootMotion += TargetPoint - feet; Impact(TargetPoint, true); return; }
        if (Physics.Raycast(feet + Vector3.up * 0.1f, DiveDirection, out RaycastHit hit, step + 0.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            // Floors count as ground; walls and slopes steeper than 60° do not.
            Impact(hit.point, hit.normal.y > 0.5f);
            return;
        }
        foreach (Collider collider in Physics.OverlapSphere(feet, characterBody.radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            if (hurtBox && hurtBox.healthComponent && MeleeCombat.AimEnemy(characterBody, hurtBox.healthComponent.body))
            {
                Impact(GrabContactGeometry.Surface(collider, feet), false);
                return;
            }
        }
        if (characterMotor.isGrounded && fixedAge > Time.fixedDeltaTime) { Impact(feet, true); return; }
        speed = Speed((characterBody.footPosition - start).magnitude);
        characterMotor.velocity = DiveDirection * speed;
    }

    void Impact(Vector3 point, bool groundContact)
    {
        altitude = Mathf.Max(0f, start.y - point.y);
        impactSpeed = Speed((point - start).magnitude);
        FinishImpact(point, groundContact);
    }

    float Speed(float distance) => Mathf.Sqrt(DiveStartSpeed * DiveStartSpeed + 2f * DiveAcceleration * distance);

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(IsAirborne);
        writer.Write(Targeted);
        writer.Write(TargetPoint);
        writer.Write(DiveDirection);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        IsAirborne = reader.ReadBoolean();
        Targeted = reader.ReadBoolean();
        TargetPoint = reader.ReadVector3();
        DiveDirection = reader.ReadVector3();
    }
}
