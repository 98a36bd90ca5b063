/*
 * Builds and plays the standing idle and ground hover poses for the visual model, and adds idle
 * glances and hand gestures on top. PrepareHoverPoses fills cached pose tables once per asset: a
 * hover cycle whose end is eased back into its first frame, mirrored and level copies of it, and a
 * 121-frame standing idle loop. ApplyGroundHover and ApplyDisplayStandingIdle sample those tables
 * each frame. They write bone local transforms, then gaze and hand turns are applied in the
 * pivot's frame. Offline pose edits re-read the world matrices with ReadWorldPose after every
 * rotation, so each later step works from its parent's updated transform.
 */
using System;
using UnityEngine;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Combat;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;
using Clip = RiskOfInvincible.Visuals.PrivateModelAsset.Clip;
namespace RiskOfInvincible.Survivors.Invincible {
    public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation {
        /// <summary>
        /// The weight blends between the arm as posed (0) and the stored binding (1). Desired is
        /// the forearm's current world rotation with the binding's pivot-relative forearm rotation
        /// taken out. Both the forearm's target position and the elbow bone's rotation are rebuilt
        /// from that frame, and the hand and curve bones are pulled back toward their rest local
        /// pose.
        /// </summary>
        void StabilizeWalkingArm(WalkArmBinding arm, float weight) {
            Transform upper = bones[arm.Elbow], forearm = bones[arm.Forearm];
            Quaternion desired = forearm.rotation * Quaternion.Inverse(pivot.rotation * arm.ForearmRotation);
            Vector3 target = upper.position + desired * pivot.TransformVector(arm.Offset);
            forearm.position = Vector3.Lerp(forearm.position, target, weight);
            upper.rotation = Quaternion.Slerp(upper.rotation, desired * pivot.rotation * arm.ElbowRotation, weight);
            bones[arm.Hand].localPosition = Vector3.Lerp(bones[arm.Hand].localPosition, asset.Rest[arm.Hand].Position, weight);
            foreach (int i in arm.Curves) {
                bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, asset.Rest[i].Position, weight);
                bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, asset.Rest[i].Rotation, weight);
            }
        }
        /// <summary>
        /// A full idle cycle takes 8 seconds: at dt 0.02 the phase advances by 0.0025, and Repeat
        /// wraps it into [0,1).
        /// </summary>
        void UpdateStandingIdle(float dt) {
            standingIdlePhase = Mathf.Repeat(standingIdlePhase + dt / 8f, 1f);
            // The timers are seeded lazily from tick count XOR instance id, so two instances
            // created together still differ. The hand seed is offset so it does not equal the gaze
            // seed.
            if (idleGaze == null) idleGaze = new IdleGazeTiming(Environment.TickCount ^ GetInstanceID());
			if (idleHand == null) idleHand = new IdleHandTiming((Environment.TickCount ^ GetInstanceID()) + 7919);
			// With a body, steady means grounded, not flying, walk not blocked and hover blend
			// under 0.01. Without one, the figure is steady only once the landing clip has
			// finished.
			bool steady = body ? body.characterMotor && body.characterMotor.isGrounded
					&& (!flight || !flight.IsFlying) && !WalkBlocked(false) && groundWalk.HoverBlend < 0.01f
				: CurrentClip == "GTG_landing" && Finished;
			idleHand.Step(dt, steady);
			// The gaze only counts as steady while the hand gesture has nearly faded, so a glance
			// and a hand offer are not started together.
			idleGaze.Step(dt, steady && idleHand.Weight < 0.01f);
        }
		void UpdateHoverStance() {
			// The aim is flattened onto the horizontal plane, so only yaw is tracked.
			Vector3 aim=Vector3.ProjectOnPlane(flight?flight.AimDirection:body.inputBank.aimDirection,Vector3.up);
			// A near-vertical or zero aim (squared length under 0.01) has no usable yaw. Marking
			// it unknown stops the next frame from measuring a rate across the gap.
			if(aim.sqrMagnitude<.01f){hoverYawKnown=false;hoverStance.Step(0,false,Time.deltaTime);return;}
			float yaw=Mathf.Atan2(aim.x,aim.z)*Mathf.Rad2Deg;
			// DeltaAngle handles the wrap: from 179° to -179° is +2°, not -358°, and over dt 0.02
			// that is 100°/s. The first known frame or a zero dt yields rate 0.
			float rate=hoverYawKnown&&Time.deltaTime>0?Mathf.DeltaAngle(hoverYaw,yaw)/Time.deltaTime:0;
			// The rate is clamped to ±360°/s, then eased exponentially at rate 12; at dt 1/60 each
			// frame moves about 18% toward the new value.
			hoverYaw=yaw;hoverYawKnown=true;hoverYawRate=Mathf.Lerp(hoverYawRate,Mathf.Clamp(rate,-360,360),1-Mathf.Exp(-12*Time.deltaTime));
			bool eligible=HoverStanceTiming.AllowsSelection(flight&&flight.IsFlying,body.isSprinting,flight&&flight.IsBraking,flight?flight.NormalizedSpeed:0,body.characterMotor.isGrounded&&groundWalk.HoverBlend>0,WalkBlocked(false));
			// Turn intent combines the smoothed yaw rate with the sideways (local x) part of the
			// move direction in the model's frame.
			float turnIntent=HoverStanceTiming.TurnIntent(hoverYawRate,currentModel.InverseTransformDirection(flight?flight.MoveDirection:body.inputBank.moveVector).x);
			hoverStance.Step(turnIntent,eligible,Time.deltaTime);
		}
		void PrepareHoverPoses() {
            // The tables are rebuilt only when the asset reference changes, so repeated calls each
            // frame are cheap.
            if (hoverAsset == asset) return;
            hoverAsset = asset;
            Pose[][] cycle = asset.Clips[clips["GTG_idle"]].Frames, landing = asset.Clips[clips["GTG_landing"]].Frames;
            groundHoverCycle = new Pose[cycle.Length][];
            for (int frame = 0; frame < cycle.Length; frame++) {
                groundHoverCycle[frame] = new Pose[bones.Length];
                // The weight stays 0 until the last six frames, then eases to 1. With 31 frames,
                // frames up to 24 are untouched and frame 30 equals frame 0, which closes the loop
                // seam.
                float scale = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cycle.Length - 7f, cycle.Length - 1f, frame));
                for (int index = 0; index < bones.Length; index++) groundHoverCycle[frame][index] = HoverMix(cycle[frame][index], cycle[0][index], scale);
            }
            // From here on, cycle refers to the seamless table, so the mirrored and level tables
            // inherit the closed loop.
            cycle = groundHoverCycle;
            // The standing pose is the final landing frame, with the hips height taken from the
            // hover cycle's start and root bones reset to rest.
            standingHover = (Pose[])landing[landing.Length - 1].Clone();
            standingHover[hips].Position = cycle[0][hips].Position;
            for (int index = 0; index < bones.Length; index++) if (asset.Parents[index] < 0) standingHover[index].Position = asset.Rest[index].Position;
            // Rest world matrices are computed once and shared by the boot bounds, the inspection
            // look and every mirroring call.
            Matrix4x4[] rest = new Matrix4x4[bones.Length];
            ReadWorldPose(asset.Rest, rest);
            PrepareHoverBootBounds(rest);
            PrepareInspectionLook(rest);
            int[] map = new int[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                // The sides are swapped through a placeholder so the second replace does not undo
                // the first: "Hand.L" becomes "Hand.@", is left alone, then becomes "Hand.R".
                // Names with no counterpart map to themselves.
                string counterpart = asset.BoneNames[i].Replace(".L", ".@").Replace(".R", ".L").Replace(".@", ".R").Replace("_l_", "_@_").Replace("_r_", "_l_").Replace("_@_", "_r_");
                map[i] = Array.IndexOf(asset.BoneNames, counterpart);
                if (map[i] < 0) map[i] = i;
            }
            mirroredLeaningPose = MirrorHover(asset.Clips[clips["GTG_dash"]].Frames[0], rest, map);
            mirroredHover = new Pose[cycle.Length][]; levelHover = new Pose[cycle.Length][]; mirroredLevelHover=new Pose[cycle.Length][];
            for (int frame = 0; frame < cycle.Length; frame++) {
                mirroredHover[frame] = MirrorHover(cycle[frame], rest, map);
                Pose[] level = new Pose[bones.Length];
                // Averaging each frame with its mirror gives a left-right symmetric pose before it
                // is leveled.
                for (int index = 0; index < bones.Length; index++) level[index] = HoverMix(cycle[frame][index], mirroredHover[frame][index], .5f);
                // The breath offset has amplitude 0.02 and is zero at both the first and last
                // frame, so the loop seam is kept.
                float breath = .02f * Mathf.Sin(Mathf.PI * 2 * frame / (cycle.Length - 1));
                levelHover[frame] = LevelHoverPose(level, rest, breath);
				mirroredLevelHover[frame]=levelHover[frame];
            }
            // There are 121 samples over phase 0 to 1 inclusive, so sample 120 is phase 1. Readers
            // interpolate between a frame and the next one.
            standingIdle = new Pose[121][];
            for (int frame = 0; frame < standingIdle.Length; frame++) standingIdle[frame] = StandingIdlePose(frame / (standingIdle.Length - 1f));
        }
        /// <summary>
        /// Sways the cached standing pose at a phase. The spine chain and arms are turned by two
        /// sine beats, the hips are shifted, and then each leg is re-solved so both feet return to
        /// where they stood before the hips moved.
        /// </summary>
        Pose[] StandingIdlePose(float phase) {
            Pose[] pose = (Pose[])standingHover.Clone();
            Matrix4x4[] world = new Matrix4x4[bones.Length];
            ReadWorldPose(pose, world);
            // TwoBeat completes two cycles per phase and oneBeat one. At phase 0.25, oneBeat is 1
            // and twoBeat is 0.
            float twoBeat = Mathf.Sin(phase * 4f * Mathf.PI), oneBeat = Mathf.Sin(phase * 2f * Mathf.PI);
            StandingIdleTurn(pose, world, "Spine", .8f * twoBeat, 1.3f * oneBeat);
            StandingIdleTurn(pose, world, "Chest", .6f * twoBeat, -.35f * oneBeat);
            StandingIdleTurn(pose, world, "Neck", -.6f * twoBeat, -.4f * oneBeat);
            StandingIdleTurn(pose, world, "Head", -.2f * twoBeat, -.2f * oneBeat);
            // The two upper arms share the pitch but take opposite roll, so they swing as mirror
            // images.
            StandingIdleTurn(pose, world, "UpperArm.L", .5f * twoBeat, -.65f * twoBeat);
            StandingIdleTurn(pose, world, "UpperArm.R", .5f * twoBeat, .65f * twoBeat);
            // The foot world matrices are captured before the hips are shifted or turned, so they
            // serve as fixed plant targets.
            Matrix4x4 leftFoot = world[Array.IndexOf(asset.BoneNames, "Foot.L")];
            Matrix4x4 rightFoot = world[Array.IndexOf(asset.BoneNames, "Foot.R")];
            // The hips sway 0.004 sideways per beat and always drop at least 0.003, reaching 0.004
            // at each oneBeat peak.
            pose[hips].Position.x += .004f * oneBeat;
            pose[hips].Position.y -= .003f + .001f * Mathf.Abs(oneBeat);
            // The feet keep their local deflection amounts constant. Hips may
            // tilt only metronomically; any roll/yaw returns to this plant.
            StandingIdleTurn(pose, world, "Hips", 0, .3f * oneBeat);
            PlantStandingLeg(pose, world, "L", leftFoot);
            PlantStandingLeg(pose, world, "R", rightFoot);
            return pose;
        }
        /// <summary>
        /// Two-bone leg solve. The thigh is aimed at a computed knee point, the shin is aimed at
        /// the goal, and the foot is given the target's world rotation. Because AimHoverJoint reads
        /// world matrices, the pose is re-read after each edit.
        /// </summary>
        void PlantStandingLeg(Pose[] pose, Matrix4x4[] world, string side, Matrix4x4 target, bool preserveKneeDirection = false) {
            int thigh = Array.IndexOf(asset.BoneNames, "Thigh." + side), shin = Array.IndexOf(asset.BoneNames, "Shin." + side), foot = Array.IndexOf(asset.BoneNames, "Foot." + side);
            Vector3 hip = world[thigh].GetColumn(3), knee = world[shin].GetColumn(3), ankle = world[foot].GetColumn(3), goal = target.GetColumn(3);
            float upper = Vector3.Distance(hip, knee), lower = Vector3.Distance(knee, ankle);
            // Boots are mounted as flat slabs, so the resting line is not a
            // mathematically straight limb.
            float existingCrease = preserveKneeDirection ? 0 : 5;
            // This is the law of cosines with a slight crease. With both segments 1 and a 5°
            // crease the reach is about 1.998 rather than 2; preserving the knee direction allows
            // the full 2.
            float maximum = Mathf.Sqrt(upper * upper + lower * lower + 2 * upper * lower * Mathf.Cos(existingCrease * Mathf.Deg2Rad));
            Vector3 offset = goal - hip;
            // Clamping keeps the triangle solvable: the distance stays between the segment
            // difference (plus a tiny margin) and the maximum reach.
            float distance = Mathf.Clamp(offset.magnitude, Mathf.Abs(upper - lower) + .00001f, maximum);
            Vector3 axis = offset.normalized;
            // By default the knee bends toward world forward, with the part along the leg axis
            // removed.
            Vector3 towardKnee = Vector3.ProjectOnPlane(Vector3.forward, axis).normalized;
            // The standing pose's knee plane is part of its silhouette. Keep
            // it when handing the legs to the hover gait so the first visible
            // frame doesn't snap from an inward to an outward knee.
            if (preserveKneeDirection) {
                // Removing the hip-to-ankle component leaves the knee's current sideways bend. For
                // a straight leg it is near zero, and the default direction is kept.
                Vector3 existingKnee = Vector3.ProjectOnPlane(knee - hip, ankle - hip);
                if (existingKnee.sqrMagnitude > 1e-6f) towardKnee = Vector3.ProjectOnPlane(existingKnee, axis).normalized;
            }
            // Along is how far along the axis the knee's perpendicular falls. With both segments 1
            // and distance 1.6, along is 0.8 and the knee sits 0.6 off the axis.
            float along = (upper * upper - lower * lower + distance * distance) / (2 * distance);
            Vector3 pole = hip + axis * along + towardKnee * Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
            AimHoverJoint(pose, world, thigh, shin, pole - hip);
            ReadWorldPose(pose, world);
            AimHoverJoint(pose, world, shin, foot, goal - (Vector3)world[shin].GetColumn(3));
            ReadWorldPose(pose, world);
            // The foot's local rotation is solved against its parent's updated world rotation, so
            // its final world rotation equals the target's.
            pose[foot].Rotation = Quaternion.Inverse(world[asset.Parents[foot]].rotation) * target.rotation;
            ReadWorldPose(pose, world);
        }
        /// <summary>
        /// Applies a world-space pitch and roll to one joint and converts the result back to a
        /// local rotation under its parent. Unknown names and root bones are left untouched.
        /// </summary>
        void StandingIdleTurn(Pose[] pose, Matrix4x4[] world, string name, float pitch, float roll) {
            int joint = Array.IndexOf(asset.BoneNames, name);
            if (joint < 0 || asset.Parents[joint] < 0) return;
            pose[joint].Rotation = Quaternion.Inverse(world[asset.Parents[joint]].rotation) * Quaternion.Euler(pitch, 0, roll) * world[joint].rotation;
            ReadWorldPose(pose, world);
        }
        /// <summary>
        /// Reflects a pose across the X axis. Each bone takes its counterpart's world offset from
        /// rest, reflects it, and applies it to its own rest. Because mirrored[parent] is read in
        /// the same pass, each parent must come before its children in bone order.
        /// </summary>
        Pose[] MirrorHover(Pose[] pose, Matrix4x4[] rest, int[] map) {
            Matrix4x4[] source = new Matrix4x4[bones.Length];
            ReadWorldPose(pose, source);
            Matrix4x4[] mirrored = new Matrix4x4[bones.Length];
            Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1, 1, 1));
            for (int bone = 0; bone < bones.Length; bone++) {
                int other = map[bone], parent = asset.Parents[bone];
                string name = asset.BoneNames[bone];
                // Unpaired VS_l_/VS_r_ bones keep their own local pose, hung from the mirrored
                // parent.
                if (other == bone && parent >= 0 && (name.StartsWith("VS_l_", StringComparison.Ordinal) || name.StartsWith("VS_r_", StringComparison.Ordinal))) {
                    mirrored[bone] = mirrored[parent] * Matrix4x4.TRS(pose[bone].Position, pose[bone].Rotation, Vector3.one);
                    continue;
                }
                // The reflection is applied on both sides of the delta, so the two sign flips
                // cancel and the result stays a proper rotation.
                mirrored[bone] = mirror * source[other] * rest[other].inverse * mirror * rest[bone];
            }
            Pose[] result = new Pose[bones.Length];
            for (int bone = 0; bone < bones.Length; bone++) {
                int parent = asset.Parents[bone];
                Matrix4x4 local = parent < 0 ? mirrored[bone] : mirrored[parent].inverse * mirrored[bone];
                result[bone] = new Pose { Position = local.GetColumn(3), Rotation = local.rotation };
                // Cape bones keep the source pose unmirrored.
                if (asset.BoneNames[bone].IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0) result[bone] = pose[bone];
            }
            return result;
        }
        /// <summary>
        /// Flattens a hover frame. The hips return to their rest rotation while the spine keeps its
        /// world orientation. The arms are nudged, the legs are set to fixed spread directions
        /// shifted by the breath, and the ankles are pitched 18° from rest.
        /// </summary>
        Pose[] LevelHoverPose(Pose[] pose, Matrix4x4[] rest, float breath) {
            Pose[] result = (Pose[])pose.Clone();
            Matrix4x4[] world = new Matrix4x4[bones.Length];
            ReadWorldPose(result, world);
            int spine = Array.IndexOf(asset.BoneNames, "Spine");
            Quaternion upperBody = spine >= 0 ? world[spine].rotation : Quaternion.identity;
            // Hover is horizontal; the idle track remains a vertical stance.
            result[hips].Rotation = asset.Rest[hips].Rotation;
            ReadWorldPose(result, world);
            // Re-solving the spine from its saved world rotation keeps the upper body unaffected
            // by the hips reset.
            if (spine >= 0) result[spine].Rotation = Quaternion.Inverse(world[asset.Parents[spine]].rotation) * upperBody;
            ReadWorldPose(result, world);
            foreach (string side in new[] { "L", "R" }) {
                int upper = Array.IndexOf(asset.BoneNames, "UpperArm." + side), elbow = Array.IndexOf(asset.BoneNames, "Armature_" + (side == "L" ? "l" : "r") + "_Arm_ElbowSHJnt");
                // Each upper arm is aimed at its current elbow direction, turned 2° about world
                // forward.
                if (upper >= 0 && elbow >= 0) { AimHoverJoint(result, world, upper, elbow, Quaternion.AngleAxis(2f, Vector3.forward) * ((Vector3)world[elbow].GetColumn(3) - (Vector3)world[upper].GetColumn(3))); ReadWorldPose(result, world); }
                int hip = Array.IndexOf(asset.BoneNames, "Thigh." + side), knee = Array.IndexOf(asset.BoneNames, "Shin." + side), ankle = Array.IndexOf(asset.BoneNames, "Foot." + side);
                if (hip >= 0 && knee >= 0 && ankle >= 0) {
                    float kneeBreath = side == "L" ? 1 : -1;
                    // The legs sit wider (and the calves more tucked) so the
                    // heels, not the shins, bound the hover footprint.
                    AimHoverJoint(result, world, hip, knee, new Vector3(side == "L" ? -.055f : .055f, -1, .12f + breath + .01f * kneeBreath));
                    ReadWorldPose(result, world);
                    // The calf leans back into its prone tilt and tucks in
                    // further on inhale, so boot arcs from neighboring frames
                    // never intersect at the ankle.
                    AimHoverJoint(result, world, knee, ankle, new Vector3(0, -1, -.45f - breath - .025f * kneeBreath));
                    ReadWorldPose(result, world);
					result[ankle].Rotation=Quaternion.Inverse(world[asset.Parents[ankle]].rotation)*Quaternion.Euler(18,0,0)*rest[ankle].rotation;
					ReadWorldPose(result,world);
				}
			}
			return result;
		}
        /// <summary>
        /// Rotates a joint by the world rotation that carries its current joint-to-end vector onto
        /// the given direction, then stores it as a local rotation under its parent. The world
        /// matrices are not refreshed here; callers must re-read them.
        /// </summary>
        void AimHoverJoint(Pose[] pose, Matrix4x4[] world, int joint, int end, Vector3 direction) {
            Quaternion current = Quaternion.FromToRotation((Vector3)world[end].GetColumn(3) - (Vector3)world[joint].GetColumn(3), direction);
            pose[joint].Rotation = Quaternion.Inverse(world[asset.Parents[joint]].rotation) * current * world[joint].rotation;
        }
        /// <summary>
        /// For each foot, collects the vertices weighted at least 0.5 to that bone, moves them into
        /// the bone's rest-local frame, and keeps their box as eight corners. A missing foot or one
        /// with no such vertices leaves its entry null.
        /// </summary>
        void PrepareHoverBootBounds(Matrix4x4[] rest) {
            hoverBootBones = new[] { Array.IndexOf(asset.BoneNames, "Foot.L"), Array.IndexOf(asset.BoneNames, "Foot.R") };
            hoverBootBounds = new Vector3[2][];
            Vector3[] vertices = asset.Mesh.vertices;
            BoneWeight[] weights = asset.Mesh.boneWeights;
            for (int side = 0; side < 2; side++) {
                int bone = hoverBootBones[side];
                if (bone < 0) continue;
                Matrix4x4 bind = rest[bone].inverse;
                Bounds bounds = default;
                bool found = false;
                for (int vertex = 0; vertex < vertices.Length; vertex++) {
                    BoneWeight weight = weights[vertex];
                    float influence = (weight.boneIndex0 == bone ? weight.weight0 : 0) + (weight.boneIndex1 == bone ? weight.weight1 : 0)
                        + (weight.boneIndex2 == bone ? weight.weight2 : 0) + (weight.boneIndex3 == bone ? weight.weight3 : 0);
                    if (influence < .5f) continue;
                    Vector3 point = bind.MultiplyPoint3x4(vertices[vertex]);
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
                if (!found) continue;
                Vector3[] corners = new Vector3[8];
                // Bits 0, 1 and 2 pick the x, y and z sign; for example, i = 5 gives (+, -, +).
                for (int i = 0; i < 8; i++) corners[i] = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                hoverBootBounds[side] = corners;
            }
        }
        /// <summary>
        /// Takes the lowest world y of any boot corner, using the feet's live transforms. If
        /// neither side has corners, the fallback is returned.
        /// </summary>
        float HoverBootSole(float fallback) {
            float sole = float.PositiveInfinity;
            for (int side = 0; side < 2; side++) {
                Vector3[] corners = hoverBootBounds[side]; if (corners == null) continue;
                Transform foot = bones[hoverBootBones[side]];
                foreach (Vector3 corner in corners) sole = Mathf.Min(sole, foot.TransformPoint(corner).y);
            }
            return float.IsPositiveInfinity(sole) ? fallback : sole;
        }
		void ApplyIdleGaze(float weight) {
			if(idleGaze==null||weight<=0)return;
			// The glance fades while a hand gesture is active; the neck takes 35% and the head 65%
			// of what remains.
			float glance=1-(idleHand?.Weight??0);
			ApplyIdleGazeJoint("Neck",weight*glance*.35f);
			ApplyIdleGazeJoint("Head",weight*glance*.65f);
			ApplyIdleHand(weight);
		}
		void ApplyIdleHand(float weight) {
			// The outer weight is the display's final gaze handoff; the inner weight
			// is the eased in-and-out life of the courteous quarter turn.
			float effective=weight*(idleHand?.Weight??0);
			// A neck stretch replaces the arm gesture for this frame.
			if(idleHand?.NeckStretch ?? false){ApplyIdleNeckStretch(effective);return;}
			bool right=idleHand?.RightHand??false;string side=right?"R":"L",limb=right?"r":"l";float direction=right?1:-1;
			if(effective<=0||!boneMap.TryGetValue("UpperArm."+side,out Transform upper)||
					!boneMap.TryGetValue("Armature_"+limb+"_Arm_ElbowSHJnt",out Transform elbow)||
					!boneMap.TryGetValue("Forearm."+side,out Transform forearm)||!boneMap.TryGetValue("Hand."+side,out Transform hand))return;
			// Place the whole arm in the pivot's frame. This must not be a local
			// wave in the gait's own basis, or a body turn will push the hand off
			// the torso and appear to detach it.
			Vector3 raisedElbow=pivot.TransformDirection(new Vector3(.12f*direction,-.6f,.79f));
			// The arm is rotated in world space, part of the way from identity toward the rotation
			// that points the elbow at the raised direction.
			upper.rotation=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(elbow.position-upper.position,raisedElbow),effective)*upper.rotation;
			SwingForearm(elbow,forearm,hand,pivot.TransformDirection(new Vector3(-.3f*direction,.65f,.7f)),effective);
			// Then let only the middle hand gesture: the offered hand turns lightly
			// palm-up, orbiting the forearm bone rather than flinging off its axis.
			Vector3 elbowPosition=elbow.position;Vector3 axis=(hand.position-elbowPosition).normalized;
			// The right hand turns a fixed 35°. The left turns from -35° to 65° by Turn: with Turn
			// 0.5 and effective 0.5, that is 15° × 0.5 = 7.5°.
			Quaternion gesture=Quaternion.AngleAxis((right?35f:Mathf.Lerp(-35f,65f,idleHand.Turn))*effective,axis);
			// The forearm is rotated about the elbow point rather than its own origin, so it stays
			// on its arc.
			forearm.SetPositionAndRotation(elbowPosition+gesture*(forearm.position-elbowPosition),gesture*forearm.rotation);elbow.rotation=gesture*elbow.rotation;
			// No control sample is live in this gesture state, so pin the restored
			// locomotion rig instead of leaving a directional pose growing forever.
			StabilizeWalkingRig(1,false);
			LookAtInspectionHand(hand,right?1:0,effective);
		}
		/// <summary>
		/// Yaw, pitch and roll are applied about the pivot's axes, scaled by the weight and
		/// pre-multiplied in world space. Missing bones are skipped.
		/// </summary>
		void ApplyIdleGazeJoint(string name,float weight) {
			if(boneMap.TryGetValue(name,out Transform joint)) {
				Quaternion look=Quaternion.AngleAxis(idleGaze.Yaw*weight,pivot.up)
					*Quaternion.AngleAxis(idleGaze.Pitch*weight,pivot.right)
					*Quaternion.AngleAxis(idleGaze.Roll*weight,pivot.forward);
				joint.rotation=look*joint.rotation;
			}
		}
		void ApplyDisplayStandingIdle() {
            // Runs only for a bodiless display figure whose landing clip has finished.
            if (body || CurrentClip != "GTG_landing" || !Finished) return;
            PrepareHoverPoses();
            // For example, standingIdlePhase 0.5 maps to 60.0, giving frames 60 and 61 with a
            // fraction of 0.
            float phase = standingIdlePhase * (standingIdle.Length - 1f);
            int a = Mathf.FloorToInt(phase), b = Mathf.Min(a + 1, standingIdle.Length - 1);
            // After an in-place recovery, release a propped figure back to rest
            // so continuing display motion makes the metronome make sense.
            Clip landing = asset.Clips[clips["GTG_landing"]];
            // Release stays 0 until clipTime reaches the landing clip's last frame, then eases in
            // over 0.6 s. At 30 fps with 30 frames, release is 0.5 at about 1.27 s.
            float release = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((clipTime - (landing.Frames.Length - 1) / landing.Fps) / .6f));
            for (int index = 0; index < bones.Length; index++) {
                // Cape bones are left to whatever already drives them.
                if (asset.BoneNames[index].IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Pose pose = HoverMix(standingIdle[a][index], standingIdle[b][index], phase - a);
                bones[index].localPosition = Vector3.Lerp(bones[index].localPosition, pose.Position, release);
                bones[index].localRotation = Quaternion.Slerp(bones[index].localRotation, pose.Rotation, release);
            }
            StabilizeWalkingRig(release, false);
            ApplyIdleGaze(release);
        }
        void ApplyGroundHover(float dt) {
            // When the figure is off the ground, flying or blocked, the stored floor offset is
            // still applied, scaled by walkAnchorBlend, but it is not updated.
            if (!body.characterMotor || !body.characterMotor.isGrounded || (flight && flight.IsFlying) || WalkBlocked(true)) { pivot.position += Vector3.up * walkFloorOffset * walkAnchorBlend; return; }
            PrepareHoverPoses();
            Pose[][] source = groundHoverCycle;
			// The fractional part of the stride is the blend between adjacent cycle frames.
			float stride=idleWalkPhase*(source.Length-1),motion=stride-Mathf.Floor(stride);
			int a=Mathf.FloorToInt(stride),b=Mathf.Min(a+1,source.Length-1);
			float blend=Mathf.SmoothStep(0,1,groundWalk.HoverBlend);
			float idlePhase=standingIdlePhase*(standingIdle.Length-1);
			int standingA=Mathf.FloorToInt(idlePhase),standingB=Mathf.Min(standingA+1,standingIdle.Length-1);
			Pose[][] recover=asset.Clips[clips["GTG_recover_to_ground"]].Frames;
			float recoverPhase=groundWalk.HoverFrame;int recoverA=Mathf.FloorToInt(recoverPhase),recoverB=Mathf.Min(recoverA+1,recover.Length-1);
				// This peaks at 0.55 when blend is 0.5 and is zero at 0 and 1, so the recovery
				// clip shows only mid-transition.
				float slideRecover=.55f*Mathf.Pow(Mathf.Sin(Mathf.PI*blend),2);
				for (int index = 0; index < bones.Length; index++) {
					if (asset.BoneNames[index].IndexOf("cape", StringComparison.OrdinalIgnoreCase) < 0) {
						Pose levelCycle=HoverMix(levelHover[a][index],levelHover[b][index],motion);
						// Mirror weight from the stance picks between each cycle and its mirror,
						// for both the level and the raw gait.
						Pose level=HoverMix(levelCycle,HoverMix(mirroredLevelHover[a][index],mirroredLevelHover[b][index],motion),hoverStance.Mirror);
                        Pose mirroredCycle=HoverMix(HoverMix(source[a][index],source[b][index],motion),HoverMix(mirroredHover[a][index],mirroredHover[b][index],motion),hoverStance.Mirror);
						// With no sprint the result is a half mix of level and gait; full sprint
						// gives the gait alone.
						Pose sprinting=HoverMix(level,mirroredCycle,.5f+.5f*Mathf.SmoothStep(0,1,groundHoverSprint));
                        Pose idle = HoverMix(HoverMix(standingIdle[standingA][index], standingIdle[standingB][index], idlePhase - standingA), sprinting, blend);
                        Pose recoveryPose=HoverMix(recover[recoverA][index],recover[recoverB][index],recoverPhase-recoverA);
                        // The recovery clip's hips and root translation are pinned so it cannot
                        // move the figure away from the cycle's anchor.
                        if(index==hips) recoveryPose.Position=source[0][hips].Position;
                        if(asset.Parents[index]<0) recoveryPose.Position=asset.Rest[index].Position;
                        idle=HoverMix(idle,recoveryPose,slideRecover);
						// The hips' horizontal drift is pinned; only its height may vary, so
						// travel comes from the pivot.
						if(index==hips){idle.Position.x=source[0][hips].Position.x;idle.Position.z=source[0][hips].Position.z;}
                        if(asset.Parents[index]<0) idle.Position=asset.Rest[index].Position;
						// Bones ease toward the target over 0.22 s of blendAge, scaled down during
						// a slide landing.
						float detach=Mathf.SmoothStep(0,1,Mathf.Clamp01(blendAge/.22f));
						if(fallLanding.Pose==FallPose.Slide){detach*=fallLanding.SlideMoveWeight;}
						// During the slide handoff, the blend starts from the captured slide pose
						// instead of the live bones. The capture is used only when its length
						// matches the bone count.
						if(slideIdleHandoff.Active&&slideIdleFrom!=null&&slideIdleFrom.Length==bones.Length) {
							bones[index].localPosition=Vector3.Lerp(slideIdleFrom[index].Position,idle.Position,slideIdleHandoff.Weight);
							bones[index].localRotation=Quaternion.Slerp(slideIdleFrom[index].Rotation,idle.Rotation,slideIdleHandoff.Weight);
						}else{
							bones[index].localPosition=Vector3.Lerp(bones[index].localPosition,idle.Position,detach);
							bones[index].localRotation=Quaternion.Slerp(bones[index].localRotation,idle.Rotation,detach);
						}
					}
				}
				StabilizeWalkingRig(slideIdleHandoff.Weight,false);
			ApplyIdleGaze((1-blend)*slideIdleHandoff.Weight);
			// The height before the lift lets the slide branch record how far the pivot moved.
			float beforeFlightLift=pivot.position.y;
			if(slideIdleHandoff.Active){
				pivot.localPosition=Vector3.Lerp(slideIdlePivotPosition,pivot.localPosition,slideIdleHandoff.Weight);
				pivot.localRotation=Quaternion.Slerp(slideIdlePivotRotation,pivot.localRotation,slideIdleHandoff.Weight);
			}
            // Glide at the feet rather than lifting the entire body collider,
            // which makes walking on a stair edge or curved ramp look dislodged.
            Vector3 origin = body.footPosition + Vector3.up * .6f;
            // The ray starts 0.6 above the feet and is 1.8 long, so it finds floor up to 1.2 below
            // them.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit floor, 1.8f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                float level = floor.point.y;
                // Sample under each boot too, so the boots rather than the
                // body collider decide the floor on a rising edge.
                for (int side = 0; side < 2; side++) if (hoverBootBones[side] >= 0) {
                    // Boot rays start 1.2 above the feet and reach 1.6 below. The highest hit
                    // wins, so a step edge under either boot lifts the figure.
                    Vector3 bootOrigin = bones[hoverBootBones[side]].position; bootOrigin.y = body.footPosition.y + 1.2f;
                    if (Physics.Raycast(bootOrigin, Vector3.down, out RaycastHit bootFloor, 2.8f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) level = Mathf.Max(level, bootFloor.point.y);
                }
                // Full hover raises the target level by 0.32.
                level += .32f * blend;
				if(slideIdleHandoff.Active) {
					// During the handoff, the height moves from the slide's sole height to the
					// floor level by the handoff weight and is applied directly. It returns early
					// so the general offset below is not added on top.
					float current=body.footPosition.y+slideIdleSoleHeight,soleLow=GroundHoverSole(blend);
					float targetFloor=Mathf.Lerp(current,level,slideIdleHandoff.Weight)-soleLow;
					pivot.position+=Vector3.up*targetFloor;
					walkFloorOffset=pivot.position.y-beforeFlightLift;return;
				}
				float sole=GroundHoverSole(blend);
                // The correction is clamped to -1.4..1.6 and eased at rate 18, about 26% per frame
                // at 60 fps. A missed floor ray keeps the previous offset.
                float target = Mathf.Clamp(level - sole, -1.4f, 1.6f);
                walkFloorOffset = Mathf.Lerp(walkFloorOffset, target, 1 - Mathf.Exp(-18f * dt));
            }
            pivot.position += Vector3.up * walkFloorOffset * (fallLanding.Pose==FallPose.Slide?fallLanding.SlideMoveWeight:1f);
        }
        /// <summary>
        /// Both Foot.L and Foot.R must be in boneMap, because the indexer throws otherwise. The
        /// base sole is the lower foot bone minus 0.075 scaled by the pivot's height scale. Any
        /// positive move blends toward the boot-corner sole.
        /// </summary>
        float GroundHoverSole(float move) {
            float restoredSole = Mathf.Min(boneMap["Foot.L"].position.y, boneMap["Foot.R"].position.y) - .075f * pivot.lossyScale.y;
            if (move <= 0) return restoredSole;
            return Mathf.Lerp(restoredSole, HoverBootSole(restoredSole), move);
        }
    }
}
