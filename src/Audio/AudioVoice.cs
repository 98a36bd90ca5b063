using UnityEngine;

namespace RiskOfInvincible.Audio;

/// <summary>
/// One playing Wwise voice on its own emitter object. Its level is Gain x AudioMix.Volume, pushed to the
/// emitter as the RTPC ROI_Volume (0-100, which the private banks map to voice volume) and kept up with the mix.
/// </summary>
public sealed class AudioVoice : MonoBehaviour
{
    float applied = -1f;

    public float Gain { get; set; } = 1f;
    public uint PlayingId { get; set; }

    public void ApplyVolume()
    {
        applied = Gain * AudioMix.Volume;
        AkSoundEngine.SetRTPCValue("ROI_Volume", applied * 100f, gameObject);
    }

    void Update()
    {
        if (PlayingId != 0 && Gain * AudioMix.Volume != applied) ApplyVolume();
    }
}
