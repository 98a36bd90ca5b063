/*
 * Runs a chained melee dash. On entry the authority picks a reachable enemy and suspends gravity.
 * Each fixed tick it then either holds the windup, plays a short recoil after a hit, or steers
 * toward a standoff point beside the current target until a punch lands. Each punch goes straight
 * through OverlapAttack's hit processing, and the next target is ranked by the rules class's
 * priority tuple. Other instances get the strike limit and rate through serialization, and drive
 * animation and the trail from observed motion and confirmed impacts. OnExit undoes the gravity
 * change and restores the velocity.
 */
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>Manual punch-only ability: strike a target, dash to the next target, repeat for the whole strike chain.</summary>
public sealed class ViltrumiteBlitz : BaseSkillState, IFlightSkillPolicy, IFlightCeilingPolicy, IConfirmedMeleeImpact, ICollisionBypass
{
    /// <summary>
    /// Range for the first target, measured by TryReach to the nearest hurtbox contact point rather
    /// than the body's core.
    /// </summary>
    private const float AcquireRange = 24f;
    /// <summary>
    /// Range for hops after the first strike. A body already struck may be taken up to
    /// FollowThroughRange, but it ranks below any body inside this range.
    /// </summary>
    private const float HopRange = 28f;
    private const float FollowThroughRange = 40f;
    /// <summary>
    /// Timings are in unscaled seconds and are divided by sequenceRate, or compared against ages
    /// multiplied by it, so a rate of 1.25 shortens the 0.1 s windup to 0.08 s.
    /// </summary>
    private const float Windup = 0.100f;
    private const float ImpactDuration = 0.115f;
    private const float Recovery = 0.160f;
    /// <summary>
    /// Time allowed to reach a target after BeginApproach before it is blocked and another is
    /// sought.
    /// </summary>
    private const float HopTimeout = 0.36f;
    /// <summary>
    /// Time after entry, or after each impact, within which the next strike must land or the state
    /// ends.
    /// </summary>
    private const float PursuitWindow = 0.95f;
    private const float RetryDelay = 0.08f;
    /// <summary>
    /// Steering speed cap, multiplied by sequenceRate.
    /// </summary>
    private const float DashSpeed = 155f;
    private const float ContactMargin = 0.30f;
    /// <summary>
    /// Minimum cosine between the offset from the target and approachSide that still counts as the
    /// approach side, roughly 72.5 degrees.
    /// </summary>
    private const float MinSideAlignment = 0.30f;
    /// <summary>
    /// Clips are picked by strike count modulo four.
    /// </summary>
    private static readonly string[] DashClips =
        {"GTG_ability_dash_A", "GTG_ability_dash_B", "GTG_ability_dash_C", "GTG_ability_dash_D"};
    private static readonly string[] StrikeClips =
        {"GTG_ability_attack_A", "GTG_ability_attack_B", "GTG_ability_attack_C", "GTG_ability_attack_D"};

    /// <summary>
    /// Hits landed per body. Candidates get a zero entry when first seen, and only a nonzero count
    /// unlocks FollowThroughRange.
    /// </summary>
    private readonly Dictionary<CharacterBody, int> visits = new();
    /// <summary>
    /// Bodies dropped after a timeout or loss of reach. The set is cleared after each strike, when
    /// a target dies, or when every nearby candidate is blocked.
    /// </summary>
    private readonly HashSet<CharacterBody> blocked = new();
    /// <summary>
    /// Reused single-entry list handed to ProcessContact.
    /// </summary>
    private readonly List<OverlapAttack.OverlapInfo> contactHits = new(1);
    /// <summary>
    /// Binds OverlapAttack's non-public ProcessHits, so one chosen hurtbox can be hit without the
    /// attack's own overlap query.
    /// </summary>
    private static readonly System.Action<OverlapAttack, List<OverlapAttack.OverlapInfo>> ProcessContact =
        (System.Action<OverlapAttack, List<OverlapAttack.OverlapInfo>>)System.Delegate.CreateDelegate(
            typeof(System.Action<OverlapAttack, List<OverlapAttack.OverlapInfo>>),
            typeof(OverlapAttack).GetMethod("ProcessHits", BindingFlags.Instance | BindingFlags.NonPublic));
    /// <summary>
    /// Body being approached; null between a strike and the next acquisition.
    /// </summary>
    private CharacterBody target;
    /// <summary>
    /// Last body struck. It ranks lower when choosing, and on a repeat approach previousStrikeSide
    /// is reused.
    /// </summary>
    private CharacterBody previousTarget;
    /// <summary>
    /// Large body that was chosen at entry or struck; ranked above all others while it stays
    /// reachable.
    /// </summary>
    private CharacterBody focusedLargeTarget;
    private DashCollisionGuard collisionGuard;
    private TrailRenderer trail;
    private Vector3 travelDirection;
    private Vector3 previousPosition;
    private Vector3 incomingVelocity;
    /// <summary>
    /// Unit vector from the target toward the side the character strikes from; the standoff goal
    /// lies along it.
    /// </summary>
    private Vector3 approachSide;
    private Vector3 previousStrikeSide;
    private Vector3 recoilDirection;
    /// <summary>
    /// Direction steered on the last tick, used to detect that the body made no progress along it.
    /// </summary>
    private Vector3 lastDriveDirection;
    private float hopDeadline;
    private float pursuitDeadline;
    private float retryAt;
    /// <summary>
    /// Set only after the anti-gravity count is raised, so OnExit lowers it once, and entries that
    /// found no target skip it.
    /// </summary>
    private bool gravityOwned;
    private bool launchedFromGround;
    private bool bypassBystanders;
    /// <summary>
    /// strikes counts hits landed by the authority, visualStrikes counts impacts shown on this
    /// instance, and confirmedStrikes counts damage reports.
    /// </summary>
    private int strikes;
    private int visualStrikes;
    private int confirmedStrikes;
    private int strikeLimit = ViltrumiteBlitzRules.BaseStrikeCount;
    private float sequenceRate = 1f;
    /// <summary>
    /// Negative infinity makes ImpactAge infinite before the first hit, so ShowingImpact starts
    /// false and recoil speed is zero.
    /// </summary>
    private float impactTime = float.NegativeInfinity;
    private float finishAt = float.PositiveInfinity;
    /// <summary>
    /// Heal budget for the whole state, set only on the server to HealCap of full health.
    /// </summary>
    private float healingRemaining;

    public bool ProtectFlightCeiling => true;
    public FlightSkillMode FlightMode => FlightSkillMode.Sustain;
    internal Vector3 TravelDirection => travelDirection;
    internal float PlaybackRate => sequenceRate;
    internal bool WindingUp => fixedAge * sequenceRate < Windup;
    private float ImpactAge => (fixedAge - impactTime) * sequenceRate;
    /// <summary>
    /// Stays true once the final strike is shown, holding the strike clip through recovery.
    /// </summary>
    internal bool ShowingImpact => visualStrikes >= strikeLimit || ImpactAge < ImpactDuration;
    /// <summary>
    /// With three impacts shown, the next dash plays clip D and the last strike showed clip C.
    /// </summary>
    internal string AnimationClip => WindingUp
        ? "GTG_ability_anticipation" : ShowingImpact
            ? StrikeClips[(visualStrikes - 1) % StrikeClips.Length]
            : DashClips[visualStrikes % DashClips.Length];
    /// <summary>
    /// Windup eases through frames 0 to 24, an impact runs linearly from frame 1 to 4, and dashing
    /// holds frame 0.
    /// </summary>
    internal float AnimationFrame => WindingUp
        ? Mathf.SmoothStep(0f, 24f, fixedAge * sequenceRate / Windup)
        : !ShowingImpact ? 0f : Mathf.Lerp(1f, 4f, ImpactAge / ImpactDuration);

    /// <summary>
    /// Lets the dash pass through a non-target body that is dead, or any non-target once
    /// FixedUpdate has flagged obstructed steering toward a new target.
    /// </summary>
    public bool CanPassBystander(CharacterBody other)
        => target && other != target &&
            (other.healthComponent && !other.healthComponent.alive ||
                bypassBystanders && target != previousTarget);

    /// <summary>
    /// True if any body is reachable within AcquireRange of the owner's core.
    /// </summary>
    internal static bool CanStart(CharacterBody owner)
    {
        if (!owner) return false;
        Vector3 origin = owner.corePosition;
        foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            if (CanReach(owner, candidate, origin, AcquireRange)) return true;
        return false;
    }

    private static bool CanReach(CharacterBody owner, CharacterBody candidate, Vector3 origin, float range)
        => TryReach(owner, candidate, origin, range, out _);

    private static bool TryReach(CharacterBody owner, CharacterBody candidate, Vector3 origin, float range,
        out Vector3 point)
    {
        point = default;
        // Rejects bodies that are not aimable enemies, bodies carrying an IGrabOccupancy
        // component, and bodies with no contact point.
        if (!MeleeCombat.AimEnemy(owner, candidate) ||
            ComponentPolicies.Find<IGrabOccupancy>(candidate.gameObject) != null ||
            !TryFindContact(candidate, origin, out _, out point))
            return false;
        return ViltrumiteBlitzRules.WithinTargetRange((point - origin).sqrMagnitude, range);
    }

    private static bool IsLarge(CharacterBody candidate)
        => candidate && ViltrumiteBlitzRules.LargeTarget(candidate.isBoss, candidate.isChampion, candidate.radius);

    /// <summary>
    /// Scores every reachable, unblocked body and returns the lowest tuple. nearby reports whether
    /// anything was reachable at all, blocked bodies included.
    /// </summary>
    private CharacterBody FindTarget(Vector3 origin, out bool nearby)
    {
        nearby = false;
        CharacterBody best = null;
        (bool notFocusedLarge, bool extended, bool previous, int visits, float distance) score = default;
        float range = strikes == 0 ? AcquireRange : HopRange;
        foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
        {
            bool visited = visits.TryGetValue(candidate, out int n);
            // Bodies already struck may be reached up to FollowThroughRange once the chain has
            // started. Outside the normal range they are marked extended and rank lower.
            float acquisitionGap = strikes > 0 && n > 0 ? FollowThroughRange : range;
            if (!TryReach(base.characterBody, candidate, origin, acquisitionGap, out Vector3 contact))
                continue;
            nearby = true;
            if (blocked.Contains(candidate)) continue;
            if (!visited) visits.Add(candidate, 0);
            float d = (contact - origin).sqrMagnitude;
            (bool, bool, bool, int, float) s = ViltrumiteBlitzRules.TargetPriority(
                !ViltrumiteBlitzRules.WithinTargetRange(d, range), candidate == previousTarget,
                n, d, candidate == focusedLargeTarget);
            // ValueTuple compares field by field with false before true, so a focused large body
            // wins first, then in-range, then not-previous, fewer visits and nearer.
            if (!best || s.CompareTo(score) < 0) { best = candidate; score = s; }
        }
        return best;
    }

    public override void OnEnter()
    {
        base.OnEnter();
        previousPosition = base.characterBody.corePosition;
        travelDirection = base.inputBank.aimDirection.normalized;
        // The heal budget is server-side because healing is applied from damage reports.
        if (NetworkServer.active) healingRemaining = base.characterBody.healthComponent.fullHealth * ViltrumiteBlitzRules.HealCap;
        if (base.isAuthority)
        {
            strikeLimit = ViltrumiteBlitzRules.StrikeCount(attackSpeedStat);
            sequenceRate = ViltrumiteBlitzRules.SequenceRate(attackSpeedStat);
            target = FindTarget(previousPosition, out bool nearby);
            if (IsLarge(target)) focusedLargeTarget = target;
            // With no target the stock is refunded and the state exits before gravity or the trail
            // is touched.
            if (!target)
            {
                if (base.activatorSkillSlot) base.activatorSkillSlot.AddOneStock();
                outer.SetNextStateToMain();
                return;
            }
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(base.gameObject, "Weapon");
            // Sends a skill running on the "Weapon" machine back to main, so it does not overlap
            // the blitz.
            if (weapon && weapon.state is BaseSkillState) weapon.SetNextStateToMain();
            // Saved so OnExit can resume flight at the pre-blitz velocity.
            incomingVelocity = base.characterMotor.velocity;
            launchedFromGround = base.characterMotor.isGrounded;
            CharacterGravityParameters gravity = base.characterMotor.gravityParameters;
            gravity.channeledAntiGravityGranterCount++;
            base.characterMotor.gravityParameters = gravity;
            gravityOwned = true;
            base.characterMotor.Motor.ForceUnground();
            // Both the first hop deadline and the pursuit window start after the scaled windup.
            float delay = Windup / sequenceRate;
            BeginApproach(previousPosition, delay);
            pursuitDeadline = delay + PursuitWindow;
        }
        collisionGuard = GetComponent<DashCollisionGuard>();
        if (collisionGuard) collisionGuard.Blitz = this;
        // No trail in batch mode or when the shared material is unavailable.
        if (Application.isBatchMode || !CombatEffects.Material) return;
        GameObject go = new("Invincible Blitz trail");
        go.transform.SetParent(transform, false);
        go.transform.position = base.characterBody.corePosition;
        trail = go.AddComponent<TrailRenderer>();
        trail.sharedMaterial = CombatEffects.Material;
        trail.time = 0.11f; trail.startWidth = 0.6f; trail.endWidth = 0.02f;
        trail.minVertexDistance = 0.12f;
        trail.startColor = new(0.72f, 0.88f, 1f, 0.6f);
        trail.endColor = new(0.72f, 0.88f, 1f, 0f);
        trail.emitting = false;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        Vector3 position = base.characterBody.corePosition;
        Vector3 lastPosition = previousPosition;
        Vector3 delta = position - lastPosition;
        previousPosition = position;
        // Non-authority copies derive facing from motion faster than 16 units per second, except
        // while an impact is showing.
        if (!base.isAuthority && delta.magnitude > 16f * Time.fixedDeltaTime && !ShowingImpact)
            travelDirection = delta.normalized;
        // The trail emits only after windup and when the body moved more than about 0.14 units
        // this tick.
        if (trail) trail.emitting = !WindingUp && delta.sqrMagnitude > 0.02f;
        if (!base.isAuthority || !gravityOwned) return;
        bool driving = lastDriveDirection.sqrMagnitude > 0.01f;
        // If last tick steered somewhere but the body barely moved that way, bystanders may be
        // passed for the rest of this approach, unless the target is the one just struck.
        if (driving && Vector3.Dot(delta, lastDriveDirection) < 0.05f && target && target != previousTarget)
            bypassBystanders = true;
        lastDriveDirection = Vector3.zero;
        // Motor inputs are cleared each tick, so only the velocity set below moves the body and it
        // hovers otherwise.
        base.characterMotor.rootMotion = Vector3.zero;
        base.characterMotor.moveDirection = Vector3.zero;
        base.characterMotor.velocity = Vector3.zero;
        // Ends after recovery, or when the pursuit window lapses before the strike limit is
        // reached.
        if (fixedAge >= finishAt || (strikes < strikeLimit && fixedAge >= pursuitDeadline))
        {
            outer.SetNextStateToMain();
            return;
        }
        base.characterMotor.Motor.ForceUnground();
        if (WindingUp)
        {
            // Only a ground launch rises during windup, at 6 units per second times the rate; an
            // airborne start hovers.
            if (launchedFromGround) base.characterMotor.velocity = Vector3.up * (6f * sequenceRate);
            return;
        }
        float recoil = ViltrumiteBlitzRules.RecoilSpeed(
            fixedAge - impactTime, Time.fixedDeltaTime, sequenceRate);
        // Recoil overrides steering. After the final strike ShowingImpact stays true, so the body
        // only recoils and then holds still until finishAt.
        if (ShowingImpact || recoil > 0f)
        {
            base.characterMotor.velocity = recoilDirection * recoil;
            return;
        }
        CharacterBody lastTickTarget = target;
        // The target is dropped when the hop times out or it leaves FollowThroughRange.
        if (!target || fixedAge >= hopDeadline || !CanReach(base.characterBody, target, position, FollowThroughRange))
        {
            // A dead target unblocks every body at once; a live target that was dropped is blocked
            // instead.
            if (target && target.healthComponent && !target.healthComponent.alive)
            {
                blocked.Clear();
                retryAt = 0f;
            }
            else if (target) blocked.Add(target);
            target = null;
            if (fixedAge < retryAt) return;
            target = FindTarget(position, out bool nearby);
            if (!target)
            {
                // If nothing is reachable at all, the chain ends. If every reachable body was
                // blocked, the set is cleared and the search waits RetryDelay.
                if (!nearby)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                blocked.Clear();
                retryAt = fixedAge + RetryDelay;
                return;
            }
            BeginApproach(position);
        }
        Vector3 center = target.corePosition;
        bool large = IsLarge(target);
        // Large bodies are measured from the nearest contact point, and approachSide follows the
        // character, so they always count as the preferred side.
        if (large && TryFindContact(target, position, out _, out Vector3 contact))
            center = contact;
        Vector3 awayFromTarget = position - center;
        float distance = awayFromTarget.magnitude;
        if (distance > 0.01f) travelDirection = -awayFromTarget / distance;
        if (large && distance > 0.01f) approachSide = awayFromTarget / distance;
        float spacing = large
            ? Mathf.Max(base.characterBody.radius, base.characterMotor.capsuleRadius) + ContactMargin
            : StrikeSpacing(center);
        // Small targets must be approached from within about 72.5 degrees of approachSide;
        // otherwise the goal detours around them.
        bool preferredSide = large ||
            Vector3.Dot(awayFromTarget, approachSide) >= distance * MinSideAlignment;
        Vector3 goal = center + approachSide * spacing;
        // A punch is first tried from the current position. The swept check then catches reach
        // along last tick's path, only while still chasing the same target.
        if (TryStrike(position, position)) return;
        if (driving && target == lastTickTarget &&
            TrySweptStrike(lastPosition, position, goal))
            return;
        // Off-side, the goal becomes a point spacing + 0.6 out from the target, turned from the
        // current bearing toward approachSide. It falls back to a horizontal perpendicular, then
        // world right, when the directions are parallel.
        if (!preferredSide)
        {
            Vector3 inward = awayFromTarget.normalized;
            Vector3 around = Vector3.ProjectOnPlane(approachSide, inward).normalized;
            if (around.sqrMagnitude < 0.01f) around = Vector3.Cross(Vector3.up, inward).normalized;
            if (around.sqrMagnitude < 0.01f) around = Vector3.right;
            goal = center + (inward + around * 0.65f).normalized * (spacing + 0.6f);
        }
        Vector3 motion = goal - position;
        // Aims to reach the goal in one tick, under a cap: a goal 2 units away at a 0.02 s step
        // asks 100 units per second, below 155 at rate 1.
        base.characterMotor.velocity = Vector3.ClampMagnitude(
            motion / Time.fixedDeltaTime, DashSpeed * sequenceRate);
        // Only moves longer than 0.2 units count as steering for the obstruction check.
        if (motion.sqrMagnitude > 0.04f) lastDriveDirection = motion.normalized;
    }

    /// <summary>
    /// Requires a non-null target. The hop deadline includes any windup delay.
    /// </summary>
    private void BeginApproach(Vector3 origin, float delay = 0f)
    {
        bypassBystanders = false;
        hopDeadline = fixedAge + delay + HopTimeout;
        if (IsLarge(target) && TryFindContact(target, origin, out _, out Vector3 contact))
            approachSide = (origin - contact).normalized;
        else approachSide = target == previousTarget
            ? previousStrikeSide : (origin - target.corePosition).normalized;
        // A degenerate side, such as standing on the target's core, falls back to behind the
        // character's facing.
        if (approachSide.sqrMagnitude < 0.01f) approachSide = -base.characterDirection.forward;
    }
    /// <summary>
    /// Standoff distance from center: the target's larger radius, widened to its main collider's
    /// extent along approachSide, plus the character's radius and ContactMargin.
    /// </summary>
    private float StrikeSpacing(Vector3 center)
    {
        float longestRadius = target.characterMotor
            ? Mathf.Max(target.radius, target.characterMotor.capsuleRadius) : target.radius;
        HurtBox shape = target.mainHurtBox;
        Collider collider = shape ? shape.collider : null;
        if (collider && collider.enabled &&
            (collider is BoxCollider or SphereCollider or CapsuleCollider ||
             collider is MeshCollider { convex: true }))
        {
            // `ClosestPoint` projects onto the authored hull; `bounds` gives
            // its support along this chain's approach side.
            Bounds bounds = collider.bounds;
            // The probe starts 1 unit beyond the bounds' farthest corner, so it is outside the
            // collider.
            float reach = (bounds.center - center).magnitude + bounds.extents.magnitude + 1f;
            Vector3 closest = collider.ClosestPoint(center + approachSide * reach);
            longestRadius = Mathf.Max(longestRadius, Vector3.Dot(closest - center, approachSide));
        }
        return longestRadius + Mathf.Max(base.characterBody.radius, base.characterMotor.capsuleRadius) + ContactMargin;
    }
    /// <summary>
    /// Tries a punch from the point on last tick's segment nearest the goal. It is skipped when the
    /// body barely moved, when that point is the current position, or when the segment is blocked.
    /// </summary>
    private bool TrySweptStrike(Vector3 from, Vector3 origin, Vector3 goal)
    {
        if ((origin - from).sqrMagnitude < 0.01f) return false;
        Vector3 closestToGoal = CombatPhysics.Closest(from, origin, goal);
        return (closestToGoal - origin).sqrMagnitude > 0.0001f &&
            ClearPath(from, origin, target) && TryStrike(closestToGoal, origin);
    }
    /// <summary>
    /// Authority-side hit. It needs a live target whose nearest contact from contactOrigin is
    /// within punch reach and, for a swept origin, unobstructed from the current position.
    /// </summary>
    private bool TryStrike(Vector3 contactOrigin, Vector3 currentOrigin)
    {
        if (!target || !target.healthComponent || !target.healthComponent.alive
            || !TryFindContact(target, contactOrigin, out HurtBox shape, out Vector3 point))
            return false;
        Vector3 surface = point - contactOrigin;
        if (!ViltrumiteBlitzRules.WithinPunchReach(surface.sqrMagnitude, Mathf.Max(base.characterBody.radius,
            base.characterMotor.capsuleRadius)) ||
            contactOrigin != currentOrigin && !ClearPath(currentOrigin, point, target))
            return false;
        Vector3 landing = point;
        // approachSide is re-aimed from the actual hit, so recoil and any repeat approach use the
        // side struck.
        Vector3 aim = contactOrigin - (IsLarge(target) ? point : target.corePosition);
        if (aim.sqrMagnitude > 0.0001f) approachSide = aim.normalized;
        Vector3 force = Vector3.zero;
        // Bosses and champions get no knockback. Others are pushed away and slightly up with
        // launch magnitude about 3.64, and KnockbackSpeed only tops their outward speed up toward
        // 12. A body already moving out at 10 gets 2, multiplied by its mass.
        if (!target.isBoss && !target.isChampion)
        {
            Vector3 launch = -approachSide * 3.5f + Vector3.up;
            Vector3 launchDirection = launch.normalized;
            float outward = Vector3.Dot(CombatPhysics.Velocity(target), launchDirection);
            force = launchDirection * (ViltrumiteBlitzRules.KnockbackSpeed(launch.magnitude, outward) *
                CombatPhysics.Mass(target));
        }
        // strikes is read before its increment, so strikes 0 to 5 use full damage and proc, and
        // any later strikes use the bonus values.
        OverlapAttack attack = new()
        {
            attacker = gameObject, inflictor = gameObject,
            teamIndex = base.characterBody.teamComponent.teamIndex,
            damage = damageStat * ViltrumiteBlitzRules.StrikeDamage(strikes),
            damageType = DamageTypeCombo.GenericSpecial,
            procCoefficient = ViltrumiteBlitzRules.StrikeProc(strikes), isCrit = RollCrit(), forceVector = force,
            physForceFlags = (PhysForceFlags)33
        };
        contactHits.Clear();
        contactHits.Add(new OverlapAttack.OverlapInfo
        {
            hurtBox = shape, hitPosition = point, hitOrigin = contactOrigin,
            pushDirection = -approachSide
        });
        ProcessContact.Invoke(attack, contactHits);
        strikes++;
        ShowImpact(landing);
        previousTarget = target;
        if (IsLarge(target)) focusedLargeTarget = target;
        previousStrikeSide = approachSide;
        Vector3 outwardFromPunch = currentOrigin - landing;
        // Recoil goes back along approachSide unless the character ended past the landing point,
        // then straight away from it.
        recoilDirection = Vector3.Dot(outwardFromPunch, approachSide) >= 0f
            ? approachSide : outwardFromPunch.normalized;
        visits.TryGetValue(target, out int n); visits[target] = n + 1;
        // Clearing the target makes the next tick acquire afresh, with every body unblocked.
        target = null;
        bypassBystanders = false;
        blocked.Clear();
        retryAt = 0f;
        pursuitDeadline = fixedAge + ImpactDuration / sequenceRate + PursuitWindow;
        if (strikes >= strikeLimit)
            finishAt = fixedAge + Mathf.Max(Recovery / sequenceRate, 2f * Time.fixedDeltaTime);
        return true;
    }

    private static bool TryFindContact(CharacterBody target, Vector3 origin, out HurtBox shape, out Vector3 point) =>
        GrabContactGeometry.TryClosest(target, origin, out shape, out point);
    private static bool ClearPath(Vector3 from, Vector3 to, CharacterBody target) =>
        GrabContactGeometry.ClearPath(from, to, target);

    /// <summary>Shows a confirmed impact on clients without authority over this state.</summary>
    public void ShowConfirmedImpact(Vector3 point)
    {
        // The authority already showed this impact from TryStrike, so only other instances count
        // it here.
        if (!base.isAuthority) ShowImpact(point);
    }

    private void ShowImpact(Vector3 point)
    {
        Vector3 outward = point - base.characterBody.corePosition;
        if (outward.sqrMagnitude > 0.04f) travelDirection = outward.normalized;
        visualStrikes++;
        impactTime = fixedAge;
    }

    /// <summary>
    /// Only the first strikeLimit damage reports heal, play audio or spawn effects.
    /// </summary>
    internal void OnStrikeDamage(DamageReport report)
    {
        if (confirmedStrikes >= strikeLimit) return;
        confirmedStrikes++;
        // A 200-damage hit on a body with 150 health heals 18, or less if the remaining budget is
        // smaller.
        float healing = ViltrumiteBlitzRules.Healing(report.damageDealt,
            report.combinedHealthBeforeDamage, healingRemaining);
        if (healing > 0f)
        {
            healingRemaining -= healing;
            base.characterBody.healthComponent.Heal(healing, default, true);
        }
        GetComponent<PunchAudioRelay>()?.Emit(report.damageInfo.position, false, false, true);
        Vector3 death = report.damageInfo.force;
        CharacterBody victim = report.victimBody;
        // A killed victim with no recorded force gets the same away-and-up launch shape,
        // multiplied by its mass.
        if (victim && !victim.healthComponent.alive && death.sqrMagnitude < 0.001f)
            death = ((victim.corePosition - base.characterBody.corePosition).normalized *
                3.5f + Vector3.up) * CombatPhysics.Mass(victim);
        CombatPhysics.DeathImpulse(victim, death);
        if (CombatEffects.Impact)
            CombatEffects.Spawn(CombatEffects.Impact,
                new EffectData { origin = report.damageInfo.position, scale = 1f }, true);
    }

    public override void OnExit()
    {
        if (collisionGuard && collisionGuard.Blitz == this) collisionGuard.Blitz = null;
        if (trail)
        {
            trail.emitting = false;
            // The trail is unparented so it stays where it is, and it is destroyed once its fade
            // time passes.
            trail.transform.SetParent(null, true);
            Object.Destroy(trail.gameObject, trail.time);
        }
        if (gravityOwned && base.characterMotor)
        {
            CharacterGravityParameters gravity = base.characterMotor.gravityParameters;
            gravity.channeledAntiGravityGranterCount--;
            base.characterMotor.gravityParameters = gravity;
            base.characterMotor.rootMotion = Vector3.zero;
            FlightController flight = GetComponent<FlightController>();
            // Flight resumes at the pre-blitz velocity clamped to flight's maximum speed;
            // otherwise the character stops.
            base.characterMotor.velocity = flight && flight.IsFlying
                ? Vector3.ClampMagnitude(incomingVelocity, flight.MaximumSpeed) : Vector3.zero;
        }
        base.OnExit();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(strikeLimit);
        writer.Write(sequenceRate);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        // Received values are raised to at least the base strike count and a rate of at least 1,
        // so visuals on other instances stay in step.
        strikeLimit = Mathf.Max(reader.ReadInt32(), ViltrumiteBlitzRules.BaseStrikeCount);
        sequenceRate = ViltrumiteBlitzRules.ValidRate(reader.ReadSingle());
    }
}
