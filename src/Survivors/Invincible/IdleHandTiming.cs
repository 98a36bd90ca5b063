/*
 * Plays occasional idle gestures in a fixed rotation: a full-length gesture with a Turn curve, a
 * quicker right-hand gesture, and a neck stretch. Each gesture outputs a blend Weight plus a Turn
 * or NeckRoll curve. A negative age means waiting, and the delay counts down only while idle.
 * Leaving idle cancels the gesture, fades Weight out over 0.25 s and guarantees at least 3 s
 * before the next one.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using System;

/// <summary>Rare paced idle hand motion, generated outside the simulation tick.</summary>
internal sealed class IdleHandTiming
{
    private readonly Random random;
    private float delay;
    private int nextSegment;
    internal const float Duration = 3.8f;
    internal const float QuickDuration = 2.2f;
    internal const float StretchDuration = 5.6f;
    internal const float StretchTilt = 22f;

    internal float Weight { get; private set; }
    internal float Turn { get; private set; }
    internal bool RightHand { get; private set; }
    internal bool NeckStretch { get; private set; }
    internal float NeckRoll { get; private set; }

    /// <summary>
    /// -1 marks that no gesture is playing.
    /// </summary>
    private float age = -1f;
    internal IdleHandTiming(int seed)
    {
        random = new Random(seed);
        delay = Range(5f, 9f);
    }

    private float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    private static float Smooth(float value) { float v = Math.Max(0f, Math.Min(1f, value)); return v * v * (3f - 2f * v); }

    internal void Step(float dt, bool idle)
    {
        dt = Math.Max(0f, Math.Min(0.1f, dt));
        if (!idle)
        {
            age = -1f;
            // Once idle resumes there are at least 3 s before a gesture, but a longer remaining
            // delay is kept.
            delay = Math.Max(delay, 3f);
            Weight = Math.Max(0f, Weight - dt / 0.25f);
            return;
        }

        if (age < 0f)
        {
            delay -= dt;
            if (delay > 0f) { Weight = Math.Max(0f, Weight - dt / 0.25f); return; }
            age = 0f;
            Turn = NeckRoll = 0f;
            // Segment 0 is the full-length gesture, 1 is the quick right-hand one and 2 is the
            // neck stretch.
            RightHand = nextSegment == 1;
            NeckStretch = nextSegment == 2;
            nextSegment = (nextSegment + 1) % 3;
        }
        else age += dt;

        if (NeckStretch)
        {
            // Fades in over 0.8 s and fades out between 4.9 and 5.6 s.
            Weight = Smooth(age / 0.8f) * (1f - Smooth((age - 4.9f) / 0.7f));
            Turn = 0f;
            // Tilts to +22 by 2 s and holds until 2.45 s. It then swings 44 degrees to -22 by 3.65
            // s, holds until 4.15 s and returns to 0 by 4.9 s.
            NeckRoll = age < 2f ? StretchTilt * Smooth((age - 1.2f) / 0.8f) :
                age < 2.45f ? StretchTilt :
                age < 3.65f ? StretchTilt - 44f * Smooth((age - 2.45f) / 1.2f) :
                age < 4.15f ? -StretchTilt : -StretchTilt * (1f - Smooth((age - 4.15f) / 0.75f));
            if (age >= StretchDuration) { age = -1f; Weight = 0f; delay = Range(14f, 24f); }
            return;
        }

        float duration = RightHand ? QuickDuration : Duration;
        // The full gesture fades out from 3 to 3.8 s and the quick one from 1.5 to 2.2 s; both
        // fade in over 0.65 s.
        Weight = Smooth(age / 0.65f) * (1f - Smooth((age - (RightHand ? 1.5f : 3f)) / (RightHand ? 0.7f : 0.8f)));
        Turn = RightHand ? 0f : Smooth((age - 1.4f) / 0.7f);
        // After any gesture the next waits 14 to 24 s.
        if (age >= duration) { age = -1f; Weight = 0f; delay = Range(14f, 24f); }
    }
}
