/*
 * Runs the grounded meteor launch as an entity state. On entry the authority decides whether the
 * body is on or near the ground. Airborne uses go straight to MeteorStrike; grounded ones lift the
 * body with an anti-gravity grant and a velocity that eases out over the launch. During the aim
 * window, RefreshTarget tracks a landing point from the aim ray and drives a scaled ground
 * indicator, while AI clones pick a point under their enemy instead. MeteorTiming supplies the
 * shared windows, launch easing and impact-size estimate. The grounded flag is serialized so
 * remote copies take the same branch, and OnExit undoes the gravity grant and destroys the preview
 * objects.
 */
using EntityStates;
using EntityStates.Huntress;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    // Grounded primary launch: rise and drift back over 0.38 s under
    // anti-gravity, then hold the aim for up to 5 s while a ground indicator
    // previews the landing point and impact radius. Firing releases the dive.
    public sealed class MeteorLaunchAim : BaseSkillState, IFlightSkillPolicy, IFlightCeilingPolicy
    {
        /// <summary>
        /// Only launches that began on or near the ground ask for the flight ceiling to be
        /// protected.
        /// </summary>
        public bool ProtectFlightCeiling => GroundedEntry;
        public FlightSkillMode FlightMode => FlightSkillMode.ReferenceDive;
        /// <summary>
        /// Set by the authority in OnEnter and by OnDeserialize on other peers; every later branch
        /// of this state keys off it.
        /// </summary>
        internal bool GroundedEntry { get; private set; }
        internal float PoseAge => fixedAge;
        /// <summary>
        /// Launch velocity at full weight, fixed once in OnEnter; FixedUpdate scales it by
        /// MeteorTiming.LaunchWeight each step.
        /// </summary>
        private Vector3 launchVelocity;
        internal Vector3 TargetPoint { get; private set; }
        internal bool HasTarget { get; private set; }
        private Vector3 targetNormal = Vector3.up;
        /// <summary>
        /// True only while this state holds one anti-gravity grant, so OnExit releases exactly the
        /// one it added.
        /// </summary>
        private bool gravityOwned;
        private GameObject indicator;
        private LineRenderer fallbackRing;
        /// <summary>
        /// Created only for the fallback ring; a material made with new is not freed with the
        /// indicator object, so OnExit destroys it separately.
        /// </summary>
        private Material fallbackMaterial;
        /// <summary>
        /// Non-null only for AI clones; it switches off the indicator and the per-frame refresh,
        /// and selects the enemy-floor path in FixedUpdate.
        /// </summary>
        private RoR2.CharacterAI.BaseAI brain;

        public override void OnEnter()
        {
            base.OnEnter();
            // Counts as grounded when the motor says so or world geometry lies within 9.22 units
            // below a point 0.1 above the feet, so a body just above the floor still gets the
            // launch.
            if (isAuthority)
                // Remote clients take this flag from the serialized state.
                GroundedEntry =
                    characterMotor && (characterMotor.isGrounded || Physics.Raycast(
                        characterBody.footPosition + Vector3.up * 0.1f, Vector3.down,
                        9.22f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore));
            if (!GroundedEntry)
            {
                // An airborne use goes straight into the dive.
                if (isAuthority)
                    outer.SetNextState(
                        new MeteorStrike { activatorSkillSlot = activatorSkillSlot });
                return;
            }
            // Aim mode lasts to MeteorTiming.AimDeadline: 0.38 s launch + 5 s aim.
            StartAimMode(MeteorTiming.AimDeadline, false);
            // Everything below moves the body or builds the local preview, so only the authority
            // runs it.
            if (!isAuthority)
                return;
            brain = SurvivorCloneAi.Brain(characterBody);
            var horizontal = Vector3.ProjectOnPlane(
                GetAimRay().direction, Vector3.up).normalized;
            // A near-vertical aim leaves almost no horizontal part after projection, so the body's
            // facing is used as the retreat direction instead.
            if (horizontal.sqrMagnitude < 0.1f)
                horizontal = characterDirection.forward;
            // Rise straight up and drift away from the aim: with the aim due north, the start
            // velocity is 48 up and 28 south.
            launchVelocity = Vector3.up * MeteorTiming.RiseSpeed - horizontal * MeteorTiming.RetreatSpeed;
            // Seed the target with the ground straight below, up to 200 units, so HasTarget can
            // already be true before the first aim refresh.
            var ray = new Ray(characterBody.corePosition, Vector3.down);
            if (Physics.Raycast(ray, out var hit, 200f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                TargetPoint = hit.point;
                targetNormal = hit.normal;
                HasTarget = true;
            }
            var gravity = characterMotor.gravityParameters;
            // Read, change and write back the gravity parameters; the extra anti-gravity grant
            // holds the body up once the launch velocity has eased to zero.
            ++gravity.channeledAntiGravityGranterCount;
            characterMotor.gravityParameters = gravity;
            gravityOwned = true;
            // Leaving ground contact lets the upward launch velocity act on the first step.
            characterMotor.Motor.ForceUnground();
            characterMotor.rootMotion = Vector3.zero;
            characterMotor.moveDirection = Vector3.zero;
            characterMotor.velocity = launchVelocity;
            // AI clones and headless runs get no visual preview.
            if (brain || Application.isBatchMode)
                return;
            // Show the landing point and radius with the game's area
            // indicator, or with a plain ring when it is missing.
            var indicatorPrefab = ArrowRain.areaIndicatorPrefab;
            if (indicatorPrefab)
                indicator = Object.Instantiate(indicatorPrefab);
            else
            {
                var shader = Shader.Find("Sprites/Default");
                if (!shader)
                    return;
                indicator = new GameObject("InvincibleMeteorTarget");
                fallbackRing = indicator.AddComponent<LineRenderer>();
                fallbackMaterial = new Material(shader);
                fallbackRing.sharedMaterial = fallbackMaterial;
                fallbackRing.useWorldSpace = true;
                fallbackRing.loop = true;
                // 64 points on a looped line approximate the circle; RefreshTarget places them
                // each frame.
                fallbackRing.positionCount = 64;
                fallbackRing.widthMultiplier = 0.07f;
                fallbackRing.startColor = fallbackRing.endColor =
                    new Color(1f, 0.85f, 0.4f, 0.8f);
            }
            // Hidden until RefreshTarget has a target and the aim window has opened.
            indicator.SetActive(false);
        }

        /// <summary>
        /// Valid targets lie more than 0.5 below the feet and within TargetRange (80) of them.
        /// Squared lengths are compared, so a point 60 across and 60 down (about 84.9 away, 7200
        /// &gt; 6400) is rejected.
        /// </summary>
        private bool BelowAndInRange(Vector3 point)
        {
            return point.y < characterBody.footPosition.y - 0.5f &&
                   (point - characterBody.footPosition).sqrMagnitude
                       <= MeteorTiming.TargetRange * MeteorTiming.TargetRange;
        }

        /// <summary>
        /// Updates TargetPoint from the aim. When no rule below finds a new point, the previous
        /// target is kept, including the one seeded in OnEnter. Afterwards it places and scales the
        /// indicator if one exists.
        /// </summary>
        private void RefreshTarget()
        {
            var ray = GetAimRay();
            // Only an upward-facing surface below the feet and within range
            // is accepted as a landing site.
            if (Physics.Raycast(ray, out var hit, 120f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore) &&
                hit.normal.y > 0.2f && BelowAndInRange(hit.point))
            {
                TargetPoint = hit.point;
                targetNormal = hit.normal;
                HasTarget = true;
            }
            else if (!Physics.Raycast(ray, 45f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                // Aiming into open sky: look for a clear floor beneath a
                // point ahead of the aim.
                var ahead = ray.GetPoint(45f);
                // Starting the downward probe no higher than 0.5 below the feet keeps it from
                // hitting surfaces above the character when the aim points upward.
                ahead.y = Mathf.Min(ahead.y, characterBody.footPosition.y - 0.5f);
                // The linecast to a point 0.2 above the hit rejects floors the character could not
                // reach in a straight dive.
                if (Physics.Raycast(ahead, Vector3.down, out hit, 200f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                    hit.normal.y > 0.2f && BelowAndInRange(hit.point) &&
                    !Physics.Linecast(
                        characterBody.footPosition, hit.point + Vector3.up * 0.2f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    TargetPoint = hit.point;
                    targetNormal = hit.normal;
                    HasTarget = true;
                }
            }
            if (!indicator)
                return;
            // Shown only inside the aim window, so it stays hidden during the 0.38 s launch.
            indicator.SetActive(HasTarget && MeteorTiming.IsTargeting(fixedAge));
            if (!HasTarget)
                return;
            var distance = Vector3.Distance(
                characterBody.footPosition, TargetPoint);
            // Height above the target, never negative.
            var altitude = Mathf.Max(
                0f, characterBody.footPosition.y - TargetPoint.y);
            var impactScale = MeteorTiming.ImpactScale(
                altitude, MeteorTiming.PredictedSpeed(distance));
            // Size grows with the predicted impact. Fifty units away and 30 down, PredictedSpeed
            // is sqrt(1024 + 18000) ≈ 137.9 and ImpactScale is 0.18 + 0.50 ≈ 0.68, giving a scale
            // of about 20.9.
            var scale = Mathf.Lerp(12f, 25f, impactScale);
            // Lifted 0.05 along the surface normal and tilted to match the slope.
            indicator.transform.SetPositionAndRotation(
                TargetPoint + targetNormal * 0.05f,
                Quaternion.FromToRotation(Vector3.up, targetNormal));
            indicator.transform.localScale = Vector3.one * scale;
            if (!fallbackRing)
                return;
            // Unit-circle points in indicator space become world points, so the ring takes the
            // same position and tilt, with the scale as its radius.
            for (var i = 0; i < fallbackRing.positionCount; ++i)
            {
                var angle = i * Mathf.PI * 2f / fallbackRing.positionCount;
                fallbackRing.SetPosition(i, indicator.transform.TransformPoint(
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))));
            }
        }

        public override void Update()
        {
            base.Update();
            // Players refresh every rendered frame for a smooth preview; FixedUpdate refreshes
            // again before reading the fire input.
            if (GroundedEntry && isAuthority && !brain)
                RefreshTarget();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!GroundedEntry || !isAuthority)
                return;
            // Timing out after 5.38 s returns to the main state without a dive.
            if (fixedAge >= MeteorTiming.AimDeadline)
            {
                outer.SetNextStateToMain();
                return;
            }
            // Keeps the aim timer topped up on every step of the state.
            characterBody.SetAimTimer(1f);
            characterMotor.rootMotion = Vector3.zero;
            characterMotor.moveDirection = Vector3.zero;
            // Ease-out of the launch: at 0.19 s, t is 0.5 and the weight 0.5, giving 24 up and 14
            // back. From 0.38 s on the velocity is zero and the anti-gravity grant holds the body.
            characterMotor.velocity = launchVelocity *
                MeteorTiming.LaunchWeight(fixedAge);
            
            // Turn the body toward the horizontal aim; a near-vertical aim keeps the current
            // facing.
            var horizontal = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            if (characterDirection && horizontal.sqrMagnitude > 0.01f)
                characterDirection.moveVector = horizontal.normalized;
            if (brain)
            {
                // The AI waits until the aim window is open and 0.5 s have passed.
                if (!MeteorTiming.IsTargeting(fixedAge) || fixedAge < 0.5f)
                    return;
                // Dive onto the enemy's floor when it is in range with a clear
                // line; otherwise give up after one second.
                var enemy = SurvivorCloneAi.Enemy(characterBody, brain);
                // Probe from 2 above the enemy's feet down to 80, then apply the same floor, range
                // and line-of-sight rules as the player path.
                if (enemy && Physics.Raycast(enemy.footPosition + Vector3.up * 2f,
                    Vector3.down, out var hit, 80f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore) &&
                    hit.normal.y > 0.2f && BelowAndInRange(hit.point) &&
                    !Physics.Linecast(
                        characterBody.footPosition, hit.point + Vector3.up * 0.2f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    outer.SetNextState(new MeteorStrike
                    {
                        Targeted = true,
                        TargetPoint = hit.point,
                        activatorSkillSlot = activatorSkillSlot
                    });
                    return;
                }
                if (fixedAge >= 1f)
                    outer.SetNextStateToMain();
                return;
            }
            RefreshTarget();
            // A press counts only in the aim window. The target is checked again against the
            // current feet, because it may be an older point kept from an earlier refresh.
            if (MeteorTiming.IsTargeting(fixedAge) && inputBank.skill1.justPressed &&
                HasTarget && BelowAndInRange(TargetPoint))
                outer.SetNextState(new MeteorStrike
                {
                    Targeted = true,
                    TargetPoint = TargetPoint,
                    activatorSkillSlot = activatorSkillSlot
                });
        }

        public override void OnExit()
        {
            // Undo the grant only if OnEnter added it; airborne entries and non-authority copies
            // never did.
            if (gravityOwned && characterMotor)
            {
                var gravity = characterMotor.gravityParameters;
                --gravity.channeledAntiGravityGranterCount;
                characterMotor.gravityParameters = gravity;
                gravityOwned = false;
            }
            if (indicator)
                Destroy(indicator);
            if (fallbackMaterial)
                Destroy(fallbackMaterial);
            // Leave no root motion behind for the next state.
            if (isAuthority && characterMotor)
                characterMotor.rootMotion = Vector3.zero;
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Paired with OnDeserialize: GroundedEntry is read back in the same order, after the
            // base fields.
            writer.Write(GroundedEntry);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            GroundedEntry = reader.ReadBoolean();
        }

        /// <summary>
        /// Only interrupts of PrioritySkill or higher can cut the launch short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            InterruptPriority.PrioritySkill;
    }

    // Launch and aim timing shared by the aim pose and its landing preview.
    internal static class MeteorTiming
    {
        /// <summary>
        /// AimDeadline is 0.38 + 5 = 5.38 s from state entry.
        /// </summary>
        internal const float LaunchDuration = 0.38f, AimDuration = 5f,
            AimDeadline = LaunchDuration + AimDuration,
            RiseSpeed = 48f, RetreatSpeed = 28f, TargetRange = 80f,
            LaunchHeight = 9.12f,
            DiveStartSpeed = 32f, DiveAcceleration = 180f;

        /// <summary>
        /// Reverse smoothstep over the launch: 1 at age 0, 0.5 at 0.19 s and 0 from 0.38 s on.
        /// Clamping holds it at 0 afterwards and at 1 for negative ages.
        /// </summary>
        internal static float LaunchWeight(float age)
        {
            var t = System.Math.Clamp(age / LaunchDuration, 0f, 1f);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Half-open window [0.38, 5.38): launch time is excluded, and the deadline itself no
        /// longer counts.
        /// </summary>
        internal static bool IsTargeting(float age) =>
            age is >= LaunchDuration and < AimDeadline;

        /// <summary>
        /// Speed after diving a distance d from 32 under a constant 180 acceleration, v = sqrt(v0²
        /// + 2ad); negative distances count as 0, giving 32.
        /// </summary>
        internal static float PredictedSpeed(float distance) =>
            (float)System.Math.Sqrt(DiveStartSpeed * DiveStartSpeed +
                2f * DiveAcceleration * System.Math.Max(0f, distance));

        /// <summary>
        /// Blends 60% of altitude over 100 with 40% of speed over 110, clamped to 0..1; a point 100
        /// down reached at speed 110 already gives 1.
        /// </summary>
        internal static float ImpactScale(float altitude, float speed) =>
            System.Math.Clamp(
                0.6f * altitude / 100f +
                0.4f * speed / 110f, 0f, 1f);
    }
}
