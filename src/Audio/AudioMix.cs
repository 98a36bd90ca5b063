using BepInEx.Configuration;

namespace RiskOfInvincible.Audio;

/// <summary>The switch and level of the mod's own sounds, from the character plug-in's config; off until bound.</summary>
public static class AudioMix
{
    static ConfigEntry<bool> enabled;
    static ConfigEntry<float> volume;

    public static bool IsEnabled => Volume > 0f;
    public static float Volume => enabled != null && enabled.Value ? volume.Value : 0f;

    public static void Bind(ConfigFile config)
    {
        enabled = config.Bind("Audio", "Enabled", true, "Play the mod's own sounds.");
        volume = config.Bind("Audio", "Volume", 1f, new ConfigDescription("Level of the mod's own sounds.", new AcceptableValueRange<float>(0f, 1f)));
    }
}
