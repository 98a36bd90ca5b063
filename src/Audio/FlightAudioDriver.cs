using RiskOfInvincible.Flight;
using UnityEngine;

namespace RiskOfInvincible.Audio;

/// <summary>
/// Flight sounds on every peer, from the FlightController's replicated state: takeoff, boost, brake and
/// the wind when the glide speed is reached. Private one-shots; a missing one stays silent.
/// </summary>
public sealed class FlightAudioDriver : MonoBehaviour
{
    /// <summary>Normalized speed of the streamlined glide, where the wind starts.</summary>
    const float WindSpeed = 0.92f;
    static readonly PrivateOneShotAudio Takeoff = new("FlightTakeoff"), Boost = new("FlightBoost"),
        Brake = new("FlightBrake"), Wind = new("FlightWind");
    FlightController flight;
    bool flying, boosting, braking, windy;

    static PrivateOneShotAudio[] Sounds => new[] { Takeoff, Boost, Brake, Wind, SonicBoomEffect.Sound };

    /// <summary>Added to the body prefab at content load, which is when the sounds load.</summary>
    void Awake()
    {
        foreach (PrivateOneShotAudio sound in Sounds) sound.Load();
    }

    /// <summary>The last character's shutdown lets go of the sounds and their bank.</summary>
    internal static void Stop()
    {
        foreach (PrivateOneShotAudio sound in Sounds) sound.Shutdown();
    }

    void Update()
    {
        if (!flight && !(flight = GetComponent<FlightController>())) return;
        bool nowFlying = flight.IsFlying, nowBoosting = flight.PresentationSprinting, nowBraking = flight.IsBraking,
            nowWindy = nowFlying && flight.NormalizedSpeed >= WindSpeed;
        if (nowFlying && !flying) Play(Takeoff);
        if (nowBoosting && !boosting) Play(Boost);
        if (nowBraking && !braking) Play(Brake);
        if (nowWindy && !windy) Play(Wind);
        (flying, boosting, braking, windy) = (nowFlying, nowBoosting, nowBraking, nowWindy);
    }

    void Play(PrivateOneShotAudio sound)
    {
        if (AudioMix.IsEnabled) sound.Play(transform.position, 1f, !RoR2.Util.HasEffectiveAuthority(gameObject), false);
    }
}
