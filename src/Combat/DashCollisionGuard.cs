using EntityStates;
using HarmonyLib;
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
    static Harmony hooks;

    public ICollisionBypass Blitz { get; set; }
    public EntityState Launch { get; set; }

    /// <summary>The motor's collider validation: false skips the collision with <paramref name="other"/>.</summary>
    public bool IsColliderValidForCollisions(Collider other)
    {
        CharacterBody body = other ? other.GetComponentInParent<CharacterBody>() : null;
        if (!body || body.gameObject == gameObject) return true;
        return Launch == null && (Blitz == null || !Blitz.CanPassBystander(body));
    }

    /// <summary>Joins every body's guard to the motor's collider validation, for all characters at once.</summary>
    internal static void Hook()
    {
        hooks = new Harmony("com.oatmeal.riskofinvincible.core.dashcollision");
        hooks.Patch(AccessTools.Method(typeof(CharacterMotor), nameof(CharacterMotor.IsColliderValidForCollisions)),
            postfix: new HarmonyMethod(typeof(DashCollisionGuard), nameof(Validate)));
    }

    internal static void Unhook()
    {
        hooks?.UnpatchSelf();
        hooks = null;
    }

    static void Validate(CharacterMotor __instance, Collider coll, ref bool __result)
    {
        if (__result && __instance.TryGetComponent(out DashCollisionGuard guard)) __result = guard.IsColliderValidForCollisions(coll);
    }
}
