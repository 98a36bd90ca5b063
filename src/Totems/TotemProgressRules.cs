using System.Collections.Generic;

namespace RiskOfInvincible.Totems;

public static class TotemProgressRules
{
    public const int MaxLevel = 50;
    const int SharedMasteryKills = 10000;
    static readonly Dictionary<string, int> targets = new();

    public static void RegisterMasteryTarget(string bodyName, int kills) => targets[bodyName] = kills;
    public static int DefaultMasteryKillsForBody(string bodyName) => targets.TryGetValue(bodyName, out int kills) ? kills : SharedMasteryKills;

    /// <summary>
    /// Level L needs masteryKills * (L/50)^2 kills, so each level costs more than the one before and
    /// a new total rescales the levels of the same saved kills. Integer math keeps the thresholds exact.
    /// </summary>
    public static int Level(ulong kills, int masteryKills)
    {
        if (kills == 0) return 0;
        if (kills >= (ulong)System.Math.Max(1, masteryKills)) return MaxLevel;
        int level = 0;
        while ((ulong)(level + 1) * (ulong)(level + 1) * (ulong)masteryKills <= kills * MaxLevel * MaxLevel) level++;
        return level;
    }
}
