/*
 * Drives a charged dash and a headbutt wind-up as entity states. SupersonicDash builds charge for
 * up to 1.2 seconds while the utility key is held, or for a fixed delay when an AI clone drives
 * it, then hands its aim and charge to SupersonicDashLaunch. The launch rewrites the motor's
 * velocity on the owning client each tick. Meanwhile the server sweeps the path between successive
 * core positions to deal damage, and checks replicated movement before using it. HeadbuttCharge
 * holds a pose until the secondary key is released, then moves to ViltrumiteHeadbutt with the
 * chosen aim.
 */
using System.Collections.Generic;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    public sealed class SupersonicDash : BaseSkillState, IFlightSkillPolicy
    {
        /// <summary>
        /// Charge rises linearly to 1 over 1.2 seconds; for example 0.6 s of charging gives 0.5.
        /// The launch treats 0.98 or more as a full charge.
        /// </summary>
        internal float Charge => Mathf.Clamp01(fixedAge / 1.2f);
        /// <summary>
        /// Set only on the authority at entry; other peers receive it through OnDeserialize.
        /// </summary>
        internal bool FastFlightCharge { get; private set; }
        private FlightController flight;
        internal bool HoverChargeLocked { get; private set; }
        /// <summary>
        /// Requires flight, sprint presentation, no braking and more than half normalized speed,
        /// and is false once hover-locked. It is passed back into HoverLocked each tick.
        /// </summary>
        internal bool UseFlightChargePose => !HoverChargeLocked && flight && flight.IsFlying &&
            characterBody && flight.PresentationSprinting && !flight.IsBraking &&
            flight.NormalizedSpeed > .5f;
        public FlightSkillMode FlightMode => FlightSkillMode.BlockWhileFlying;

        public override void OnEnter()
        {
            base.OnEnter();
            flight = GetComponent<FlightController>();
            if (isAuthority)
            {
                // Counts as a fast entry only when already flying above 0.65 normalized speed.
                FastFlightCharge = flight && flight.IsFlying && flight.NormalizedSpeed > .65f;
            }
            if (isAuthority && FastFlightCharge)
            {
                // A fast entry keeps the sprint going, using the same call the launch makes with
                // true for a full charge, and plays the idle clip instead of the anticipation
                // pose.
                flight.LaunchSprint(false);
            }
            MeleeCombat.Clip(gameObject, FastFlightCharge
                ? "GTG_idle"
                : "GTG_ability_anticipation");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The previous lock value is passed in so the rule can hold it across ticks. While it
            // is set, the authority cancels sprint here and again every frame in Update.
            HoverChargeLocked = UtilityChargeRules.HoverLocked(HoverChargeLocked, Charge,
                flight && flight.IsFlying, UseFlightChargePose);
            if (isAuthority && HoverChargeLocked)
            {
                flight?.StopSprint();
            }
            // Only the authority decides when to release and which aim to use.
            if (!isAuthority)
            {
                return;
            }
            RoR2.CharacterAI.BaseAI brain = SurvivorCloneAi.Brain(characterBody);
            Vector3 releaseAim = inputBank.aimDirection;
            if (brain)
            {
                CharacterBody enemy = SurvivorCloneAi.Enemy(characterBody, brain);
                Vector3 toTarget = enemy ? enemy.corePosition - inputBank.aimOrigin : Vector3.zero;
                // An AI clone charges fully, 1.2 s, when its enemy is more than 15 units away and
                // releases after 0.45 s when closer. With no enemy, toTarget is zero, so the short
                // delay applies and the input aim is kept.
                if (fixedAge < (toTarget.sqrMagnitude > 15f * 15f ? 1.2f : .45f))
                {
                    return;
                }
                // Avoids normalizing a near-zero vector when the enemy sits at the aim origin.
                if (toTarget.sqrMagnitude > .01f)
                {
                    releaseAim = toTarget.normalized;
                }
            }
            else if (fixedAge < .05f || inputBank.skill3.down)
            {
                return;
            }
            // A player releases once the utility key is up, but not before 0.05 s. A tap therefore
            // still launches, with a charge of about 0.04.
            outer.SetNextState(new SupersonicDashLaunch
            {
                Direction = releaseAim,
                Charge = Charge
            });
        }
        public override void Update()
        {
            base.Update();
            if (isAuthority && HoverChargeLocked)
            {
                flight?.StopSprint();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// Written in the order OnDeserialize reads them back, so non-authority peers can choose
        /// the same pose.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(FastFlightCharge);
            writer.Write(HoverChargeLocked);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            FastFlightCharge = reader.ReadBoolean();
            HoverChargeLocked = reader.ReadBoolean();
        }
    }

    public sealed class SupersonicDashLaunch : BaseSkillState, IFlightSkillPolicy
    {
        internal const float DamageCoefficient = 4f;
        public FlightSkillMode FlightMode => FlightSkillMode.OverrideMotion;
        internal Vector3 Direction;
        internal float Charge;
        internal Vector3 TravelDirection => direction;
        /// <summary>
        /// Recomputed on every read from Charge, the flight speed multiplier and the speed captured
        /// at entry. Velocity, the origin tolerance and dash damage therefore all use one value.
        /// </summary>
        private float LaunchSpeed => InvincibleMomentumRules.DashSpeed(Charge,
            flight ? flight.MovementSpeedMultiplier : 1f, incomingSpeed);
        private Vector3 direction;
        private Vector3 sweepStart;
        private Vector3 launchOrigin;
        private FlightController flight;
        private float incomingSpeed;
        /// <summary>
        /// Shared by every sweep of this launch, including the final one in OnExit.
        /// </summary>
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
        private DashCollisionGuard collisionGuard;
        private CharacterNetworkTransform replication;

        public override void OnEnter()
        {
            base.OnEnter();
            flight = GetComponent<FlightController>();
            // Entry speed is captured once, so the launch velocity written later does not feed
            // back into it.
            incomingSpeed = (flight ? flight.Velocity : characterMotor.velocity).magnitude;
            collisionGuard = GetComponent<DashCollisionGuard>();
            if (collisionGuard)
            {
                // Registers this launch with the guard. OnExit removes it only if it is still the
                // registered one.
                collisionGuard.Launch = this;
            }
            // Falls back to the live aim when the handed-in direction is near zero.
            direction = Direction.sqrMagnitude > .01f ? Direction.normalized : inputBank.aimDirection;
            if (isAuthority)
            {
                // The authority records the start, lifts off the ground and sets velocity at once
                // rather than waiting for the first FixedUpdate.
                launchOrigin = characterBody.corePosition;
                characterMotor.Motor.ForceUnground(.1f);
                flight?.LaunchSprint(Charge >= .98f);
                characterBody.isSprinting = true;
                characterBody.RecalculateStats();
                characterMotor.velocity = direction * LaunchSpeed;
            }
            else if (NetworkServer.active)
            {
                replication = GetComponent<CharacterNetworkTransform>();
                // On the server for a remote player, launchOrigin holds the origin received
                // through OnDeserialize. It is replaced by the server's own latest position when
                // the two differ by more than the tolerance or a wall lies between them. The
                // tolerance is 0.16 s of travel clamped to 4–18 units; for example, a speed of 50
                // gives 8.
                Vector3 reportedOrigin = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
                float originTolerance = Mathf.Clamp(LaunchSpeed * .16f, 4f, 18f);
                if (Vector3.SqrMagnitude(reportedOrigin - launchOrigin) > originTolerance * originTolerance ||
                    !GrabContactGeometry.ClearPath(reportedOrigin, launchOrigin, characterBody))
                {
                    launchOrigin = reportedOrigin;
                }
            }
            // Damage sweeps begin at the settled origin and advance from here.
            sweepStart = launchOrigin;
            // A grounded launch below full charge uses the dash clip; airborne or full-charge
            // launches use the streamlined flight clip.
            MeleeCombat.Clip(gameObject, characterMotor.isGrounded && Charge < .98f
                ? "GTG_dash"
                : "ROI_FlightStreamlined");
            if (Charge >= .98f)
            {
                SonicBoomEffect.Spawn(GetComponent<InvincibleVisualController>()?.FlightVaporAnchor ?? characterBody.corePosition,
                    direction, characterMotor.hasEffectiveAuthority);
                CombatPhysics.SonicPush(characterBody, launchOrigin);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Velocity is rewritten every tick, so the dash holds LaunchSpeed along its direction
            // for its whole duration.
            if (isAuthority)
            {
                characterMotor.Motor.ForceUnground(.1f);
                characterMotor.velocity = direction * LaunchSpeed;
            }
            // Damage is swept only on the server, for both host and remote dashers.
            if (NetworkServer.active)
            {
                SweepDash();
            }
            // The duration grows with charge from 0.4 to 0.55 s; a charge of 0.5 ends at 0.475 s.
            if (isAuthority && fixedAge >= Mathf.Lerp(.4f, .55f, Charge))
            {
                outer.SetNextStateToMain();
            }
        }
        private void SweepDash()
        {
            Vector3 core = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
            Vector3 travelled = core - sweepStart;
            // A replicated step that fails the plausibility check deals no damage. The start point
            // moves up only when the body has advanced more than 0.04 units along the dash, so a
            // stalled or backward report keeps the old start.
            if (replication && !InvincibleMeleeContactRules.ReplicatedStep(sweepStart.Numeric(),
                core.Numeric(), direction.Numeric(), LaunchSpeed))
            {
                if (Vector3.Dot(travelled, direction) > .04f)
                {
                    sweepStart = core;
                }
                return;
            }
            // Without replication the server itself is the mover; otherwise the segment must be
            // unobstructed to hit.
            if (!replication || GrabContactGeometry.ClearPath(sweepStart, core, characterBody))
            {
                CombatPhysics.Dash(characterBody, sweepStart, core, struck,
                    DamageCoefficient, LaunchSpeed);
            }
            // Each sweep starts where the previous one ended, so the segments chain without gaps.
            sweepStart = core;
        }

        public override void OnExit()
        {
            // A remote launch gets one last sweep to cover movement since the final tick, unless
            // the dasher has died.
            if (NetworkServer.active && !isAuthority && characterBody.healthComponent.alive)
            {
                SweepDash();
            }
            if (collisionGuard && collisionGuard.Launch == this)
            {
                collisionGuard.Launch = null;
            }
            // The authority leaves the dash still sprinting if alive.
            if (isAuthority && characterBody.healthComponent && characterBody.healthComponent.alive)
            {
                characterBody.isSprinting = true;
                GetComponent<FlightController>()?.LaunchSprint(false);
            }
            base.OnExit();
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The order must match OnDeserialize: direction, charge, then origin.
            writer.Write(direction);
            writer.Write(Charge);
            writer.Write(launchOrigin);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
            // Direction is mirrored so code reading either field agrees.
            Direction = direction;
            Charge = reader.ReadSingle();
            launchOrigin = reader.ReadVector3();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class HeadbuttCharge : BaseSkillState, IFlightSkillPolicy
    {
        public FlightSkillMode FlightMode => FlightSkillMode.BlockWhileFlying;
        internal float PoseAge => fixedAge;
        public override void OnEnter()
        {
            base.OnEnter();
            MeleeCombat.Clip(gameObject, "GTG_Blue_passive2_end");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                return;
            }
            RoR2.CharacterAI.BaseAI brain = SurvivorCloneAi.Brain(characterBody);
            Vector3 aim = inputBank.aimDirection;
            if (brain)
            {
                // An AI clone holds the pose for 0.18 s, then aims at its enemy if it has one and
                // keeps the input aim otherwise.
                if (fixedAge < .18f)
                {
                    return;
                }
                CharacterBody enemy = SurvivorCloneAi.Enemy(characterBody, brain);
                if (enemy)
                {
                    Vector3 toTarget = enemy.corePosition - inputBank.aimOrigin;
                    if (toTarget.sqrMagnitude > .01f)
                    {
                        aim = toTarget.normalized;
                    }
                }
            }
            else if (fixedAge < .05f || inputBank.skill2.down)
            {
                return;
            }
            // A player releases once the secondary key is up, but not before 0.05 s.
            outer.SetNextState(new ViltrumiteHeadbutt { Direction = aim });
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
