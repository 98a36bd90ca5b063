using System;

namespace RiskOfInvincible.Audio;

/// A private Wwise clip as a manifest lists it: its name, the event that plays it, its length in seconds.
[Serializable]
public class AudioClipData
{
    public string file = "";
    public uint eventId;
    public float duration;
}
