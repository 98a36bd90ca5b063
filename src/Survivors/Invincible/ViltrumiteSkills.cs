using System;
using System.Linq;
using R2API;
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>
/// Replaces the cloned Commando skill families with Invincible's kit. The motion skills run on
/// "Body"; the punches and the grab run on "Weapon", so they can yield to the motion states and
/// the grab can hold through Apex Strike. Each variant is locked behind its achievement.
/// </summary>
internal static class ViltrumiteSkills
{
    internal static void Register(GameObject body, ContentPack content)
    {
        SkillLocator skills = body.GetComponent<SkillLocator>();
        content.entityStateTypes.Add(new[]
        {
            typeof(ViltrumiteAssault), typeof(HyperspeedBarrage), typeof(CrushingGrasp), typeof(GraspRelease),
            typeof(HeadbuttCharge), typeof(ViltrumiteHeadbutt), typeof(SupersonicDash), typeof(SupersonicDashLaunch),
            typeof(ViltrumiteBlitz), typeof(MeteorLaunchAim), typeof(MeteorStrike), typeof(MeteorImpact)
        });
        Family(content, skills.primary,
            Skill<SkillDef>("Assault", "Assault", "Punch the enemy in front of you, closing the distance first. Every fourth punch is a heavy finisher.",
                typeof(ViltrumiteAssault), "Weapon", 0f),
            Skill<SkillDef>("Barrage", "Hyperspeed Barrage", $"Hold to unleash about <style=cIsDamage>{BarrageTiming.BasePunchesPerSecond:0} punches a second</style> for <style=cIsDamage>27% damage</style> each. Faster with attack speed.",
                typeof(HyperspeedBarrage), "Weapon", 0f));
        Family(content, skills.secondary,
            Skill<SkillDef>("Grasp", "Crushing Grasp", $"Dive at an enemy and seize it. Let go to <style=cIsUtility>throw</style> it, or attack to <style=cIsDamage>slam</style> it down. Enemies too big to hold take <style=cIsDamage>{InvincibleGrabProfile.FallbackDamage:0%} damage</style>.",
                typeof(CrushingGrasp), "Weapon", 6f),
            Skill<SkillDef>("Headbutt", "Headbutt", $"Hold to ready, then release to lunge headfirst for <style=cIsDamage>{ViltrumiteHeadbutt.DamageCoefficient:0%} damage</style>.",
                typeof(HeadbuttCharge), "Weapon", 5f));
        Family(content, skills.utility,
            Skill<SkillDef>("Dash", "Full Throttle", $"Hold to charge, then launch, dealing <style=cIsDamage>{SupersonicDashLaunch.DamageCoefficient:0%} damage</style> to everything in your path. A full charge breaks the sound barrier and <style=cIsUtility>scatters</style> nearby enemies.",
                typeof(SupersonicDash), "Body", 8f));
        Family(content, skills.special,
            Skill<SupersonicSkillDef>("Blitz", "Supersonic", $"Chain <style=cIsDamage>{ViltrumiteBlitzRules.BaseStrikeCount} strikes</style> through nearby enemies for <style=cIsDamage>{ViltrumiteBlitzRules.Damage:0%} damage</style> each, healing for <style=cIsHealing>{ViltrumiteBlitzRules.LifeSteal:0%}</style> of the damage. More strikes with attack speed.",
                typeof(ViltrumiteBlitz), "Body", ViltrumiteBlitzRules.Cooldown),
            Skill<SkillDef>("Meteor", "Apex Strike", $"Leap high, aim, then dive, dealing <style=cIsDamage>{MeteorImpact.DamageCoefficient:0%} damage</style> in a 12–25m radius that grows with the height and speed of the dive.",
                typeof(MeteorLaunchAim), "Body", 12f));
    }

    /// <summary>Supersonic is ready only with an enemy in reach, as the state itself would refund the stock.</summary>
    private sealed class SupersonicSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && ViltrumiteBlitz.CanStart(skillSlot.characterBody);
    }

    /// <summary>The name is ROI_Invincible + the icon id, which gives the variants their unlock names.</summary>
    private static SkillDef Skill<T>(string id, string name, string description, Type state, string machine, float cooldown) where T : SkillDef
    {
        T skill = ScriptableObject.CreateInstance<T>();
        skill.skillName = skill.name = "ROI_Invincible" + id;
        skill.skillNameToken = "ROI_INVINCIBLE_" + id.ToUpperInvariant() + "_NAME";
        skill.skillDescriptionToken = "ROI_INVINCIBLE_" + id.ToUpperInvariant() + "_DESCRIPTION";
        LanguageAPI.Add(skill.skillNameToken, name);
        LanguageAPI.Add(skill.skillDescriptionToken, description);
        skill.icon = InvincibleSkillIcons.Get(id);
        skill.activationState = new EntityStates.SerializableEntityStateType(state);
        skill.activationStateMachineName = machine;
        skill.baseRechargeInterval = cooldown;
        return skill;
    }

    /// <summary>The first skill is the default; the unlock registration locks the named variants and returns null for the rest.</summary>
    private static void Family(ContentPack content, GenericSkill slot, params SkillDef[] variants)
    {
        SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = variants[0].skillName + "Family";
        family.variants = variants.Select(skill => new SkillFamily.Variant { skillDef = skill, unlockableDef = InvincibleSkillUnlocks.Register(content, skill) }).ToArray();
        slot._skillFamily = family;
        content.skillDefs.Add(variants);
        content.skillFamilies.Add(new[] { family });
    }
}
