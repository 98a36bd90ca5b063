using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>A body's melee multiplier, skill clips, hit-stop, hit effects and punch sound, found on the attacker.</summary>
public interface ICombatPresentation
{
    float MeleeMultiplier { get; }
    void PlaySkillClip(string name);
    void PauseImpact(float duration);
    void Hit(CharacterBody target, float coefficient, bool stun);
    void PlayPunch(Vector3 point);
}
