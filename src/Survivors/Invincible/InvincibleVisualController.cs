/*
 * Poses the character model's bones for carrying a victim, slamming or throwing it, banking in
 * flight, and charging a utility while flying. Each method writes bone transforms directly,
 * usually by blending from the pose the bones already hold. The carry poses and the utility ready
 * pose are built once for each model asset instance and then reused; the cache is compared by
 * reference against `asset`. CarryPosition and CarryFrameRotation tell the carried victim where to
 * sit and how to turn. CarryFrameRotation strips the roll that RollCarryGrip last put on the right
 * hand, so ApplyCarryCombatPose clears that roll at the start of every call. Arm code skips its
 * work when a named bone is missing from boneMap.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using RiskOfInvincible.Visuals;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>Provider-owned model, animation, and materials attached under the separately locomoting character body.</summary>
    public sealed partial class InvincibleVisualController : MonoBehaviour,
        RiskOfInvincible.Flight.IFlightPresentation, RiskOfInvincible.Combat.ICarryPresentation
    {
        /// <summary>
        /// Asset instance that carryHold and carryOverhead were built from. PrepareCarryPoses
        /// rebuilds both only when `asset` is a different object.
        /// </summary>
        private PrivateModelAsset.Data carryPoseAsset;
        /// <summary>
        /// Idle frame with the right arm aimed forward to hold a victim, used for crushing and as
        /// the base for slam and throw blends.
        /// </summary>
        private PrivateModelAsset.Pose[] carryHold;
        private PrivateModelAsset.Pose[] carryOverhead;
        /// <summary>
        /// Signed, eased turn weight. Positive values pose the right side as the inside of the
        /// turn, and negative values pose the left side.
        /// </summary>
        private float flightTurnPose;
        /// <summary>
        /// Asset instance that utilityGripWorld and utilityReadyPose were built for. Any other
        /// asset makes ApplyFlightUtilityCharge rebuild them.
        /// </summary>
        private PrivateModelAsset.Data utilityGripAsset;
        /// <summary>
        /// Model-space matrices of the streamlined flight frame, indexed like bones. PullChargeArm
        /// takes its locked hand orientations from them.
        /// </summary>
        private Matrix4x4[] utilityGripWorld;
        /// <summary>
        /// Local bone poses of the streamlined frame with both arms pulled into the charge grip,
        /// captured once per asset.
        /// </summary>
        private PrivateModelAsset.Pose[] utilityReadyPose;
        private PrivateModelAsset.Data headbuttPoseAsset;
        private PrivateModelAsset.Pose[] preparedHeadbuttPose;
        private PrivateModelAsset.Data headbuttRecoveryAsset;
        private PrivateModelAsset.Pose[] lastHeadbuttPose;
        private Quaternion lastHeadbuttRotation;
        private Vector3 lastHeadbuttPosition;
        private bool hadHeadbuttPose;
        private HeadbuttSprintArm[] headbuttSprintArms;
        private PrivateModelAsset.Pose[] headbuttSprintTargetPose;
        private Matrix4x4[] headbuttSprintTargetWorld;
        private Vector3 inspectionFaceForward;
        private Vector3 inspectionFaceOrigin;
        private const string BarrageClip = "ROI_BlueBarrage";
        private const float BarrageRecoveryDuration = 0.34f;
        private PrivateModelAsset.Clip barragePoseSource;
        private PrivateModelAsset.Pose[][] barragePoses;
        private PrivateModelAsset.Pose[] barrageLegPose;
        private Quaternion barrageEntryNeck, barrageEntryHead;
        private Quaternion barrageLeanNeck, barrageLeanHead;
        private bool recoveringFromBarrage;
        private bool barrageTrailsActive;
        private Vector3[] capeContactRest;
        private Vector3[] capeContactWorking;
        private BoneWeight[] capeContactWeights;
        private Matrix4x4[] capeContactBind, capeContactBones, capeContactSkin;
        private float capeUpperLeft, capeUpperRight, capeGroundShoulderBlend;
        private bool nativeCape, capeContactsDeformed;
        private Vector2 capeFlow;
        private float capeLegSlope, capeRestDrape, capeStandingDrape;
        private Transform capeChest, capeHips, capeLeftShoulder, capeRightShoulder;
        private bool deathRagdollStarted;
        private bool deathRagdollAttempted;
        private Vector3 lastLivingVelocity, landingHeading;
        private bool slidingLastFrame;
        private PrivateModelAsset.Pose[] slideIdleFrom;
        private Vector3 slideIdlePivotPosition;
        private Quaternion slideIdlePivotRotation;
        private float slideIdleSoleHeight;
        private PrivateModelAsset.Pose[] landingReactionPose;
        private Matrix4x4[] landingReactionWorld;
        private EntityStateMachine landingMachine;
        private static HenryWalkAsset henryWalk;
        private PrivateModelAsset.Pose[] walkSample;
        private int[] walkMap;
        private Vector3 previousWalkPosition;
        private bool walkPositionKnown;
        private float walkPhase, idleWalkPhase, walkSprint, walkFloorOffset, walkAnchorBlend;
        private PrivateModelAsset.Data walkRigAsset;
        private Matrix4x4[] walkRestWorld;
        private WalkArmBinding[] walkArms;
        private int[] walkFeet;
        private PrivateModelAsset.Data hoverAsset;
        private PrivateModelAsset.Pose[][] mirroredHover, levelHover, mirroredLevelHover;
        private PrivateModelAsset.Pose[][] standingIdle, groundHoverCycle;
        private PrivateModelAsset.Pose[] standingHover, mirroredLeaningPose;
        private Vector3[][] hoverBootBounds;
        private int[] hoverBootBones;
        private float groundHoverSprint, hoverYaw, hoverYawRate, standingIdlePhase;
        private bool hoverYawKnown;
        private IdleGazeTiming idleGaze;
        private IdleHandTiming idleHand;
        private static ConfigEntry<string> privateDirectory;
        private static ConfigEntry<float> visualScale;
        private static ConfigEntry<string> groundedWalkSource;
        private static ConfigEntry<bool> groundedHoverMovement;
        private static PrivateModelAsset.Data baseAsset;
        private PrivateModelAsset.Data asset;
        private static bool loadAttempted;
        private CharacterBody body;
        private RiskOfInvincible.Flight.FlightController flight;
        private EntityStateMachine[] machines;
        private Transform currentModel, pivot;
        private Transform[] bones;
        private Renderer[] sourceRenderers;
        private Animator[] sourceAnimators;
        private SkinnedMeshRenderer skin;
        private Mesh ownedMesh;
        private float impactPause;
        private CharacterModel characterModel;
        private PrivateModelAsset.Pose[] blendFrom;
        private int clipIndex, alternatingAttack, hips;
        private float clipTime, blendAge, healthBefore, flightPoseSpeed;
        private bool loop, combatClip, wasGrounded, wasHeadbutting, wasAssault;
        /// <summary>
        /// True only while a body exists, its CarryLink holds a victim, and some state machine is
        /// running an airborne MeteorStrike.
        /// </summary>
        internal bool CarryDiving => body &&
            GetComponent<RiskOfInvincible.Combat.CarryLink>()?.HasVictim == true &&
            machines.Any(m => m.state is Invincible.MeteorStrike fall && fall.IsAirborne);
        /// <summary>
        /// Midpoint of the two hands when both are mapped; otherwise it falls back to GrabAnchor.
        /// </summary>
        internal Vector3 CarryDiveAnchor => boneMap.TryGetValue("Hand.L", out var left) &&
            boneMap.TryGetValue("Hand.R", out var right) ? (left.position + right.position) * 0.5f : GrabAnchor;
        internal Vector3 CarryDiveAxis => pivot ? pivot.up : Vector3.up;
        /// <summary>
        /// While diving, the victim follows the pivot. Otherwise it follows the right hand with
        /// carryGripRoll removed, so the grip roll turns the hand without spinning the victim.
        /// Without a right hand, the body transform is used.
        /// </summary>
        public Quaternion CarryFrameRotation => CarryDiving && pivot ? pivot.rotation :
            (boneMap.TryGetValue("Hand.R", out var hand) ? hand.rotation * Quaternion.Inverse(carryGripRoll) : transform.rotation);
        /// <summary>
        /// The default place is beside the grab anchor, on whichever side of the body core the
        /// anchor lies. A dive puts the victim above the joined hands, and an active slam drags the
        /// default place toward a low point in front of the body.
        /// </summary>
        public Vector3 CarryPosition(CharacterBody victim)
        {
            Vector3 anchor = GrabAnchor;
            // A dot product of zero counts as the right side.
            float side = Vector3.Dot(anchor - body.corePosition, body.transform.right) >= 0f ? 1f : -1f;
            // Worked example: a victim of radius 1 sits 1 unit to the side and 0.15 up. A radius
            // of 0.1 still gets the 0.25 minimum sideways gap.
            Vector3 chest = anchor + body.transform.right * side * Mathf.Max(0.25f, victim.radius) +
                Vector3.up * (victim.radius * 0.15f);
            // Worked example: with radius 1, the victim sits 0.75 along the pivot's up axis from
            // the hand midpoint.
            if (CarryDiving)
                return CarryDiveAnchor + CarryDiveAxis * (victim.radius * 0.65f + 0.1f);
            // The pull to the slam point finishes 0.1 s into the release. At PoseAge 0.05, the
            // clamp gives 0.5, which SmoothStep leaves at 0.5, so the victim is halfway there.
            foreach (var machine in machines)
                if (machine.state is RiskOfInvincible.Combat.GraspRelease release && release.Slam)
                    chest = Vector3.Lerp(chest, anchor + body.transform.forward * 0.15f - body.transform.right * 0.12f -
                        Vector3.up * (victim.radius * 0.3f), Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(release.PoseAge / 0.1f)));
            return chest;
        }
        private void PrepareCarryPoses()
        {
            // Reference check, so a new asset object rebuilds the poses even if its contents match
            // the old one.
            if (ReferenceEquals(carryPoseAsset, asset)) return;
            carryPoseAsset = asset;
            // The frames are cloned so that PoseArm writes into private copies rather than into
            // the asset's clip data.
            carryOverhead = (PrivateModelAsset.Pose[])asset.Clips[clips["ROI_FlightStreamlined"]].Frames[0].Clone();
            carryHold = (PrivateModelAsset.Pose[])asset.Clips[clips["GTG_idle"]].Frames[0].Clone();
            // Right arm reaching mostly forward, slightly outward and up. The overhead pose
            // instead raises both arms straight up with a small outward splay.
            PoseArm(carryHold, "R", new Vector3(0.3f, 0.12f, 0.95f));
            foreach (string side in new[] { "L", "R" })
                PoseArm(carryOverhead, side, new Vector3(side == "L" ? -0.1f : 0.1f, 1f, 0.12f));
        }
        /// <summary>
        /// Resets the arm chain under the shoulder to rest, or to dive-pose fingers. It then
        /// computes model-space matrices for the edited pose and rotates only the shoulder so the
        /// shoulder-to-hand line points along `direction`. The elbow is rolled outward about that
        /// line, and the result is written back as the shoulder's local rotation.
        /// </summary>
        private void PoseArm(PrivateModelAsset.Pose[] pose, string side, Vector3 direction)
        {
            int shoulder = Array.IndexOf(asset.BoneNames, "UpperArm." + side);
            // Walks up the parent chain, so the shoulder itself also counts as a descendant.
            bool Descendant(int bone) { while (bone >= 0 && bone != shoulder) bone = asset.Parents[bone]; return bone == shoulder; }
            int elbow = Array.IndexOf(asset.BoneNames, "Armature_" + side.ToLowerInvariant() + "_Arm_ElbowSHJnt");
            int hand = Array.IndexOf(asset.BoneNames, "Hand." + side);
            // Any missing arm bone leaves the pose untouched.
            if (shoulder < 0 || elbow < 0 || hand < 0) return;
            var fingerPoses = HeadbuttDivePose();
            // The arm returns to rest, with fingers taken from the dive pose when
            // available; only the shoulder is then aimed at the grip target.
            for (int i = shoulder; i < bones.Length; i++)
                if (Descendant(i)) pose[i] = (asset.BoneNames[i].Contains("Finger_") ||
                    asset.BoneNames[i].Contains("Thumb_")) && fingerPoses != null ? fingerPoses[i] : asset.Rest[i];
            // This single forward pass requires every parent index to be lower than its child's,
            // so that world[parent] is filled before it is used.
            var world = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var local = Matrix4x4.TRS(pose[i].Position, pose[i].Rotation, Vector3.one);
                world[i] = asset.Parents[i] >= 0 ? world[asset.Parents[i]] * local : local;
            }
            // Column 3 of a TRS matrix is its translation, which gives the joint's model-space
            // position.
            var shoulderPosition = (Vector3)world[shoulder].GetColumn(3);
            var elbowPosition = (Vector3)world[elbow].GetColumn(3);
            // Swing that turns the current shoulder-to-hand line onto the requested direction.
            var rotation = Quaternion.FromToRotation((Vector3)world[hand].GetColumn(3) - shoulderPosition,
                direction.normalized);
            // After the swing, the elbow's offset from the shoulder is flattened onto the plane
            // perpendicular to the arm axis, leaving only the roll about that axis to fix.
            Vector3 axis = direction.normalized, elbowTo = Vector3.ProjectOnPlane(rotation * (elbowPosition - shoulderPosition), axis);
            // Outward on the shoulder's own side (the sign of its x) and slightly forward. A left
            // shoulder with negative x therefore rolls its elbow to the left.
            Vector3 target = Vector3.ProjectOnPlane(new Vector3(Mathf.Sign(shoulderPosition.x), 0f, 0.25f), axis);
            // When either vector is almost parallel to the axis, the roll is undefined and the
            // swing is kept unchanged.
            if (elbowTo.sqrMagnitude > 0.000001f && target.sqrMagnitude > 0.000001f)
                rotation = Quaternion.AngleAxis(Vector3.SignedAngle(elbowTo, target, axis), axis) * rotation;
            int parent = asset.Parents[shoulder];
            Quaternion parentWorld = parent >= 0 ? world[parent].rotation : Quaternion.identity;
            // Turns the desired model-space delta into a local rotation: delta times the old world
            // rotation, expressed relative to the parent's world rotation.
            pose[shoulder].Rotation = Quaternion.Inverse(parentWorld) * rotation * world[shoulder].rotation;
        }
        /// <summary>
        /// True when the bone lies under UpperArm.R, including that bone itself. With `both` set,
        /// bones under UpperArm.L also count.
        /// </summary>
        private bool ArmBone(int index, bool both)
        {
            while (index >= 0)
            {
                string name = asset.BoneNames[index];
                if (name == "UpperArm.R" || both && name == "UpperArm.L") return true;
                index = asset.Parents[index];
            }
            return false;
        }
        /// <summary>
        /// Chooses at most one carry pose per frame. An animated throw takes over completely.
        /// Otherwise a dive raises both arms overhead, crushing holds the right arm out, and a slam
        /// plays the hook clip on the whole body. Each pose ramps in over its own short time
        /// window.
        /// </summary>
        private void ApplyCarryCombatPose(RiskOfInvincible.Combat.GraspRelease release, MeteorStrike meteor)
        {
            // Cleared so that CarryFrameRotation has no roll to strip when no pose below applies
            // one.
            carryGripRoll = Quaternion.identity;
            if (release?.AnimatedThrow == true)
            {
                ApplyCarryThrowPose(release);
                return;
            }
            // Dive requires both an airborne MeteorStrike and a held victim.
            bool diving = meteor != null && meteor.IsAirborne && CarryDiving;
            // Crushing counts only when no meteor is passed in, so a dive or a grounded meteor
            // overrides it.
            bool crushing = body && GetComponent<RiskOfInvincible.Combat.CarryLink>()?.HasVictim == true &&
                machines.Any(m => m.state is RiskOfInvincible.Combat.CrushingGrasp) && meteor == null;
            bool slamming = release != null && release.Slam;
            // None of the carry cases applies, so the bones keep the pose already written this
            // frame.
            if (!diving && !crushing && !slamming) return;
            PrepareCarryPoses();
            // Ramp windows are 0.18 s for a dive, 0.14 s of blendAge for crushing, and 0.1 s for a
            // slam. Worked example: a dive 0.09 s in gives 0.5, and SmoothStep keeps it at 0.5.
            float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(diving ? meteor.PoseAge / 0.18f :
                crushing ? blendAge / 0.14f : release.PoseAge / 0.1f));
            // Prefer the Blue variant of the second attack when the model has it.
            var clip = asset.Clips[clips.TryGetValue(Invincible.CarryCombatTiming.HookClip, out int blue) ? blue : clips["GTG_attack_B"]];
            float hookFrame = Invincible.CarryCombatTiming.HookFrame(slamming ? release.PoseAge : 0f);
            float freeHand = slamming ? Invincible.CarryCombatTiming.FreeHandWeight(release.PoseAge) : 0f;
            // The fallback clip's frames are offset by 43 from the hook timing, then clamped to
            // the clip's range.
            if (clip.Name != Invincible.CarryCombatTiming.HookClip) hookFrame -= 43f;
            hookFrame = Mathf.Clamp(hookFrame, 0f, clip.Frames.Length - 1f);
            // Splits the fractional frame for interpolation. Worked example: 12.25 blends frames
            // 12 and 13 with weight 0.25. The last frame pairs with itself.
            int firstFrame = Mathf.FloorToInt(hookFrame);
            int secondFrame = Mathf.Min(firstFrame + 1, clip.Frames.Length - 1);
            float frameBlend = hookFrame - firstFrame;
            for (int i = 0; i < bones.Length; i++)
            {
                // Marks bones of the right arm, the one that holds the victim.
                bool arm = ArmBone(i, false);
                // A slam poses every bone from the hook clip; otherwise only the
                // carrying arms follow their held pose.
                if (!slamming && !ArmBone(i, diving)) continue;
                // The target comes from the overhead pose when diving, the hold pose when
                // crushing, and the interpolated hook frame when slamming.
                var target = diving ? carryOverhead[i] : !slamming ? carryHold[i] : new PrivateModelAsset.Pose
                {
                    Position = Vector3.Lerp(clip.Frames[firstFrame][i].Position, clip.Frames[secondFrame][i].Position, frameBlend),
                    Rotation = Quaternion.Slerp(clip.Frames[firstFrame][i].Rotation, clip.Frames[secondFrame][i].Rotation, frameBlend)
                };
                // During a slam, the holding arm moves from the hold pose toward the hook pose as
                // FreeHandWeight rises. At weight 0 it stays fully on the victim.
                if (slamming && arm)
                {
                    target.Position = Vector3.Lerp(carryHold[i].Position, target.Position, freeHand);
                    target.Rotation = Quaternion.Slerp(carryHold[i].Rotation, target.Rotation, freeHand);
                }
                // Root bones keep their rest position, so the clip cannot move the whole model.
                if (asset.Parents[i] < 0)
                    target.Position = asset.Rest[i].Position;
                // The hips keep the hold pose's horizontal place and take only the clip's vertical
                // change since frame 0, limited to -0.2 to 0.25. Worked example: a 0.5 drop in the
                // clip lowers the hips by only 0.2.
                if (i == hips)
                {
                    target.Position.x = carryHold[i].Position.x;
                    target.Position.z = carryHold[i].Position.z;
                    target.Position.y = carryHold[i].Position.y + Mathf.Clamp(target.Position.y - clip.Frames[0][i].Position.y, -0.2f, 0.25f);
                }
                // Slamming arm bones start from the hold pose, so their blend cannot inherit a
                // stale pose. All other bones blend from whatever the bones already hold.
                bones[i].localPosition = Vector3.Lerp(slamming && arm ? carryHold[i].Position : bones[i].localPosition,
                    target.Position, amount);
                bones[i].localRotation = Quaternion.Slerp(slamming && arm ? carryHold[i].Rotation : bones[i].localRotation,
                    target.Rotation, amount);
            }
            // The slam's grip roll fades as the hand frees itself; crushing rolls in together with
            // the pose.
            if (crushing || slamming) RollCarryGrip(slamming ? 1f - freeHand : amount);
        }
        /// <summary>
        /// Throw animation built from timing weights. The right arm is first held in the carry
        /// pose, and the torso leans into the throw. The left arm guards during the windup. The
        /// right arm's orientation is then driven through windup, cock, strike and follow-through
        /// targets in the throw direction's frame, and the posture weight hands it back to its
        /// current pose.
        /// </summary>
        private void ApplyCarryThrowPose(RiskOfInvincible.Combat.GraspRelease release)
        {
            if (!boneMap.TryGetValue("UpperArm.R", out var shoulder) ||
                !boneMap.TryGetValue("Armature_r_Arm_ElbowSHJnt", out var elbow) ||
                !boneMap.TryGetValue("Forearm.R", out var forearm) ||
                !boneMap.TryGetValue("Hand.R", out var hand)) return;
            PrepareCarryPoses();
            float age = release.ThrowPoseAge;
            // Each weight serves as the blend amount for its key pose, applied in sequence, so a
            // later stage overrides an earlier one as it rises.
            var (windup, cock, strike, follow, posture) = Invincible.CarryCombatTiming.ThrowPose(age);
            // As posture approaches 1, every throw adjustment below fades out.
            float hold = 1f - posture;
            float handOpen = Invincible.CarryCombatTiming.ThrowHandOpen(age);
            var reach = asset.Clips[clips["ROI_GrabReach"]].Frames[0];
            // Hold the right arm in the carry pose while its fingers open toward the reach pose.
            for (int i = 0; i < bones.Length; i++)
                if (ArmBone(i, false))
                {
                    Quaternion fingers = carryHold[i].Rotation;
                    string label = asset.BoneNames[i];
                    if (label.Contains("Finger_") || label.Contains("Thumb_"))
                        fingers = Quaternion.Slerp(fingers, reach[i].Rotation, handOpen);
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, carryHold[i].Position, hold);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, fingers, hold);
                }
            // Lean the spine and chest into the throw.
            float wind = windup * (1f - strike);
            // Worked example: with full windup and no strike, wind is 1, lean is 18° and side is
            // -7° times hold. The spine takes 45% of the lean and the chest 55%.
            float lean = (18f * wind - 22f * strike - 13f * follow) * hold;
            float side = (-7f * wind + 11f * strike + 13f * follow) * hold;
            // `lean` turns about the pivot's up axis and `side` tilts about its right axis, both
            // applied on top of the current world rotation.
            if (boneMap.TryGetValue("Spine", out var spine))
                spine.rotation = Quaternion.AngleAxis(lean * 0.45f, pivot.up) *
                    Quaternion.AngleAxis(side * 0.55f, pivot.right) * spine.rotation;
            if (boneMap.TryGetValue("Chest", out var chest))
                chest.rotation = Quaternion.AngleAxis(lean * 0.55f, pivot.up) *
                    Quaternion.AngleAxis(side * 0.45f, pivot.right) * chest.rotation;
            // During the windup the left arm reaches forward as a guard.
            if (wind > 0f && boneMap.TryGetValue("UpperArm.L", out var guard) &&
                boneMap.TryGetValue("Hand.L", out var guardHand))
            {
                // Swings the left shoulder-to-hand line toward forward, outward left and slightly
                // down, going at most halfway at full wind.
                Quaternion lift = Quaternion.FromToRotation(guardHand.position - guard.position,
                    pivot.TransformDirection(new Vector3(-0.45f, -0.2f, 0.85f)));
                guard.rotation = Quaternion.Slerp(Quaternion.identity, lift, 0.5f * wind) * guard.rotation;
            }
            // Without a usable throw direction, the pivot's forward axis is used.
            Vector3 forward = release.ThrowDirection.sqrMagnitude > 0.001f
                ? release.ThrowDirection.normalized : pivot.forward;
            // Builds an orthonormal basis around the throw direction. When pivot.right is parallel
            // to it, the cross product with pivot.up supplies the right axis.
            Vector3 right = Vector3.ProjectOnPlane(pivot.right, forward).normalized;
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.Cross(pivot.up, forward).normalized;
            Vector3 up = Vector3.Cross(forward, right);
            // The arm's frame looks along the upper arm, with the forearm's perpendicular part as
            // up. A straight arm falls back to pivot.up.
            Vector3 upper = (elbow.position - shoulder.position).normalized;
            Vector3 lower = (hand.position - elbow.position).normalized;
            Vector3 lowerPerp = Vector3.ProjectOnPlane(lower, upper);
            Quaternion currentFrame = Quaternion.LookRotation(upper,
                lowerPerp.sqrMagnitude > 0.0001f ? lowerPerp : pivot.up);
            float currentElbow = Vector3.Angle(upper, lower);
            // Key orientations: windup draws the arm back and out, cock raises it, strike points
            // it along the throw, and follow-through sweeps it down and across.
            Quaternion frame = Quaternion.Slerp(currentFrame, Quaternion.LookRotation(
                pivot.TransformDirection(new Vector3(0.72f, 0.06f, -0.68f)), pivot.up), windup);
            frame = Quaternion.Slerp(frame, Quaternion.LookRotation(
                pivot.TransformDirection(new Vector3(0.48f, 0.76f, 0.43f)), pivot.up - pivot.forward), cock);
            frame = Quaternion.Slerp(frame, Quaternion.LookRotation(forward + right * 0.1f + up * 0.08f,
                up), strike);
            frame = Quaternion.Slerp(frame, Quaternion.LookRotation(forward - right * 0.24f - up * 0.48f,
                -right - up * 0.4f), follow);
            frame = Quaternion.Slerp(frame, currentFrame, posture);
            // The elbow angle runs through the stages as 84° at windup, 54° cocked, 6° nearly
            // straight at strike and 21° in follow-through, then returns to the current angle with
            // posture.
            float targetElbow = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(currentElbow, 84f, windup),
                54f, cock), 6f, strike), 21f, follow), currentElbow, posture);
            // Applies the frame change to the whole arm through the shoulder. The elbow position
            // read next already reflects this rotation.
            shoulder.rotation = frame * Quaternion.Inverse(currentFrame) * shoulder.rotation;
            Vector3 elbowJoint = elbow.position;
            // Bend axis taken from the new arm frame, so the elbow opens or closes within the
            // arm's own plane.
            var bendAtElbow = frame * Vector3.left;
            var elbowTurn = Quaternion.AngleAxis(targetElbow - currentElbow, bendAtElbow);
            // The forearm is moved and turned about the elbow joint directly because its world
            // position is set together with its rotation.
            forearm.SetPositionAndRotation(elbowJoint + elbowTurn * (forearm.position - elbowJoint),
                elbowTurn * forearm.rotation);
            elbow.rotation = elbowTurn * elbow.rotation;
            // Worked example: full grip roll at rest, half when cock and strike sum to 1, and none
            // when they sum to 2.
            RollCarryGrip(1f - 0.5f * (cock + strike));
        }
        /// <summary>
        /// Rolls the right hand by up to -105° about the elbow-to-hand line and stores the roll, so
        /// CarryFrameRotation can remove it from the victim's frame. Worked example: weight 0.5
        /// gives -52.5°.
        /// </summary>
        private void RollCarryGrip(float weight)
        {
            if (weight <= 0f || !boneMap.TryGetValue("Hand.R", out var hand) ||
                !boneMap.TryGetValue("Armature_r_Arm_ElbowSHJnt", out var elbow)) return;
            // The axis is expressed in the hand's local space because the roll is multiplied onto
            // localRotation on the right.
            Vector3 grip = hand.InverseTransformDirection(hand.position - elbow.position);
            carryGripRoll = Quaternion.AngleAxis(-105f * weight, grip);
            hand.localRotation *= carryGripRoll;
        }
        /// <summary>
        /// The turn weight keeps easing even when the pose is disallowed. It therefore decays
        /// toward zero and returns smoothly instead of jumping when the pose is allowed again.
        /// </summary>
        private void ApplyFlightTurnPose(float dt, bool allowed, float entryBlend)
        {
            float target = allowed ? RiskOfInvincible.Flight.FlightPoseMath.TurnWeight(
                flight.BankAngle, flight.NormalizedSpeed) : 0f;
            flightTurnPose = RiskOfInvincible.Flight.FlightPoseMath.EaseTurn(flightTurnPose, target, dt);
            if (!allowed) return;
            // Only one side is non-zero at a time: a positive weight poses the right side and a
            // negative weight the left.
            float right = Mathf.Max(0f, flightTurnPose) * entryBlend;
            float left = Mathf.Max(0f, -flightTurnPose) * entryBlend;
            ApplyInsideTurn("R", right);
            ApplyInsideTurn("L", left);
        }
        /// <summary>
        /// Poses the inside of a turn. The inside thigh swings 4° and the outside thigh 2° the
        /// other way, the inside shin bends 12°, and the inside arm lifts 2° with its elbow folding
        /// 12°. Worked example: weight 0.5 halves each angle.
        /// </summary>
        private void ApplyInsideTurn(string side, float weight)
        {
            if (weight < 0.001f) return;
            // Leg bones are posed before the arm bones are checked, so missing arm bones leave the
            // leg pose in place.
            if (boneMap.TryGetValue("Thigh." + side, out var thigh))
                thigh.rotation = Quaternion.AngleAxis(-4f * weight, pivot.right) * thigh.rotation;
            string opposite = side == "R" ? "L" : "R";
            if (boneMap.TryGetValue("Thigh." + opposite, out var other))
                other.rotation = Quaternion.AngleAxis(2f * weight, pivot.right) * other.rotation;
            if (boneMap.TryGetValue("Shin." + side, out var shin))
                shin.rotation = Quaternion.AngleAxis(12f * weight, pivot.right) * shin.rotation;
            if (!boneMap.TryGetValue("UpperArm." + side, out var arm) ||
                !boneMap.TryGetValue("Armature_" + side.ToLowerInvariant() + "_Arm_ElbowSHJnt", out var elbow) ||
                !boneMap.TryGetValue("Forearm." + side, out var forearm) ||
                !boneMap.TryGetValue("Hand." + side, out var hand)) return;
            // Hold the palm in the same world orientation through the whole turn.
            var savedHand = hand.rotation;
            // Every rotation here turns about the pivot's right axis, so the bend follows the
            // body's heading rather than the bone's axes.
            arm.rotation = Quaternion.AngleAxis(-2f * weight, pivot.right) * arm.rotation;
            // The fold turns the forearm about the elbow joint, and the hand rotation is then
            // restored.
            Quaternion fold = Quaternion.AngleAxis(12f * weight, pivot.right);
            Vector3 joint = elbow.position;
            forearm.SetPositionAndRotation(joint + fold * (forearm.position - joint), fold * forearm.rotation);
            elbow.rotation = fold * elbow.rotation;
            hand.rotation = savedHand;
        }
        /// <summary>
        /// Bends both arms toward the charge grip as `charge` rises. The grip target is built once
        /// per asset by temporarily posing the live bones on the streamlined flight frame. That is
        /// needed because PullChargeArm works on world-space transforms, not on stored poses.
        /// </summary>
        private void ApplyFlightUtilityCharge(float charge)
        {
            // Rebuilt only when the asset instance changes.
            if (!ReferenceEquals(utilityGripAsset, asset))
            {
                utilityGripAsset = asset;
                utilityGripWorld = new Matrix4x4[bones.Length];
                ReadWorldPose(asset.Clips[clips["ROI_FlightStreamlined"]].Frames[0], utilityGripWorld);
                // Compose the ready pose on the streamlined flight frame, then restore the live one.
                var live = new PrivateModelAsset.Pose[bones.Length];
                // The live pose is saved first and written back after capture, so building the
                // cache does not disturb this frame's pose.
                var streamlined = asset.Clips[clips["ROI_FlightStreamlined"]].Frames[0];
                for (int i = 0; i < bones.Length; i++)
                {
                    live[i] = new PrivateModelAsset.Pose { Position = bones[i].localPosition, Rotation = bones[i].localRotation };
                    bones[i].localPosition = streamlined[i].Position;
                    bones[i].localRotation = streamlined[i].Rotation;
                }
                // The sign mirrors the reach target: -1 puts the left hand out to the left.
                PullChargeArm("L", -1f, 1f);
                PullChargeArm("R", 1f, 1f);
                // Run before capture so that the ready pose includes the rig stabilization.
                StabilizeWalkingRig(1f, false);
                utilityReadyPose = new PrivateModelAsset.Pose[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    utilityReadyPose[i] = new PrivateModelAsset.Pose { Position = bones[i].localPosition, Rotation = bones[i].localRotation };
                    bones[i].localPosition = live[i].Position;
                    bones[i].localRotation = live[i].Rotation;
                }
            }
            // SmoothStep eases the charge. Worked example: charge 0.5 stays 0.5, and charge 0.25
            // gives about 0.16.
            float amount = Mathf.SmoothStep(0f, 1f, charge);
            // Finger and thumb rotations come from the dive pose when it exists; only their
            // rotations are taken.
            var dive = HeadbuttDivePose();
            // While a crushing grasp holds a live victim, the right arm keeps its pose.
            bool crushing = (GetComponent<RiskOfInvincible.Combat.CarryLink>()?.HasLiveVictim ?? false) &&
                body.GetBuffCount(RiskOfInvincible.Combat.GrabState.PhaseBuff) ==
                    (int)RiskOfInvincible.Combat.GrabPhase.LockingChest;
            for (int i = 0; i < bones.Length; i++)
            {
                string name = asset.BoneNames[i];
                // Only arm bones blend. During the chest-locking grasp phase with a live victim,
                // the right arm is skipped so it keeps holding.
                if (!ArmBone(i, true) || crushing && ArmBone(i, false)) continue;
                var target = utilityReadyPose[i];
                if (dive != null && (name.Contains("Finger_") || name.Contains("Thumb_")))
                    target.Rotation = dive[i].Rotation;
                bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, target.Position, amount);
                bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, target.Rotation, amount);
            }
            // Stabilization runs again after the blend, on the mixed pose.
            StabilizeWalkingRig(1f, false);
        }
        /// <summary>
        /// Moves the upper arm toward a low outward point, then aims the forearm along the pivot's
        /// up axis. The forearm's roll about its own axis is then matched to the locked hand
        /// orientation, and the hand itself is turned fully onto that orientation. `weight` scales
        /// every step.
        /// </summary>
        private void PullChargeArm(string side, float sign, float weight)
        {
            if (weight <= 0f || !boneMap.TryGetValue("UpperArm." + side, out var upper) ||
                !boneMap.TryGetValue("Armature_" + side.ToLowerInvariant() + "_Arm_ElbowSHJnt", out var elbow) ||
                !boneMap.TryGetValue("Forearm." + side, out var forearm) ||
                !boneMap.TryGetValue("Hand." + side, out var hand)) return;
            // Worked example: with sign +1, the target is 0.5 right, 0.7 down and 0.18 forward in
            // pivot space.
            Vector3 target = pivot.TransformDirection(new Vector3(sign * 0.5f, -0.7f, 0.18f));
            Vector3 upperAxis = pivot.up;
            // The streamlined frame's model-space hand rotation is carried into world space
            // through the pivot.
            Quaternion lockedHand = pivot.rotation * utilityGripWorld[
                Array.IndexOf(asset.BoneNames, "Hand." + side)].rotation;
            upper.rotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(elbow.position - upper.position, target), weight) * upper.rotation;
            // Each swing is scaled by slerping from identity, so weight 0 leaves the bone
            // unchanged.
            Quaternion toTarget = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(hand.position - elbow.position, upperAxis), weight);
            Vector3 joint = elbow.position;
            forearm.SetPositionAndRotation(joint + toTarget * (forearm.position - joint), toTarget * forearm.rotation);
            elbow.rotation = toTarget * elbow.rotation;
            // Apply only the hand's twist about the elbow-to-hand axis through the
            // forearm, then turn the hand itself toward its locked orientation.
            Vector3 handAxis = (hand.position - joint).normalized;
            // Rotation still needed to bring the hand onto its locked orientation.
            Quaternion delta = lockedHand * Quaternion.Inverse(hand.rotation);
            // Projecting the quaternion's vector part onto the hand axis and renormalizing keeps
            // only its twist about that axis.
            Vector3 vector = handAxis * Vector3.Dot(new Vector3(delta.x, delta.y, delta.z), handAxis);
            Quaternion twist = Quaternion.Slerp(Quaternion.identity,
                new Quaternion(vector.x, vector.y, vector.z, delta.w).normalized, weight);
            // The twist is applied to the forearm about the elbow joint, so the whole lower arm
            // turns with the hand.
            forearm.SetPositionAndRotation(joint + twist * (forearm.position - joint), twist * forearm.rotation);
            elbow.rotation = twist * elbow.rotation;
            // This final slerp turns the hand the rest of the way onto its locked orientation.
            hand.rotation = Quaternion.Slerp(hand.rotation, lockedHand, weight);
        }
    }
}
