using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RiskOfInvincible.Core;
using UnityEngine;

namespace RiskOfInvincible.Audio;

/// <summary>
/// A named private sound. <AssetFiles.Root>/PrivateAudio/OneShots/manifest.json lists every one-shot as
/// { "wwiseClips": [AudioClipData, file = the sound's name], "wwiseBank": "<bank file in that folder>" }; the
/// shared bank is loaded while any sound that uses it is loaded. A missing sound stays silent.
/// </summary>
public sealed class PrivateOneShotAudio
{
    [Serializable] sealed class Manifest
    {
        public AudioClipData[] wwiseClips = Array.Empty<AudioClipData>();
        public string wwiseBank = "";
    }

    static readonly Dictionary<uint, int> bankUsers = new();
    readonly string name;
    readonly List<AudioVoice> voices = new();
    AudioClipData clip;
    byte[] bank;
    uint bankId;
    bool attempted, loaded;

    /// <summary>Only stores the name: it runs in static initialisers, before the sound engine is up.</summary>
    public PrivateOneShotAudio(string name) => this.name = name;

    public void Load()
    {
        if (attempted) return;
        attempted = true;
        string folder = Path.Combine(AssetFiles.Root, "PrivateAudio", "OneShots");
        try
        {
            var manifest = JsonUtility.FromJson<Manifest>(AssetFiles.ReadAllText(Path.Combine(folder, "manifest.json")));
            var found = Array.Find(manifest.wwiseClips, c => c.file == name) ?? throw new InvalidDataException("not in the manifest");
            if (manifest.wwiseBank == "" || Path.GetFileName(manifest.wwiseBank) != manifest.wwiseBank) throw new InvalidDataException("invalid bank file name");
            bank = AssetFiles.ReadAllBytes(Path.Combine(folder, manifest.wwiseBank));
            clip = found;
            EnsureBank();
        }
        catch (Exception error) { Debug.LogWarning("Private sound " + name + " unavailable: " + error.Message); }
    }

    /// <summary>Until the sound engine is up the bank waits, and the first Play after that loads it.</summary>
    bool EnsureBank()
    {
        if (loaded || bank == null || !AkSoundEngine.IsInitialized()) return loaded;
        var pinned = GCHandle.Alloc(bank, GCHandleType.Pinned);
        try
        {
            var result = AkSoundEngine.LoadBankMemoryCopy(pinned.AddrOfPinnedObject(), (uint)bank.Length, out bankId);
            if (result != AKRESULT.AK_Success && result != AKRESULT.AK_BankAlreadyLoaded)
            {
                Debug.LogWarning("Private sound " + name + " unavailable: bank " + result);
                bank = null;
                clip = null;
                return false;
            }
            bankUsers[bankId] = bankUsers.TryGetValue(bankId, out int users) ? users + 1 : 1;
            return loaded = true;
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Posts the event on a new emitter at position (a spatial sound is heard from there, the others are
    /// meant for the local listener next to it) at volume x the mix; the emitter goes 0.15 s after the clip
    /// unless keep is set. Null when the sound is unavailable or the post fails.
    /// </summary>
    public AudioVoice? Play(Vector3 position, float volume, bool spatial, bool keep)
    {
        if (clip == null || !EnsureBank()) return null;
        var emitter = new GameObject("ROI_" + name + (spatial ? "_3D" : "_2D"));
        emitter.transform.position = position;
        emitter.AddComponent<AkGameObj>();
        var voice = emitter.AddComponent<AudioVoice>();
        voice.Gain = volume;
        voice.PlayingId = AkSoundEngine.PostEvent(clip.eventId, emitter);
        if (voice.PlayingId == 0)
        {
            UnityEngine.Object.Destroy(emitter);
            return null;
        }
        voice.ApplyVolume();
        if (!keep) UnityEngine.Object.Destroy(emitter, clip.duration + 0.15f);
        voices.RemoveAll(v => !v);
        voices.Add(voice);
        return voice;
    }

    /// <summary>Stops this sound's voices and lets go of the bank (unloaded by its last user); safe without a Load.</summary>
    public void Shutdown()
    {
        foreach (var voice in voices)
            if (voice)
            {
                if (voice.PlayingId != 0) AkSoundEngine.StopPlayingID(voice.PlayingId, 0);
                UnityEngine.Object.Destroy(voice.gameObject);
            }
        voices.Clear();
        if (loaded && --bankUsers[bankId] == 0)
        {
            bankUsers.Remove(bankId);
            AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
        }
        loaded = attempted = false;
        clip = null;
        bank = null;
    }
}
