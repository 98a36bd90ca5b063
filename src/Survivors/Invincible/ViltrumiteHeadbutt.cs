using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>
/// The released headbutt: a lunge along the released aim that stops at the first enemy the head
/// reaches, then a short recovery. Every peer tests the contact for the pose. A server authority
/// strikes at once; a client authority plays its impact ahead and reports the contact, which the
/// server checks in ConfirmRemoteContact.
/// </summary>
public sealed class ViltrumiteHeadbutt : BaseSkillState, IFlightSkillPolicy
{
    internal const float DamageCoefficient = 6f;
    internal const float LungeSpeed = 50f;
    private const float Push = 2500f;
    /// <summary>The dive pose fades over this long after contact (CombatPoseTiming).</summary>
    private const float Recovery = 0.28f;
    /// <summary>Shared by every instance in the process; each authority entry takes a new id.</summary>
    private static uint nextCast;
    internal Vector3 Direction;
    private uint cast;
    private Vector3 launchOrigin;
    private Vector3 previousHead;
    private float contactAge = -1f;
    private bool struck;
    private CharacterNetworkTransform replication;

    public FlightSkillMode FlightMode => FlightSkillMode.OverrideMotion;
    internal Vector3 LungeDirection { get; private set; }
    internal float LungeAge => fixedAge;
    internal float DiveAge => fixedAge;
    /// <summary>Negative until the head reaches a target or the lunge runs out.</summary>
    internal float ContactElapsed => contactAge < 0f ? -1f : fixedAge - contactAge;

    public override void OnEnter()
    {
        base.OnEnter();
        if (isAuthority)
        {
            cast = ++nextCast;
            Vector3 facing = characterDirection ? characterDirection.forward : transform.forward;
            LungeDirection = Unity(HeadbuttLungeRules.Aim(Direction.Numeric(), facing.Numeric()));
        }
        else if (NetworkServer.active) replication = GetComponent<CharacterNetworkTransform>();
        // The server judges a client's report from its own view of the launch.
        launchOrigin = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
        previousHead = Head();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        Vector3 head = Head();
        if (contactAge < 0f)
        {
            if (Contact(previousHead, head, out CharacterBody victim, out HurtBox hurt, out Vector3 point))
            {
                contactAge = fixedAge;
                if (isAuthority && NetworkServer.active) Strike(hurt, point);
                else if (isAuthority)
                {
                    GetComponent<HeadbuttAudioRelay>()?.Predict(cast, point, LungeDirection);
                    InvincibleMeleeContactNetwork.Send(characterBody, victim, cast, previousHead, head);
                }
            }
            else if (fixedAge >= HeadbuttLungeRules.Duration) contactAge = fixedAge;
            if (isAuthority)
            {
                characterMotor.Motor.ForceUnground(.1f);
                characterMotor.velocity = contactAge < 0f ? LungeDirection * LungeSpeed : Vector3.zero;
            }
        }
        previousHead = head;
        if (isAuthority && ContactElapsed >= Recovery) outer.SetNextStateToMain();
    }

    internal void ConfirmRemoteContact(CharacterBody victim, uint reportedCast, Vector3 start, Vector3 end)
    {
        if (!NetworkServer.active || isAuthority || cast != reportedCast || struck || !victim
            || !MeleeCombat.AimEnemy(characterBody, victim)) return;
        Vector3 core = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
        if (!InvincibleMeleeContactRules.HeadbuttPath(start.Numeric(), end.Numeric(), core.Numeric(),
                launchOrigin.Numeric(), LungeDirection.Numeric(), fixedAge, LungeSpeed)
            || !GrabContactGeometry.ClearPath(core, start, characterBody)) return;
        float reach = HeadbuttLungeRules.ContactReach + InvincibleMeleeContactNetwork.ContactTolerance(victim);
        if (GrabContactGeometry.TryClosest(victim, OnPath(start, end, victim.corePosition), out HurtBox hurt, out Vector3 point, true)
            && (point - OnPath(start, end, point)).sqrMagnitude <= reach * reach)
            Strike(hurt, point);
    }

    private Vector3 Head() => InvincibleMeleeContactNetwork.LatestCore(characterBody, replication) + LungeDirection * HeadbuttLungeRules.HeadReach;

    /// <summary>The enemy whose surface the head's step passes within reach of, the first along the step.</summary>
    private bool Contact(Vector3 start, Vector3 end, out CharacterBody victim, out HurtBox hurt, out Vector3 point)
    {
        victim = null;
        hurt = null;
        point = default;
        float first = float.PositiveInfinity;
        foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
        {
            if (!MeleeCombat.AimEnemy(characterBody, candidate)
                || !GrabContactGeometry.TryClosest(candidate, OnPath(start, end, candidate.corePosition), out HurtBox box, out Vector3 surface, true)) continue;
            Vector3 near = OnPath(start, end, surface);
            float along = (near - start).sqrMagnitude;
            if ((surface - near).sqrMagnitude > HeadbuttLungeRules.ContactReach * HeadbuttLungeRules.ContactReach || along >= first
                || !GrabContactGeometry.ClearPath(near, surface, candidate)) continue;
            first = along;
            victim = candidate;
            hurt = box;
            point = surface;
        }
        return victim;
    }

    /// <summary>Once per cast: the hit, then the confirmed impact for every peer.</summary>
    private void Strike(HurtBox hurt, Vector3 point)
    {
        struck = true;
        if (MeleeCombat.HitHurtBox(characterBody, hurt, point, DamageCoefficient, LungeDirection * Push, DamageSource.Secondary))
            GetComponent<HeadbuttAudioRelay>()?.Emit(cast, point, LungeDirection);
    }

    private static Vector3 OnPath(Vector3 start, Vector3 end, Vector3 point) =>
        Unity(HeadbuttLungeRules.ClosestOnPath(start.Numeric(), end.Numeric(), point.Numeric()));

    private static Vector3 Unity(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(LungeDirection);
        writer.Write(cast);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        LungeDirection = Unity(HeadbuttLungeRules.Aim(reader.ReadVector3().Numeric(), System.Numerics.Vector3.UnitZ));
        cast = reader.ReadUInt32();
    }
}
