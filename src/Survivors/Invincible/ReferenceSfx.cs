/*
 * Plays optional impact sounds from a Wwise bank and a manifest read from a configurable
 * directory. Bind creates the config entries and must run before anything reads enabled or volume.
 * Load then maps manifest categories to clip data and keeps the bank bytes, and EnsureBank loads
 * them into the sound engine once it is initialized, retrying at most once a second. Play picks a
 * random clip for a category, throttles it per category and by a cap of 16 live voices, and posts
 * it on a temporary object at the given position. Shutdown stops the voices and unloads the bank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using RoR2;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Core;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class ReferenceSfx
    {
        [Serializable] private sealed class Entry
        {
            public string category = "";
            public string[] files = Array.Empty<string>();
        }

        [Serializable] private sealed class Manifest
        {
            public Entry[] entries = Array.Empty<Entry>();
            public AudioClipData[] wwiseClips = Array.Empty<AudioClipData>();
            public string wwiseBank = "";
        }

        /// <summary>
        /// Maps each category name to the clips that matched it; emptied on a failed load, which
        /// makes Clip and Play return nothing.
        /// </summary>
        private static readonly Dictionary<string, AudioClipData[]> clips = new();
        /// <summary>
        /// Per category, the earliest unscaled time the next sound may start.
        /// </summary>
        private static readonly Dictionary<string, float> nextSound = new();
        /// <summary>
        /// Live voices counted for the 16-voice cap; entries whose objects were destroyed are
        /// pruned in Play.
        /// </summary>
        private static readonly List<AudioVoice> voices = new();
        /// <summary>
        /// Private console-variable fields of AudioManager, found by reflection; when one is null,
        /// the matching volume getter falls back.
        /// </summary>
        private static readonly FieldInfo Sfx = typeof(AudioManager).GetField(
            "cvVolumeSfx", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo Music = typeof(AudioManager).GetField(
            "cvVolumeMsx", BindingFlags.NonPublic | BindingFlags.Static);
        private static ConfigEntry<string> directory;
        private static ConfigEntry<float> volume;
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// gameVolume caches the SFX level between reads; nextVolumeRead and nextLoad are
        /// unscaled-time throttles for the SFX read and for bank retries.
        /// </summary>
        private static float gameVolume = 1f, nextVolumeRead, nextLoad;
        private static byte[] bankBytes;
        private static uint bankId;
        private static bool loaded;
        internal static bool IsEnabled => enabled != null && enabled.Value && volume.Value > 0f;
        internal static float MusicMixVolume {
            get {
                // A disabled, missing or unparsable music setting gives 0, unlike MixVolume, which
                // assumes full game volume; level 0.7 at music 40 gives 0.28.
                if (!enabled.Value || Music?.GetValue(null) is not RoR2.ConVar.BaseConVar value ||
                    !float.TryParse(value.GetString(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var percent))
                    return 0f;
                return volume.Value * Mathf.Clamp01(percent / 100f);
            }
        }

        internal static void Bind(ConfigFile config)
        {
            directory = config.Bind("Invincible Audio", "PrivateAudioDirectory",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RiskOfInvincible", "PrivateAudio", "InvincibleReference"),
                "Optional directory override for the bundled impact sound bank.");
            enabled = config.Bind("Invincible Audio", "Enabled", true,
                "Play bundled impact sound effects.");
            volume = config.Bind("Invincible Audio", "Volume", 0.7f,
                new ConfigDescription("Reference SFX level; also follows the game's Master and SFX volumes.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        internal static void Load()
        {
            try
            {
                var manifest = JsonUtility.FromJson<Manifest>(
                    AssetFiles.ReadAllText(Path.Combine(directory.Value, "manifest.json")));
                var wwiseClips = new Dictionary<string, AudioClipData>();
                // Dictionary.Add throws on a repeated file name, which lands in the catch and
                // leaves audio silent.
                foreach (var clip in manifest.wwiseClips)
                    wwiseClips.Add(clip.file, clip);
                foreach (var entry in manifest.entries)
                {
                    var loadedClips = new List<AudioClipData>();
                    // File names absent from wwiseClips are skipped. A category with no matches
                    // gets no entry, and a repeated category keeps its last nonempty list.
                    foreach (var file in entry.files)
                        if (wwiseClips.TryGetValue(file, out var clip))
                            loadedClips.Add(clip);
                    if (loadedClips.Count > 0)
                        clips[entry.category] = loadedClips.ToArray();
                }
                // A bank name that includes any directory part is rejected, so the bank is read
                // only from the configured directory itself.
                if (Path.GetFileName(manifest.wwiseBank) != manifest.wwiseBank)
                    throw new InvalidDataException("Invalid private bank filename.");
                bankBytes = AssetFiles.ReadAllBytes(Path.Combine(directory.Value, manifest.wwiseBank));
                Debug.Log($"INVINCIBLE_REFERENCE_AUDIO clips={wwiseClips.Count} categories={clips.Count} engine=Wwise");
                EnsureBank();
            }
            catch (Exception exception)
            {
                // Any failure while reading or parsing leaves no categories, so every later Clip
                // call returns null.
                Debug.LogWarning("Private reference audio unavailable; custom reference effects silent: " +
                    exception.Message);
                clips.Clear();
            }
        }

        private static bool EnsureBank()
        {
            if (loaded) return true;
            // Not ready yet: no bytes, the engine is not initialized, or less than a second has
            // passed since the last attempt.
            if (bankBytes == null || !AkSoundEngine.IsInitialized() || Time.unscaledTime < nextLoad) return false;
            // Set before the attempt, so a failed load is retried no sooner than one second later.
            nextLoad = Time.unscaledTime + 1f;
            // Pinning keeps the managed array at a fixed address during the native call; the
            // handle is freed in finally even if the call throws.
            var pinned = GCHandle.Alloc(bankBytes, GCHandleType.Pinned);
            try
            {
                var result = AkSoundEngine.LoadBankMemoryCopy(
                    pinned.AddrOfPinnedObject(), (uint)bankBytes.Length, out bankId);
                // A bank already present in the engine also counts as loaded.
                loaded = result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded;
                Debug.Log("INVINCIBLE_REFERENCE_BANK " + result);
            }
            finally { pinned.Free(); }
            return loaded;
        }

        internal static float MixVolume
        {
            get
            {
                // The SFX convar is reparsed at most every 0.25 s and counts as 100% when missing
                // or unparsable; level 0.7 with SFX at 50 gives 0.35.
                if (Time.unscaledTime >= nextVolumeRead)
                {
                    nextVolumeRead = Time.unscaledTime + 0.25f;
                    gameVolume = Sfx?.GetValue(null) is RoR2.ConVar.BaseConVar value &&
                        float.TryParse(value.GetString(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var percent)
                        ? Mathf.Clamp01(percent / 100f) : 1f;
                }
                return enabled.Value ? volume.Value * gameVolume : 0f;
            }
        }

        internal static AudioClipData Clip(string category)
        {
            // Random.Range with ints excludes the upper bound, so every clip in the category can
            // be chosen.
            return enabled.Value && clips.TryGetValue(category, out var categoryClips)
                ? categoryClips[UnityEngine.Random.Range(0, categoryClips.Length)] : null;
        }

        internal static AudioVoice Voice(GameObject owner, AudioClipData clip, float gain)
        {
            if (clip == null || !EnsureBank()) return null;
            // Wwise events are posted on the owner, which needs an AkGameObj; one is added only if
            // missing.
            if (!owner.GetComponent<AkGameObj>()) owner.AddComponent<AkGameObj>();
            var voice = owner.AddComponent<AudioVoice>();
            voice.Gain = gain;
            voice.PlayingId = AkSoundEngine.PostEvent(clip.eventId, owner);
            // A playing id of 0 means the post failed; the voice component is removed and null is
            // returned.
            if (voice.PlayingId == 0) { UnityEngine.Object.Destroy(voice); return null; }
            voice.ApplyVolume();
            return voice;
        }

        internal static bool Play(string category, Vector3 position, float gain = 1f)
        {
            var clip = Clip(category);
            if (clip == null || !EnsureBank()) return false;
            // Drop entries whose voices were destroyed before counting.
            voices.RemoveAll(source => !source);
            // && binds tighter than ||, so the sound is skipped when its category is still cooling
            // down or 16 voices are live; a skipped sound still returns true.
            if (nextSound.TryGetValue(category, out var after) &&
                Time.unscaledTime < after || voices.Count >= 16) return true;
            // Punch sounds may repeat after 0.04 s, all others after 0.12 s.
            nextSound[category] = Time.unscaledTime + (category == "punch" ? 0.04f : 0.12f);
            var owner = new GameObject("ROI_ReferenceSfx_" + category);
            owner.transform.position = position;
            var voice = Voice(owner, clip, gain);
            if (!voice) { UnityEngine.Object.Destroy(owner); return false; }
            voices.Add(voice);
            // The owner outlives the clip by 0.15 s, and destroying it removes the voice with it.
            UnityEngine.Object.Destroy(owner, clip.duration + 0.15f);
            return true;
        }

        internal static void Shutdown()
        {
            foreach (var voice in voices)
                if (voice) UnityEngine.Object.Destroy(voice.gameObject);
            voices.Clear();
            // Cleared so a later EnsureBank can load the bank again from the kept bytes.
            if (loaded) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
            loaded = false;
        }
    }
}
