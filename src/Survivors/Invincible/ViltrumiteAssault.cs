/*
 * Implements two melee attacks built on ViltrumiteMelee, whose hits are applied on the server.
 * ViltrumiteAssault plays one randomly chosen punch segment per state and lands a single capsule
 * strike at the segment's contact time. When the adrenaline component is present, every fourth
 * punch is a stronger finisher, and the state re-enters itself while primary is held.
 * HyperspeedBarrage advances a rate-scaled animation clock and fires every punch whose scheduled
 * time has passed. A host authority hits directly, while a remote owner batches punch indices into
 * reports that the server checks in ConfirmRemoteContact against cast id, timing, position and
 * reach.
 */
using RiskOfInvincible.Combat;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    public sealed class ViltrumiteAssault : ViltrumiteMelee
    {
        private int segment;
        private bool struck;
        private bool finisher;
        private readonly HashSet<HealthComponent> punchContacts = new HashSet<HealthComponent>();
        private float approachDuration;
        private float rate;
        private CharacterNetworkTransform replication;
        protected override bool Barrage => false;
        protected override bool AnimationDriven => true;
        protected override bool RetargetFromAim => true;
        /// <summary>
        /// Punch time starts after the approach window and scales with attack speed; for example,
        /// an approach of 0.15 s, a fixedAge of 0.35 s and a rate of 1.5 give 0.3.
        /// </summary>
        private float PunchAge => Mathf.Max(0f, fixedAge - approachDuration) * rate;
        internal string AnimationClip => AssaultTiming.Clip(segment);
        internal float AnimationFrame => AssaultTiming.Frame(segment, PunchAge);

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                HumanAdrenaline adrenaline = GetComponent<HumanAdrenaline>();
                int last = adrenaline ? adrenaline.LastAssaultSegment : -1;
                // The random range is one slot shorter when a previous segment is recorded; both
                // values go to RandomSegment.
                segment = AssaultTiming.RandomSegment(last, UnityEngine.Random.Range(0, AssaultTiming.SegmentCount - (last >= 0 ? 1 : 0)));
                if (adrenaline)
                {
                    adrenaline.LastAssaultSegment = segment;
                    // The counter cycles 0, 1, 2, 3, and the punch entered at 3 is the finisher.
                    finisher = adrenaline.AssaultStrikeCounter == 3;
                    adrenaline.AssaultStrikeCounter = (adrenaline.AssaultStrikeCounter + 1) % 4;
                }
                // Approach time is the clearance beyond the stand-off divided by approach speed,
                // capped at 0.35 s. For example, a clearance of 5, a stand-off of 2 and a speed of
                // 20 give 0.15 s. With no target there is no approach.
                approachDuration = target ? Mathf.Clamp((TargetClearance - StandOff) / ApproachSpeed, 0f, 0.35f) : 0f;
            }
            else if (NetworkServer.active)
            {
                // The server copy of a remote owner reads position and aim from network snapshots.
                replication = GetComponent<CharacterNetworkTransform>();
            }
            // Attack speed is floored at 0.1, so PunchAge still advances when the stat is zero or
            // negative.
            rate = Mathf.Max(0.1f, attackSpeedStat);
            MeleeCombat.Clip(gameObject, AnimationClip);
        }

        protected override void StepAnimationChain()
        {
            FaceCameraAim();
            // struck is set on every peer, so the strike check passes only once, but only the
            // server applies it.
            if (!struck && PunchAge >= AssaultTiming.ContactTime)
            {
                struck = true;
                if (NetworkServer.active)
                {
                    Vector3 origin = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
                    // The remote owner's replicated aim is used; it falls back to the local input
                    // aim when near zero.
                    Vector3 aim = replication ? replication.newestNetSnapshot.aimDirection : inputBank.aimDirection;
                    if (aim.sqrMagnitude < 0.001f)
                    {
                        aim = inputBank.aimDirection;
                    }
                    float coefficient = finisher ? FinisherDamage : PunchDamage;
                    // The finisher pushes eight times harder: 160 against 20.
                    float push = finisher ? 160f : 20f;
                    bool landed = StrikeAlongAim(origin, aim.normalized, coefficient, push, out Vector3 impact);
                    PunchAudioRelay audio = GetComponent<PunchAudioRelay>();
                    if (landed)
                    {
                        audio?.Emit(impact, false, false, false);
                    }
                    else
                    {
                        audio?.Miss(origin, false);
                    }
                }
            }
            // Only the authority chains, once the full segment duration has passed in punch time.
            if (!isAuthority || PunchAge < AssaultTiming.Duration)
            {
                return;
            }
            bool primaryHeld = inputBank.skill1.down || (GetComponent<SkillInputOverride>()?.Primary ?? false);
            if (primaryHeld)
            {
                // ContactAltitude is carried into the next punch of the chain.
                outer.SetNextState(new ViltrumiteAssault { ContactAltitude = ContactAltitude });
            }
            else
            {
                outer.SetNextStateToMain();
            }
        }
        private bool StrikeAlongAim(Vector3 origin, Vector3 aim, float coefficient, float push, out Vector3 impact)
        {
            impact = origin;
            if (aim.sqrMagnitude <= 0.001f)
            {
                return false;
            }
            bool landed = false;
            Vector3 end = origin + aim * 2.8f;
            // Uses a capsule of radius PrimaryReach from the origin to 2.8 units along the aim,
            // including trigger colliders on the precise entity layer.
            foreach (Collider collider in Physics.OverlapCapsule(origin, end, PrimaryReach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                HealthComponent health = hurt ? hurt.healthComponent : null;
                // punchContacts ensures each health component is struck at most once per state,
                // even with several hurtboxes.
                if (!health || punchContacts.Contains(health) || !MeleeCombat.AimEnemy(characterBody, health.body) || !GrabContactGeometry.Valid(hurt, health))
                {
                    continue;
                }
                Vector3 nearest = CombatPhysics.Closest(origin, end, collider.bounds.center);
                Vector3 point = GrabContactGeometry.Surface(collider, nearest);
                Vector3 toward = point - origin;
                // A target counts as directly swept when its surface point lies within about 1.85
                // units of the segment; the comparison is on squared distance.
                bool directSweep = (point - CombatPhysics.Closest(origin, end, point)).sqrMagnitude <= 3.42250013f;
                // Otherwise, if the point is beyond 3.6 units, the surface point nearest the
                // origin is tried instead.
                if (!directSweep && toward.sqrMagnitude > 3.6f * 3.6f)
                {
                    point = GrabContactGeometry.Surface(collider, origin);
                    toward = point - origin;
                }
                // Because && binds tighter than ||, the facing and line-of-sight checks apply to
                // direct sweeps too; only the 3.6 unit range is waived for them.
                if (!directSweep && toward.sqrMagnitude > 3.6f * 3.6f
                    || !InvincibleMeleeContactRules.AssaultFacing(toward.Numeric(), aim.Numeric())
                    || !GrabContactGeometry.ClearPath(origin, point, health.body))
                {
                    continue;
                }
                // Recorded before the hit, so a hit that does not land is not retried on another
                // collider of the same body.
                punchContacts.Add(health);
                if (MeleeCombat.HitHurtBox(characterBody, hurt, point, coefficient, aim * push, DamageSource.Primary))
                {
                    if (!landed)
                    {
                        // The first landed point is kept for the impact sound.
                        impact = point;
                    }
                    landed = true;
                }
            }
            return landed;
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)segment);
            writer.Write(finisher);
            writer.Write(approachDuration);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // The modulo and clamp keep received values within the ranges the authority itself
            // produces.
            segment = reader.ReadByte() % AssaultTiming.SegmentCount;
            finisher = reader.ReadBoolean();
            approachDuration = Mathf.Clamp(reader.ReadSingle(), 0f, 0.35f);
        }
    }
    public sealed class HyperspeedBarrage : ViltrumiteMelee
    {
        protected override bool Barrage => true;
        protected override bool FollowMovingTarget => true;
        protected override bool RetargetFromAim => true;
        /// <summary>
        /// A process-wide counter. Each authority-side barrage takes the next id, which tags its
        /// contact reports.
        /// </summary>
        private static uint nextCast;
        private uint cast;
        private float animationTime;
        private int nextPunchIndex;
        private CharacterNetworkTransform replication;
        internal float BarrageAnimationTime => animationTime;
        internal float BarragePoseAge => fixedAge;
        /// <summary>
        /// Depends on attack speed and on whether adrenaline rush is active.
        /// </summary>
        private float PunchRate => BarrageTiming.Rate(characterBody.attackSpeed,
            GetComponent<HumanAdrenaline>()?.IsRush ?? false);

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                // The authority takes a fresh id and needs no replication lookup.
                cast = ++nextCast;
                return;
            }
            if (NetworkServer.active)
            {
                replication = GetComponent<CharacterNetworkTransform>();
            }
        }
        protected override void TickBarrage()
        {
            // Every peer advances the clock. ConfirmRemoteContact uses the server copy's clock for
            // its timing checks.
            animationTime += Time.fixedDeltaTime * PunchRate;
            if (!isAuthority)
            {
                return;
            }
            FaceCameraAim();
            // Nothing happens until the next scheduled punch time is reached.
            if (BarrageTiming.PunchTime(nextPunchIndex) > animationTime)
            {
                return;
            }
            // A remote owner picks one target for the tick and reports due punches in batches of
            // at most 32, so the count fits its byte. For example, 70 due punches send batches of
            // 32, 32 and 6; a null victim is still reported.
            if (!NetworkServer.active)
            {
                CharacterBody victim = GrabContactGeometry.AimTarget(characterBody,
                    PrimaryReach, out HurtBox _, out Vector3 _);
                Vector3 origin = characterBody.corePosition;
                do
                {
                    int first = nextPunchIndex;
                    while (nextPunchIndex - first < 32 &&
                        BarrageTiming.PunchTime(nextPunchIndex) <= animationTime)
                    {
                        nextPunchIndex++;
                    }
                    InvincibleMeleeContactNetwork.Send(characterBody, victim, cast,
                        origin, origin, first, (byte)(nextPunchIndex - first));
                } while (BarrageTiming.PunchTime(nextPunchIndex) <= animationTime);
                return;
            }
            // A host authority deals each due punch itself. It aims once and reacquires only after
            // the locked target dies or disappears. A punch with no target plays miss audio.
            HurtBox target = null;
            Vector3 contact = Vector3.zero;
            bool lockTarget = false;
            do
            {
                nextPunchIndex++;
                if (!lockTarget)
                {
                    lockTarget = true;
                    GrabContactGeometry.AimTarget(characterBody, PrimaryReach, out target, out contact);
                }
                if (target)
                {
                    DealPunch(target, contact);
                    if (!target || !target.healthComponent || !target.healthComponent.alive)
                    {
                        lockTarget = false;
                    }
                }
                else
                {
                    GetComponent<PunchAudioRelay>()?.Miss(characterBody.corePosition, true);
                }
            }
            while (BarrageTiming.PunchTime(nextPunchIndex) <= animationTime);
        }
        internal void ConfirmRemoteContact(CharacterBody victim, uint reportedCast,
            Vector3 origin, int first, int count)
        {
            // Rejects reports tagged with another cast id and reports from a dead or
            // movement-yielding puncher. Also rejects batches whose indices fail BarrageBatch's
            // check against the last accepted punch and the server's own clock.
            if (!NetworkServer.active || isAuthority || cast != reportedCast
                || !characterBody.healthComponent.alive || YieldMovement
                || !InvincibleMeleeContactRules.BarrageBatch(first, count,
                    lastReportedPunch, animationTime, PunchRate))
            {
                return;
            }
            Vector3 core = InvincibleMeleeContactNetwork.LatestCore(characterBody, replication);
            // The reported origin must be within 9 units of the server's latest position, with a
            // clear line between them.
            if (!InvincibleMeleeContactRules.NearbyOrigin(origin.Numeric(), core.Numeric(), 9f)
                || !GrabContactGeometry.ClearPath(core, origin, characterBody))
            {
                return;
            }
            // The batch is consumed before the victim checks, so a miss or a rejected victim still
            // advances the last accepted index.
            lastReportedPunch = first + count - 1;
            if (!victim)
            {
                GetComponent<PunchAudioRelay>()?.Miss(origin, true);
                return;
            }
            if (!MeleeCombat.AimEnemy(characterBody, victim))
            {
                return;
            }
            // Reach is widened by a per-victim tolerance for network error.
            float range = PrimaryReach + InvincibleMeleeContactNetwork.ContactTolerance(victim);
            if (!GrabContactGeometry.TryClosest(victim, origin, out HurtBox hurt,
                    out Vector3 point, true) || (point - origin).sqrMagnitude > range * range)
            {
                return;
            }
            // Deals count punches at one point, stopping early once the victim dies.
            for (int i = 0; i < count && hurt && hurt.healthComponent &&
                hurt.healthComponent.alive; i++)
            {
                DealPunch(hurt, point);
            }
        }
        private void DealPunch(HurtBox hurt, Vector3 point)
        {
            // Each punch uses a 0.27 coefficient and no force; hit audio plays only when
            // HitHurtBox returns true.
            if (MeleeCombat.HitHurtBox(characterBody, hurt, point, 0.27f, Vector3.zero, DamageSource.Primary, .5f))
            {
                GetComponent<PunchAudioRelay>()?.Emit(point, false, true, false);
            }
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The cast id reaches the server copy so that incoming reports can be matched to this
            // barrage.
            writer.Write(cast);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            cast = reader.ReadUInt32();
        }
        /// <summary>
        /// -1 means no batch has been accepted yet.
        /// </summary>
        private int lastReportedPunch = -1;
    }
}
