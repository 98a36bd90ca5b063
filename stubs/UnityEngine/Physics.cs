// Stand-in for Unity's physics queries, RaycastHit and colliders: rays, sphere sweeps and overlaps tested against the colliders that exist.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(ray.origin, 0f, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(start, 0f, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);

        /// Enabled colliders on active objects whose layer is in the mask, triggers as the query asks.
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal counts triggers here in every case. Unity does that only while
            // Physics.queriesHitTriggers keeps its default of true, and this stub has no such
            // setting.
            bool triggers = query != QueryTriggerInteraction.Ignore;
            Collider.all.RemoveAll(c => c.wasDestroyed);
            return Collider.all.FindAll(c => c.enabled && c.gameObject.activeInHierarchy &&
                (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        /// Sweeps a sphere (radius 0: a ray) and keeps the nearest hit.
        internal static bool Sweep(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (!Sweep(c, origin, origin, radius, direction, maxDistance, out RaycastHit hit)) continue;
                hitInfo = hit;
                maxDistance = hit.distance;
                found = true;
            }
            return found;
        }

        /// Sweeps a capsule (segment a–b, radius; a sphere when a == b) at one collider by sphere tracing on its exact
        /// distance; as in Unity, a collider that the start already overlaps is not hit.
        internal static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero || MinDistance(c, a, b, out _) <= radius) return false;
            float t = 0f;
            // Tracing stops after 500 steps. A ray grazing a surface at a shallow angle can
            // therefore end without a hit where Unity's exact test reports one.
            for (int i = 0; i < 500 && t <= maxDistance; i++)
            {
                float d = MinDistance(c, a + dir * t, b + dir * t, out float at) - radius;
                if (d < 1e-4f)
                {
                    c.Distance(a + (b - a) * at + dir * t, out Vector3 surface, out Vector3 normal);
                    hitInfo = new RaycastHit { point = surface, normal = normal, distance = t, collider = c };
                    return true;
                }
                t += d;
            }
            return false;
        }

        /// Colliders within radius of the segment a–b: the signed distance of a convex shape is convex along the
        /// segment, so a golden-section search finds its minimum.
        internal static Collider[] Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction query) =>
            Candidates(layerMask, query).FindAll(c => MinDistance(c, a, b, out _) <= radius).ToArray();

        /// The least distance and where along the segment (0 at a, 1 at b) it lies.
        static float MinDistance(Collider c, Vector3 a, Vector3 b, out float at)
        {
            float D(float t) => c.Distance(a + (b - a) * t, out _, out _);
            at = 0f;
            if ((b - a).sqrMagnitude < 1e-12f) return D(0f);
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = hi - (hi - lo) * g, m2 = lo + (hi - lo) * g;
                if (D(m1) < D(m2)) hi = m2; else lo = m1;
            }
            float least = D(at);
            foreach (float t in new[] { (lo + hi) * 0.5f, 1f })
                if (D(t) < least) { least = D(t); at = t; }
            return least;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// This always gives the collider's own transform. Unity gives the attached Rigidbody's
        /// transform when the hit collider has one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        protected Collider() => all.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// World-space axis-aligned box around the collider.
        public abstract Bounds bounds { get; }

        /// The position itself when inside, else the nearest point on the surface.
        public Vector3 ClosestPoint(Vector3 position) => Distance(position, out Vector3 surface, out _) <= 0f ? position : surface;

        /// Signed distance from p to the shape (negative inside), the nearest surface point and the outward normal there.
        internal abstract float Distance(Vector3 p, out Vector3 surface, out Vector3 normal);

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        /// An oriented box with local center and size on transform t.
        internal static float BoxDistance(Transform t, Vector3 center, Vector3 size, Vector3 p, out Vector3 surface, out Vector3 normal)
        {
            Quaternion r = t.rotation;
            Vector3 s = t.lossyScale, c = t.TransformPoint(center);
            float[] h = { Math.Abs(size.x * s.x) * 0.5f, Math.Abs(size.y * s.y) * 0.5f, Math.Abs(size.z * s.z) * 0.5f };
            Vector3 lq = Quaternion.Inverse(r) * (p - c);
            float[] q = { lq.x, lq.y, lq.z }, k = new float[3];
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                k[i] = Math.Max(-h[i], Math.Min(h[i], q[i]));
                inside &= k[i] == q[i];
            }
            if (!inside)
            {
                Vector3 diff = new Vector3(q[0] - k[0], q[1] - k[1], q[2] - k[2]);
                float dist = diff.magnitude;
                surface = c + r * new Vector3(k[0], k[1], k[2]);
                normal = r * (diff / dist);
                return dist;
            }
            int axis = 0;
            for (int i = 1; i < 3; i++)
                if (h[i] - Math.Abs(q[i]) < h[axis] - Math.Abs(q[axis])) axis = i;
            float depth = h[axis] - Math.Abs(q[axis]), sign = q[axis] < 0f ? -1f : 1f;
            k[axis] = sign * h[axis];
            surface = c + r * new Vector3(k[0], k[1], k[2]);
            normal = r * new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return -depth;
        }

        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            Quaternion r = t.rotation;
            Vector3 h = Vector3.Scale(size, t.lossyScale) * 0.5f;
            Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            Vector3 e = Abs(r * Vector3.right) * Math.Abs(h.x) + Abs(r * Vector3.up) * Math.Abs(h.y) + Abs(r * Vector3.forward) * Math.Abs(h.z);
            return new Bounds(t.TransformPoint(center), e * 2f);
        }

        /// Distance to a ball around the nearest point of segment a–b (a sphere when a == b).
        internal static float SegmentDistance(Vector3 a, Vector3 b, float radius, Vector3 p, out Vector3 surface, out Vector3 normal)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude, u = len2 > 0f ? Math.Max(0f, Math.Min(1f, Vector3.Dot(p - a, ab) / len2)) : 0f;
            Vector3 axis = a + ab * u, v = p - axis;
            float d = v.magnitude;
            normal = d > 1e-7f ? v / d : Vector3.up;
            surface = axis + normal * radius;
            return d - radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => BoxBounds(transform, center, size);
        internal override float Distance(Vector3 p, out Vector3 surface, out Vector3 normal) => BoxDistance(transform, center, size, p, out surface, out normal);
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// This collider has no center offset, unlike Unity's SphereCollider, so the sphere always
        /// sits on its transform's position.
        /// </summary>
        public float radius { get; set; } = 0.5f;

        float WorldRadius() { Vector3 s = transform.lossyScale; return radius * MaxAbs(s.x, MaxAbs(s.y, s.z)); }

        public override Bounds bounds => new Bounds(transform.position, Vector3.one * (2f * WorldRadius()));

        internal override float Distance(Vector3 p, out Vector3 surface, out Vector3 normal)
        {
            Vector3 c = transform.position;
            return SegmentDistance(c, c, WorldRadius(), p, out surface, out normal);
        }
    }

    /// Upright: along the local Y axis, centred on its transform.
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// World segment ends and radius: height scales with the Y axis, radius with the larger of X and Z.
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            r = radius * MaxAbs(s.x, s.z);
            float half = Math.Max(height * Math.Abs(s.y) * 0.5f - r, 0f);
            Vector3 c = t.position, w = t.rotation * Vector3.up * half;
            a = c - w;
            b = c + w;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override float Distance(Vector3 p, out Vector3 surface, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return SegmentDistance(a, b, r, p, out surface, out normal);
        }
    }

    /// Without a mesh (none is set here) it hits nothing.
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        public override Bounds bounds => default;

        internal override float Distance(Vector3 p, out Vector3 surface, out Vector3 normal)
        {
            surface = normal = Vector3.zero;
            return float.PositiveInfinity;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
    }
}
