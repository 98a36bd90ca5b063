using RoR2;
using RoR2.ContentManagement;

namespace RiskOfInvincible.Combat;

/// <summary>The framework's own combat content, added once, to the first character's content pack.</summary>
public static class CombatContent
{
    static bool added;

    public static void AddTo(ContentPack content)
    {
        if (added) return;
        added = true;
        content.effectDefs.Add(new[] { new EffectDef(CombatEffects.Impact) });
        content.buffDefs.Add(new[] { GrabState.PhaseBuff });
        content.entityStateTypes.Add(new[] { typeof(Flight.FlightState) });
    }
}
