/*
 * Drives the character's custom model each frame and holds the small timing, audio and geometry
 * helpers that feed it. LateUpdate captures the body's velocity while it is alive, rebuilds the
 * visual if needed, applies a fixed chain of pose adjustments and then hides the stock renderers
 * and animators again. The timing classes keep per-frame state that callers advance with Step and
 * read back as smoothstep weights, ages or animation frame numbers. HeadbuttAudioRelay replicates
 * each confirmed headbutt impact with a sequence counter, so every peer plays it once and a client
 * that already predicted that cast skips it.
 */
using System.Collections.Generic;
using EntityStates;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
    {
        /// <summary>
        /// Static, so every controller instance shares one nullable slot per entry of
        /// InvincibleSkins.Names.
        /// </summary>
        private static readonly PrivateModelAsset.Data?[] skinAssets = new PrivateModelAsset.Data?[InvincibleSkins.Names.Length];
        private Quaternion carryGripRoll = Quaternion.identity;
        /// <summary>
        /// Both ages start at -1, below any elapsed time, before anything assigns them.
        /// </summary>
        private float headbuttRecoveryAge = -1f;
        private float headbuttArmStartAge = -1f;
        private readonly Vector3[] inspectionHandFocus = new Vector3[2];
        private readonly TrailRenderer?[] barrageTrails = new TrailRenderer?[2];
        /// <summary>
        /// Reflection lookup of ChildLocator's non-public instance field; GetField yields null when
        /// no such field exists, hence the nullable type.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? ChildPairs = typeof(ChildLocator).GetField("transformPairs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// The cape arrays start empty rather than null, so loops over them simply do nothing until
        /// they are filled.
        /// </summary>
        private CapeContactGroup[] capeContacts = System.Array.Empty<CapeContactGroup>();
        private Transform[] capeArms = System.Array.Empty<Transform>();
        private Transform[] capeFeet = System.Array.Empty<Transform>();
        private int[] capeBackSamples = System.Array.Empty<int>();
        private Vector3[] capeBackPose = System.Array.Empty<Vector3>();
        private float capeArmContactWeight = 1f;
        private readonly InvincibleCapeMotion capeMotion = new InvincibleCapeMotion();
        private Transform[] capeLegs = System.Array.Empty<Transform>();
        private CapeJoint[] capeJoints = System.Array.Empty<CapeJoint>();
        private readonly FreefallLandingSequence fallLanding = new FreefallLandingSequence();
        private readonly GroundLandingReaction landingReaction = new GroundLandingReaction();
        private readonly SlideIdleHandoff slideIdleHandoff = new SlideIdleHandoff();
        private readonly GroundWalkTiming groundWalk = new GroundWalkTiming();
        /// <summary>
        /// Starts with the whole weight in X and zero in Y, Z and W.
        /// </summary>
        private Vector4 walkDirections = new Vector4(1, 0, 0, 0);
        private readonly HoverStanceTiming hoverStance = new HoverStanceTiming();
        /// <summary>
        /// -1 matches no valid array index, so it differs from any real skin index.
        /// </summary>
        private int skinIndex = -1;
        private readonly Dictionary<string, int> clips = new Dictionary<string, int>();
        private readonly Dictionary<string, Transform> boneMap = new Dictionary<string, Transform>();
        /// <summary>
        /// Remembers, per state machine, the state it held when last seen.
        /// </summary>
        private readonly Dictionary<EntityStateMachine, EntityState> lastStates = new Dictionary<EntityStateMachine, EntityState>();

        /// <summary>
        /// Runs after Unity has evaluated animation for the frame, so values written here are what
        /// gets rendered. Nothing happens until an asset exists.
        /// </summary>
        private void LateUpdate()
        {
            if (asset == null)
            {
                return;
            }

            // Once the death ragdoll has begun, the only work left each frame is keeping the stock
            // renderers hidden; no pose work runs.
            if (deathRagdollStarted)
            {
                foreach (var renderer in sourceRenderers)
                {
                    if (renderer)
                    {
                        renderer.enabled = false;
                    }
                }

                return;
            }

            // Captured only while alive, so after death the field keeps the last living value.
            // Flight velocity wins while flying; otherwise the motor's velocity, or zero when
            // there is no motor.
            if (body && body.healthComponent && body.healthComponent.alive)
            {
                lastLivingVelocity = flight && flight.IsFlying ? flight.Velocity : body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            }

            EnsureVisual();
            // Without bones the frame ends here, before the stock renderers and animators below
            // are disabled.
            if (bones == null)
            {
                return;
            }

            // The pose steps run in this fixed sequence each frame, the timed ones with the same
            // frame delta.
            ApplyPose(Time.deltaTime);
            ApplyGroundWalk(Time.deltaTime);
            ApplyGroundLandingReaction();
            ApplyDisplayStandingIdle();
            ApplyHeadbuttRecovery(Time.deltaTime);
            ApplyCapeWind();
            UpdateBarrageTrails();
            RegisterRenderer();
            // Disabled every frame rather than once, so anything that turns a stock renderer back
            // on is overridden by the next LateUpdate.
            foreach (var renderer in sourceRenderers)
            {
                if (renderer)
                {
                    renderer.enabled = false;
                }
            }

            foreach (var animator in sourceAnimators)
            {
                if (animator)
                {
                    // Turning off event firing as well as the animator stops the stock animation
                    // from raising animation events.
                    animator.fireEvents = false;
                    animator.enabled = false;
                }
            }
        }

        /// <summary>
        /// Unity's overloaded bool checks skip a pivot or mesh that is absent or already destroyed;
        /// the pivot's whole GameObject goes, not just its Transform.
        /// </summary>
        private void OnDestroy()
        {
            ClearBarrageTrails();
            if (pivot)
            {
                Destroy(pivot.gameObject);
            }

            if (ownedMesh)
            {
                Destroy(ownedMesh);
            }
        }

        /// <summary>
        /// Per-arm data: the bone chain, its cached direction vectors and grip rotation, a side
        /// sign and the matching bone indices.
        /// </summary>
        private sealed class HeadbuttSprintArm
        {
            internal Transform? Shoulder;
            internal Transform? Elbow;
            internal Transform? Forearm;
            internal Transform? Hand;
            internal Vector3 Upper;
            internal Vector3 Lower;
            internal Quaternion Grip;
            internal float Side;
            internal int ShoulderIndex;
            internal int ElbowIndex;
            internal int HandIndex;
        }

        /// <summary>
        /// One group of cape vertex indices that share a rest position, offsets and a drape flag.
        /// </summary>
        private sealed class CapeContactGroup
        {
            internal Vector3 Rest;
            internal float Offset;
            internal float Required;
            internal float Back;
            internal float GroundShoulder;
            internal bool Drape;
            internal readonly List<int> Vertices = new List<int>();
        }

        private sealed class WalkArmBinding
        {
            internal int Elbow;
            internal int Forearm;
            internal int Hand;
            internal int[]? Curves;
            internal Vector3 Offset;
            internal Quaternion ElbowRotation;
            internal Quaternion ForearmRotation;
        }

        /// <summary>
        /// A struct, so copies taken out of capeJoints are separate values and must be written back
        /// to change the array.
        /// </summary>
        private struct CapeJoint
        {
            internal int Index;
            internal int Child;
            internal int Depth;
            internal float Side;
        }
    }

    internal static class CarryCombatTiming
    {
        /// <summary>
        /// Hammer and throw values are seconds of attack age; the Hook values below are animation
        /// frame numbers.
        /// </summary>
        internal const float HammerContact = 0.26f;
        internal const float HammerDuration = 0.46f;

        // 0.42/0.82s are the verified throw animator's physical release and full recovery.
        internal const float ThrowRelease = 0.42f;
        internal const float ThrowDuration = 0.82f;

        // Frames 43-56 of the GTG Blue B source: a smoothed eight-frame wind-back, then a five-frame punch.
        internal const string HookClip = "GTG_Blue_attack_B";
        internal const float HookStart = 43;
        internal const float HookContact = 51;
        internal const float HookEnd = 56;

        /// <summary>
        /// Smoothstep from 0 to 1 over the 0.06s after hammer contact: 0 up to 0.26s, 1 from 0.32s.
        /// At age 0.29, raw is 0.5 and the result is 0.5 * 0.5 * (3 - 1) = 0.5.
        /// </summary>
        internal static float FreeHandWeight(float age)
        {
            var raw = System.Math.Clamp((age - HammerContact) / 0.06f, 0, 1);
            return raw * raw * (3 - 2 * raw);
        }

        /// <summary>
        /// Two eased phases split at HammerContact: ages 0 to 0.26 map to frames 43 to 51, ages
        /// 0.26 to 0.46 map to 51 to 56. Age 0.13 gives 47; age 0.36 gives raw 0.1 / 0.2 = 0.5 and
        /// frame 53.5. Later ages clamp at 56.
        /// </summary>
        internal static float HookFrame(float age)
        {
            var windup = age <= HammerContact;
            var raw = System.Math.Clamp(windup ? age / HammerContact : (age - HammerContact) / (HammerDuration - HammerContact), 0, 1);
            var eased = raw * raw * (3 - 2 * raw);
            return windup ? HookStart + 8 * eased : HookContact + 5 * eased;
        }

        /// <summary>
        /// Five eased ramps on one clock: windup 0-0.2s, first upturn 0.23-0.34s, second 0.32-0.40s
        /// (the two overlap briefly), release 0.42-0.58s and recovery 0.58-0.82s. Each reads 0
        /// before its window and 1 after it.
        /// </summary>
        internal static (float Windup, float Upturn1, float Upturn2, float Release, float Recover) ThrowPose(float age)
        {
            return (Smooth(age / 0.2f), Smooth((age - 0.23f) / 0.11f), Smooth((age - 0.32f) / 0.08f), Smooth((age - ThrowRelease) / 0.16f), Smooth((age - 0.58f) / (ThrowDuration - 0.58f)));
        }

        /// <summary>
        /// The hand opens over the 0.07s right after release, fully open at 0.49s.
        /// </summary>
        internal static float ThrowHandOpen(float age)
        {
            return Smooth((age - ThrowRelease) / 0.07f);
        }

        /// <summary>
        /// Clamps to 0..1, then applies 3r^2 - 2r^3, which has zero slope at both ends; 0.5 maps to
        /// 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            var raw = System.Math.Clamp(value, 0, 1);
            return raw * raw * (3 - 2 * raw);
        }
    }

    internal static class CombatPoseTiming
    {
        /// <summary>
        /// Eases charge into frames 0 to 35; charge 0.5 gives 17.5, and values outside 0..1 clamp.
        /// </summary>
        internal static float UtilityChargeFrame(float charge)
        {
            var raw = System.Math.Clamp(charge, 0, 1);
            return 35f * raw * raw * (3 - 2 * raw);
        }

        /// <summary>
        /// A contactElapsed of zero or more marks contact and pins frame 19; before that the
        /// approach moves linearly from frame 8 to 12 over 0.18s, so approachAge 0.09 gives 10.
        /// </summary>
        internal static float HeadbuttFrame(float approachAge, float contactElapsed)
        {
            if (contactElapsed >= 0f)
            {
                return 19f;
            }

            return 8f + 4f * System.Math.Clamp(approachAge / 0.18f, 0, 1);
        }

        /// <summary>
        /// Eases in over 0.14s, measured from age 0 before contact and from contactElapsed after
        /// it. After contact the weight is scaled by the remaining recovery: at contactElapsed 0.14
        /// the blend is 0.5, halving the dive weight.
        /// </summary>
        internal static float HeadbuttDiveWeight(float age, float contactElapsed)
        {
            var raw = System.Math.Clamp((age - System.Math.Max(0, contactElapsed)) / 0.14f, 0, 1);
            return (raw * raw * (3 - 2 * raw)) * (contactElapsed < 0f ? 1f : 1f - HeadbuttRecoveryBlend(contactElapsed));
        }

        /// <summary>
        /// Smoothstep from 0 to 1 over 0.28s.
        /// </summary>
        internal static float HeadbuttRecoveryBlend(float age)
        {
            var raw = System.Math.Clamp(age / 0.28f, 0, 1);
            return raw * raw * (3 - 2 * raw);
        }
    }

    /// <summary>Local landing reaction once the body lands from a real vertical drop. Rising traversal cannot trigger it.</summary>
    internal sealed class GroundLandingReaction
    {
        private const float Duration = 0.25f;
        private const float CompressionTime = 0.065f;

        private float airborneTime;
        private float fallSpeed;
        private float strength;
        private float age;

        internal float Weight
        {
            get
            {
                // Rises over the first 0.065s, then falls back to zero by 0.25s. At age 0.1575,
                // raw is (0.25 - 0.1575) / 0.185 = 0.5, giving half of strength.
                var raw = age <= CompressionTime ? age / CompressionTime : (Duration - age) / (Duration - CompressionTime);
                raw = System.Math.Clamp(raw, 0, 1);
                return strength * raw * raw * (3 - 2 * raw);
            }
        }

        /// <summary>
        /// Call once per frame. A suppressed frame clears all state, including a reaction already
        /// playing.
        /// </summary>
        internal void Step(bool grounded, bool suppressed, float verticalSpeed, float dt)
        {
            if (suppressed)
            {
                Reset();
                return;
            }

            if (!grounded)
            {
                // Vertical speed is negated so falling counts as positive; rising frames leave
                // fallSpeed at its earlier value, which is how upward traversal fails the landing
                // threshold. Leaving the ground also cancels a running reaction.
                airborneTime += dt;
                fallSpeed = System.Math.Max(fallSpeed, -verticalSpeed);
                strength = 0;
                age = 0;
                return;
            }

            if (airborneTime > 0)
            {
                // Needs at least 0.07s airborne and a 2.5 peak fall speed. Strength scales from
                // 0.35 upward: a fall speed of 8.5 gives 0.35 + 0.65 * 0.5 = 0.675, and 14.5 or
                // more gives 1.
                if (airborneTime >= 0.07f && fallSpeed >= 2.5f)
                {
                    strength = 0.35f + 0.65f * System.Math.Clamp((fallSpeed - 2.5f) / 12f, 0f, 1f);
                    age = 0;
                }

                // The air statistics clear on the landing frame whether or not it triggered, and
                // age first advances on the next grounded frame.
                airborneTime = fallSpeed = 0;
                return;
            }

            if (strength > 0)
            {
                age += dt;
                // Zeroing strength at the end keeps Weight at zero until a later landing.
                if (age >= Duration)
                {
                    strength = 0;
                }
            }
        }

        internal void Reset()
        {
            airborneTime = fallSpeed = strength = age = 0;
        }
    }

    /// <summary>Ground impact after emergency flight resolves into a horizontal slide.</summary>
    internal sealed class FreefallLandingSequence
    {
        /// <summary>
        /// Values are seconds of slide age unless they are frame numbers.
        /// </summary>
        internal const float SlideStartFrame = 30;
        internal const float SlideDuration = 1.7f;

        internal const float SlideMoveBlendStart = 1;
        internal const float SlideMoveEnd = 1.3f;

        private bool initialized;
        private bool previousGrounded;
        private bool previousFlying;
        private bool flightExit;
        private float previousHorizontal;
        private float contactGrace;
        internal bool SlideMoving { get; private set; }
        internal float SlideMoveWeight
        {
            get
            {
                // Weight is zero unless a slide is playing in its moving mode; then it eases from
                // 0 at age 1.0s to 1 at 1.3s, so age 1.15 gives 0.5.
                if (Pose != FallPose.Slide || !SlideMoving)
                {
                    return 0;
                }

                var raw = System.Math.Max(0, System.Math.Min(1, (Age - SlideMoveBlendStart) / (SlideMoveEnd - SlideMoveBlendStart)));
                return raw * raw * (3 - 2 * raw);
            }
        }

        internal FallPose Pose { get; private set; }
        internal float Age { get; private set; }
        internal float LandingSpeed { get; private set; }

        /// <summary>
        /// Call once per frame with the body's current state; a negative dt counts as zero.
        /// </summary>
        internal void Step(bool grounded, bool flying, bool blocked, bool jumping, float verticalSpeed, float horizontalSpeed, float moveSpeed, float dt, bool moving = false)
        {
            dt = System.Math.Max(0, dt);
            if (!initialized)
            {
                initialized = true;
                // Seeding the grounded history on the first call stops that call from reading as a
                // landing.
                previousGrounded = grounded;
            }

            var landed = !previousGrounded && grounded;
            // flightExit records that flight ended in the air or on the landing frame; it survives
            // until a landing, a grounded frame outside a slide, or a flying, blocked or jumping
            // frame clears it.
            if (previousFlying && !flying && (!grounded || landed))
            {
                flightExit = true;
            }

            previousFlying = flying;
            previousGrounded = grounded;
            // Keeping one frame of horizontal speed lets the landing use the larger of this frame
            // and the last, so a speed drop on the contact frame itself does not lower
            // LandingSpeed.
            var previousSpeed = previousHorizontal;
            previousHorizontal = horizontalSpeed;

            if (flying || blocked || jumping)
            {
                Set(FallPose.None);
                flightExit = false;
                return;
            }

            if (landed && Pose == FallPose.None)
            {
                LandingSpeed = System.Math.Max(horizontalSpeed, previousSpeed);
                // A slide starts only after a flight exit and when landing speed reaches max(12,
                // 1.25 * moveSpeed): moveSpeed 7 needs 12, moveSpeed 16 needs 20.
                if (flightExit && LandingSpeed >= System.Math.Max(12, moveSpeed * 1.25f))
                {
                    Set(FallPose.Slide);
                }

                flightExit = false;
                return;
            }

            if (Pose == FallPose.Slide)
            {
                Age += dt;
                // Input after the first second switches the slide to its moving mode, which ends
                // it at 1.3s instead of 1.7s.
                if (moving && Age >= SlideMoveBlendStart)
                {
                    SlideMoving = true;
                }

                if (grounded)
                {
                    contactGrace = 0;
                }
                else
                {
                    contactGrace += dt;
                }

                // && binds tighter than ||, so the age limit ends a slide whether grounded or not;
                // the airborne checks end it after more than 0.1s off the ground, or at once on a
                // vertical speed above 1 or below -8.
                if (!grounded && (contactGrace > 0.1f || verticalSpeed > 1 || verticalSpeed < -8) || Age >= (SlideMoving ? SlideMoveEnd : SlideDuration))
                {
                    Set(FallPose.None);
                }
            }
            else if (grounded)
            {
                flightExit = false;
            }
        }

        internal static float SkidSpeed(float incomingSpeed, float age)
        {
            // Quadratic falloff to zero over 0.75s: incoming 20 at age 0.375 leaves 20 * 0.25 = 5.
            // Negative incoming speed yields 0.
            var raw = System.Math.Max(0, System.Math.Min(1, age / 0.75f));
            return System.Math.Max(0, incomingSpeed) * (1 - raw) * (1 - raw);
        }

        internal void Reset()
        {
            // Clearing initialized makes the next Step reseed the grounded history.
            initialized = previousFlying = flightExit = false;
            previousHorizontal = 0;
            Set(FallPose.None);
        }

        /// <summary>
        /// Mirrors a slide reported from elsewhere. Age only moves forward and is clamped to
        /// 0..1.7, and entering the slide first resets Age to 0 through Set.
        /// </summary>
        internal void FollowReplicatedSlide(bool active, float age, bool moving)
        {
            if (!active)
            {
                if (Pose == FallPose.Slide)
                {
                    Set(FallPose.None);
                }

                return;
            }

            if (Pose != FallPose.Slide)
            {
                Set(FallPose.Slide);
            }

            Age = System.Math.Max(Age, System.Math.Clamp(age, 0, SlideDuration));
            if (moving && Age >= SlideMoveBlendStart)
            {
                SlideMoving = true;
            }
        }

        /// <summary>
        /// Any pose change, even to the same pose, restarts age and grace and drops the moving
        /// mode.
        /// </summary>
        private void Set(FallPose pose)
        {
            Pose = pose;
            Age = 0;
            contactGrace = 0;
            SlideMoving = false;
        }
    }

    internal sealed class GroundWalkTiming
    {
        internal const float TakeoffStartFrame = 8;
        internal const float TakeoffDuration = 0.4f;
        private bool wasFlying;
        private float movementGrace;

        internal float GroundWeight { get; private set; }
        internal float MovingWeight { get; private set; }
        internal bool TakingOff => TakeoffAge >= 0 && TakeoffAge < TakeoffDuration;
        internal float HoverBlend { get; private set; }
        internal bool HoverTransition => HoverBlend > 0 && HoverBlend < 1;
        /// <summary>
        /// Spans frames 8 to 20 as HoverBlend goes from 0 to 1.
        /// </summary>
        internal float HoverFrame => TakeoffStartFrame + HoverBlend * 12;
        internal float TakeoffAge { get; private set; } = -1;
        /// <summary>
        /// Starts at 10, well past the 0.65s takeoff window, so flight that begins before any
        /// ground contact plays no takeoff.
        /// </summary>
        private float sinceGrounded = 10;

        internal void Step(bool grounded, bool flying, bool blocked, float speed, float dt, bool sprinting = false, bool hoverMovement = false)
        {
            // dt is clamped to 0..0.1, so one long frame moves each blend by at most a tenth of a
            // second's worth.
            dt = (float)System.Math.Max(0, System.Math.Min(0.1, dt));
            sinceGrounded = grounded ? 0 : sinceGrounded + dt;
            var transitionStart = HoverBlend;
            if (blocked)
            {
                TakeoffAge = -1;
            }
            else if (flying && !wasFlying && sinceGrounded < 0.65f)
            {
                // A takeoff starts only when flight begins within 0.65s of ground contact. Its age
                // starts at the current hover blend's share of the duration, so HoverBlend 0.5
                // resumes at 0.2s with 0.2s left; a full blend skips the takeoff.
                TakeoffAge = transitionStart >= 1 ? -1 : transitionStart * TakeoffDuration;
            }
            else if (TakingOff)
            {
                TakeoffAge += dt;
            }

            if (!flying)
            {
                TakeoffAge = -1;
            }

            wasFlying = flying;
            // Movement holds for 0.1s after speed drops to 0.15 or below, so brief stops do not
            // drop the moving pose.
            movementGrace = speed > 0.15f ? 0.1f : System.Math.Max(0, movementGrace - dt);
            var sprintPoseActive = grounded && !flying && (hoverMovement ? movementGrace > 0 : sprinting);
            if (flying || !grounded)
            {
                HoverBlend = 0;
            }
            else
            {
                // Blocked frames snap to the target; otherwise the blend moves at most dt / 0.4
                // per frame, completing in 0.4s.
                HoverBlend = blocked ? (sprintPoseActive ? 1f : 0f) : Approach(HoverBlend, sprintPoseActive ? 1 : 0, dt / TakeoffDuration);
            }

            var groundTarget = grounded && !flying && !blocked && !sprintPoseActive;
            // While the hover blend is partway, ground weight is its complement, so the two hand
            // over smoothly; otherwise it eases toward its target over 0.18s.
            GroundWeight = blocked || TakingOff || sprintPoseActive ? 0 : HoverBlend > 0 ? 1 - HoverBlend : Approach(GroundWeight, groundTarget ? 1 : 0, dt / 0.18f);
            MovingWeight = Approach(MovingWeight, groundTarget && movementGrace > 0 ? 1 : 0, dt / 0.16f);
        }

        internal static float AdvancePhase(float phase, float distance, float cycleDistance)
        {
            // Phase wraps into 0..1. Negative distance adds nothing and cycle distance is floored
            // at 0.15: phase 0.9 plus 0.5 over a 2.5 cycle gives 1.1, wrapping to 0.1.
            return (phase + System.Math.Max(0, distance) / System.Math.Max(0.15f, cycleDistance)) % 1;
        }

        private static float Approach(float value, float target, float change)
        {
            // Steps toward target by at most change and never overshoots it.
            return value < target ? System.Math.Min(target, value + change) : System.Math.Max(target, value - change);
        }

        /// <summary>
        /// Unlike Reset, leaves the character fully in the ground pose and keeps the flight and
        /// air-time history.
        /// </summary>
        internal void StandAfterLanding()
        {
            MovingWeight = movementGrace = HoverBlend = 0;
            GroundWeight = 1;
            TakeoffAge = -1;
        }

        internal void Reset()
        {
            MovingWeight = movementGrace = HoverBlend = 0;
            GroundWeight = 0;
            TakeoffAge = -1;
            wasFlying = false;
            sinceGrounded = 10;
        }
    }

    internal sealed class HeadbuttAudioRelay : NetworkBehaviour
    {
        private uint sequence;
        private Vector3 impact;
        private uint cast;
        private Vector3 direction;
        private readonly NetworkEventHistory<uint> predicted = new NetworkEventHistory<uint>();
        private uint lastPlayed;

        /// <summary>
        /// Sends state changes every 0.02s.
        /// </summary>
        public override float GetNetworkSendInterval()
        {
            return 0.02f;
        }

        /// <summary>
        /// The local client plays at once and records the cast id with the time, so the confirmed
        /// echo from the server can be skipped later.
        /// </summary>
        internal void Predict(uint localCast, Vector3 position, Vector3 aim)
        {
            predicted.Add(localCast, Time.unscaledTime);
            Play(position, aim, true);
        }

        /// <summary>
        /// Server-only. Incrementing sequence marks a new impact for clients, and PlayOnce also
        /// plays it on the server itself.
        /// </summary>
        internal void Emit(uint confirmedCast, Vector3 position, Vector3 aim)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            cast = confirmedCast;
            impact = position;
            direction = aim;
            ++sequence;
            SetDirtyBit(1);
            PlayOnce();
        }

        private void PlayOnce()
        {
            // Each sequence value plays at most once per peer; lastPlayed is updated before the
            // prediction check, so a skipped impact is not retried.
            if (lastPlayed == sequence)
            {
                return;
            }

            lastPlayed = sequence;
            var local = false;
            // This peer counts as local when one of its local users' bodies is this object.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody && user.cachedBody.gameObject == gameObject)
                {
                    local = true;
                    break;
                }
            }

            // Only the local player's client skips a predicted cast; other peers play every
            // confirmed impact.
            if (local)
            {
                foreach (var entry in predicted.Entries)
                {
                    if (entry.Value == cast)
                    {
                        // Local client already played its predicted cast.
                        return;
                    }
                }
            }

            Play(impact, direction, local);
        }

        private static void Play(Vector3 position, Vector3 aim, bool local)
        {
            HeadbuttImpactAudio.Play(position, local);
            // The effect is turned to face along the aim direction.
            CombatEffects.Spawn(AdrenalineVisuals.HeadbuttImpact, new EffectData { origin = position, rotation = Quaternion.LookRotation(aim) }, false);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // NetworkDelta.Write decides whether anything follows; the four fields are written in
            // the exact order OnDeserialize reads them.
            if (!NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0))
            {
                return false;
            }

            writer.Write(sequence);
            writer.Write(impact);
            writer.Write(cast);
            writer.Write(direction);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!NetworkDelta.Read(reader, initialState))
            {
                return;
            }

            sequence = reader.ReadUInt32();
            impact = reader.ReadVector3();
            cast = reader.ReadUInt32();
            direction = reader.ReadVector3();
            // The initial snapshot marks its sequence as already played, so a client receiving it
            // does not replay an older impact.
            if (initialState)
            {
                lastPlayed = sequence;
            }
            else
            {
                PlayOnce();
            }
        }
    }

    internal static class HeadbuttImpactAudio
    {
        private static readonly PrivateOneShotAudio Bank = new PrivateOneShotAudio("HeavyBodyImpact");

        internal static void Load()
        {
            Bank.Load();
        }

        internal static bool Play(Vector3 position, bool localImpact)
        {
            // Returns true only when the audio mix is enabled and the bank returned a voice; with
            // the mix disabled the bank is not asked to play.
            return RiskOfInvincible.Audio.AudioMix.IsEnabled && Bank.Play(position, 1f, !localImpact, false) != null;
        }

        internal static void Shutdown()
        {
            Bank.Shutdown();
        }
    }

    internal static class EntranceAudio
    {
        private static readonly PrivateOneShotAudio Bank = new PrivateOneShotAudio("Entrance");

        internal static void Load()
        {
            Bank.Load();
        }

        internal static RiskOfInvincible.Audio.AudioVoice? Play(Vector3 position)
        {
            return Bank.Play(position, 0.85f, false, false);
        }

        internal static void Shutdown()
        {
            Bank.Shutdown();
        }
    }

    internal sealed class HeadbuttImpactFeedback : MonoBehaviour
    {
        private LineRenderer? ring;
        private float age;

        /// <summary>
        /// Builds a closed 64-point ring in the object's local space and starts one short camera
        /// shake at the impact point.
        /// </summary>
        private void Start()
        {
            ring = gameObject.AddComponent<LineRenderer>();
            ring.sharedMaterial = CombatEffects.Material;
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.positionCount = 64;
            ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = 0.18f, frequency = 28f }, 0.12f, 10f, true);
        }

        private void Update()
        {
            if (!ring)
            {
                return;
            }

            age += Time.deltaTime;
            // The ring expands with an ease-out over 0.32s while width and alpha fade. At age
            // 0.16, progress is 0.75, radius 0.15 + 2.55 * 0.75 = 2.06, width 0.08 and alpha 0.75
            // * 0.25 = 0.19. Past 0.32s the values stay at full radius with zero width and alpha.
            var normalized = Mathf.Clamp01(age / 0.32f);
            var progress = 1f - (1f - normalized) * (1f - normalized);
            var radius = Mathf.Lerp(0.15f, 2.7f, progress);
            ring.widthMultiplier = 0.16f * (1f - normalized);
            ring.startColor = ring.endColor = new Color(1f, 0.94f, 0.78f, 0.75f * (1f - normalized) * (1f - normalized));
            for (var i = 0; i < ring.positionCount; i++)
            {
                // Points lie evenly around a circle in the local XY plane; loop joins the last
                // point back to the first.
                var angle = i * Mathf.PI * 2f / ring.positionCount;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0));
            }
        }
    }

    internal static class HeadbuttLungeRules
    {
        internal const float Duration = 0.36f;

        internal const float ContactReach = 1.75f;
        internal const float HeadReach = 0.85f;

        /// <summary>
        /// Prefers the released aim, then the fallback, then +Z, each used only when finite and
        /// longer than 0.01.
        /// </summary>
        internal static System.Numerics.Vector3 Aim(System.Numerics.Vector3 releasedAim, System.Numerics.Vector3 fallback)
        {
            if (Finite(releasedAim) && releasedAim.LengthSquared() > 0.0001f)
            {
                return System.Numerics.Vector3.Normalize(releasedAim);
            }

            return Finite(fallback) && fallback.LengthSquared() > 0.0001f ? System.Numerics.Vector3.Normalize(fallback) : System.Numerics.Vector3.UnitZ;
        }
        /// <summary>
        /// Projects point onto the start-end segment and clamps to its ends: start (0,0,0), end
        /// (0,0,10) and point (3,0,4) give amount 0.4 and (0,0,4). A near-zero segment returns
        /// start.
        /// </summary>
        internal static System.Numerics.Vector3 ClosestOnPath(System.Numerics.Vector3 start, System.Numerics.Vector3 end, System.Numerics.Vector3 point)
        {
            var segment = end - start;
            var lengthSquared = segment.LengthSquared();
            if (lengthSquared < 0.000001f)
            {
                return start;
            }

            var amount = System.Math.Clamp(System.Numerics.Vector3.Dot(point - start, segment) / lengthSquared, 0, 1);
            return start + segment * amount;
        }

        private static bool Finite(System.Numerics.Vector3 value)
        {
            return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
        }
    }

    internal static class HeadbuttSprintPath
    {
        internal const float Duration = 0.48f;

        /// <summary>
        /// Smoothstep from 0 to 1 over 0.48s.
        /// </summary>
        internal static float Blend(float age)
        {
            var raw = System.Math.Clamp(age / Duration, 0, 1);
            return raw * raw * (3 - 2 * raw);
        }
        /// <summary>
        /// Quadratic Bezier from from to target with a guide direction as control point, weighted
        /// (1-b)^2, 2b(1-b) and b^2; blend 0.5 gives 0.25, 0.5 and 0.25. The lower arm's guide
        /// tilts further up and less sideways. Invalid from falls back to -Y, invalid target to +Y,
        /// and a degenerate sum to the guide.
        /// </summary>
        internal static System.Numerics.Vector3 Direction(System.Numerics.Vector3 from, System.Numerics.Vector3 target, float side, bool lower, float blend)
        {
            from = Unit(from, -System.Numerics.Vector3.UnitY);
            target = Unit(target, System.Numerics.Vector3.UnitY);

            var clampedBlend = System.Math.Clamp(blend, 0, 1);
            var guide = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(side * (lower ? 0.08f : 0.16f), lower ? 0.6f : 0.1f, 1));
            return Unit(from * ((1 - clampedBlend) * (1 - clampedBlend)) + guide * (2 * clampedBlend * (1 - clampedBlend)) + target * (clampedBlend * clampedBlend), guide);
        }

        private static System.Numerics.Vector3 Unit(System.Numerics.Vector3 value, System.Numerics.Vector3 fallback)
        {
            return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) && value.LengthSquared() > 0.000001f ? System.Numerics.Vector3.Normalize(value) : fallback;
        }
    }
}
