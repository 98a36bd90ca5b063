using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Shared geometry of melee and grab: hurtbox contacts, aim targets and line of sight.</summary>
public static class GrabContactGeometry
{
    /// <summary>Inside this distance a target counts as touching, whatever the aim.</summary>
    const float TouchDistance = 2.5f;
    /// <summary>The cone along the aim in which a target is picked (cos 60°).</summary>
    const float AimCone = 0.5f;

    public static bool Valid(HurtBox hurtBox, HealthComponent health) =>
        hurtBox && health && hurtBox.healthComponent == health && health.alive && hurtBox.gameObject.activeInHierarchy &&
        hurtBox.collider && hurtBox.collider.enabled;

    public static Vector3 Surface(Collider collider, Vector3 point) => collider ? collider.ClosestPoint(point) : point;

    /// <summary>True when no world geometry blocks the line; colliders of <paramref name="ignore"/> do not count.</summary>
    public static bool ClearPath(Vector3 from, Vector3 to, CharacterBody ignore)
    {
        Vector3 line = to - from;
        float length = line.magnitude;
        if (length < 1e-4f) return true;
        Vector3 direction = line / length;
        for (int i = 0; i < 8 && Physics.Raycast(from, direction, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore); i++)
        {
            if (!Owns(ignore, hit.transform)) return false;
            // The ray restarts just past the ignored collider.
            float step = hit.distance + 0.01f;
            from += direction * step;
            length -= step;
            if (length <= 0f) return true;
        }
        return true;
    }

    /// <summary>
    /// The hurtbox surface point of <paramref name="body"/> nearest <paramref name="origin"/>. Strict (the server's check of
    /// a client report) accepts only hurtboxes that pass <see cref="Valid"/>; otherwise any hurtbox collider of the body counts.
    /// </summary>
    public static bool TryClosest(CharacterBody body, Vector3 origin, out HurtBox hurtBox, out Vector3 point, bool strict = false)
    {
        hurtBox = null;
        point = default;
        HealthComponent health = body ? body.healthComponent : null;
        if (!health) return false;
        float best = float.PositiveInfinity;
        foreach (HurtBox candidate in HurtBoxes(body))
        {
            if (!candidate || candidate.healthComponent != health || !candidate.collider || (strict && !Valid(candidate, health))) continue;
            Vector3 surface = Surface(candidate.collider, origin);
            float distance = (surface - origin).sqrMagnitude;
            if (distance >= best) continue;
            best = distance;
            hurtBox = candidate;
            point = surface;
        }
        return hurtBox;
    }

    /// <summary>The enemy along the attacker's aim within reach, with its hurtbox and contact point.</summary>
    public static CharacterBody AimTarget(CharacterBody attacker, float reach, out HurtBox hurtBox, out Vector3 contact)
    {
        CharacterBody target = Select(attacker, reach, true);
        hurtBox = null;
        contact = default;
        if (target && !TryClosest(target, attacker.corePosition, out hurtBox, out contact, true)) target = null;
        return target;
    }

    /// <summary>The body the melee would select now: the best-aligned enemy within range.</summary>
    public static CharacterBody Target(CharacterBody attacker, float range) => Select(attacker, range, true);

    public static bool Targetable(CharacterBody attacker, CharacterBody candidate, float range, ref Vector3 contact) =>
        Candidate(attacker, candidate, range, true, out contact, out _);

    /// <summary>The enemy with the lowest score: its surface distance, plus the range for each unit of misalignment with the aim.</summary>
    internal static CharacterBody Select(CharacterBody attacker, float range, bool fromAim)
    {
        CharacterBody best = null;
        float bestScore = float.PositiveInfinity;
        if (!attacker) return null;
        foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
        {
            if (!Candidate(attacker, candidate, range, fromAim, out _, out float score) || score >= bestScore) continue;
            best = candidate;
            bestScore = score;
        }
        return best;
    }

    static bool Candidate(CharacterBody attacker, CharacterBody candidate, float range, bool fromAim, out Vector3 contact, out float score)
    {
        score = 0f;
        contact = default;
        if (!attacker || !MeleeCombat.AimEnemy(attacker, candidate)) return false;
        Vector3 origin = attacker.corePosition;
        if (!TryClosest(candidate, origin, out _, out contact, true)) return false;
        Vector3 offset = contact - origin;
        float distance = offset.magnitude;
        if (distance > range) return false;
        float alignment = 1f;
        if (fromAim && distance > TouchDistance)
        {
            Vector3 aim = attacker.inputBank ? attacker.inputBank.aimDirection : attacker.transform.forward;
            alignment = Vector3.Dot(offset / distance, aim.normalized);
            if (alignment < AimCone) return false;
        }
        if (!ClearPath(origin, contact, candidate)) return false;
        score = distance + (1f - alignment) * range;
        return true;
    }

    internal static bool Owns(CharacterBody body, Transform part)
    {
        if (!body) return false;
        for (; part; part = part.parent) if (part == body.transform) return true;
        return false;
    }

    static IEnumerable<HurtBox> HurtBoxes(CharacterBody body)
    {
        HurtBoxGroup group = body.hurtBoxGroup;
        return group && group.hurtBoxes.Length > 0 ? group.hurtBoxes : body.GetComponentsInChildren<HurtBox>();
    }
}
