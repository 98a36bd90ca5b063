/*
 * Builds and applies procedural pose corrections for the headbutt, the hyperspeed barrage and the
 * head turning to look at a hand. Cached poses (the headbutt dive pose and the looped barrage
 * frames) are derived once per asset or clip: local bone transforms are composed into model-space
 * matrices through parent indices, shoulders are re-aimed there, and the result is converted back
 * to local rotations. Per-frame methods then write straight onto the bone transforms.
 * ApplyHeadbuttRecovery snapshots the pose while a headbutt state runs and fades out of it
 * afterwards, optionally steering the arms into a flight or sprint pose, while the barrage methods
 * override legs, waist, neck and head and switch the fist trails. The code assumes bones,
 * asset.Parents and asset.BoneNames share one index order in which every parent comes before its
 * children.
 */
using System;
using System.Linq;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using UnityEngine;
using UnityEngine.Rendering;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;
using Clip = RiskOfInvincible.Visuals.PrivateModelAsset.Clip;

namespace RiskOfInvincible.Survivors.Invincible
{
	public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
	{
		/// <summary>
		/// Returns a copy of the first frame of the ROI_BlueHeadbutt clip with both arms hanging
		/// straight down, or null when that clip is absent. The result is cached per asset
		/// reference, so a missing clip also keeps returning null until the asset changes.
		/// </summary>
		Pose[] HeadbuttDivePose()
		{
			if (headbuttPoseAsset == asset)
				return preparedHeadbuttPose;
			headbuttPoseAsset = asset;
			if (!clips.TryGetValue("ROI_BlueHeadbutt", out var id))
				return preparedHeadbuttPose = null;
			// Cloning the array keeps the per-bone writes below out of the clip's own frame array.
			preparedHeadbuttPose = (Pose[])asset.Clips[id].Frames[0].Clone();
			var restWorld = new Matrix4x4[bones.Length];
			var poseWorld = new Matrix4x4[bones.Length];
			// restWorld and poseWorld are filled in a single pass; this only works because each
			// parent's matrix is already built when its child is reached.
			for (var bone = 0; bone < bones.Length; bone++)
			{
				var parent = asset.Parents[bone];
				var rest = asset.Rest[bone];
				var pose = preparedHeadbuttPose[bone];
				var restLocal = Matrix4x4.TRS(rest.Position, rest.Rotation, Vector3.one);
				var poseLocal = Matrix4x4.TRS(pose.Position, pose.Rotation, Vector3.one);
				restWorld[bone] = parent >= 0 ? restWorld[parent] * restLocal : restLocal;
				poseWorld[bone] = parent >= 0 ? poseWorld[parent] * poseLocal : poseLocal;
			}
			foreach (var side in new[] { "L", "R" })
			{
				var shoulder = Array.IndexOf(asset.BoneNames, "UpperArm." + side);
				var wrist = Array.IndexOf(asset.BoneNames, "Hand." + side);
				if (shoulder < 0 || wrist < 0)
					continue;
				// Column 3 of a TRS matrix is its translation, which here is the shoulder position
				// in rest model space.
				var origin = (Vector3)restWorld[shoulder].GetColumn(3);
				var current = ((Vector3)restWorld[wrist].GetColumn(3) - origin).normalized;
				// The target direction is almost straight down, pushed outward on the shoulder's
				// own side and slightly back. A shoulder at negative x gives (-0.16, -0.98, -0.08)
				// before normalizing.
				var target = new Vector3(Mathf.Sign(origin.x) * 0.16f, -0.98f, -0.08f)
					.normalized;
				var rotation = Quaternion.FromToRotation(current, target);
				var parent = asset.Parents[shoulder];
				var parentWorld = parent >= 0 ? poseWorld[parent].rotation : Quaternion.identity;
				// Every bone from the shoulder onward is tested by climbing its parent chain. The
				// shoulder and its descendants, except finger and thumb bones, are reset to rest
				// so the arm is straight as in the rest pose while the clip's hand curl is kept.
				for (var bone = shoulder; bone < bones.Length; bone++)
				{
					var owner = bone;
					while (owner >= 0 && owner != shoulder)
						owner = asset.Parents[owner];
					if (owner != shoulder)
						continue;
					var name = asset.BoneNames[bone];
					if (!name.Contains("Finger_") && !name.Contains("Thumb_"))
						preparedHeadbuttPose[bone] = asset.Rest[bone];
				}
				// Converts the desired model-space rotation into a local one. The parent uses
				// poseWorld because the parent keeps the clip pose, while the shoulder uses
				// restWorld because its chain was just reset to rest.
				preparedHeadbuttPose[shoulder].Rotation =
					Quaternion.Inverse(parentWorld) *
					rotation * restWorld[shoulder].rotation;
			}
			return preparedHeadbuttPose;
		}

		/// <summary>
		/// Pulls an incoming bone pose toward the idle frame, in place through the ref parameters.
		/// blend is the share of the incoming pose that is kept. For example, Head keeps 55% of its
		/// pose and takes 45% from idle, while cape bones return untouched.
		/// </summary>
		void MixHeadbuttReady(int index, Pose idle, ref Vector3 position,
			ref Quaternion rotation)
		{
			var name = asset.BoneNames[index];
			if (name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0)
				return;
			// blend is the weight kept from the incoming pose. The hips take the idle position
			// outright and keep only 10% of their own rotation.
			var blend = index == hips ? .1f
				: name == "Head" || name == "Neck" ? .55f
				: ArmBone(index, true) ? .4f : .3f;
			position = index == hips ? idle.Position
				: Vector3.Lerp(idle.Position, position, blend);
			rotation = Quaternion.Slerp(idle.Rotation, rotation, blend);
		}

		/// <summary>
		/// headbuttRecoveryAge acts as the state. It is -1 when no recovery is running and counts
		/// up from 0 in seconds once a headbutt ends. Arm bones are left to the sprint-arm path or
		/// to the animation.
		/// </summary>
		void ApplyHeadbuttRecovery(float dt)
		{
			if (!body || machines == null)
				return;
			// A new asset invalidates the snapshot buffer and the arm bone lookups, so both are
			// rebuilt at the new bone count and any recovery is cancelled.
			if (headbuttRecoveryAsset != asset)
			{
				headbuttRecoveryAsset = asset;
				lastHeadbuttPose = new Pose[bones.Length];
				PrepareHeadbuttSprintArms();
				hadHeadbuttPose = false;
				headbuttRecoveryAge = -1f;
			}
			var headbutting = false;
			var disabled = false;
			// Flags are OR-ed over all state machines, so any one machine in a headbutt or
			// disabled state is enough.
			foreach (var machine in machines)
			{
				headbutting |= machine.state is HeadbuttCharge or ViltrumiteHeadbutt;
				disabled |= machine.state is StunState or FrozenState;
			}
			// Stun or freeze cancels both the snapshot and any recovery, so nothing from the
			// headbutt is blended over the disabled pose.
			if (disabled)
			{
				hadHeadbuttPose = false;
				headbuttRecoveryAge = -1f;
				return;
			}
			// The pose is captured every headbutt frame, so recovery always starts from the last
			// frame of the headbutt.
			if (headbutting)
			{
				for (var bone = 0; bone < bones.Length; bone++)
					lastHeadbuttPose[bone] = new Pose
					{
						Position = bones[bone].localPosition,
						Rotation = bones[bone].localRotation
					};
				lastHeadbuttRotation = pivot.localRotation;
				lastHeadbuttPosition = pivot.localPosition;
				CaptureHeadbuttSprintArms();
				headbuttArmStartAge = -1;
				hadHeadbuttPose = true;
				headbuttRecoveryAge = -1f;
				return;
			}
			// This is the first frame after the headbutt ends. Recovery starts at age 0.
			if (hadHeadbuttPose)
			{
				hadHeadbuttPose = false;
				headbuttRecoveryAge = 0f;
			}
			if (headbuttRecoveryAge < 0f)
				return;
			// The sprint-arm path can start at most once per recovery. It begins at the current
			// age while flying without a combat clip, when presentation sprinting is on or the
			// flight pose speed is above 0.68.
			if (headbuttArmStartAge < 0f && flight && flight.IsFlying && !combatClip)
			{
				if (flight.PresentationSprinting || flightPoseSpeed > 0.68f)
					headbuttArmStartAge = headbuttRecoveryAge;
			}
			// sprintAge is only read when headbuttArmStartAge is 0 or more. Otherwise the
			// short-circuit below and the check further down skip it.
			var sprintAge = headbuttRecoveryAge - headbuttArmStartAge;
			var blend = CombatPoseTiming.HeadbuttRecoveryBlend(headbuttRecoveryAge);
			// Recovery ends once the body blend has reached 1 and the arm path either never
			// started, has run its full HeadbuttSprintPath.Duration, or was overtaken by a combat
			// clip.
			if (blend >= 1f &&
				(headbuttArmStartAge < 0f || sprintAge >= HeadbuttSprintPath.Duration || combatClip))
			{
				headbuttRecoveryAge = -1f;
				return;
			}
			// blend is the weight of the current animated pose: 0 holds the headbutt snapshot and
			// 1 leaves the animation alone. Cape and arm bones are skipped.
			for (var bone = 0; bone < bones.Length; bone++)
			{
				if (asset.BoneNames[bone].IndexOf("cape",
					    StringComparison.OrdinalIgnoreCase) >= 0 ||
				    ArmBone(bone, true))
					continue;
				bones[bone].localPosition = Vector3.Lerp(lastHeadbuttPose[bone].Position,
					bones[bone].localPosition, blend);
				bones[bone].localRotation = Quaternion.Slerp(lastHeadbuttPose[bone].Rotation,
					bones[bone].localRotation, blend);
			}
			pivot.localRotation = Quaternion.Slerp(lastHeadbuttRotation, pivot.localRotation, blend);
			pivot.localPosition = Vector3.Lerp(lastHeadbuttPosition, pivot.localPosition, blend);
			if (headbuttArmStartAge >= 0f && !combatClip)
				ApplyHeadbuttSprintArms(sprintAge);
			StabilizeWalkingRig(1f, false);
			// Until the sprint path starts, the arm directions are captured again each frame, so
			// the path begins from where the arms are now rather than from the headbutt snapshot.
			if (headbuttArmStartAge < 0f)
				CaptureHeadbuttSprintArms();
			// A negative dt is clamped so the age never runs backwards.
			headbuttRecoveryAge += Mathf.Max(0f, dt);
		}
		/// <summary>
		/// Slot 0 is the left arm (Side -1) and slot 1 is the right arm (Side +1). Each slot stores
		/// both the live transforms and the asset indices that ApplyHeadbuttSprintArms reads from
		/// the target matrices.
		/// </summary>
		void PrepareHeadbuttSprintArms()
		{
			headbuttSprintArms = new HeadbuttSprintArm[2];
			headbuttSprintTargetPose = new Pose[bones.Length];
			headbuttSprintTargetWorld = new Matrix4x4[bones.Length];
			for (var side = 0; side < 2; side++)
			{
				var suffix = side == 0 ? "L" : "R";
				var joint = side == 0 ? "l" : "r";
				headbuttSprintArms[side] = new HeadbuttSprintArm
				{
					Shoulder = boneMap["UpperArm." + suffix],
					Elbow = boneMap["Armature_" + joint + "_Arm_ElbowSHJnt"],
					Forearm = boneMap["Forearm." + suffix],
					Hand = boneMap["Hand." + suffix],
					Side = side == 0 ? -1 : 1,
					ShoulderIndex = Array.IndexOf(asset.BoneNames,
						"UpperArm." + suffix),
					ElbowIndex = Array.IndexOf(asset.BoneNames,
						"Armature_" + joint + "_Arm_ElbowSHJnt"),
					HandIndex = Array.IndexOf(asset.BoneNames, "Hand." + suffix)
				};
			}
			headbuttArmStartAge = -1f;
		}
		/// <summary>
		/// Directions and the hand rotation are kept relative to the pivot, so they stay valid
		/// while the whole rig turns or moves.
		/// </summary>
		void CaptureHeadbuttSprintArms()
		{
			foreach (var arm in headbuttSprintArms)
			{
				arm.Upper = pivot.InverseTransformDirection(
					arm.Elbow.position - arm.Shoulder.position).normalized;
				arm.Lower = pivot.InverseTransformDirection(
					arm.Hand.position - arm.Elbow.position).normalized;
				arm.Grip = Quaternion.Inverse(pivot.rotation) * arm.Hand.rotation;
			}
		}
		/// <summary>
		/// Builds a target pose by mixing hover/idle, dash/lean and streamlined flight using the
		/// flight speed weights. It reads each arm's upper and lower directions from that pose,
		/// optionally bends them toward a sprint guide, and then eases from the captured directions
		/// along the sprint path by age.
		/// </summary>
		void ApplyHeadbuttSprintArms(float age)
		{
			var path = HeadbuttSprintPath.Blend(age);
			var weights = FlightPoseMath.Weights(flightPoseSpeed);
			var idle = asset.Clips[clips["GTG_idle"]].Frames[0];
			var dash = asset.Clips[clips["GTG_dash"]].Frames[0];
			var airborne = asset.Clips[clips["ROI_FlightStreamlined"]].Frames[0];
			var mirror = hoverStance.Mirror;
			for (var bone = 0; bone < bones.Length; bone++)
			{
				var hover = HoverMix(idle[bone], mirroredHover[0][bone], mirror);
				var lean = HoverMix(dash[bone], mirroredLeaningPose[bone], mirror);
				headbuttSprintTargetPose[bone] = HoverMix(HoverMix(hover, lean, weights.Grounded),
					airborne[bone], weights.Airborne);
			}
			ReadWorldPose(headbuttSprintTargetPose, headbuttSprintTargetWorld);
			foreach (var arm in headbuttSprintArms)
			{
				// Directions come from the asset's model-space matrices and are then used as
				// pivot-local directions, since they pass through pivot.TransformDirection below.
				var desiredUpper = ((Vector3)headbuttSprintTargetWorld[arm.ElbowIndex]
					.GetColumn(3) - (Vector3)headbuttSprintTargetWorld[arm.ShoulderIndex]
					.GetColumn(3)).normalized;
				var desiredLower = ((Vector3)headbuttSprintTargetWorld[arm.HandIndex]
					.GetColumn(3) - (Vector3)headbuttSprintTargetWorld[arm.ElbowIndex]
					.GetColumn(3)).normalized;
				// The mirror factor splits the guide between the arms. The left arm is scaled by 1
				// - mirror and the right by mirror, so at mirror 0 only the left arm is guided.
				var sprintGuide = FlightPoseMath.SprintArmGuide(weights.Grounded,
					weights.Airborne) * (arm.Side < 0f ? 1f - mirror : mirror);
				if (sprintGuide > 0f)
				{
					var sprintWeight = 1f - weights.Airborne;
					// Guide directions turn in the y-z plane by an angle that grows with
					// sprintWeight. At full weight the elbow guide is about (±0.12, -0.91, 0.42)
					// and the hand guide is about (∓0.05, 0.57, 0.82). At weight 0 both point
					// straight up.
					var guideElbow = new Vector3(arm.Side * .12f * sprintWeight,
						Mathf.Cos(155f * sprintWeight * Mathf.Deg2Rad),
						Mathf.Sin(155f * sprintWeight * Mathf.Deg2Rad));
					var guideHand = new Vector3(-arm.Side * .05f * sprintWeight,
						Mathf.Cos(55f * sprintWeight * Mathf.Deg2Rad),
						Mathf.Sin(55f * sprintWeight * Mathf.Deg2Rad));
					// Only a sprintGuide share of the turn is applied to the upper arm. The
					// forearm is carried by the same turn first and then slerped toward the hand
					// guide.
					var bend = Quaternion.Slerp(Quaternion.identity,
						Quaternion.FromToRotation(desiredUpper, guideElbow), sprintGuide);
					desiredUpper = bend * desiredUpper;
					desiredLower = Vector3.Slerp(bend * desiredLower, guideHand.normalized,
						sprintGuide).normalized;
				}
				// The animated hand rotation is read before the shoulder is turned. The final hand
				// rotation blends from the captured grip to this grip as the path advances.
				var grip = Quaternion.Inverse(pivot.rotation) * arm.Hand.rotation;
				desiredUpper = HeadbuttSprintDirection(arm.Upper, desiredUpper,
					arm.Side, false, path);
				desiredLower = HeadbuttSprintDirection(arm.Lower, desiredLower,
					arm.Side, true, path);
				// A world-space swing from the current upper-arm direction to the desired one,
				// pre-multiplied onto the shoulder so the whole arm follows.
				var turn = Quaternion.FromToRotation(arm.Elbow.position - arm.Shoulder.position,
					pivot.TransformDirection(desiredUpper));
				arm.Shoulder.rotation = turn * arm.Shoulder.rotation;
				SwingForearm(arm.Elbow, arm.Forearm, arm.Hand,
					pivot.TransformDirection(desiredLower), 1f);
				arm.Hand.rotation = pivot.rotation *
					Quaternion.Slerp(arm.Grip, grip, path);
			}
		}
		/// <summary>
		/// Converts between Unity vectors and System.Numerics vectors around
		/// HeadbuttSprintPath.Direction.
		/// </summary>
		static Vector3 HeadbuttSprintDirection(Vector3 from, Vector3 target, float side,
			bool lower, float blend)
		{
			var result = HeadbuttSprintPath.Direction(
				new System.Numerics.Vector3(from.x, from.y, from.z),
				new System.Numerics.Vector3(target.x, target.y, target.z),
				side, lower, blend);
			return new Vector3(result.X, result.Y, result.Z);
		}
		/// <summary>
		/// The neck gets 45% of the amount and the head 55%. An amount of zero or less changes
		/// nothing.
		/// </summary>
		void ApplyIdleNeckStretch(float amount)
		{
			if (amount <= 0f)
				return;
			StretchNeckJoint("Neck", amount * .45f);
			StretchNeckJoint("Head", amount * .55f);
		}
		/// <summary>
		/// Adds a pitch of 8 degrees times weight about the pivot's right axis and a roll of
		/// NeckRoll times weight about its forward axis, both in world space. A missing bone is
		/// skipped.
		/// </summary>
		void StretchNeckJoint(string name, float weight)
		{
			if (!boneMap.TryGetValue(name, out var bone))
				return;
			bone.rotation = Quaternion.AngleAxis(8f * weight, pivot.right) *
				Quaternion.AngleAxis(idleHand.NeckRoll * weight, pivot.forward) * bone.rotation;
		}
		/// <summary>
		/// Sums a bone's weight over the four skinning slots. The result is 0 when the vertex is
		/// not bound to that bone.
		/// </summary>
		static float InspectionBoneWeight(BoneWeight weight, int bone) =>
			(weight.boneIndex0 == bone ? weight.weight0 : 0f) +
			(weight.boneIndex1 == bone ? weight.weight1 : 0f) +
			(weight.boneIndex2 == bone ? weight.weight2 : 0f) +
			(weight.boneIndex3 == bone ? weight.weight3 : 0f);

		/// <summary>
		/// rest holds model-space rest matrices. Mesh vertices are compared with them directly, so
		/// both are treated as the same model space. The results are stored in head-local and
		/// hand-local space, so they follow the animated bones.
		/// </summary>
		void PrepareInspectionLook(Matrix4x4[] rest)
		{
			var vertices = asset.Mesh.vertices;
			var weights = asset.Mesh.boneWeights;
			var head = Array.IndexOf(asset.BoneNames, "Head");
			if (head < 0)
				return;
			inspectionFaceForward = Quaternion.Inverse(rest[head].rotation) * Vector3.forward;
			var skull = default(Bounds);
			var found = false;
			for (var vertex = 0; vertex < vertices.Length; vertex++)
			{
				if (InspectionBoneWeight(weights[vertex], head) <= .85f)
					continue;
				if (!found)
					skull = new Bounds(vertices[vertex], Vector3.zero);
				else
					skull.Encapsulate(vertices[vertex]);
				found = true;
			}
			// Fallback used when no vertex passes the filters: 0.1 in front of the head pivot.
			var front = (Vector3)rest[head].GetColumn(3) + Vector3.forward * .1f;
			var maximumZ = float.NegativeInfinity;
			// Among vertices weighted at least 0.85 to the head, keeps the one with the largest z
			// inside a central band. That band is within 18% of the skull width from its centre
			// and between 25% and 65% of its height, which marks the front of the face.
			for (var vertex = 0; vertex < vertices.Length; vertex++)
			{
				var candidate = vertices[vertex];
				if (InspectionBoneWeight(weights[vertex], head) < .85f)
					continue;
				if (Mathf.Abs(candidate.x - skull.center.x) > skull.size.x * .18f)
					continue;
				if (candidate.y < skull.min.y + skull.size.y * .25f)
					continue;
				if (candidate.y > skull.min.y + skull.size.y * .65f)
					continue;
				if (candidate.z <= maximumZ)
					continue;
				maximumZ = candidate.z;
				front = candidate;
			}
			inspectionFaceOrigin = rest[head].inverse.MultiplyPoint3x4(front);

			// Each hand focus is the centre of the bounds of vertices weighted above 0.6 to that
			// hand, in hand-local space. It is zero when no vertex qualifies.
			for (var side = 0; side < 2; side++)
			{
				var bone = Array.IndexOf(asset.BoneNames, side == 0 ? "Hand.L" : "Hand.R");
				if (bone < 0)
					continue;
				var bounds = default(Bounds);
				found = false;
				var inverse = rest[bone].inverse;
				for (var vertex = 0; vertex < vertices.Length; vertex++)
				{
					if (InspectionBoneWeight(weights[vertex], bone) <= .6f)
						continue;
					var point = inverse.MultiplyPoint3x4(vertices[vertex]);
					if (!found)
						bounds = new Bounds(point, Vector3.zero);
					else
						bounds.Encapsulate(point);
					found = true;
				}
				inspectionHandFocus[side] = found ? bounds.center : Vector3.zero;
			}
		}
		/// <summary>
		/// The neck first takes 35% of the full face turn, scaled by weight. The head is then
		/// solved against the neck-moved position, so the two turns add up without overshooting.
		/// </summary>
		void LookAtInspectionHand(Transform hand, int side, float weight)
		{
			if (!boneMap.TryGetValue("Head", out var head))
				return;
			var target = hand.TransformPoint(inspectionHandFocus[side]);

			if (boneMap.TryGetValue("Neck", out var neck))
			{
				var turn = Quaternion.FromToRotation(
					head.TransformDirection(inspectionFaceForward),
					target - head.TransformPoint(inspectionFaceOrigin));
				neck.rotation = Quaternion.Slerp(Quaternion.identity, turn,
					weight * .35f) * neck.rotation;
			}

			var original = head.rotation;
			var origin = head.TransformVector(inspectionFaceOrigin);
			var forward = head.TransformDirection(inspectionFaceForward).normalized;
			var delta = target - head.position;
			var alongFace = Vector3.Dot(origin, forward);
			// This solves for t in |origin + t*forward| = |delta|: t² + 2t(o·f) + |o|² - |d|² = 0,
			// so t = -(o·f) + sqrt(root). Rotating that point on the face ray onto delta puts the
			// ray through the target. When root is negative the target is inside that reach and
			// the plain forward direction is aimed instead.
			var root = alongFace * alongFace + delta.sqrMagnitude - origin.sqrMagnitude;
			// The skull is offset from its pivot, so match the face ray after
			// conversion rather than aiming the pivot at the hand.
			var apply = Quaternion.FromToRotation(root >= 0f
				? origin + forward * (-alongFace + Mathf.Sqrt(root))
				: forward, delta);
			head.rotation = Quaternion.Slerp(original, apply * original, weight);
		}
		/// <summary>
		/// Neck and head rotations relative to the pivot at barrage entry. ApplyBarrageBodyPose
		/// blends from these toward the lean.
		/// </summary>
		void CaptureBarrageGaze()
		{
			var inverseRoot = Quaternion.Inverse(pivot.rotation);
			if (boneMap.TryGetValue("Neck", out var neck))
				barrageEntryNeck = inverseRoot * neck.rotation;
			if (boneMap.TryGetValue("Head", out var head))
				barrageEntryHead = inverseRoot * head.rotation;
		}
		/// <summary>
		/// The result is cached per clip, and the clip needs at least 61 frames, because loop
		/// frames are read from 2 to 60. The leg pose is frame 60, or the last frame if the clip is
		/// shorter, with the hips set to idle height plus the clip's vertical drift clamped to
		/// between -0.2 and +0.25.
		/// </summary>
		Pose[][] BarragePoses(Clip clip)
		{
			if (barragePoseSource == clip)
				return barragePoses;
			barragePoseSource = clip;
			barrageLegPose = (Pose[])clip.Frames[Mathf.Min(60, clip.Frames.Length - 1)].Clone();
			var idle = asset.Clips[clips["GTG_idle"]].Frames[0];
			barrageLegPose[hips].Position = idle[hips].Position + Vector3.up * Mathf.Clamp(
				barrageLegPose[hips].Position.y - clip.Frames[0][hips].Position.y, -.2f, .25f);
			var neckBone = Array.IndexOf(asset.BoneNames, "Neck");
			var headBone = Array.IndexOf(asset.BoneNames, "Head");
			var worldPose = new Matrix4x4[asset.BoneNames.Length];
			ReadWorldPose(idle, worldPose);
			if (neckBone >= 0)
				barrageLeanNeck = Quaternion.AngleAxis(22f, Vector3.right) * worldPose[neckBone].rotation;
			if (headBone >= 0)
				barrageLeanHead = Quaternion.AngleAxis(12f, Vector3.right) * worldPose[headBone].rotation;
			var leftUpper = Array.IndexOf(asset.BoneNames, "UpperArm.L");
			var leftElbow = Array.IndexOf(asset.BoneNames, "Armature_l_Arm_ElbowSHJnt");
			var leftHand = Array.IndexOf(asset.BoneNames, "Hand.L");
			var rightUpper = Array.IndexOf(asset.BoneNames, "UpperArm.R");
			var rightElbow = Array.IndexOf(asset.BoneNames, "Armature_r_Arm_ElbowSHJnt");
			var rightHand = Array.IndexOf(asset.BoneNames, "Hand.R");
			barragePoses = new Pose[59][];
			for (var index = 0; index < barragePoses.Length; index++)
			{
				var pose = (Pose[])clip.Frames[index + 2].Clone();
				ReadWorldPose(pose, worldPose);
				TuckJabArm(pose, worldPose, leftUpper, leftElbow, leftHand);
				TuckJabArm(pose, worldPose, rightUpper, rightElbow, rightHand);
				barragePoses[index] = pose;
			}
			// Closes the loop. Frames 0 and 58 move fully to the midpoint of the two, and frames 1
			// and 57 move by half the same offset. For example, with x at 0 in the first frame and
			// 1 in the last, frames 0 and 58 both become 0.5, and a frame 1 at 0.1 becomes 0.35.
			var lastPose = barragePoses.Length - 1;
			for (var bone = 0; bone < asset.BoneNames.Length; bone++)
			{
				var midpoint = Vector3.Lerp(barragePoses[0][bone].Position,
					barragePoses[lastPose][bone].Position, .5f);
				var rotation = Quaternion.Slerp(barragePoses[0][bone].Rotation,
					barragePoses[lastPose][bone].Rotation, .5f);
				var toMidpointFirst = midpoint - barragePoses[0][bone].Position;
				var toMidpointLast = midpoint - barragePoses[lastPose][bone].Position;
				var toRotationFirst = rotation * Quaternion.Inverse(barragePoses[0][bone].Rotation);
				var toRotationLast = rotation * Quaternion.Inverse(barragePoses[lastPose][bone].Rotation);
				for (var pair = 0; pair < 2; pair++)
				{
					var weight = 1f - pair * .5f;
					var first = barragePoses[pair][bone];
					var last = barragePoses[lastPose - pair][bone];
					first.Position += toMidpointFirst * weight;
					last.Position += toMidpointLast * weight;
					first.Rotation = Quaternion.Slerp(Quaternion.identity,
						toRotationFirst, weight) * first.Rotation;
					last.Rotation = Quaternion.Slerp(Quaternion.identity,
						toRotationLast, weight) * last.Rotation;
					barragePoses[pair][bone] = first;
					barragePoses[lastPose - pair][bone] = last;
				}
			}
			return barragePoses;
		}
		/// <summary>
		/// blend moves the neck and head from the entry capture to the lean. Legs and hips ease
		/// from blendFrom into the leg pose over 0.55 seconds of BarragePoseAge.
		/// </summary>
		void ApplyBarrageBodyPose(HyperspeedBarrage barrage, float blend)
		{
			if (barrageLegPose == null)
				return;
			// Move both legs and the waist only.
			var poseWeight = Mathf.SmoothStep(0f, 1f,
				Mathf.Clamp01(barrage.BarragePoseAge / .55f));
			for (var bone = 0; bone < bones.Length; bone++)
			{
				var lower = bone == hips;
				// A bone counts as lower body if it is the hips, or if it or any of its ancestors
				// is Thigh.L or Thigh.R.
				for (var owner = bone; owner >= 0 && !lower; owner = asset.Parents[owner])
					lower = asset.BoneNames[owner] == "Thigh.L" ||
						asset.BoneNames[owner] == "Thigh.R";
				if (!lower)
					continue;
				bones[bone].localPosition = Vector3.Lerp(blendFrom[bone].Position,
					barrageLegPose[bone].Position, poseWeight);
				bones[bone].localRotation = Quaternion.Slerp(blendFrom[bone].Rotation,
					barrageLegPose[bone].Rotation, poseWeight);
			}
			var waist = BarrageTiming.WaistWave(barrage.BarrageAnimationTime);
			// The twist is four times the waist wave value in degrees, and the sway is 0.8 times
			// that value. The spine turns back by 40% of the twist, so the chest stays closer to
			// facing forward.
			var twist = waist * 4f * poseWeight;
			var sway = waist * .8f * poseWeight;
			bones[hips].rotation = Quaternion.AngleAxis(twist, pivot.up) *
				Quaternion.AngleAxis(sway, pivot.forward) * bones[hips].rotation;
			if (boneMap.TryGetValue("Spine", out var spine))
				spine.rotation = Quaternion.AngleAxis(-twist * .4f, pivot.up) * spine.rotation;
			if (boneMap.TryGetValue("Neck", out var neck))
				neck.rotation = pivot.rotation *
					Quaternion.Slerp(barrageEntryNeck, barrageLeanNeck, blend);
			if (boneMap.TryGetValue("Head", out var head))
				head.rotation = pivot.rotation *
					Quaternion.Slerp(barrageEntryHead, barrageLeanHead, blend);
		}
		/// <summary>
		/// Composes local poses into model-space matrices in index order. world must have at least
		/// pose.Length entries.
		/// </summary>
		void ReadWorldPose(Pose[] pose, Matrix4x4[] world)
		{
			for (var bone = 0; bone < pose.Length; bone++)
			{
				var local = Matrix4x4.TRS(pose[bone].Position,
					pose[bone].Rotation, Vector3.one);
				var parent = asset.Parents[bone];
				world[bone] = parent >= 0 ? world[parent] * local : local;
			}
		}
		/// <summary>
		/// Rotates only the shoulder of a jab frame toward a guard position, scaled by how far back
		/// the fist is. Example: reach.z 0.285 gives InverseLerp 0.5, smoothstep 0.5, so ready is
		/// 0.5. The world matrices are not refreshed afterwards.
		/// </summary>
		void TuckJabArm(Pose[] pose, Matrix4x4[] world, int shoulder,
			int elbow, int wrist)
		{
			if (shoulder < 0 || elbow < 0 || wrist < 0 || asset.Parents[shoulder] < 0)
				return;
			var origin = (Vector3)world[shoulder].GetColumn(3);
			var hand = (Vector3)world[wrist].GetColumn(3);
			var upper = (Vector3)world[elbow].GetColumn(3) - origin;
			var reach = hand - origin;
			// When the hand sits on the shoulder there is no direction to rotate, so the frame is
			// left as it is.
			if (reach.sqrMagnitude < .000001f)
				return;
			var ready = 1f - Mathf.SmoothStep(0f, 1f,
				Mathf.InverseLerp(.12f, .45f, reach.z));
			// In the guard target, x is quartered, y moves 70% of the way toward -0.08, and z is
			// kept at least 0.27.
			var targetReach = new Vector3(reach.x * .25f,
				Mathf.Lerp(reach.y, -.08f, .7f),
				Mathf.Max(.27f, reach.z));
			var toGuard = Quaternion.Slerp(Quaternion.identity,
				Quaternion.FromToRotation(reach, targetReach), .92f * ready);
			var axis = (toGuard * reach).normalized;
			var currentElbow = Vector3.ProjectOnPlane(toGuard * upper, axis);
			var idleElbow = Vector3.ProjectOnPlane(new Vector3(
				-Mathf.Sign(origin.x) * .08f, -1f, -.1f), axis);
			// The elbow swing about the reach axis fades out when the elbow is within 0.025 to
			// 0.075 of that axis, because a nearly straight arm gives no stable bend plane.
			var elbowAmount = Mathf.SmoothStep(0f, 1f,
				Mathf.InverseLerp(.025f, .075f, currentElbow.magnitude));
			var elbowArc = Mathf.Clamp(Vector3.SignedAngle(
				currentElbow, idleElbow, axis), -135f, 135f) * .95f * ready * elbowAmount;
			// As the fist extends from 0.45 to 0.52 in z, the reach is pulled toward the centre
			// line by 20% of the hand's x.
			var settle = Mathf.SmoothStep(0f, 1f,
				Mathf.InverseLerp(.45f, .52f, reach.z));
			var settledReach = reach - Vector3.right *
				(.2f * hand.x * settle);
			var worldRotation = Quaternion.FromToRotation(reach, settledReach) *
				Quaternion.AngleAxis(elbowArc, axis) * toGuard;
			var parentRotation = world[asset.Parents[shoulder]].rotation;
			pose[shoulder].Rotation = Quaternion.Inverse(parentRotation) *
				worldRotation * world[shoulder].rotation;
		}
		/// <summary>
		/// Each hand's trail is created the first time the barrage is active, the effect material
		/// exists and the hand bone is found. After that the trail only toggles emitting.
		/// </summary>
		void UpdateBarrageTrails()
		{
			var active = body && body.healthComponent && body.healthComponent.alive &&
				machines != null && machines.Any((m) => m.state is HyperspeedBarrage);
			for (var trail = 0; trail < barrageTrails.Length; trail++)
			{
				if (!barrageTrails[trail] && active && CombatEffects.Material)
				{
					if (boneMap.TryGetValue(trail == 0 ? "Hand.L" : "Hand.R", out var hand))
					{
						var child = new GameObject("Barrage fist motion blur");
						child.transform.SetParent(hand, false);
						var renderer = child.AddComponent<TrailRenderer>();
						renderer.sharedMaterial = CombatEffects.Material;
						renderer.time = .065f;
						renderer.minVertexDistance = .025f;
						renderer.widthMultiplier = .11f;
						renderer.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
						renderer.startColor = new Color(.75f, .88f, 1f, .16f);
						renderer.endColor = new Color(.75f, .88f, 1f, 0f);
						renderer.shadowCastingMode = ShadowCastingMode.Off;
						renderer.receiveShadows = false;
						barrageTrails[trail] = renderer;
					}
				}
				var current = barrageTrails[trail];
				if (!current)
					continue;
				// Old points are cleared only on the frame the barrage starts, so a new barrage
				// does not draw a streak from where the last one ended.
				if (active && !barrageTrailsActive)
					current.Clear();
				current.emitting = active;
			}
			barrageTrailsActive = active;
		}

		/// <summary>
		/// Destroys the trail objects, but their entries stay in barrageTrails.
		/// </summary>
		void ClearBarrageTrails()
		{
			foreach (var trail in barrageTrails)
				if (trail)
					Destroy(trail.gameObject);
		}
	}
}
