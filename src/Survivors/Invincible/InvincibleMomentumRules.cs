/*
 * Pure functions for dash speed and throw velocity that replace non-finite inputs with fixed
 * defaults before computing.
 */
using System;
using Vector3 = System.Numerics.Vector3;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class InvincibleMomentumRules
    {
        internal static float DashSpeed(float charge, float movementScale, float incomingSpeed)
        {
            charge = float.IsFinite(charge) ? Math.Clamp(charge, 0f, 1f) : 0f;
            movementScale = float.IsFinite(movementScale) ? Math.Max(0f, movementScale) : 1f;
            incomingSpeed = float.IsFinite(incomingSpeed) ? Math.Max(0f, incomingSpeed) : 0f;
            // Base speed runs from 65 to 95 with charge and is scaled by movement, but it is never
            // lower than the incoming speed. Example: charge 0.5, scale 1.2 and incoming 100 give
            // 96, so 100 is returned.
            return Math.Max((65f + 30f * charge) * movementScale, incomingSpeed);
        }

        internal static Vector3 ThrowVelocity(Vector3 aim, float mass, Vector3 inherited)
        {
            aim = Finite(aim) && aim.LengthSquared() > 0.0001f
                ? Vector3.Normalize(aim)
                : Vector3.UnitZ;
            mass = float.IsFinite(mass) ? Math.Max(1f, mass) : 100f;
            // Impulse divided by mass. Example: a horizontal aim at mass 100 gives about 50.8,
            // which is under the cap, while mass 50 gives about 101.6, which is scaled down to 70.
            var velocity = (aim * 5000f + Vector3.UnitY * 900f) / mass;
            var speed = velocity.Length();
            if (speed > 70f)
                velocity *= 70f / speed;
            // Inherited velocity is added after the cap, so the total can exceed 70.
            return velocity + (Finite(inherited) ? inherited : Vector3.Zero);
        }

        private static bool Finite(Vector3 value)
        {
            return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
        }
    }
}
