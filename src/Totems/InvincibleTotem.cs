/*
 * Holds the per-profile state and display text for Invincible's totem. Initialize stores the
 * config file and binds the mastery kill target. Each profile's level comes from kills saved under
 * the body name, combined with that target. The equip preference gets its own config entry per
 * profile file name, created on first access and cached. Artwork is loaded lazily from a local
 * file. Shutdown releases the texture, the cache and the config reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using RiskOfInvincible.Core;
using UnityEngine;

namespace RiskOfInvincible.Totems
{
    internal static class InvincibleTotem
    {
        internal const string Name = "Signed Seance Dog Issue";
        internal const string BodyName = "ROI_InvincibleBody";
        internal static ConfigEntry<int> MasteryKills;
        private static ConfigFile config;
        private static readonly Dictionary<string, ConfigEntry<bool>> preferences = new Dictionary<string, ConfigEntry<bool>>();
        private static Texture2D artwork;
        private static bool artworkLoaded;

        internal static void Initialize(ConfigFile settings)
        {
            config = settings;
            // The 18000 target is registered before the bind, so DefaultMasteryKillsForBody can
            // return it as the default value.
            TotemProgressRules.RegisterMasteryTarget(BodyName, 18000);
            MasteryKills = config.Bind("Totem Progression", "InvincibleMasteryKills", TotemProgressRules.DefaultMasteryKillsForBody(BodyName),
                new ConfigDescription("Saved kills as Invincible required for level 50. Uses the shared increasing progression curve, scaled to this total; changing it preserves saved kills.", new AcceptableValueRange<int>(3000, 3000000)));
        }
        internal static int Level(RoR2.UserProfile profile) => TotemProgressRules.Level(Kills(profile), MasteryKills.Value);
        internal static ulong Kills(RoR2.UserProfile profile) => PersistentTotemProgress.Kills(profile, BodyName);

        private static ConfigEntry<bool> Preference(RoR2.UserProfile profile)
        {
            // With no profile or file name, there is no entry to use, and Equipped falls back to
            // true.
            if (profile == null || string.IsNullOrEmpty(profile.fileName)) return null;
            if (!preferences.TryGetValue(profile.fileName, out ConfigEntry<bool> value))
            {
                byte[] digest;
                using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(profile.fileName));
                // The config key uses the first 24 hex characters of the file name's SHA-256
                // digest rather than the file name itself. The same profile always maps to the
                // same key.
                string key = BitConverter.ToString(digest).Replace("-", "").Substring(0, 24);
                value = config.Bind("Totem Equipment", "Invincible_" + key, true, "Equip Mark's Totem after unlocking it. Stored separately for each local game profile.");
                preferences.Add(profile.fileName, value);
            }
            return value;
        }
        /// <summary>
        /// Defaults to equipped when the profile has no preference entry.
        /// </summary>
        internal static bool Equipped(RoR2.UserProfile profile) => Preference(profile)?.Value ?? true;
        /// <summary>
        /// For a profile without a file name, this write is silently dropped.
        /// </summary>
        internal static void SetEquipped(RoR2.UserProfile profile, bool value) { ConfigEntry<bool> preference = Preference(profile); if (preference != null) preference.Value = value; }

        internal static Texture2D Artwork
        {
            get
            {
                // The flag is set before the load attempt, so a missing or unreadable file is
                // tried only once. After that, the getter keeps returning null until Shutdown
                // resets the flag.
                if (artworkLoaded) return artwork;
                artworkLoaded = true;
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiskOfInvincible", "PrivateAssets", "GTGTotems", "signed_seance_dog_issue.png");
                if (!AssetFiles.Exists(path)) { UnityEngine.Debug.LogWarning("Invincible Totem artwork is unavailable: " + path); return null; }
                Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ROI_SignedSeanceDogIssue", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                // LoadImage replaces the 2x2 placeholder with the decoded image. On failure the
                // texture is destroyed, and artwork stays null.
                if (!ImageConversion.LoadImage(loaded, AssetFiles.ReadAllBytes(path))) { UnityEngine.Object.Destroy(loaded); return null; }
                artwork = loaded; return artwork;
            }
        }

        internal static string HealingText(int level) => InvincibleTotemRules.HealingPercent(level).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        internal static string DamageText(int level) => InvincibleTotemRules.DamagePercent(level).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        internal static string UpgradeText(int level)
        {
            // The damage line is fixed at +0.3% for every level above zero. The healing line
            // appears only when HealingPercent steps up at this level, for example at level 10
            // (+0.5%) or level 50 (+1%). The Going Steady line appears only at exactly
            // GoingSteadyLevel.
            if (level <= 0) return "No upgrades.";
            string text = "Damage Upgrade: <style=cIsDamage>+0.3% damage</style>";
            float heal = InvincibleTotemRules.HealingUpgradePercent(level); if (heal > 0f) text += "\nHealing Upgrade: <style=cIsHealing>+" + heal.ToString("0.#", CultureInfo.InvariantCulture) + "% max HP per kill</style>";
            if (level == InvincibleTotemRules.GoingSteadyLevel) text += "\n<style=cIsUtility>" + InvincibleTotemRules.GoingSteadyName + "</style>: " + InvincibleTotemRules.GoingSteadyDescription;
            return text;
        }

        internal static void Shutdown()
        {
            if (artwork) UnityEngine.Object.Destroy(artwork);
            artwork = null; artworkLoaded = false; preferences.Clear(); config = null;
        }
    }
}
