using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>The landing pose after flight ends in a fast touchdown. None is the default.</summary>
internal enum FallPose { None = 0, Slide }

/// <summary>Ground walk, hover, landing slide and dip, takeoff and the death corpse.</summary>
public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
{
    /// <summary>How far the hips sink at full landing weight, as a share of their height above the feet.</summary>
    private const float LandingDip = .12f;

    /// <summary>
    /// Puts each elbow helper and forearm back into their rest relation after an arm edit. The
    /// bindings come from the rest pose only, since some callers run while the bones hold a
    /// temporary pose.
    /// </summary>
    private void StabilizeWalkingRig(float weight, bool _)
    {
        if (bones == null) return;
        if (!ReferenceEquals(walkRigAsset, asset))
        {
            walkRigAsset = asset;
            walkRestWorld = new Matrix4x4[bones.Length];
            ReadWorldPose(asset.Rest, walkRestWorld);
            var arms = new List<WalkArmBinding>();
            foreach (string side in new[] { "L", "R" })
            {
                int elbow = Array.IndexOf(asset.BoneNames, "Armature_" + side.ToLowerInvariant() + "_Arm_ElbowSHJnt");
                int forearm = Array.IndexOf(asset.BoneNames, "Forearm." + side), hand = Array.IndexOf(asset.BoneNames, "Hand." + side);
                if (elbow < 0 || forearm < 0 || hand < 0) continue;
                arms.Add(new WalkArmBinding
                {
                    Elbow = elbow, Forearm = forearm, Hand = hand, Curves = Array.Empty<int>(),
                    Offset = walkRestWorld[forearm].GetColumn(3) - walkRestWorld[elbow].GetColumn(3),
                    ElbowRotation = walkRestWorld[elbow].rotation, ForearmRotation = walkRestWorld[forearm].rotation
                });
            }
            walkArms = arms.ToArray();
        }
        if (weight > 0f)
            foreach (WalkArmBinding arm in walkArms) StabilizeWalkingArm(arm, weight);
    }

    /// <summary>
    /// True while something other than free ground movement owns the pose. With
    /// <paramref name="slideOwnsPose"/> the landing slide and its hand-off do not count, since they
    /// are ground movement.
    /// </summary>
    private bool WalkBlocked(bool slideOwnsPose)
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive || deathRagdollStarted
            || combatClip && (loop || !Finished)) return true;
        foreach (EntityStateMachine machine in machines)
            if (machine.state is StunState or FrozenState || machine.customName != "ROI_Flight" && machine.state is BaseSkillState)
                return true;
        return !slideOwnsPose && (fallLanding.Pose == FallPose.Slide || slideIdleHandoff.Active);
    }

    /// <summary>
    /// The authority decides the slide and runs it on the landing machine, so it replicates;
    /// other peers follow that machine. When the slide ends, the pose is snapshot for the hand-off
    /// to the ground hover.
    /// </summary>
    private void UpdateFallLanding()
    {
        if (!body || !body.characterMotor) { fallLanding.Reset(); return; }
        CharacterMotor motor = body.characterMotor;
        bool flying = flight && flight.IsFlying, blocked = WalkBlocked(true);
        bool moving = body.inputBank && body.inputBank.moveVector.sqrMagnitude > .01f;
        Vector3 velocity = flying ? flight.Velocity : motor.velocity;
        Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
        if (!landingMachine) landingMachine = EntityStateMachine.FindByCustomName(gameObject, InvincibleLandingSlide.MachineName);
        if (body.hasEffectiveAuthority)
        {
            bool wasSliding = fallLanding.Pose == FallPose.Slide;
            fallLanding.Step(motor.isGrounded, flying, blocked, body.inputBank && body.inputBank.jump.justPressed,
                velocity.y, horizontal.magnitude, body.moveSpeed, Time.deltaTime, moving);
            bool sliding = fallLanding.Pose == FallPose.Slide;
            if (sliding && !wasSliding)
            {
                landingHeading = horizontal.sqrMagnitude > .01f ? horizontal.normalized : Vector3.ProjectOnPlane(currentModel.forward, Vector3.up).normalized;
                if (landingMachine) landingMachine.SetNextState(new InvincibleLandingSlide { Heading = landingHeading });
            }
            // A slide cut short (a jump, a skill, 1.3 s once moving) ends the replicated state too.
            else if (!sliding && wasSliding && landingMachine && landingMachine.state is InvincibleLandingSlide)
                landingMachine.SetNextStateToMain();
        }
        else if (landingMachine)
        {
            var slide = landingMachine.state as InvincibleLandingSlide;
            fallLanding.FollowReplicatedSlide(slide != null, slide?.PresentationAge ?? 0f, moving);
            if (slide != null) landingHeading = slide.Heading;
        }
        bool allowed = motor.isGrounded && !flying && !blocked;
        bool slid = fallLanding.Pose == FallPose.Slide;
        if (slidingLastFrame && !slid)
        {
            slideIdleFrom = bones.Select(bone => new Pose { Position = bone.localPosition, Rotation = bone.localRotation }).ToArray();
            slideIdlePivotPosition = pivot.localPosition;
            slideIdlePivotRotation = pivot.localRotation;
            slideIdleSoleHeight = GroundHoverSole(0f) - body.footPosition.y;
            groundWalk.StandAfterLanding();
            slideIdleHandoff.Step(true, allowed, Time.deltaTime);
        }
        else slideIdleHandoff.Step(false, allowed, Time.deltaTime);
        slidingLastFrame = slid;
    }

    private void UpdateGroundWalk()
    {
        if (!body || !body.characterMotor || !body.inputBank) return;
        float dt = Time.deltaTime;
        bool grounded = body.characterMotor.isGrounded, flying = flight && flight.IsFlying;
        Vector3 velocity = Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up);
        // The slide's hand-off is ground movement here, so the weight StandAfterLanding set holds through it.
        groundWalk.Step(grounded, flying, WalkBlocked(slideIdleHandoff.Active), velocity.magnitude, dt, body.isSprinting, groundedHoverMovement.Value);
        UpdateHoverStance();
        // One hover cycle per loop of GTG_idle, the cycle the same stance runs in flight.
        var idle = asset.Clips[clips["GTG_idle"]];
        idleWalkPhase = Mathf.Repeat(idleWalkPhase + dt * idle.Fps / Mathf.Max(1f, idle.Frames.Length - 1f), 1f);
        groundHoverSprint = Mathf.MoveTowards(groundHoverSprint, body.isSprinting ? 1f : 0f, dt / GroundWalkTiming.TakeoffDuration);
        // The floor offset is let go gradually after leaving the ground, so the pivot does not snap.
        walkAnchorBlend = grounded && !flying ? 1f : Mathf.MoveTowards(walkAnchorBlend, 0f, dt / GroundWalkTiming.TakeoffDuration);
        if (henryWalk == null) return;
        Vector3 position = transform.position;
        float distance = walkPositionKnown ? Vector3.ProjectOnPlane(position - previousWalkPosition, Vector3.up).magnitude : 0f;
        previousWalkPosition = position;
        walkPositionKnown = true;
        // Cycle 0 walks forward; 1, 2 and 3 are taken as back, left and right.
        Vector3 local = currentModel.InverseTransformDirection(velocity);
        float forward = Mathf.Max(0f, local.z), back = Mathf.Max(0f, -local.z), left = Mathf.Max(0f, -local.x), right = Mathf.Max(0f, local.x);
        float total = forward + back + left + right;
        walkDirections = total > .01f ? new Vector4(forward / total, back / total, left / total, right / total) : new Vector4(1f, 0f, 0f, 0f);
        walkSprint = Mathf.MoveTowards(walkSprint, body.isSprinting ? 1f : 0f, dt / GroundWalkTiming.TakeoffDuration);
        walkPhase = GroundWalkTiming.AdvancePhase(walkPhase, distance, henryWalk.CycleDistance(walkDirections, walkSprint));
    }

    /// <summary>
    /// The hover mode stands, hovers and slides through ApplyGroundHover. The legacy mode plays the
    /// walk pack by the ground weight, and hands a sprint to the same hover.
    /// </summary>
    private void ApplyGroundWalk(float dt)
    {
        if (!body) return;
        if (groundedHoverMovement.Value || henryWalk != null && groundWalk.HoverBlend > 0f)
        {
            ApplyGroundHover(dt);
            return;
        }
        if (henryWalk == null || groundWalk.GroundWeight <= 0f) return;
        walkMap ??= henryWalk.Names.Select(name => Array.IndexOf(asset.BoneNames, name)).ToArray();
        if (walkSample == null || walkSample.Length < henryWalk.Names.Length) walkSample = new Pose[henryWalk.Names.Length];
        henryWalk.Sample(walkPhase, standingIdlePhase, walkDirections, walkSprint, groundWalk.MovingWeight, walkSample);
        for (int i = 0; i < walkMap.Length; i++)
        {
            int bone = walkMap[i];
            // Root bones stay at rest, so the pack's root motion cannot move the model.
            if (bone < 0 || asset.Parents[bone] < 0) continue;
            bones[bone].localPosition = Vector3.Lerp(bones[bone].localPosition, walkSample[i].Position, groundWalk.GroundWeight);
            bones[bone].localRotation = Quaternion.Slerp(bones[bone].localRotation, walkSample[i].Rotation, groundWalk.GroundWeight);
        }
        StabilizeWalkingRig(groundWalk.GroundWeight, false);
    }

    /// <summary>A short dip of the hips after a real drop, with both feet kept where they stand.</summary>
    private void ApplyGroundLandingReaction()
    {
        if (!body || !body.characterMotor) return;
        bool suppressed = flight && flight.IsFlying || fallLanding.Pose == FallPose.Slide || WalkBlocked(false);
        landingReaction.Step(body.characterMotor.isGrounded, suppressed, body.characterMotor.velocity.y, Time.deltaTime);
        float weight = landingReaction.Weight;
        if (weight <= 0f) return;
        if (landingReactionPose?.Length != bones.Length)
        {
            landingReactionPose = new Pose[bones.Length];
            landingReactionWorld = new Matrix4x4[bones.Length];
        }
        for (int i = 0; i < bones.Length; i++)
            landingReactionPose[i] = new Pose { Position = bones[i].localPosition, Rotation = bones[i].localRotation };
        ReadWorldPose(landingReactionPose, landingReactionWorld);
        Matrix4x4 leftFoot = landingReactionWorld[Array.IndexOf(asset.BoneNames, "Foot.L")];
        Matrix4x4 rightFoot = landingReactionWorld[Array.IndexOf(asset.BoneNames, "Foot.R")];
        float hipHeight = landingReactionWorld[hips].GetColumn(3).y - Mathf.Min(leftFoot.GetColumn(3).y, rightFoot.GetColumn(3).y);
        landingReactionPose[hips].Position.y -= LandingDip * hipHeight;
        ReadWorldPose(landingReactionPose, landingReactionWorld);
        PlantStandingLeg(landingReactionPose, landingReactionWorld, "L", leftFoot);
        PlantStandingLeg(landingReactionPose, landingReactionWorld, "R", rightFoot);
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, landingReactionPose[i].Position, weight);
            bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, landingReactionPose[i].Rotation, weight);
        }
    }

    /// <summary>
    /// Tried once. The rig, frozen in its last pose, becomes a separate corpse with its own mesh
    /// copy and the full blood material, thrown on with the last living velocity. It leaves the
    /// character model, which no longer manages its materials, and outlives this controller.
    /// </summary>
    private bool BeginDeathRagdoll()
    {
        if (deathRagdollAttempted || !pivot || !skin || !ownedMesh) return false;
        deathRagdollAttempted = true;
        var corpse = new GameObject("ROI_InvincibleCorpse");
        corpse.transform.SetPositionAndRotation(pivot.position, pivot.rotation);
        var cleanup = corpse.AddComponent<InvincibleCorpseCleanup>();
        cleanup.Mesh = skin.sharedMesh = Instantiate(ownedMesh);
        var blood = GetComponent<InvincibleBloodOverlay>();
        cleanup.BloodMaterial = blood ? blood.CorpseMaterial() : null;
        skin.sharedMaterials = cleanup.BloodMaterial ? new[] { asset.Material, cleanup.BloodMaterial } : new[] { asset.Material };
        if (characterModel) characterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        pivot.SetParent(corpse.transform, true);
        var box = pivot.gameObject.AddComponent<BoxCollider>();
        box.center = ownedMesh.bounds.center;
        box.size = ownedMesh.bounds.size;
        var rigidbody = corpse.AddComponent<Rigidbody>();
        rigidbody.mass = CombatPhysics.Mass(body);
        rigidbody.velocity = lastLivingVelocity;
        // The rig now belongs to the corpse, so this controller's teardown leaves it alone.
        pivot = null;
        DeathCorpse = corpse;
        return deathRagdollStarted = true;
    }

    /// <summary>A landing slide plays the landing clip from its slide frame to the end.</summary>
    private bool ApplyLandingSelection()
    {
        if (fallLanding.Pose == FallPose.Slide)
        {
            if (combatClip && (loop || !Finished)) return false;
            if (CurrentClip != "GTG_landing")
            {
                Select("GTG_landing", false, false);
                // A replicated slide can start late, so its age is skipped too.
                clipTime = FreefallLandingSequence.SlideStartFrame / asset.Clips[clipIndex].Fps + fallLanding.Age;
            }
            return true;
        }
        if (CurrentClip != "GTG_landing") return false;
        Select("GTG_idle", true, false);
        return true;
    }

    /// <summary>
    /// A takeoff plays frames 8 to 20 of GTG_recover_to_ground in real time, from the frame the
    /// ground hover had reached; once airborne past it, idle takes over.
    /// </summary>
    private bool SelectGroundTakeoff()
    {
        if (groundWalk.TakingOff)
        {
            Select("GTG_recover_to_ground", false, false);
            clipTime = (GroundWalkTiming.TakeoffStartFrame + 12f * groundWalk.TakeoffAge / GroundWalkTiming.TakeoffDuration) / asset.Clips[clipIndex].Fps;
            return true;
        }
        if (flight && flight.IsFlying && CurrentClip == "GTG_recover_to_ground") Select("GTG_idle", true, false);
        return false;
    }
}
