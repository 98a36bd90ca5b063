using System;

namespace RiskOfInvincible.Visuals;

/// <summary>
/// The cape's travelling wave: Phase in radians, Amplitude in degrees. It starts at rest and eases
/// toward the requested amplitude so a change of speed never snaps the cape.
/// </summary>
public sealed class CapeFlutterState
{
    const float TwoPi = (float)(Math.PI * 2d);
    const float AmplitudeEase = 6f;

    public float Phase { get; private set; }
    public float Amplitude { get; private set; }

    public void Step(float frequency, float amplitude, float dt)
    {
        Phase = (Phase + TwoPi * frequency * dt) % TwoPi;
        Amplitude += (amplitude - Amplitude) * (1f - (float)Math.Exp(-AmplitudeEase * dt));
    }
}
