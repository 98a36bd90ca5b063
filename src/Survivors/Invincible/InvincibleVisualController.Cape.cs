/*
 * Shapes a character's cape each frame and keeps it from cutting through the body. PrepareCapeRig
 * runs once: it collects every bone whose name contains "cape" as a CapeJoint, caches torso,
 * shoulder and leg bones, then calls FitCapeShoulders. FitCapeShoulders either goes straight to
 * PrepareCapeContacts or first pulls cape shoulder vertices onto nearby body vertices.
 * PrepareCapeContacts caches rest vertices, weights, contact groups and back samples. Each frame
 * ApplyCapeWind poses the cape bones from the rest pose, then calls ApplyCapeContacts, which skins
 * contact vertices on the CPU and writes pushed-out positions into the shared mesh.
 * SplitOmniBloodUVs is a separate static mesh rewrite.
 */
using System;
using System.Collections.Generic;
using RiskOfInvincible.Assets;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace RiskOfInvincible.Survivors.Invincible
{
    public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
    {
        /// <summary>
        /// Asks BloodAtlasLayout.Split for a new vertex list. Each output vertex i copies input
        /// vertex Sources[i] and takes layout.U[i] as its u while keeping the source v. Every
        /// per-vertex array is then gathered through Sources. Vertices are assigned before
        /// triangles so the new indices meet an array that already has its final size.
        /// </summary>
        static void SplitOmniBloodUVs(Mesh mesh)
        {
            var vertices = mesh.vertices; var uv = mesh.uv; var normals = mesh.normals; var tangents = mesh.tangents; var weights = mesh.boneWeights;
            var layout = BloodAtlasLayout.Split(Array.ConvertAll(vertices, v => v.x), Array.ConvertAll(uv, v => v.x), mesh.triangles);
            var sources = layout.Sources; var splitUV = new Vector2[sources.Length];
            for (int i = 0; i < sources.Length; i++) splitUV[i] = new Vector2(layout.U[i], uv[sources[i]].y);
            mesh.vertices = Array.ConvertAll(sources, i => vertices[i]); mesh.uv = splitUV;
            // Normals and tangents are remapped only when their count matches the vertex count,
            // because a mesh without them returns shorter arrays; bone weights are always
            // gathered.
            if (normals.Length == vertices.Length) mesh.normals = Array.ConvertAll(sources, i => normals[i]);
            if (tangents.Length == vertices.Length) mesh.tangents = Array.ConvertAll(sources, i => tangents[i]);
            mesh.boneWeights = Array.ConvertAll(sources, i => weights[i]);
            mesh.triangles = layout.Triangles;
        }

        /// <summary>
        /// Caches everything ApplyCapeContacts needs: rest and working vertex copies, weights, bind
        /// poses, contact groups, back samples and limb bones. originalWeights supplies the cape
        /// influence, while the mesh arrays supply the positions and weights that are skinned
        /// later.
        /// </summary>
        void PrepareCapeContacts(Mesh mesh, bool[] capeBones, BoneWeight[] originalWeights)
        {
            // The working array is a clone so rest positions stay untouched; every frame writes
            // rest plus push into the working copy.
            capeContactRest = mesh.vertices; capeContactWorking = (Vector3[])capeContactRest.Clone();
            capeContactWeights = mesh.boneWeights; capeContactBind = mesh.bindposes;
            // Per-bone and per-vertex matrix buffers are allocated once here and refilled each
            // frame.
            capeContactBones = new Matrix4x4[bones.Length]; capeContactSkin = new Matrix4x4[capeContactRest.Length];
            var groups = new List<CapeContactGroup>(); var uv = mesh.uv;
            // nativeCape gates back sampling, back weights and shoulder-blade detection; without
            // that bone, only the drape rule below can form groups.
            nativeCape = boneMap.ContainsKey("VS_neck_02");
            // Maps a 0.025-unit x/y grid cell to the vertex with the smallest z in that cell,
            // giving one back-surface sample per cell.
            var backSamples = new Dictionary<Vector2Int, int>();
            for (int i = 0; i < originalWeights.Length; i++)
            {
                var w = originalWeights[i];
                // Sum of the weights on cape bones, e.g. 0.7 on a cape bone and 0.3 on a body bone
                // gives 0.7.
                float influence = (capeBones[w.boneIndex0] ? w.weight0 : 0f) + (capeBones[w.boneIndex1] ? w.weight1 : 0f)
                    + (capeBones[w.boneIndex2] ? w.weight2 : 0f) + (capeBones[w.boneIndex3] ? w.weight3 : 0f);
                var rest = capeContactRest[i];
                // UV u is wrapped into [0,1), so a u of 1.8 counts as 0.8 and passes the u > 2/3
                // test.
                bool shoulderBlade = nativeCape && Mathf.Repeat(uv[i].x, 1f) > 2f / 3f && uv[i].y < 0.5f;
                // Only body vertices (cape influence under 0.05) that are not shoulder blades, lie
                // between y 1.22 and 1.59, sit behind z -0.035 and stay within 0.36 of the centre
                // become back samples.
                if (nativeCape && !shoulderBlade && influence < 0.05f && rest.y > 1.22f && rest.y < 1.59f
                    && rest.z < -0.035f && Mathf.Abs(rest.x) < 0.36f)
                {
                    // Example: rest x 0.06 and y 1.31 give cell (2, 52).
                    var key = new Vector2Int(Mathf.FloorToInt(rest.x / 0.025f), Mathf.FloorToInt(rest.y / 0.025f));
                    if (!backSamples.TryGetValue(key, out int previousSample) || rest.z < capeContactRest[previousSample].z)
                        backSamples[key] = i;
                }
                // Zero unless nativeCape holds and the vertex is a shoulder blade or mostly cape;
                // otherwise a product of two height bands and a depth band.
                float backWeight = nativeCape && (shoulderBlade || influence >= 0.5f)
                    ? InvincibleCapeMotion.Band(rest.y, 1.24f, 1.39f) * (1f - InvincibleCapeMotion.Band(rest.y, 1.47f, 1.575f)) * InvincibleCapeMotion.Band(-rest.z, 0.085f, 0.145f) : 0f;
                float groundShoulderWeight = shoulderBlade ? CapeContactMath.GroundShoulderWeight(CapePoint(rest)) : 0f;
                // Vertices with no drape, back or ground-shoulder role are left out of every group
                // and are never pushed.
                if (influence < 0.5f && backWeight <= 0f && groundShoulderWeight <= 0f) continue;
                CapeContactGroup group = null;
                // Linear search merges a vertex into the first group whose rest lies within 0.012
                // (the square root of 0.000144), so duplicated vertices at one position, such as
                // UV seams, are pushed as one.
                foreach (var existing in groups)
                {
                    var difference = existing.Rest - capeContactRest[i];
                    if (difference.sqrMagnitude < 0.000144f) { group = existing; break; }
                }
                if (group == null) { group = new CapeContactGroup { Rest = capeContactRest[i] }; groups.Add(group); }
                group.Vertices.Add(i);
                // Group properties take the maximum over members, and Drape is set if any member
                // is at least half cape.
                group.Back = Mathf.Max(group.Back, backWeight);
                group.GroundShoulder = Mathf.Max(group.GroundShoulder, groundShoulderWeight);
                group.Drape |= influence >= 0.5f;
            }
            // Dictionary value order is unspecified, but back samples are only ever reduced with
            // Max, so their order does not matter.
            capeBackSamples = new int[backSamples.Count];
            backSamples.Values.CopyTo(capeBackSamples, 0);
            capeBackPose = new Vector3[capeBackSamples.Length];
            capeContacts = groups.ToArray();
            // Blend state is reset so a freshly prepared mesh starts undeformed and at full arm
            // contact.
            capeArmContactWeight = 1f; capeContactsDeformed = false;
            capeUpperLeft = capeUpperRight = capeGroundShoulderBlend = 0f;
            // ApplyCapeContacts reads these by index: 0 to 2 are the left upper arm, elbow and
            // hand, and 3 to 5 are the right ones; capeFeet uses the same left-then-right layout.
            capeArms = new[] { boneMap["UpperArm.L"], boneMap["Armature_l_Arm_ElbowSHJnt"], boneMap["Hand.L"],
                boneMap["UpperArm.R"], boneMap["Armature_r_Arm_ElbowSHJnt"], boneMap["Hand.R"] };
            capeFeet = new[] { boneMap["Shin.L"], boneMap["Foot.L"], boneMap["Armature_l_Leg_ToeSHJnt"],
                boneMap["Shin.R"], boneMap["Foot.R"], boneMap["Armature_r_Leg_ToeSHJnt"] };
            // Bone4 makes the renderer blend all four weights, matching the four-weight blend in
            // CapeSkinMatrix, so CPU-computed pushes line up with GPU skinning.
            skin.quality = SkinQuality.Bone4;
            // Hints that the vertex buffer is rewritten often.
            mesh.MarkDynamic();
        }
        /// <summary>
        /// Linear-blend skinning matrix: each column is the weighted sum of the four bone matrices'
        /// columns, e.g. weights 0.75 and 0.25 give three quarters of one bone's matrix plus a
        /// quarter of the other's. capeContactBones must already be filled for this frame.
        /// </summary>
        Matrix4x4 CapeSkinMatrix(BoneWeight w)
        {
            var matrix = new Matrix4x4();
            for (int column = 0; column < 4; column++)
                matrix.SetColumn(column, capeContactBones[w.boneIndex0].GetColumn(column) * w.weight0
                    + capeContactBones[w.boneIndex1].GetColumn(column) * w.weight1
                    + capeContactBones[w.boneIndex2].GetColumn(column) * w.weight2
                    + capeContactBones[w.boneIndex3].GetColumn(column) * w.weight3);
            return matrix;
        }
        /// <summary>
        /// Converts to System.Numerics, the vector type CapeContactMath takes.
        /// </summary>
        static System.Numerics.Vector3 CapePoint(Vector3 v) => new(v.x, v.y, v.z);

        /// <summary>
        /// standing is the smoothed standing drape from ApplyCapeWind (0 to 1). Computes a push per
        /// contact group and per shoulder panel, then writes displaced bind-space vertices.
        /// </summary>
        void ApplyCapeContacts(float standing)
        {
            if (capeContacts.Length == 0) return;
            bool preservingArms = combatClip && (loop || !Finished);
            // Frame-rate-independent easing: at 60 fps, 1 - exp(-12/60) is about 0.18 of the
            // remaining gap per frame. During a looping or unfinished combat clip, arm contact
            // fades toward 0.
            capeArmContactWeight = Mathf.Lerp(capeArmContactWeight, preservingArms ? 0f : 1f,
                1f - Mathf.Exp(-12f * Time.deltaTime));
            // Nonzero only when grounded, not flying, in no fall pose and not holding a combat
            // clip; it then follows the hover or walking weight.
            float grounded = body && body.characterMotor && body.characterMotor.isGrounded
                && (!flight || !flight.IsFlying) && fallLanding.Pose == FallPose.None
                && !preservingArms ? Mathf.Max(groundWalk.HoverBlend, groundWalk.MovingWeight) : 0f;
            capeGroundShoulderBlend = Mathf.Lerp(capeGroundShoulderBlend, grounded,
                1f - Mathf.Exp(-20f * Time.deltaTime));
            var localSpace = pivot.worldToLocalMatrix;
            // Bind pose, then bone world matrix, then pivot inverse: this maps mesh bind space
            // into pivot-local space, so every skinned point and limb position below shares one
            // frame.
            for (int i = 0; i < bones.Length; i++) capeContactBones[i] = localSpace * bones[i].localToWorldMatrix * capeContactBind[i];
            // Skinned current positions of the back samples, used by BackPush.
            for (int i = 0; i < capeBackSamples.Length; i++)
            {
                int source = capeBackSamples[i];
                capeBackPose[i] = CapeSkinMatrix(capeContactWeights[source]).MultiplyPoint3x4(capeContactRest[source]);
            }
            var leftUpperArm = localSpace.MultiplyPoint3x4(capeArms[0].position);
            var leftElbow = localSpace.MultiplyPoint3x4(capeArms[1].position);
            var leftWrist = localSpace.MultiplyPoint3x4(capeArms[2].position);
            var rightUpperArm = localSpace.MultiplyPoint3x4(capeArms[3].position);
            var rightElbow = localSpace.MultiplyPoint3x4(capeArms[4].position);
            var rightWrist = localSpace.MultiplyPoint3x4(capeArms[5].position);
            var leftShinTop = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[0].position));
            var leftShinBottom = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[1].position));
            var leftToe = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[2].position));
            var rightShinTop = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[3].position));
            var rightShinBottom = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[4].position));
            var rightToe = CapePoint(localSpace.MultiplyPoint3x4(capeFeet[5].position));
            // Largest shoulder lift seen on each side; centre groups (x of 0) feed both sides.
            float leftUpper = 0f, rightUpper = 0f;
            foreach (var group in capeContacts)
            {
                // The centre is the mean skinned position of the group's members, but its z is
                // replaced by the largest member z.
                var center = Vector3.zero; float posteriorSurface = float.NegativeInfinity;
                foreach (var idx in group.Vertices)
                {
                    var matrix = CapeSkinMatrix(capeContactWeights[idx]); capeContactSkin[idx] = matrix;
                    var point = matrix.MultiplyPoint3x4(capeContactRest[idx]); center += point; posteriorSurface = Mathf.Max(posteriorSurface, point.z);
                }
                center /= group.Vertices.Count; center.z = posteriorSurface;
                float armLift = 0f;
                float groundShoulder = group.GroundShoulder * capeGroundShoulderBlend;
                float backOffset = Mathf.Max(group.Back, groundShoulder);
                // Arm contact applies only to drape or active ground-shoulder groups above y 0.8,
                // more than 0.1 from the centre line, while arm contact has not faded out.
                if ((group.Drape || groundShoulder > 0.001f) && group.Rest.y > 0.8f && Mathf.Abs(group.Rest.x) > 0.1f
                    && capeArmContactWeight > 0.001f)
                {
                    // Upper-arm segments use radius 0.085 and forearms 0.065. center is passed by
                    // reference, so anything a test writes into it carries into later tests and
                    // into contactPoint.
                    float shoulderReach = Mathf.Max(Mathf.Max(OmniVisualConstraints.SegmentDistance(leftUpperArm, leftElbow, 0.085f, ref center), OmniVisualConstraints.SegmentDistance(leftElbow, leftWrist, 0.065f, ref center)),
                        Mathf.Max(OmniVisualConstraints.SegmentDistance(rightUpperArm, rightElbow, 0.085f, ref center), OmniVisualConstraints.SegmentDistance(rightElbow, rightWrist, 0.065f, ref center)));
                    // Lateral fade: |x| of 0.14 gives InverseLerp 0.5, and SmoothStep keeps it at
                    // 0.5; |x| of 0.1 or less gives 0.
                    armLift = shoulderReach * capeArmContactWeight
                        * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.1f, 0.18f, Mathf.Abs(group.Rest.x)));
                }
                var contactPoint = CapePoint(center);
                float footPush = 0f;
                // Only drape groups below y 1.25 meet the feet. Shin pushes are added only while
                // standing, scaled by standing.
                if (group.Drape && group.Rest.y < 1.25f)
                {
                    footPush = Mathf.Max(CapeContactMath.FootPush(contactPoint, leftShinBottom, leftToe, standing),
                        CapeContactMath.FootPush(contactPoint, rightShinBottom, rightToe, standing));
                    if (standing > 0.001f) footPush = Mathf.Max(footPush, standing * Mathf.Max(
                        CapeContactMath.ShinPush(contactPoint, leftShinTop, leftShinBottom),
                        CapeContactMath.ShinPush(contactPoint, rightShinTop, rightShinBottom)));
                }
                float backPush = 0f;
                // Each group is tested against every back sample, so cost grows with groups times
                // samples.
                if (backOffset > 0.001f)
                    foreach (var backPoint in capeBackPose) backPush = Mathf.Max(backPush, CapeContactMath.BackPush(CapePoint(center), CapePoint(backPoint), standing));
                // heightRange splits arm lift: the fraction inside the 1.15–1.35 band drives the
                // shared shoulder panel, and the rest drives the group's own offset.
                float heightRange = nativeCape ? InvincibleCapeMotion.Band(group.Rest.y, 1.15f, 1.35f) : 0f;
                // Back weight gates the panel lift, saturating at 0.5: a backOffset of 0.25 gives
                // half the lift.
                float shoulderLift = Mathf.Max(backPush, armLift * heightRange) * Mathf.Clamp01(backOffset * 2f);
                if (group.Rest.x <= 0f) leftUpper = Mathf.Max(leftUpper, shoulderLift);
                if (group.Rest.x >= 0f) rightUpper = Mathf.Max(rightUpper, shoulderLift);
                group.Required = Mathf.Max(group.Drape ? armLift * (1 - heightRange) : 0f, footPush);
            }
            // Example: standing 0.5 with the full ground blend gives 0.043 + 0.008 = 0.051.
            float panelLimit = Mathf.Lerp(0.062f, 0.024f, standing) + 0.008f * capeGroundShoulderBlend;
            // Panels rise at rate 28 and fall at rate 10, so they open quickly and settle slowly.
            capeUpperLeft = ApproachPanel(capeUpperLeft, Mathf.Min(leftUpper, panelLimit));
            capeUpperRight = ApproachPanel(capeUpperRight, Mathf.Min(rightUpper, panelLimit));
            // At 60 fps, restore is about 0.875, so an unrequired offset shrinks by about 12% per
            // frame.
            float restore = Mathf.Exp(-8f * Time.deltaTime); bool changed = false;
            foreach (var group in capeContacts)
            {
                // An offset jumps straight up to its requirement but decays down; tiny values snap
                // to 0 so changed can become false.
                group.Offset = Mathf.Max(group.Required, group.Offset * restore); if (group.Offset < 0.0001f) group.Offset = 0f;
                float groundShoulder = group.GroundShoulder * capeGroundShoulderBlend;
                float panelOffset = CapeContactMath.UpperPanelOffset(group.Rest.x, capeUpperLeft, capeUpperRight,
                    Mathf.Max(group.Back, groundShoulder));
                float offset = Mathf.Max(group.Offset, panelOffset);
                changed |= offset > 0.0001f;
                foreach (var idx in group.Vertices)
                {
                    var matrix = capeContactSkin[idx];
                    // The push is -offset along pivot-local z, converted into bind space through
                    // the inverse skin matrix so that after skinning the vertex moves that
                    // distance. Near-singular matrices get no push.
                    var localPush = Mathf.Abs(matrix.determinant) > 0.00001f
                        ? matrix.inverse.MultiplyVector(new Vector3(0f, 0f, -offset)) : Vector3.zero;
                    capeContactWorking[idx] = capeContactRest[idx] + localPush;
                }
            }
            // Uploading one frame after the last deformation writes the clean rest positions back;
            // after that, uploads stop.
            if (changed || capeContactsDeformed) skin.sharedMesh.SetVertices(capeContactWorking);
            capeContactsDeformed = changed;
        }

        /// <summary>
        /// Exponential approach that is faster when rising (28) than when falling (10).
        /// </summary>
        static float ApproachPanel(float current, float target) => Mathf.Lerp(current, target,
            1f - Mathf.Exp(-(target > current ? 28f : 10f) * Time.deltaTime));

        /// <summary>
        /// Without the VS_neck_02 bone, pulls the upper cape panel onto the shoulders before
        /// contacts are prepared. The edits are written into skin.sharedMesh.
        /// </summary>
        void FitCapeShoulders()
        {
            var mesh = skin.sharedMesh;
            var vertices = mesh.vertices;
            var contactRest = (Vector3[])vertices.Clone();
            var normals = mesh.normals;
            var weights = mesh.boneWeights;
            // Kept unmodified so PrepareCapeContacts and SupportWeights read the weights as they
            // were before fitting.
            var originalWeights = (BoneWeight[])mesh.boneWeights.Clone();
            // One flag per bone: true when its name contains "cape", ignoring case.
            var capeBones = Array.ConvertAll(asset.BoneNames, name =>
                name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0);
            float CapeWeight(BoneWeight w) =>
                (capeBones[w.boneIndex0] ? w.weight0 : 0) + (capeBones[w.boneIndex1] ? w.weight1 : 0)
                + (capeBones[w.boneIndex2] ? w.weight2 : 0) + (capeBones[w.boneIndex3] ? w.weight3 : 0);
            if (boneMap.ContainsKey("VS_neck_02"))
            {
                PrepareCapeContacts(mesh, capeBones, originalWeights);
                return;
            }
            // Support vertices are mostly-body vertices facing up (normal y above 0.15), higher
            // than 1.45, behind z -0.02, and between 0.1 and 0.38 from the centre line.
            var supports = new List<int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                if (CapeWeight(weights[i]) < 0.05f && normals[i].y > 0.15f && vertices[i].y > 1.45f
                    && vertices[i].z < -0.02f && Mathf.Abs(vertices[i].x) > 0.1f && Mathf.Abs(vertices[i].x) < 0.38f)
                    supports.Add(i);
            }

            int fitted = 0;
            for (int target = 0; target < vertices.Length; target++)
            {
                var point = vertices[target];
                // Only vertices at least half cape are fitted, so targets and supports never
                // overlap.
                if (CapeWeight(weights[target]) < 0.5f) continue;
                // Example: |x| of 0.15 with y above 1.55 gives 0.5 times 1, so a 0.5 panel.
                float panel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.2f, Mathf.Abs(point.x)))
                    * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.4f, 1.55f, point.y));
                if (panel <= 0f) continue;

                int nearest = -1; float nearestDistance = float.PositiveInfinity;
                foreach (var candidate in supports)
                {
                    // Supports on the opposite side or on the centre line are skipped.
                    if (point.x * vertices[candidate].x <= 0f) continue;
                    var delta = point - vertices[candidate];
                    // x differences count double, favouring supports directly beside the target.
                    float weightedDistance = delta.x * delta.x * 2f + delta.y * delta.y + delta.z * delta.z;
                    if (weightedDistance < nearestDistance) { nearestDistance = weightedDistance; nearest = candidate; }
                }
                // The limit is on the weighted squared distance, about 0.158 units.
                if (nearest < 0 || nearestDistance > 0.025f) continue;
                var supportPoint = vertices[nearest];
                // Raises the point to at most 0.024 above the support, by at most 0.065, scaled by
                // panel. Example: support y 1.5, point y 1.48 and panel 0.5 give a gap of 0.044
                // and a lift of 0.022.
                point.y += Mathf.Clamp(supportPoint.y + 0.024f - point.y, 0f, 0.065f) * panel;
                // Moves the point to at least 0.018 behind the support, by at most 0.045, scaled
                // by panel.
                point.z -= Mathf.Clamp(point.z - (supportPoint.z - 0.018f), 0f, 0.045f) * panel;
                vertices[target] = point;
                weights[target] = SupportWeights(originalWeights[target], originalWeights[nearest], panel);
                fitted++;
            }
            mesh.vertices = vertices; mesh.boneWeights = weights;
            PrepareCapeContacts(mesh, capeBones, originalWeights);
            Debug.Log("MARK_BONE_CAPE shoulder support vertices=" + fitted);
            // Sums each bone's share of source × (1 − blend) and support × blend, drops zero
            // amounts, sorts descending, keeps the top four and renormalizes them. Example: blend
            // 0.5, source A 1.0, support B 0.6 and C 0.4 give A 0.5, B 0.3, C 0.2.
            static BoneWeight SupportWeights(BoneWeight source, BoneWeight support, float blend)
            {
                var sums = new Dictionary<int, float>();
                Add(source.boneIndex0, source.weight0 * (1f - blend)); Add(source.boneIndex1, source.weight1 * (1f - blend));
                Add(source.boneIndex2, source.weight2 * (1f - blend)); Add(source.boneIndex3, source.weight3 * (1f - blend));
                Add(support.boneIndex0, support.weight0 * blend); Add(support.boneIndex1, support.weight1 * blend);
                Add(support.boneIndex2, support.weight2 * blend); Add(support.boneIndex3, support.weight3 * blend);
                var entries = new List<KeyValuePair<int, float>>(sums); entries.Sort((a, b) => b.Value.CompareTo(a.Value));
                void Add(int joint, float amount) { if (amount > 0f) { sums.TryGetValue(joint, out float old); sums[joint] = old + amount; } }
                var weight = new BoneWeight(); float total = 0f;
                for (int k = 0; k < Mathf.Min(4, entries.Count); k++) total += entries[k].Value;
                weight.boneIndex0 = entries[0].Key; weight.weight0 = entries[0].Value / total;
                if (entries.Count > 1) { weight.boneIndex1 = entries[1].Key; weight.weight1 = entries[1].Value / total; }
                if (entries.Count > 2) { weight.boneIndex2 = entries[2].Key; weight.weight2 = entries[2].Value / total; }
                if (entries.Count > 3) { weight.boneIndex3 = entries[3].Key; weight.weight3 = entries[3].Value / total; }
                return weight;
            }
        }

        void PrepareCapeRig()
        {
            // Clears motion state so a rebuilt rig does not inherit the previous cape's smoothing.
            capeMotion.Reset();
            capeFlow = Vector2.zero; capeLegSlope = 0f; capeRestDrape = capeStandingDrape = 0f;
            // Only skins 2 and 3 get cape joints. An empty array makes ApplyCapeWind return early,
            // and shoulder fitting and contacts are not prepared.
            if (skinIndex != 2 && skinIndex != 3) { capeJoints = Array.Empty<CapeJoint>(); return; }
            var joints = new List<CapeJoint>();
            for (int i = 0; i < bones.Length; i++)
            {
                string name = asset.BoneNames[i];
                if (name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Depth comes from the two characters seven from the end, e.g. "05" gives 5.
                // Shorter names keep 1, and a failed parse leaves 0, which the clamp raises to 1.
                int depth = 1; if (name.Length >= 7) int.TryParse(name.Substring(name.Length - 7, 2), out depth);
                int child = -1;
                // The child is the first later bone parented to this one that is also a cape bone;
                // -1 means this joint is never aimed.
                for (int j = i + 1; j < bones.Length; j++)
                    if (asset.Parents[j] == i && asset.BoneNames[j].IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0) { child = j; break; }
                joints.Add(new CapeJoint { Index = i, Child = child, Depth = Mathf.Clamp(depth, 1, 8),
                    Side = name.Contains("_l_") ? -1 : name.Contains("_r_") ? 1 : 0 });
            }
            capeJoints = joints.ToArray();
            capeChest = boneMap["Chest"]; capeHips = boneMap["Hips"];
            capeLeftShoulder = boneMap["Clavicle.L"]; capeRightShoulder = boneMap["Clavicle.R"];
            capeLegs = new[] { boneMap["Thigh.L"], boneMap["Shin.L"], boneMap["Foot.L"], boneMap["Thigh.R"],
                boneMap["Shin.R"], boneMap["Foot.R"] };
            // Runs last because it needs the bone map and the arrays gathered above.
            FitCapeShoulders();
        }
        void ApplyCapeWind()
        {
            if (capeJoints.Length == 0 || bones == null) return;
            bool flying = flight && flight.IsFlying;
            // Flight velocity while flying, otherwise the motor's velocity, otherwise zero.
            var velocity = flying ? flight.Velocity : body && body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            // Outside flight, 40 units per second counts as full flight weight.
            float flightWeight = flying ? flight.NormalizedSpeed : Mathf.Clamp01(velocity.magnitude / 40f);
            // Speed relative to the expected speed, with 7 as the fallback when there is no body.
            float travel = Mathf.Clamp01(velocity.magnitude / (flying ? Mathf.Max(1f, flight.Settings.Cruise * flight.MovementSpeedMultiplier)
                : body ? Mathf.Max(1f, body.moveSpeed) : 7f));
            var torsoAxis = (capeChest.position - capeHips.position).normalized;
            // Landing deliberately omits CharacterBody and is otherwise indistinguishable from menu preview.
            float entrance = !body && CurrentClip == "GTG_landing" && !Finished
                ? InvincibleCapeMotion.EntranceFlight(Vector3.Dot(torsoAxis, Vector3.up)) : 0f;
            // The entrance flight pose raises both weights, so the cape streams as in flight.
            flightWeight = Mathf.Max(flightWeight, entrance); travel = Mathf.Max(travel, entrance);
            bool flyingOrEntering = flying || entrance > 0f;
            // Step runs before ObserveTorso each frame, with the pivot's upward pitch.
            capeMotion.Step(flightWeight, travel, Vector3.Dot(pivot.forward, Vector3.up), flyingOrEntering, Time.deltaTime);
            var torsoTop = pivot.InverseTransformDirection(capeChest.position - capeHips.position).normalized;
            var shoulderLine = pivot.InverseTransformDirection(capeRightShoulder.position - capeLeftShoulder.position);
            capeMotion.ObserveTorso(Mathf.Atan2(shoulderLine.z, shoulderLine.x) * Mathf.Rad2Deg, torsoTop.z, torsoTop.x, Time.deltaTime);
            var localVelocity = currentModel.InverseTransformDirection(velocity);
            float expectedSpeed = flying ? Mathf.Max(1f, flight.Settings.Cruise * flight.MovementSpeedMultiplier) : body ? Mathf.Max(1f, body.moveSpeed) : 7f;
            // Local x/z velocity over the expected speed, limited to length 1 and eased at rate 6.
            capeFlow = Vector2.Lerp(capeFlow, Vector2.ClampMagnitude(new Vector2(localVelocity.x, localVelocity.z) / expectedSpeed, 1f), 1f - Mathf.Exp(-6f * Time.deltaTime));
            // Resetting to the rest pose first keeps the aiming and the *= wave rotations from
            // piling up across frames.
            foreach (var joint in capeJoints)
            {
                bones[joint.Index].localPosition = asset.Rest[joint.Index].Position; bones[joint.Index].localRotation = asset.Rest[joint.Index].Rotation;
            }
            float settle = flyingOrEntering ? InvincibleCapeMotion.Band(flightWeight, 0.45f, 0.88f) : 0f;
            float span = 1f - capeMotion.Streamline;
            float hang = capeMotion.Hang * (1f - settle);
            bool combatCloak = combatClip && (loop || !Finished);
            float restTarget = InvincibleCapeMotion.RestDrape(travel, combatCloak) * (1f - settle);
            capeRestDrape = Mathf.Lerp(capeRestDrape, restTarget, 1f - Mathf.Exp(-7f * Time.deltaTime));
            capeStandingDrape = Mathf.Lerp(capeStandingDrape, flyingOrEntering ? 0f : restTarget, 1f - Mathf.Exp(-9f * Time.deltaTime));
            // A drape of 0 keeps full motion; a full drape cuts sway and waves to 20%.
            float drapeScale = Mathf.Lerp(1f, 0.2f, capeStandingDrape);
            float geometricSlope = 0f;
            // Finds the lean each depth-2 root needs to clear thighs, shins and feet at least 0.18
            // below it. Example: root z -0.15, thigh z -0.05 and a drop of 0.5 give (-0.1 + 0.17)
            // / 0.5 = 0.14.
            foreach (var joint in capeJoints) if (joint.Depth == 2)
            {
                var root = pivot.InverseTransformPoint(bones[joint.Index].position);
                for (int i = 0; i < capeLegs.Length; i++)
                {
                    var leg = pivot.InverseTransformPoint(capeLegs[i].position);
                    float drop = root.y - leg.y;
                    if (drop < 0.18f) continue;
                    // The cape is a panel, not a tube. Clear its physical depth rather than its center.
                    float radius = i % 3 == 0 ? 0.145f : i % 3 == 1 ? 0.12f : 0.14f;
                    geometricSlope = Mathf.Max(geometricSlope, (root.z - leg.z + radius + 0.025f) / drop);
                }
            }
            geometricSlope = Mathf.Clamp(geometricSlope, 0, 0.65f);
            // Clamped to 0–0.65, rising at rate 18 and relaxing at rate 5, so clearance is gained
            // quickly.
            capeLegSlope = Mathf.Lerp(capeLegSlope, geometricSlope,
                1f - Mathf.Exp(-(geometricSlope > capeLegSlope ? 18 : 5) * Time.deltaTime));
            // The lean is the larger of the leg clearance (capped at 0.055 as rest drape grows)
            // and a base of 0.035 plus a forward-flow term, plus flare, sway and forward lean
            // scaled by span and drapeScale.
            float standingSlope = Mathf.Max(Mathf.Lerp(capeLegSlope, Mathf.Min(capeLegSlope, 0.055f), capeRestDrape),
                    0.035f + Mathf.Max(0f, capeFlow.y) * 0.035f * span)
                + Mathf.Max(0f, capeMotion.Flare + capeMotion.Sway * 0.015f
                    + Mathf.Max(0f, capeMotion.ForwardLean) * 0.18f * (1f - capeRestDrape)) * span * drapeScale;
            // Base direction is -pivot.up while flying, otherwise bent toward world down by rest
            // drape, then toward -torsoAxis by entrance; it is then tilted back and sideways.
            var capeDirection = Vector3.Slerp(flyingOrEntering ? -pivot.up : Vector3.Slerp(-pivot.up, Vector3.down, capeRestDrape), -torsoAxis, entrance)
                - pivot.forward * standingSlope - pivot.right * ((capeFlow.x * 0.08f + capeMotion.SideLean * 0.18f) * span);
            capeDirection = Vector3.Slerp(capeDirection.normalized, Vector3.down, hang);
            var direction = capeDirection.normalized;
            // Depth-2 roots are aimed with weight 0.8 to 1, then twisted about the direction by
            // sway degrees. Deeper joints are aimed only while childSpan is positive.
            foreach (var joint in capeJoints) if (joint.Depth == 2 && joint.Child >= 0)
            {
                AimCapeBranch(bones[joint.Index], bones[joint.Child], direction, 0.8f + 0.2f * Mathf.Max(capeMotion.Streamline, Mathf.Max(hang, capeRestDrape)));
                bones[joint.Index].rotation = Quaternion.AngleAxis(capeMotion.Sway * span * drapeScale, direction) * bones[joint.Index].rotation;
            }
            else if (joint.Depth > 2 && joint.Child >= 0)
            {
                float childSpan = Mathf.Max(capeMotion.Streamline, capeRestDrape * 0.75f + capeStandingDrape * 0.2f);
                if (childSpan > 0f) AimCapeBranch(bones[joint.Index], bones[joint.Child], direction, childSpan);
            }
            foreach (var joint in capeJoints) if (joint.Depth > 2)
            {
                // Example: depth 5 gives 0.5 squared = 0.25. Each depth level lags the phase by
                // 0.9 rad, and the sides are offset by 0.8 rad.
                float mask = Mathf.InverseLerp(2, 8, joint.Depth); mask *= mask;
                float phase = capeMotion.Phase - joint.Depth * 0.9f + joint.Side * 0.8f;
                float waveAmplitude = capeMotion.Amplitude * mask * drapeScale * (joint.Side == 0 ? 0.85f : 1.1f);
                bones[joint.Index].localRotation *= Quaternion.Euler(Mathf.Sin(phase) * waveAmplitude,
                    Mathf.Sin(phase * 0.7f + joint.Side) * waveAmplitude * 0.2f, Mathf.Sin(phase * 1.3f - joint.Side) * waveAmplitude * 0.22f);
            }
            // Runs after all bones are posed, because contacts read the current bone matrices.
            ApplyCapeContacts(capeStandingDrape);
        }
        /// <summary>
        /// Rotates root so the root-to-child vector turns toward direction by weight (1 aims it
        /// fully); it does nothing when the child sits on the root.
        /// </summary>
        static void AimCapeBranch(Transform root, Transform child, Vector3 direction, float weight)
        {
            var current = child.position - root.position;
            if (current.sqrMagnitude < 0.000001f) return;
            root.rotation = Quaternion.Slerp(root.rotation, Quaternion.FromToRotation(current, direction) * root.rotation, weight);
        }
        internal GameObject DeathCorpse { get; private set; }
    }
}
