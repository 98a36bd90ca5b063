using RoR2;

namespace RiskOfInvincible.Combat;

/// <summary>A body's melee multiplier, skill clips, hit-stop and hit effects, found on the attacker.</summary>
public interface ICombatPresentation
{
    float MeleeMultiplier { get; }
    void PlaySkillClip(string name);
    void PauseImpact(float duration);
    void Hit(CharacterBody target, float coefficient, bool stun);
}
