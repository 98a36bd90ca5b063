using System;
using UnityEngine;

namespace RiskOfInvincible.Content;

public static class PrefabChecks
{
    /// <summary>
    /// Throws instead of returning null, so a source prefab that changed aborts the module's Load.
    /// </summary>
    public static T Require<T>(GameObject prefab) where T : Component
    {
        T found = prefab ? prefab.GetComponent<T>() : null;
        return found ? found : throw new InvalidOperationException((prefab ? prefab.name : "A missing prefab") + " has no " + typeof(T).Name + ".");
    }
}
