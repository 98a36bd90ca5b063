/*
 * Loads a binary walk pack of six looping 64-sample pose cycles and blends them per joint into a
 * caller's pose array. Load picks the Captain or Henry file and checks the header, dimensions,
 * joint names, stride distances and every pose. It falls back to the Henry pack when a Captain
 * pack is missing or invalid. The public Sample interpolates cycles 0 to 4 by sprint and direction
 * weights, then mixes the result with cycle 5 by moving. CycleDistance combines the stored stride
 * distances with the same weights.
 */
using System;
using System.IO;
using System.Text;
using RiskOfInvincible.Core;
using UnityEngine;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;

namespace RiskOfInvincible.Survivors.Invincible {
    internal sealed class HenryWalkAsset {
        /// <summary>
        /// Indexed [cycle][sample][joint]; Load fills all six cycles before returning, so sampling
        /// needs a loaded instance.
        /// </summary>
        private readonly Pose[][][] cycles = new Pose[6][][];
        internal readonly float[] Distances = new float[6];
        internal string[] Names;

        internal static HenryWalkAsset Load(string directory, string donor = "Henry") {
            // Any donor other than "Captain" reads the Henry file.
            string path = Path.Combine(directory, donor == "Captain" ? "mark_captain_walk.rwl" : "mark_henry_walk.rwl");
            if (!AssetFiles.Exists(path)) {
                if (donor == "Captain") {
                    Debug.LogWarning("Captain walk pack unavailable; retaining Henry trial.");
                    // The retry uses the default donor, so recursion is at most one level deep.
                    return Load(directory);
                }
                return null;
            }
            try {
                using var reader = new BinaryReader(AssetFiles.OpenRead(path));
                if (new string(reader.ReadChars(4)) != "RWL1") throw new InvalidDataException("Henry walk header.");
                int joints = reader.ReadInt32(), cycles = reader.ReadInt32(), samples = reader.ReadInt32();
                // Only six cycles of 64 samples are accepted, matching the fixed arrays and the
                // hard-coded 64 in Sample.
                if (joints < 15 || joints > 128 || cycles != 6 || samples != 64) throw new InvalidDataException("Henry walk dimensions.");
                var result = new HenryWalkAsset { Names = new string[joints] };
                for (int i = 0; i < joints; i++) {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 160) throw new InvalidDataException("Henry joint name.");
                    result.Names[i] = Encoding.UTF8.GetString(reader.ReadBytes(length));
                }
                for (int c = 0; c < cycles; c++) {
                    result.Distances[c] = reader.ReadSingle();
                    // Rejects NaN, infinity and strides outside 0.15 to 8.
                    if (!Finite(result.Distances[c]) || result.Distances[c] < .15f || result.Distances[c] > 8f)
                        throw new InvalidDataException("Henry stride distance.");
                    result.cycles[c] = new Pose[samples][];
                    for (int s = 0; s < samples; s++) {
                        var row = result.cycles[c][s] = new Pose[joints];
                        for (int j = 0; j < joints; j++) {
                            var p = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            var q = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            // Squared length must lie between 0.9 and 1.1, so near-unit
                            // quaternions pass and are normalized below.
                            if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z) || !Finite(q.x) || !Finite(q.y) || !Finite(q.z) || !Finite(q.w) || Quaternion.Dot(q, q) < .9f || Quaternion.Dot(q, q) > 1.1f) throw new InvalidDataException("Henry nonfinite pose.");
                            row[j] = new Pose { Position = p, Rotation = q.normalized };
                        }
                    }
                }
                // Extra bytes after the last pose make the whole pack invalid.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Henry trailing data.");
                Debug.Log("ROI_MARK_GROUND_WALK_READY donor=" + donor + " directions=4 standing=True sprint=hover");
                return result;
            } catch (Exception exception) {
                // Last-known-good fallback: a bad Captain pack never evicts Henry's archived trial.
                Debug.LogWarning(donor + " locomotion unavailable; retaining Mark's previous movement. " + exception.Message);
                // Any failure, including reading past the end, retries Henry for a Captain pack; a
                // failed Henry pack returns null, which callers must handle.
                return donor == "Captain" ? Load(directory) : null;
            }
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private Pose Sample(int cycle, float phase, int bone) {
            // Phase 1.25 wraps to 0.25, so f = 16, a = 16, b = 17, weight 0; phase 0.99 gives a =
            // 63 and b = 0, looping back to the first sample.
            float f = Mathf.Repeat(phase, 1) * 64; int a = (int)f, b = (a + 1) % 64;
            var x = cycles[cycle][a][bone]; var y = cycles[cycle][b][bone];
            return new Pose { Position = Vector3.Lerp(x.Position, y.Position, f - a), Rotation = Quaternion.Slerp(x.Rotation, y.Rotation, f - a) };
        }

        private static Pose Mix(Pose a, Pose b, float t) => new Pose {
            Position = Vector3.Lerp(a.Position, b.Position, t), Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t) };

        /// <summary>
        /// Sprint moves the forward term between cycle 0 and cycle 4; the direction weights are
        /// used as given and are not normalized here.
        /// </summary>
        internal float CycleDistance(Vector4 directions, float sprint) =>
            Mathf.Lerp(Distances[0], Distances[4], sprint) * directions.x + Distances[1] * directions.y + Distances[2] * directions.z + Distances[3] * directions.w;

        internal void Sample(float phase, float idlePhase, Vector4 directions, float sprint, float moving, Pose[] output) {
            for (int j = 0; j < Names.Length; j++) {
                // Output must hold at least Names.Length poses.
                var walk = Mix(Sample(0, phase, j), Sample(4, phase, j), sprint);
                float total = directions.x;
                for (int i = 1; i < 4; i++) {
                    float value = directions[i];
                    // Running weighted average: each positive weight mixes in its cycle at value /
                    // (total + value). For x = 0.5 and y = 0.5, cycle 1 gets 0.5 / 1.0. With x =
                    // 0, the first positive weight replaces the forward pose entirely. The 0.001
                    // floor guards a zero divisor.
                    if (value > 0) { walk = Mix(walk, Sample(i, phase, j), value / Mathf.Max(.001f, total + value)); total += value; }
                }
                // moving = 0 gives cycle 5 at idlePhase; moving = 1 gives the walk blend.
                output[j] = Mix(Sample(5, idlePhase, j), walk, moving);
            }
        }
    }
}
