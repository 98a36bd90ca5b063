using UnityEngine;

namespace RiskOfInvincible.Core;

public static class ComponentPolicies
{
    /// <summary>
    /// First live, enabled component implementing T. Callers compare the interface reference with
    /// null, which has no Unity null semantics, so destroyed components are skipped here.
    /// </summary>
    public static T Find<T>(GameObject gameObject) where T : class
    {
        if (!gameObject) return null;
        foreach (Component component in gameObject.GetComponents<Component>())
            if (component && component is T found && (component is not Behaviour behaviour || behaviour.enabled)) return found;
        return null;
    }
}
