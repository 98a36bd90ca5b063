/*
 * Tracks whether the mastery recovery is owed for one immunity window. Arm records eligibility
 * when immunity starts; Finish pays 20% only when immunity has just run out.
 */
namespace RiskOfInvincible.Totems
{
    internal sealed class StillStandingRecovery
    {
        private bool pending;
        internal void Arm(int activeLevel) => pending = activeLevel >= TotemProgressRules.MaxLevel;
        internal void Cancel() => pending = false;
        internal float Finish(float previousImmunity, float remainingImmunity, int activeLevel, bool alive)
        {
            if (!alive || activeLevel < TotemProgressRules.MaxLevel) { pending = false; return 0f; }
            // This return leaves pending unchanged, so an armed recovery carries over to the later
            // call in which immunity actually ends.
            if (previousImmunity <= 0f || remainingImmunity > 0f) return 0f;
            bool granted = pending && activeLevel >= TotemProgressRules.MaxLevel;
            pending = false;
            return granted ? 0.2f : 0f;
        }
    }
}
