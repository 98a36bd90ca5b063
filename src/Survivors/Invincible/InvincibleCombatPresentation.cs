/*
 * Implements ICombatPresentation for this survivor. It forwards clip and hit-pause requests to the
 * visual controller and scales melee with the adrenaline component when one is present. Hit spawns
 * the impact effect at the target, sized by rush and the Unbreakable buff, with a genericFloat
 * chosen by the kind of hit.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;

/// <summary>Invincible's adapter over the shared melee machinery.</summary>
internal sealed class InvincibleCombatPresentation : MonoBehaviour, ICombatPresentation
{
    public float MeleeMultiplier
    {
        get
        {
            HumanAdrenaline adrenaline = GetComponent<HumanAdrenaline>();
            // Without an adrenaline component, melee is unscaled.
            return adrenaline is null ? 1f : adrenaline.MeleeMultiplier;
        }
    }

    public void PlaySkillClip(string name)
    {
        GetComponent<InvincibleVisualController>()?.PlaySkillClip(name);
    }

    public void PauseImpact(float duration)
    {
        GetComponent<InvincibleVisualController>()?.PauseImpact(duration);
    }

    public void Hit(CharacterBody target, float coefficient, bool stun)
    {
        CharacterBody attacker = GetComponent<CharacterBody>();
        HumanAdrenaline adrenaline = GetComponent<HumanAdrenaline>();
        // No effect when the impact effect is absent, or when the adrenaline component refuses
        // this impact.
        if (!CombatEffects.Impact || (adrenaline != null && !adrenaline.TryImpact())) return;
        EffectData effect = new EffectData
        {
            origin = target.corePosition,
            scale = adrenaline != null && adrenaline.IsRush ? 1.6f : 0.6f,
            genericFloat = stun ? 0.065f : coefficient >= 2.5f ? 0.035f : 0.015f,
        };
        if (attacker && attacker.HasBuff(HumanAdrenaline.Unbreakable)) effect.scale *= 1.35f;
        effect.SetNetworkedObjectReference(gameObject);
        CombatEffects.Spawn(CombatEffects.Impact, effect, true);
    }

    public void PlayPunch(Vector3 point)
    {
        ReferenceSfx.Play("punch", point, ReferenceSfx.MixVolume);
    }
}
