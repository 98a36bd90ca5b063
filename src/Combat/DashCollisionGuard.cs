using EntityStates;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Asked, per bystander, whether a dash may pass through it.</summary>
public interface ICollisionBypass
{
    bool CanPassBystander(CharacterBody other);
}

/// <summary>
/// Lets a dashing body pass through characters: every character while <see cref="Launch"/> is set, and those the
/// <see cref="Blitz"/> allows. Owners set a field to themselves and clear it only while it still points at them.
/// </summary>
public class DashCollisionGuard : MonoBehaviour
{
    public ICollisionBypass Blitz { get; set; }
    public EntityState Launch { get; set; }

    /// <summary>The motor's collider validation: false skips the collision with <paramref name="other"/>.</summary>
    public bool IsColliderValidForCollisions(Collider other)
    {
        CharacterBody body = other ? other.GetComponentInParent<CharacterBody>() : null;
        if (!body || body.gameObject == gameObject) return true;
        return Launch == null && (Blitz == null || !Blitz.CanPassBystander(body));
    }
}
