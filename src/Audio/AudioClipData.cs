using System;

namespace RiskOfInvincible.Audio;

/// <summary>A private Wwise clip as a manifest lists it: its name, the event that plays it, its length in seconds.</summary>
[Serializable]
public class AudioClipData
{
    public string file = "";
    public uint eventId;
    public float duration;
}
