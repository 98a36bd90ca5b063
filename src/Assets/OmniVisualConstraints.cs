using UnityEngine;

namespace RiskOfInvincible.Assets;

public static class OmniVisualConstraints
{
    /// <summary>
    /// How deep point lies inside the capsule of radius around from-to (0 outside or for non-finite input);
    /// a point inside is moved out to the surface, straight away from the axis (rearward, -z, when on it).
    /// </summary>
    public static float SegmentDistance(Vector3 from, Vector3 to, float radius, ref Vector3 point)
    {
        if (!Finite(from) || !Finite(to) || !Finite(point) || !(radius > 0f) || float.IsInfinity(radius)) return 0f;
        Vector3 segment = to - from;
        float length = segment.sqrMagnitude;
        Vector3 nearest = from + segment * (length > 1e-8f ? Mathf.Clamp01(Vector3.Dot(point - from, segment) / length) : 0f);
        Vector3 away = point - nearest;
        float distance = away.magnitude, depth = radius - distance;
        if (depth <= 0f) return 0f;
        point = nearest + (distance > 1e-6f ? away / distance : Vector3.back) * radius;
        return depth;
    }

    static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);
}
