/*
 * Produces a slow idle look-around as yaw, pitch and roll offsets by cycling four stages: wait,
 * ease toward a random offset, hold it, then ease back to zero. Step must be called each frame
 * with the frame time and whether the character is idle. Leaving idle restarts the cycle at the
 * wait stage and decays the offsets toward zero. The seeded Random makes the sequence repeat for a
 * given seed.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using System;

/// <summary>Paced idle gaze offsets, generated beyond the simulation tick rate.</summary>
internal sealed class IdleGazeTiming
{
    private readonly Random random;
    /// <summary>
    /// 0 waits, 1 eases toward the target, 2 holds it, 3 eases back to zero; the stage advances
    /// when age reaches duration.
    /// </summary>
    private int stage;
    private float age;
    private float duration;
    private float fromYaw, fromPitch, fromRoll;
    private float targetYaw, targetPitch, targetRoll;

    internal float Yaw { get; private set; }
    internal float Pitch { get; private set; }
    internal float Roll { get; private set; }

    internal IdleGazeTiming(int seed)
    {
        random = new Random(seed);
        duration = Range(2.5f, 5.5f);
    }

    private float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

    internal void Step(float dt, bool idle)
    {
        // Capping dt at 0.1 s keeps one long frame from jumping across a whole stage.
        dt = Math.Max(0f, Math.Min(0.1f, dt));
        if (!idle)
        {
            stage = 0;
            age = 0f;
            duration = Range(2.5f, 5.5f);
            // This is frame-rate independent: at dt 0.1 it removes about 55% of the remaining
            // offset.
            float recover = 1f - (float)Math.Exp(-8f * dt);
            Yaw += (0f - Yaw) * recover;
            Pitch += (0f - Pitch) * recover;
            Roll += (0f - Roll) * recover;
            return;
        }

        age += dt;
        if (age >= duration)
        {
            // Easing starts from the current pose, so a stage begins smoothly wherever the last
            // one stopped.
            fromYaw = Yaw;
            fromPitch = Pitch;
            fromRoll = Roll;
            age = 0f;
            stage = (stage + 1) % 4;
            if (stage == 1)
            {
                // The yaw magnitude is 10 to 22 degrees with a random sign.
                targetYaw = Range(10f, 22f) * (random.Next(2) == 0 ? -1 : 1);
                targetPitch = Range(-8f, 8f);
                targetRoll = Range(-2.5f, 2.5f);
                duration = Range(0.85f, 1.35f);
            }
            else if (stage == 2) duration = Range(0.7f, 1.8f);
            else if (stage == 3)
            {
                targetYaw = targetPitch = targetRoll = 0f;
                duration = Range(0.9f, 1.4f);
            }
            else duration = Range(3f, 7f);
        }

        if (stage == 1 || stage == 3)
        {
            float blend = Math.Min(1f, age / duration);
            // Smoothstep: a quarter of the way through gives 0.156, halfway gives 0.5.
            blend = blend * blend * (3f - 2f * blend);
            Yaw = fromYaw + (targetYaw - fromYaw) * blend;
            Pitch = fromPitch + (targetPitch - fromPitch) * blend;
            Roll = fromRoll + (targetRoll - fromRoll) * blend;
        }
        else if (stage == 2)
        {
            Yaw = targetYaw;
            Pitch = targetPitch;
            Roll = targetRoll;
        }
    }
}
