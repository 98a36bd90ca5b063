
/*
 * Decides from sustained turning whether RightBack holds and eases Mirror toward 1 or 0 to match
 * it, once per Step call.
 */
namespace RiskOfInvincible.Survivors.Invincible {
    internal sealed class HoverStanceTiming {
        internal float Mirror { get; private set; }
        internal bool RightBack { get; private set; }
        private int direction; private float held, pause;

        internal static bool AllowsSelection(bool flying, bool sprinting, bool braking, float speed, bool groundedHover, bool blocked) =>
            !blocked && (groundedHover || flying && (braking || !sprinting && speed < .9f));

        internal static float TurnIntent(float yawRate, float lateral) =>
            System.Math.Abs(yawRate) > 6f ? yawRate : lateral > .25f ? 30 : lateral < -.25f ? -30 : 0;

        internal void Step(float degreesPerSecond, bool eligible, float dt) {
            dt = System.Math.Max(0, System.Math.Min(.1f, dt));
            int sign = degreesPerSecond > 6 ? 1 : degreesPerSecond < -6 ? -1 : 0;
            if (!eligible) { direction = 0; held = pause = 0; }
            else if (sign == 0) {
                pause += dt;
                // Pauses shorter than 0.18 seconds keep the held turn.
                if (pause > .18f) { direction = 0; held = 0; }
            } else {
                if (sign != direction) { direction = sign; held = 0; }
                pause = 0; held += dt;
                // RightBack changes only after TurnHold seconds of the same turn sign.
                if (held >= TurnHold) RightBack = sign > 0;
            }
            // A full Mirror swing takes 0.65 seconds.
            float blend = dt / .65f;
            Mirror = RightBack ? System.Math.Min(1, Mirror + blend) : System.Math.Max(0, Mirror - blend);
        }

        internal void Reset() {
            Mirror = held = pause = 0; direction = 0; RightBack = false;
        }

        internal const float TurnHold = 2f;
    }
}
