/*
 * Each frame, on a player-controlled body with effective authority, asks the body's
 * IMeleeTargetPresentation for candidates and a selected target and draws a ring under each one.
 * Rings are kept per target and reused from frame to frame; rings whose target is gone or no
 * longer listed are destroyed, and OnDestroy removes the rest.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>On the locally controlled body: a ring under each melee target, in the presentation's colours.</summary>
public class MeleeTargetIndicator : MonoBehaviour
{
    const int Segments = 32;
    readonly List<CharacterBody> candidates = new();
    readonly Dictionary<CharacterBody, LineRenderer> rings = new();
    readonly List<CharacterBody> gone = new();

    void LateUpdate()
    {
        // When the presentation is missing or the body is not the local player, the list stays
        // empty and every ring is removed below.
        candidates.Clear();
        CharacterBody body = GetComponent<CharacterBody>();
        CharacterBody selected = null;
        IMeleeTargetPresentation presentation = GetComponent<IMeleeTargetPresentation>();
        if (presentation != null && body && body.isPlayerControlled && body.hasEffectiveAuthority)
            presentation.CollectMeleeTargets(candidates, out selected);
        // The selected target gets a ring even if the presentation left it out of the list.
        if (selected && !candidates.Contains(selected)) candidates.Add(selected);
        foreach (CharacterBody target in candidates)
        {
            if (!target) continue;
            // A ring destroyed elsewhere compares as null and is rebuilt.
            if (!rings.TryGetValue(target, out LineRenderer ring) || !ring) rings[target] = ring = Ring();
            ring.startColor = ring.endColor = target == selected ? presentation.SelectedColor : presentation.CandidateColor;
            Place(ring, target.footPosition + Vector3.up * 0.05f, target.radius + 0.35f);
        }
        gone.Clear();
        // Stale keys go into a separate list because removing from the dictionary while
        // enumerating it would throw.
        foreach (KeyValuePair<CharacterBody, LineRenderer> pair in rings)
            if (!pair.Key || !candidates.Contains(pair.Key)) gone.Add(pair.Key);
        foreach (CharacterBody target in gone)
        {
            if (rings[target]) Destroy(rings[target].gameObject);
            rings.Remove(target);
        }
    }

    void OnDestroy()
    {
        foreach (LineRenderer ring in rings.Values) if (ring) Destroy(ring.gameObject);
        rings.Clear();
    }

    static LineRenderer Ring()
    {
        LineRenderer ring = new GameObject("ROI_MeleeTargetRing").AddComponent<LineRenderer>();
        ring.sharedMaterial = CombatEffects.Material;
        ring.useWorldSpace = true;
        ring.loop = true;
        ring.positionCount = Segments;
        ring.widthMultiplier = 0.06f;
        return ring;
    }

    static void Place(LineRenderer ring, Vector3 center, float radius)
    {
        for (int i = 0; i < Segments; i++)
        {
            // With 32 segments each step is 2π/32, about 11.25°; loop joins the last point back to
            // the first.
            float angle = i * Mathf.PI * 2f / Segments;
            ring.SetPosition(i, center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
        }
    }
}
