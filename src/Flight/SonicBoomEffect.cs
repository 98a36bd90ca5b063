/*
 * Plays the boom sound when audio is enabled, then, outside batch mode, builds a short-lived ring
 * object facing the given direction. The shared material is created once, on first use. Each ring
 * object has a Ring component that redraws its looped 32-point line every frame and destroys the
 * object after 0.35 s.
 */
using RiskOfInvincible.Audio;
using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>
/// The burst of a full-charge launch, played locally on each peer: a ring square to the direction that
/// widens and fades, and the boom, heard in 3-D by everyone but the owner.
/// </summary>
public static class SonicBoomEffect
{
    internal static readonly PrivateOneShotAudio Sound = new("SonicBoom");
    static Material material;

    public static void Spawn(Vector3 position, Vector3 direction, bool localAuthority)
    {
        if (AudioMix.IsEnabled) Sound.Play(position, 1f, !localAuthority, false);
        if (Application.isBatchMode) return;
        if (!material) material = new Material(Shader.Find("Sprites/Default"));
        GameObject boom = new("ROI_SonicBoom");
        // LookRotation needs a non-zero vector, so a near-zero direction falls back to world
        // forward.
        boom.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction.sqrMagnitude > 1e-6f ? direction : Vector3.forward));
        LineRenderer line = boom.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Local space puts the circle in the object's XY plane, square to the facing direction.
        line.useWorldSpace = false;
        line.loop = true;
        line.positionCount = 32;
        boom.AddComponent<Ring>().line = line;
    }

    sealed class Ring : MonoBehaviour
    {
        const float Life = 0.35f;
        internal LineRenderer line;
        float age;

        void Update()
        {
            age += Time.deltaTime;
            // At age 0.175 s: t = 0.5, radius 3.25 m, width 0.225 and alpha 0.4.
            float t = Mathf.Clamp01(age / Life), radius = Mathf.Lerp(0.5f, 6f, t);
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * 2f * Mathf.PI / line.positionCount;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
            line.widthMultiplier = Mathf.Lerp(0.4f, 0.05f, t);
            line.startColor = line.endColor = new Color(1f, 1f, 1f, 0.8f * (1f - t));
            // Since t is clamped, the last frame draws at 6 m with zero alpha before the object
            // goes.
            if (age >= Life) Destroy(gameObject);
        }
    }
}
