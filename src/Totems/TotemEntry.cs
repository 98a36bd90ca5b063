using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Totems;

/// <summary>
/// One character's totem: card texts, progression per profile, and the buff that carries the active
/// level on the body. LevelBuff and Artwork are read lazily: neither exists when the entry registers.
/// </summary>
public abstract class TotemEntry
{
    public abstract string Name { get; }
    public abstract string CharacterName { get; }
    public abstract string BodyName { get; }
    public abstract string MasteryName { get; }
    public abstract string MasteryDescription { get; }
    public abstract ConfigEntry<int> MasteryKills { get; }
    public abstract Texture2D Artwork { get; }
    public abstract string SecondaryStyle { get; }
    public abstract BuffDef LevelBuff { get; }
    public abstract int EarnedLevel(UserProfile profile);
    public abstract int Level(UserProfile profile);
    public abstract ulong Kills(UserProfile profile);
    public abstract bool Equipped(UserProfile profile);
    public abstract void SetEquipped(UserProfile profile, bool value);
    public abstract string PrimaryBonus(int level);
    public abstract string SecondaryBonus(int level);
    public abstract string UpgradeText(int level);
    public virtual string PassiveNames(int level) => level >= TotemProgressRules.MaxLevel ? MasteryName : "";
}

/// <summary>
/// The entries by body name; registering a body name again replaces its entry.
/// </summary>
public static class TotemRegistry
{
    static readonly System.Collections.Generic.Dictionary<string, TotemEntry> entries = new();
    public static void Register(TotemEntry entry) => entries[entry.BodyName] = entry;
    public static void Unregister(string bodyName) => entries.Remove(bodyName);
    public static TotemEntry Find(string bodyName) => bodyName != null && entries.TryGetValue(bodyName, out TotemEntry entry) ? entry : null;
}
