using RoR2;
using RoR2.ContentManagement;

namespace RiskOfInvincible.Combat;

/// <summary>The framework's own combat content, added once, to the first character's content pack; the last
/// character's shutdown clears that, so a later start adds it again.</summary>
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

    internal static void Stop() => added = false;
}
