/*
 * Computes how far a cape point lies past the rear surface of a body volume along local Z, so it
 * can be pushed clear; each push fades over a margin beyond the volume's radius. Segment volumes
 * go through RearPush, with ArmPush adding a full 3D distance gate first, and FootPush blends an
 * arm-style test with a width-ignoring shin test by standing. BackPush handles a single support
 * point. The last two functions build blend weights from InvincibleCapeMotion.Band.
 */
using System;
using System.Numerics;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class CapeContactMath
    {
        private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);

        /// <summary>
        /// Pushes a point out along Z when it lies near the segment's rounded volume; the push fades
        /// from full at the radius to zero at the radius plus margin.
        /// </summary>
        internal static float ArmPush(Vector3 point, Vector3 from, Vector3 to, float radius, float margin)
        {
            if (!Finite(point) || !Finite(from) || !Finite(to) || !float.IsFinite(radius) ||
                !float.IsFinite(margin) || radius <= 0f || margin <= 0f) return 0f;
            Vector3 segment = to - from;
            float denominator = segment.LengthSquared();
            // Finds the nearest point on the segment; a near-zero-length segment uses its start
            // point.
            float t = denominator > 1e-8f ? Math.Clamp(Vector3.Dot(point - from, segment) / denominator, 0f, 1f) : 0f;
            Vector3 nearest = from + segment * t;
            // The 0.02 slack lets points at the fade's outer edge reach RearPush, which applies
            // the actual fade.
            float required = radius + margin + 0.02f;
            if (Vector3.DistanceSquared(point, nearest) > required * required) return 0f;
            return RearPush(point, from, to, radius, margin, false);
        }

        internal static float RearPush(Vector3 point, Vector3 from, Vector3 to,
            float radius, float margin, bool acrossWidth)
        {
            // Cape local space: X lateral, Y top-to-bottom, Z rear-to-front. The volume is projected
            // along Z; `acrossWidth` ignores the lateral axis.
            if (!Finite(point) || !Finite(from) || !Finite(to) || !float.IsFinite(radius) ||
                !float.IsFinite(margin) || radius <= 0f || margin <= 0f) return 0f;
            float fx = acrossWidth ? 0f : point.X - from.X, fy = point.Y - from.Y;
            float bx = acrossWidth ? 0f : to.X - from.X, by = to.Y - from.Y;
            float dz = to.Z - from.Z;
            float dd = bx * bx + by * by;
            float reach = radius + margin;
            float surface;
            float distance;
            // When the segment has no XY extent, the volume is a sphere seen along Z, and its
            // lowest Z at this XY offset is the minimum end Z minus the spherical cap depth.
            if (dd < 1e-8f)
            {
                float distanceSquared = fx * fx + fy * fy;
                if (distanceSquared >= reach * reach) return 0f;
                distance = MathF.Sqrt(distanceSquared);
                surface = Math.Min(from.Z, to.Z) - MathF.Sqrt(reach * reach - distanceSquared);
            }
            else
            {
                float projection = (fx * bx + fy * by) / dd;
                float parameter = Math.Clamp(projection, 0f, 1f);
                float dx = fx - bx * parameter, dy = fy - by * parameter;
                distance = MathF.Sqrt(dx * dx + dy * dy);
                if (distance >= reach) return 0f;
                // Squared perpendicular XY distance to the infinite line through the segment;
                // outer is how much reach is left beyond it.
                float closest = Math.Max(0f, fx * fx + fy * fy - projection * projection * dd);
                float outer = Math.Max(0f, reach * reach - closest);
                float vertical = MathF.Sqrt(outer), chord = MathF.Sqrt(dd);
                // low..high is the span of segment parameters whose XY slice still lies within
                // reach of the point.
                float low = Math.Max(0f, projection - vertical / chord), high = Math.Min(1f, projection + vertical / chord);
                if (low > high) return 0f;
                // The crossing Z changes along the axis itself, so the chord's point of tangency
                // approximates its infimum.
                float selected = Math.Clamp(projection - dz * vertical / (chord * MathF.Sqrt(dd + dz * dz)), low, high);
                surface = from.Z + dz * selected - MathF.Sqrt(Math.Max(0f, outer - dd * (selected - projection) * (selected - projection)));
            }
            // The weight is 1 inside radius and smoothsteps to 0 at radius plus margin. With
            // radius 0.14, margin 0.01 and distance 0.145, the smoothstep of 0.5 gives a weight of
            // 0.5.
            float distanceWeight = Math.Clamp((distance - radius) / margin, 0f, 1f);
            distanceWeight = 1f - distanceWeight * distanceWeight * (3f - 2f * distanceWeight);
            // Points behind the surface return 0, and the push is capped at 0.35.
            return Math.Clamp((point.Z - surface) * distanceWeight, 0f, 0.35f);
        }


        internal static float FootPush(Vector3 point, Vector3 from, Vector3 to, float standing)
        {
            // A standing value of 0 or less skips the arm test, leaving only the shin slab.
            float arms = standing > 0f ? ArmPush(point, from, to, 0.14f, 0.01f) : 0f;
            if (standing >= 1f) return arms;
            float shins = RearPush(point, from, to, 0.14f, 0.025f, true);
            // Linear blend between the two tests: standing 0.25 gives shins + 0.25×(arms − shins).
            return shins + (arms - shins) * standing;
        }

        /// <summary>
        /// The knee-to-ankle capsule keeps its lateral axis, unlike FootPush's width-ignoring shin
        /// test.
        /// </summary>
        internal static float ShinPush(Vector3 point, Vector3 knee, Vector3 ankle)
            => RearPush(point, knee, ankle, 0.103f, 0.025f, false);

        internal static float BackPush(Vector3 point, Vector3 support, float resting)
        {
            // Resting shrinks the outer radius from 0.074 to 0.038 at resting 1; points outside it
            // get no push.
            float xy = 0.074f - 0.036f * resting, xySquared = xy * xy, dx = point.X - support.X, dy = point.Y - support.Y;
            float radialSquared = dx * dx + dy * dy;
            if (radialSquared >= xySquared) return 0f;
            float inner = 0.043f - 0.023f * resting;
            float radial = 1f - InvincibleCapeMotion.Band(MathF.Sqrt(radialSquared), inner, xy);
            float depth = point.Z - support.Z + 0.014f - 0.010f * resting;
            // Resting also lowers the depth offset from 0.014 to 0.004 and the cap from 0.095 to
            // 0.020.
            return Math.Clamp(depth, 0f, 0.095f - 0.075f * resting) * radial;
        }

        /// <summary>Left/right signed profile: left for the cape's own left, right for its own right.</summary>
        internal static float UpperPanelOffset(float side, float left, float right, float weight)
        {
            // The left-to-right blend comes from Band over side −0.2..0.2 and interpolates
            // linearly between the two profiles, then scales by weight.
            float blend = InvincibleCapeMotion.Band(side, -0.2f, 0.2f);
            return (left + (right - left) * blend) * weight;
        }

        /// <summary>Weight near the grounded shoulders/back girth in cloak-local terms.</summary>
        internal static float GroundShoulderWeight(Vector3 rest)
        {
            // The result is the product of three factors (lateral distance, a height window and
            // rear depth), so it is zero whenever any one of them is zero.
            float lateral = InvincibleCapeMotion.Band(MathF.Abs(rest.X), 0.105f, 0.195f);
            float height = InvincibleCapeMotion.Band(rest.Y, 1.30f, 1.43f) *
                (1f - InvincibleCapeMotion.Band(rest.Y, 1.52f, 1.62f));
            float rear = InvincibleCapeMotion.Band(-rest.Z, 0.062f, 0.116f);
            return lateral * height * rear;
        }
    }
}
