/*
 * Turns torso and movement signals into smoothed cape parameters. ObserveTorso compares yaw and
 * lean with the previous sample to produce flare, sideways sway and lagging lean. Step produces
 * streamline and hang while flying and advances the flutter phase and amplitude. All smoothing
 * uses 1 - e^(-k·dt), non-finite or non-positive input is ignored, and dt is capped at 0.1 s.
 * Reset makes the next torso sample a fresh baseline.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using System;
using RiskOfInvincible.Visuals;

/// <summary>Smooth cape motion, kept separate from the combat controller.</summary>
internal sealed class InvincibleCapeMotion
{
    private CapeFlutterState flutter = new CapeFlutterState();
    private bool torsoKnown;
    private float lastYaw;
    private float lastForward;
    private float lastSide;
    internal float Hang { get; private set; }
    internal float Streamline { get; private set; }
    internal float Phase => flutter.Phase;
    internal float Amplitude => flutter.Amplitude;
    internal float Sway { get; private set; }
    internal float Flare { get; private set; }
    internal float ForwardLean { get; private set; }
    internal float SideLean { get; private set; }

    internal void Reset()
    {
        flutter = new CapeFlutterState();
        Hang = Streamline = 0f;
        ForwardLean = SideLean = Sway = Flare = 0f;
        torsoKnown = false;
    }

    /// <summary>The same torso signals that tilt the model also give the cape its initial shape and turning lag.</summary>
    internal void ObserveTorso(float yaw, float forward, float side, float dt)
    {
        if (!Finite(yaw) || !Finite(forward) || !Finite(side) || !Finite(dt) || dt <= 0f) return;
        dt = Math.Min(dt, 0.1f);
        // The first sample only sets the baseline, because there is no previous value to take
        // deltas from.
        if (!torsoKnown)
        {
            torsoKnown = true;
            lastYaw = yaw;
            lastForward = forward;
            lastSide = side;
            ForwardLean = forward;
            SideLean = side;
            return;
        }
        // Wrapped angular velocity plus lean change drive the outward flare.
        float yawDelta = (yaw - lastYaw + 540f) % 360f - 180f;
        // For example, 20 degrees in 0.1 s with no lean change gives 0.4, which is clamped to 0.2.
        float turn = Math.Clamp((Math.Abs(yawDelta) + 45f * (Math.Abs(forward - lastForward) + Math.Abs(side - lastSide))) / dt * 0.002f, 0f, 0.2f);
        // Flare rises at rate 16 and decays at 4, so it opens quickly and settles slowly.
        Flare += (turn - Flare) * (1f - MathF.Exp(-(turn > Flare ? 16f : 4f) * dt));
        // The cape answers the torso last on left/right swings.
        float cross = Math.Clamp(-yawDelta / dt * 0.035f, -12f, 12f);
        Sway += (cross - Sway) * (1f - MathF.Exp(-10f * dt));
        float lean = 1f - MathF.Exp(-6f * dt);
        ForwardLean += (forward - ForwardLean) * lean;
        SideLean += (side - SideLean) * lean;
        lastYaw = yaw;
        lastForward = forward;
        lastSide = side;
    }

    /// <summary>Moving and flying are computed separately.</summary>
    internal void Step(float speed, float movement, float upwardTilt, bool flying, float dt)
    {
        if (!Finite(speed) || !Finite(movement) || !Finite(upwardTilt) || !Finite(dt) || dt <= 0f) return;
        dt = Math.Min(dt, 0.1f);
        speed = Math.Clamp(speed, 0f, 1f);
        movement = Math.Clamp(movement, 0f, 1f);
        // Streamline is nonzero only when flying, and it ramps as speed goes from 0.45 to 0.88.
        float directional = flying ? Band(speed, 0.45f, 0.88f) : 0f;
        Streamline += (directional - Streamline) * (1f - MathF.Exp(-8f * dt));
        // Hang follows upward tilt and shrinks as streamline takes over.
        float target = flying ? Band(upwardTilt, 0.05f, 0.85f) * (1f - directional) : 0f;
        // Hang rises slowly, and it falls faster once the cape is mostly streamlined.
        float rate = target > Hang ? 1.35f : (directional > 0.5f ? 10f : 3f);
        Hang += (target - Hang) * (1f - MathF.Exp(-rate * dt));

        // At rest the inputs are 0.65 and 3.3; at full speed and movement they are 4.85 and 22.
        flutter.Step(0.65f + 1.4f * movement + 2.8f * speed * speed,
            3.3f + 18.7f * speed + 2.5f * movement * (1f - speed), dt);
    }

    internal static float Band(float value, float from, float to)
    {
        // This is a smoothstep over the band, so the midpoint of from and to yields 0.5.
        float t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    internal static float RestDrape(float movement, bool attacking)
    {
        if (attacking) return 0f;
        // Full drape through effectively-still input; any deliberate movement returns the cape to flutter.
        return 1f - Band(movement, 0.04f, 0.3f);
    }

    internal static float EntranceFlight(float torsoUp)
    {
        if (!Finite(torsoUp)) return 0f;
        // A magnitude of 1 gives an up tilt of 0 and an entrance flight of 0, and 0 gives full
        // flight.
        float upTilt = 1f - Math.Abs(torsoUp);
        return Band(upTilt, 0.08f, 0.65f);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
