/*
 * Drives the model's per-frame pose: it picks a flight locomotion clip with hysteresis, samples
 * the current clip, and layers adjustments onto each bone. Combat states found in `machines` can
 * replace the sampled frame with their own timing, and hover, glide, dive, landing and wrap layers
 * are mixed in. The result is crossfaded from the `blendFrom` snapshot and written to the bones.
 * After the bones are set, body-level passes run, then the pivot is turned toward travel, aim or
 * lean and smoothed. A stomp correction runs last and reads world bone positions that depend on
 * that pivot. `ApplyPose` reads shared partial-class state such as `clipIndex`, `clipTime`,
 * `blendAge`, `flight`, `body` and `machines`; the arm helpers work in world space on named bones.
 */
using System.Linq;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Visuals;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible;

public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
{
    /// <summary>
    /// Chooses idle, dash or streamlined. The thresholds depend on `CurrentClip`, so a speed near a
    /// boundary does not flicker between clips: entering dash from idle needs normalized .55, but
    /// an active dash holds down to .45.
    /// </summary>
    private string FlightLocomotionClip()
    {
        // Braking forces idle whatever the speed.
        if (flight.IsBraking) return "GTG_idle";
        var speed = flight.Velocity.magnitude;
        var normalized = flight.NormalizedSpeed;
        // Raw speed must reach .8 to leave idle, but other clips fall back only below .25. At
        // speed .5, idle stays idle and a moving clip keeps moving.
        if (speed < (CurrentClip == "GTG_idle" ? .8f : .25f)) return "GTG_idle";
        // Streamlined needs .92 to enter and holds down to .86. From streamlined at normalized .7,
        // the next line gives dash, because .7 is at least .55.
        if (normalized >= (CurrentClip == "ROI_FlightStreamlined" ? .86f : .92f)) return "ROI_FlightStreamlined";
        return normalized >= (CurrentClip == "GTG_dash" ? .45f : .55f) ? "GTG_dash" : "GTG_idle";
    }

    /// <summary>
    /// Order matters. Frame sampling comes first, then the per-bone layers, then the post-loop
    /// passes on the written bones, then pivot rotation and position, and finally the stomp foot
    /// correction, which needs the final pivot.
    /// </summary>
    private void ApplyPose(float dt)
    {
        var clip = asset.Clips[clipIndex];
        // Only a looping, non-combat idle on a live body gets the hover and streamlined layers and
        // the sprint-arm guides.
        var layeredIdle = body && loop && !combatClip && clip.Name == "GTG_idle";
        // The eased speed falls toward zero while braking or grounded, so the flight layers fade
        // out rather than snap off.
        flightPoseSpeed = FlightPoseMath.EaseSpeed(
            flightPoseSpeed,
            flight && flight.IsFlying && !flight.IsBraking ? flight.NormalizedSpeed : 0f,
            dt);
        var (hover, streamlined) = FlightPoseMath.Weights(flightPoseSpeed);
        // The first frames of the dash and streamlined clips serve as static target poses. A null
        // value skips that mix in the bone loop.
        var hoverPose = layeredIdle && hover > 0f ? asset.Clips[clips["GTG_dash"]].Frames[0] : null;
        var glide = layeredIdle && streamlined > 0f ? asset.Clips[clips["ROI_FlightStreamlined"]].Frames[0] : null;
        // Converts elapsed seconds into a fractional frame. The state overrides below run in
        // sequence, so a later one wins; if both headbutt states are active, the charge's frame
        // replaces the lunge's.
        var frame = clipTime * clip.Fps;
        var blitz = machines?.Select(m => m.state).OfType<ViltrumiteBlitz>().FirstOrDefault();
        if (blitz is not null && clip.Name == blitz.AnimationClip)
            frame = blitz.AnimationFrame;
        var dash = machines?.Select(m => m.state).OfType<SupersonicDash>().FirstOrDefault();
        if (dash is not null && clip.Name == "GTG_ability_anticipation")
            frame = CombatPoseTiming.UtilityChargeFrame(dash.Charge);
        var assault = machines?.Select(m => m.state).OfType<ViltrumiteAssault>().FirstOrDefault();
        if (assault is not null && clip.Name == assault.AnimationClip)
            frame = assault.AnimationFrame;
        var headbutt = machines?.Select(m => m.state).OfType<ViltrumiteHeadbutt>().FirstOrDefault();
        if (headbutt is not null && clip.Name == "GTG_Blue_passive2_end")
            frame = CombatPoseTiming.HeadbuttFrame(headbutt.LungeAge, headbutt.ContactElapsed);
        var headbuttCharge = machines?.Select(m => m.state).OfType<HeadbuttCharge>().FirstOrDefault();
        if (headbuttCharge is not null && clip.Name == "GTG_Blue_passive2_end")
            frame = CombatPoseTiming.HeadbuttFrame(headbuttCharge.PoseAge, -1f);
        var barrage = machines?.Select(m => m.state).OfType<HyperspeedBarrage>().FirstOrDefault();
        var playingBarrage = clip.Name == BarrageClip;
        if (playingBarrage && barrage is not null)
            frame = BarrageTiming.PoseFrame(barrage.BarrageAnimationTime);
        // The barrage reads from its own pose array rather than the clip frames, and `source`
        // feeds the interpolation below.
        var source = playingBarrage ? BarragePoses(clip) : clip.Frames;
        // Looping wraps modulo Length-1 and non-looping clamps at the last index. With 31 frames,
        // frame 32.5 becomes 2.5 when looping and 30 otherwise.
        frame = loop ? frame % (source.Length - 1) : Mathf.Min(frame, source.Length - 1);
        var i = Mathf.FloorToInt(frame);
        var j = Mathf.Min(i + 1, source.Length - 1);
        var fraction = frame - i;
        // Eases toward frame 0 over the last min(6, 20% of the span) frames to hide the loop seam.
        // With 31 frames the span is 30, so the window is 6 and the blend rises from frame 24 to
        // 30.
        var wrapBlend = loop && !combatClip && clip.Frames.Length > 2
            ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(clip.Frames.Length - 1 - Mathf.Min(6f, (clip.Frames.Length - 1) * .2f), clip.Frames.Length - 1, frame))
            : 0f;
        var dashChargeClip = dash is not null && (clip.Name == "GTG_idle" || clip.Name == "GTG_ability_anticipation");
        // The crossfade duration is picked by priority. A blitz shortens it as playback speeds up:
        // .04 at rate 2 gives .02 seconds.
        var blend = blitz is not null ? .04f / blitz.PlaybackRate
            : recoveringFromBarrage ? BarrageRecoveryDuration
            : dashChargeClip ? .3f
            : assault is not null ? .04f
            : .14f;
        // During a blitz impact, dt is added to a local copy only; the field itself is not changed
        // here.
        var blendAge = blitz is not null && blitz.ShowingImpact ? this.blendAge + dt : this.blendAge;
        // The 0..1 weight of the crossfade from the `blendFrom` snapshot, reaching 1 once
        // `blendAge` covers the chosen duration.
        var blendWeight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blendAge / blend));
        var idleFrame = asset.Clips[clips["GTG_idle"]].Frames[0];
        PrepareHoverPoses();
        // The mirror weight is forced to zero outside layered idle, which disables every
        // mirrored-hover branch below.
        var hoverMirror = layeredIdle ? hoverStance.Mirror : 0f;
        var headbuttWeight = headbutt is null ? 0f : CombatPoseTiming.HeadbuttDiveWeight(headbutt.DiveAge, headbutt.ContactElapsed);
        // The dive pose is built only when the dive weight is positive.
        var dive = headbuttWeight > 0f ? HeadbuttDivePose() : null;
        // Layers apply in a fixed order, and each one can override the earlier ones. The hips
        // rules and flight mixes come late, and the `blendFrom` crossfade is applied last.
        for (var index = 0; index < bones.Length; index++)
        {
            // Every layer below starts from this interpolated pair of frames i and j.
            var before = source[i][index];
            var after = source[j][index];
            var position = Vector3.Lerp(before.Position, after.Position, fraction);
            var rotation = Quaternion.Slerp(before.Rotation, after.Rotation, fraction);
            // Both headbutt states blend the headbutt clip with the idle stance per bone.
            if ((headbuttCharge is not null || headbutt is not null) && clip.Name == "GTG_Blue_passive2_end")
                MixHeadbuttReady(index, idleFrame[index], ref position, ref rotation);
            if (hoverMirror > 0f && mirroredHover is not null)
            {
                // Mirrored hover is sampled at the same i, j and fraction as the main source.
                position = Vector3.Lerp(position, Vector3.Lerp(mirroredHover[i][index].Position,
                    mirroredHover[j][index].Position, fraction), hoverMirror);
                rotation = Quaternion.Slerp(rotation, Quaternion.Slerp(mirroredHover[i][index].Rotation,
                    mirroredHover[j][index].Rotation, fraction), hoverMirror);
            }
            var boneName = asset.BoneNames[index];
            // A cape bone must have a cape-named parent, so the topmost cape bone, attached to a
            // non-cape bone, is excluded.
            var cape = boneName.IndexOf("cape", System.StringComparison.OrdinalIgnoreCase) >= 0
                && asset.Parents[index] >= 0
                && asset.BoneNames[asset.Parents[index]].IndexOf("cape", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // Without a body, cape bones drift into the idle_collection loop after the landing
            // clip finishes. Time past the end of the landing clip drives both the settle frame
            // and the tail blend.
            if (!body && clip.Name == "GTG_landing" && Finished && cape)
            {
                var settle = asset.Clips[clips["GTG_idle_collection"]];
                // Example: a 31-frame landing at 30 fps ends at 1 s. A `clipTime` of 1.15 gives
                // .15 s into the settle clip, and `tail` becomes .15 / .3 = .5.
                var settleFrame = Mathf.Max(0f, clipTime - (clip.Frames.Length - 1f) / clip.Fps) * settle.Fps;
                settleFrame %= settle.Frames.Length - 1;
                var settleI = Mathf.FloorToInt(settleFrame);
                var settleJ = Mathf.Min(settleI + 1, settle.Frames.Length - 1);
                var settled = Quaternion.Slerp(settle.Frames[settleI][index].Rotation,
                    settle.Frames[settleJ][index].Rotation, settleFrame - settleI);
                // The settle loop's last six frames ease back toward its frame 0, so its own wrap
                // is also smooth.
                var settleBlend = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(settle.Frames.Length - 7f, settle.Frames.Length - 1f, settleFrame));
                settled = Quaternion.Slerp(settled, settle.Frames[0][index].Rotation, settleBlend);
                var tail = Mathf.Clamp01((clipTime - (clip.Frames.Length - 1f) / clip.Fps) / .3f);
                rotation = Quaternion.Slerp(rotation, settled, tail);
            }
            if (dive is not null)
            {
                // Head and Neck keep frame 16 of the current clip instead of the dive pose, and
                // every other bone takes the dive pose.
                var placed = asset.BoneNames[index] == "Head" || asset.BoneNames[index] == "Neck"
                    ? clip.Frames[16][index]
                    : dive[index];
                position = Vector3.Lerp(position, placed.Position, headbuttWeight);
                rotation = Quaternion.Slerp(rotation, placed.Rotation, headbuttWeight);
            }
            if (wrapBlend > 0f)
            {
                var resting = clip.Frames[0][index];
                // With mirroring active, the wrap target is mirrored too, so the seam eases into
                // the same stance the loop shows.
                if (hoverMirror > 0f && mirroredHover is not null)
                    resting = new PrivateModelAsset.Pose
                    {
                        Position = Vector3.Lerp(resting.Position, mirroredHover[0][index].Position, hoverMirror),
                        Rotation = Quaternion.Slerp(resting.Rotation, mirroredHover[0][index].Rotation, hoverMirror),
                    };
                position = Vector3.Lerp(position, resting.Position, wrapBlend);
                rotation = Quaternion.Slerp(rotation, resting.Rotation, wrapBlend);
            }
            // Bones with no parent are pinned to their rest position, which discards any clip root
            // motion.
            if (asset.Parents[index] < 0) position = asset.Rest[index].Position;
            if (index == hips)
            {
                // The headbutt charge pins the hips fully to idle.
                if (headbuttCharge is not null)
                    position = idleFrame[index].Position;
                else if (!body && clip.Name == "GTG_landing")
                {
                    // Adds the clip's offset from its last frame to idle, so a bodiless landing
                    // ends exactly at the idle hip position.
                    position = idleFrame[index].Position + position - clip.Frames[clip.Frames.Length - 1][index].Position;
                }
                else if (fallLanding.Pose == FallPose.Slide && clip.Name == "GTG_landing")
                {
                    // A slide landing locks only the horizontal hip position and keeps the clip's
                    // height.
                    position.x = idleFrame[index].Position.x;
                    position.z = idleFrame[index].Position.z;
                }
                else
                {
                    position.x = idleFrame[index].Position.x;
                    position.z = idleFrame[index].Position.z;
                    // The vertical bob is taken relative to clip frame 0 and clamped to -.2..+.25.
                    // An offset of .1 passes through; .4 becomes .25.
                    position.y = idleFrame[index].Position.y + Mathf.Clamp(position.y - clip.Frames[0][index].Position.y, -.2f, .25f);
                }
            }
            // The flight mixes run after the hip rules, and `MixFlightJoint` replaces the hip
            // height again toward idle height.
            if (hoverPose is not null)
                MixFlightJoint(index, hoverMirror > 0f
                    ? HoverMix(hoverPose[index], mirroredLeaningPose[index], hoverMirror)
                    : hoverPose[index], hover, idleFrame[hips].Position.y, ref position, ref rotation);
            if (glide is not null) MixFlightJoint(index, glide[index], streamlined, idleFrame[hips].Position.y, ref position, ref rotation);
            // The final crossfade from the snapshot taken when the clip changed.
            bones[index].localPosition = Vector3.Lerp(blendFrom[index].Position, position, blendWeight);
            bones[index].localRotation = Quaternion.Slerp(blendFrom[index].Rotation, rotation, blendWeight);
        }
        // Post-loop passes change bones already written this frame, so they must follow the loop.
        if (barrage is not null && playingBarrage)
            ApplyBarrageBodyPose(barrage, blendWeight);
        if (layeredIdle)
        {
            // The arm guide is split by the mirror weight: at 0 it goes entirely to the left arm,
            // at 1 entirely to the right.
            var floatingArm = FlightPoseMath.SprintArmGuide(hover, streamlined) * blendWeight;
            GuideSprintArm("L", -1f, streamlined, floatingArm * (1f - hoverMirror));
            GuideSprintArm("R", 1f, streamlined, floatingArm * hoverMirror);
        }
        if (hoverMirror > 0f) StabilizeWalkingRig(1f, false);
        var rotationOffset = Quaternion.identity;
        var rotationSpeed = 10f;
        var grasp = machines?.Select(m => m.state).OfType<CrushingGrasp>().FirstOrDefault();
        var meteor = machines?.Select(m => m.state).OfType<MeteorStrike>().FirstOrDefault();
        var meteorAim = machines?.Select(m => m.state).OfType<MeteorLaunchAim>().FirstOrDefault();
        var release = machines?.Select(m => m.state).OfType<GraspRelease>().FirstOrDefault();
        ApplyCarryCombatPose(release, meteor);
        if (dash?.UseFlightChargePose == true)
            ApplyFlightUtilityCharge(dash.Charge);
        // The turn pose runs only in layered-idle flight, not while braking and not during a dash.
        ApplyFlightTurnPose(dt, layeredIdle && flight && flight.IsFlying && !flight.IsBraking && dash is null, blendWeight);
        // Only the first matching branch sets the body offset; the dash launch and slide-landing
        // adjustments after the chain can still override it.
        var meleeActive = machines is not null && machines.Any(m => m.state is ViltrumiteMelee);
        // Only one branch of this chain applies, and it replaces the identity default and speed
        // 10.
        if (blitz is not null && !blitz.WindingUp)
        {
            // The up axis switches to forward when the direction is within about 18° of vertical
            // (|y| ≥ .95), because LookRotation is degenerate when the look and up directions are
            // parallel.
            var direction = currentModel.InverseTransformDirection(blitz.TravelDirection);
            if (direction.sqrMagnitude > .001f)
                rotationOffset = Quaternion.LookRotation(direction,
                    Mathf.Abs(direction.y) < .95f ? Vector3.up : Vector3.forward);
            rotationSpeed = 38f;
        }
        else if (headbutt is not null)
        {
            var leadIn = currentModel.InverseTransformDirection(headbutt.LungeDirection.normalized);
            var axis = Mathf.Abs(leadIn.y) < .95f ? Vector3.up : Vector3.forward;
            // Faces the lunge and then pitches 80° about x, scaled in by the dive weight.
            var diveTurn = Quaternion.LookRotation(leadIn, axis) * Quaternion.Euler(80f, 0f, 0f);
            rotationOffset = Quaternion.Slerp(Quaternion.identity, diveTurn, headbuttWeight);
            rotationSpeed = 16f;
        }
        else if (meteorAim is not null && meteorAim.GroundedEntry)
        {
            // A grounded meteor aim tilts back by up to 18° as its launch weight rises.
            rotationOffset = Quaternion.Euler(-18f * MeteorTiming.LaunchWeight(meteorAim.PoseAge), 0f, 0f);
            rotationSpeed = 12f;
        }
        else if (meteor is not null && meteor.IsAirborne)
        {
            // The extra 90° about x points the body's long axis along the dive. A follow speed of
            // 5 makes it turn slowly.
            var meteorDirection = currentModel.InverseTransformDirection(meteor.DiveDirection);
            rotationOffset = Quaternion.LookRotation(meteorDirection,
                Mathf.Abs(meteorDirection.y) < .95f ? Vector3.up : Vector3.forward)
                * Quaternion.Euler(90f, 0f, 0f);
            rotationSpeed = 5f;
        }
        else if (grasp is not null && grasp.PresentationPhase == CrushingGrasp.GraspPhase.Diving)
        {
            var direction = currentModel.InverseTransformDirection(grasp.DiveDirection);
            // The dot with up equals the local y; this branch keeps the default speed of 10.
            var axis = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) < .95f ? Vector3.up : Vector3.forward;
            rotationOffset = Quaternion.LookRotation(direction, axis) * Quaternion.Euler(90f, 0f, 0f);
        }
        else if (headbuttCharge is not null && clip.Name == "GTG_Blue_passive2_end")
        {
            // When grounded and not flying, the aim becomes zero and the pitch zero, so the model
            // stays upright.
            var aimDirection = body.characterMotor && body.characterMotor.isGrounded && (!flight || !flight.IsFlying)
                ? Vector3.zero : (flight ? flight.AimDirection : body.inputBank.aimDirection).normalized;
            rotationOffset = Quaternion.Euler(body.characterMotor && body.characterMotor.isGrounded
                && (!flight || !flight.IsFlying) ? 0f : FlightPoseMath.AimPitch(aimDirection.y), 0f, 0f);
            rotationSpeed = 12f;
        }
        else if ((flight && flight.IsFlying && (!combatClip || meleeActive)))
        {
            var aimDirection = (flight ? flight.AimDirection : body.inputBank.aimDirection).normalized;
            var pitch = FlightPoseMath.AimPitch(aimDirection.y);
            var local = currentModel.InverseTransformDirection(flight.Velocity);
            // The Max(1, …) guards the divisions against a zero cruise. With cruise 20, local z
            // 10, x -5 and follow 14, pitch gains +7° and roll is +3.5°.
            var cruise = Mathf.Max(1f, flight.Settings.Cruise);
            // Braking removes the velocity tilt; melee reduces it to 4°.
            var turnFollow = flight.IsBraking ? 0f : meleeActive ? 4f : 14f;
            rotationOffset = Quaternion.Euler(Mathf.Clamp(
                pitch + Mathf.Clamp(local.z / cruise, -1f, 1f) * turnFollow, -90f, 90f),
                0f, -Mathf.Clamp(local.x / cruise, -1f, 1f) * turnFollow);
            if (flight.IsBraking)
                rotationSpeed = 8f;
            // Layered idle uses the streamlined weight. Otherwise the aimed glide is all or nothing,
            // on only while the streamlined clip plays with real velocity.
            var glideAim = layeredIdle ? streamlined : (!flight.IsBraking
                && clip.Name == "ROI_FlightStreamlined"
                && flight.Velocity.sqrMagnitude > .01f) ? 1f : 0f;
            // The aimed glide points the model's long axis along the aim. Its roll axis is
            // perpendicular to both the aim and the facing's horizontal right.
            if (glideAim > 0f && flight.AimDirection.sqrMagnitude > .001f)
            {
                var aim = currentModel.InverseTransformDirection(aimDirection);
                var facingDirection = body.characterDirection.forward;
                var horizontalRight = Vector3.Cross(Vector3.up, facingDirection).normalized;
                var horizontalRoll = Vector3.Cross(aimDirection, horizontalRight);
                // Falls back to up when the aim is parallel to the horizontal right and the cross
                // product vanishes.
                var roll = currentModel.InverseTransformDirection(
                    horizontalRoll.sqrMagnitude > .001f ? horizontalRoll.normalized : Vector3.up);
                var aimedGlide = Quaternion.LookRotation(aim, roll) * Quaternion.Euler(90f, 0f, 0f);
                if (!combatClip)
                {
                    // Banks about the aim axis, then pitch-banks about the aim's horizontal right.
                    // The pitch-bank is skipped when the aim is nearly vertical (cross squared ≤
                    // .01).
                    aimedGlide = Quaternion.AngleAxis(-flight.BankAngle, aim) * aimedGlide;
                    var steeredRight = Vector3.Cross(Vector3.up, aimDirection);
                    if (steeredRight.sqrMagnitude > .01f)
                        aimedGlide = Quaternion.AngleAxis(-flight.PitchBankAngle,
                            currentModel.InverseTransformDirection(steeredRight.normalized)) * aimedGlide;
                }
                // The glide weight blends both the orientation and the follow speed toward 15.
                rotationOffset = Quaternion.Slerp(rotationOffset, aimedGlide, glideAim);
                rotationSpeed = Mathf.Lerp(rotationSpeed, 15f, glideAim);
            }
        }
        else if (body && body.healthComponent.alive && body.characterMotor && body.characterMotor.isGrounded
            && (!combatClip || meleeActive || grasp is not null && body.GetBuffCount(HumanAdrenaline.GraspPhase) == 1)
            && (machines is null || !machines.Any(m => m.state is EntityStates.StunState or EntityStates.FrozenState)))
        {
            // Lean into the local free-look move direction: forward lean
            // while moving straight at any camera angle; bank into sideways
            // movement. The lean blends in from idle as movement builds.
            var move = currentModel.InverseTransformDirection(
                (flight ? flight.MoveDirection : body.inputBank.moveVector) * body.moveSpeed);
            // Flattened so vertical movement never adds lean.
            move = Vector3.ProjectOnPlane(move, Vector3.up);
            // The maximum lean in degrees scales with move speed over `moveSpeed`. Walking at full
            // speed without hover gives 14°, half speed 7°. Hover movement ranges from 10 to 14°
            // with sprint, times `HoverBlend`.
            var maxLean = (groundedHoverMovement.Value
                ? Mathf.Lerp(10f, 14f, groundHoverSprint) * groundWalk.HoverBlend
                : 14f) * Mathf.Clamp01(move.magnitude / Mathf.Max(1f, body.moveSpeed));
            // Rotating about up × move tilts the model's top toward the direction of movement.
            rotationOffset = move.sqrMagnitude > .001f
                ? Quaternion.AngleAxis(maxLean, Vector3.Cross(Vector3.up, move.normalized))
                : Quaternion.identity;
            rotationSpeed = 12f;
        }
        // A dash launch overrides whatever the chain chose but keeps its follow speed.
        var launch = machines?.Select(m => m.state).OfType<SupersonicDashLaunch>().FirstOrDefault();
        if (launch is not null && launch.TravelDirection.sqrMagnitude > .001f)
        {
            var direction = currentModel.InverseTransformDirection(launch.TravelDirection.normalized);
            var axis = Mathf.Abs(direction.y) < .95f ? Vector3.up : Vector3.forward;
            rotationOffset = Quaternion.LookRotation(direction, axis) * Quaternion.Euler(90f, 0f, 0f);
        }
        // A slide landing blends from facing the landing heading, at slide weight 0, to the
        // chain's offset, at 1.
        if (fallLanding.Pose == FallPose.Slide && landingHeading.sqrMagnitude > .1f)
            rotationOffset = Quaternion.Slerp(Quaternion.LookRotation(
                currentModel.InverseTransformDirection(landingHeading), Vector3.up),
                rotationOffset, fallLanding.SlideMoveWeight);
        rotationOffset = FlightLookPose.Resolve(flight, pivot.parent, rotationOffset, false, headbutt is null);
        // Exponential smoothing independent of frame rate: at speed 10 and dt 1/60, each frame
        // covers about 15% of the remaining angle.
        pivot.localRotation = Quaternion.Slerp(pivot.localRotation, rotationOffset,
            1f - Mathf.Exp(-dt * rotationSpeed));
        // Setting the local position to c - R·c keeps the scaled idle hip point c fixed, so the
        // pivot turns about the hips rather than the model origin.
        var centeredHips = idleFrame[hips].Position * pivot.localScale.x;
        pivot.localPosition = centeredHips - pivot.localRotation * centeredHips;
        // The stomp plants Foot.L on the world floor below it.
        if (body && clip.Name == "ROI_Stomp"
            && boneMap.TryGetValue("Foot.L", out var stompFoot))
        {
            // Casts down 2 units from .75 above the foot against world geometry. It shifts the
            // pivot so the foot sits .08 × scale above the hit, clamped to ±.6. It runs after the
            // pivot is set so the foot position is final.
            var origin = stompFoot.position + Vector3.up * .75f;
            var distance = 2f;
            if (Physics.Raycast(origin, Vector3.down, out var stompHit, distance, LayerIndex.world.mask))
                pivot.position += Vector3.up * Mathf.Clamp(
                    stompHit.point.y + .08f * visualScale.Value - stompFoot.position.y, -.6f, .6f);
        }
    }

    /// <summary>
    /// The hips lerp only their height toward `hipHeight`, keeping x and z. Other non-root bones
    /// lerp position, roots keep their pinned position, and every bone slerps rotation.
    /// </summary>
    private void MixFlightJoint(int index, PrivateModelAsset.Pose pose, float weight,
        float hipHeight, ref Vector3 position, ref Quaternion rotation)
    {
        if (index == hips) position.y = Mathf.Lerp(position.y, hipHeight, weight);
        else if (asset.Parents[index] >= 0) position = Vector3.Lerp(position, pose.Position, weight);
        rotation = Quaternion.Slerp(rotation, pose.Rotation, weight);
    }

    private void GuideSprintArm(string side, float sign, float streamlined, float weight)
    {
        // Does nothing when the weight is zero or any of the four arm bones is missing.
        if (weight <= 0f || !boneMap.TryGetValue("UpperArm." + side, out var shoulder)
            || !boneMap.TryGetValue("Armature_" + (side == "L" ? "l" : "r") + "_Arm_ElbowSHJnt", out var elbow)
            || !boneMap.TryGetValue("Forearm." + side, out var forearm)
            || !boneMap.TryGetValue("Hand." + side, out var hand)) return;
        // At streamlined 1 the arc is 0 and the arm points straight along the pivot's up axis. At
        // 0 the 155° angle gives (.12·sign, -.906, .423): mostly down and a little forward.
        var pumpArc = (1f - streamlined);
        var angle = 155f * pumpArc * Mathf.Deg2Rad;
        var brace = 55f * pumpArc * Mathf.Deg2Rad;
        var target = pivot.TransformDirection(new Vector3(
            sign * .12f * pumpArc,
            Mathf.Cos(angle),
            Mathf.Sin(angle)));
        var hangingWrist = pivot.TransformDirection(new Vector3(
            -sign * .05f * pumpArc,
            Mathf.Cos(brace),
            Mathf.Sin(brace)));
        // Rotates the shoulder in world space so that shoulder→elbow aligns with the target,
        // scaled by weight. The forearm is swung afterward so it uses the moved elbow and hand.
        var upper = Quaternion.FromToRotation(elbow.position - shoulder.position, target);
        shoulder.rotation = Quaternion.Slerp(Quaternion.identity, upper, weight) * shoulder.rotation;
        SwingForearm(elbow, forearm, hand, hangingWrist, weight);
        StabilizeWalkingRig(1f, false);
    }

    private static void SwingForearm(Transform elbow, Transform forearm, Transform hand,
        Vector3 direction, float weight)
    {
        // Finds the weighted rotation that turns elbow→hand toward `direction`, then rotates the
        // forearm's position about the elbow and turns both joints' rotations by it.
        var lower = Quaternion.Slerp(Quaternion.identity,
            Quaternion.FromToRotation(hand.position - elbow.position, direction), weight);
        var pivot = elbow.position;
        forearm.SetPositionAndRotation(pivot + lower * (forearm.position - pivot), lower * forearm.rotation);
        elbow.rotation = lower * elbow.rotation;
    }
}
