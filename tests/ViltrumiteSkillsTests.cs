/*
 * Builds a bare player body with four empty skill slots, runs ViltrumiteSkills.Register on it and
 * checks what lands in the slots and the ContentPack. The Slot helper checks each family's free
 * default skill and, when one is named, its locked second variant. A second test places an Enemy
 * with a small trigger hurtbox and steps the engine. It checks that the special's readiness
 * follows the enemy's distance, while its other variant ignores the enemy.
 */
using System.Linq;
using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace Invincible.Tests;

public class ViltrumiteSkillsTests : IDisposable
{
    /// <summary>
    /// Both ends reset the shared engine loop, so one test's objects and steps don't carry into the
    /// next.
    /// </summary>
    public ViltrumiteSkillsTests() => EngineLoop.Reset();
    public void Dispose() => EngineLoop.Reset();

    /// <summary>
    /// Register fills the four GenericSkill components assigned here to the primary, secondary,
    /// utility and special slots.
    /// </summary>
    static (GameObject body, SkillLocator skills) Body()
    {
        var body = new GameObject("ROI_InvincibleBody", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(SkillLocator));
        body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        var skills = body.GetComponent<SkillLocator>();
        skills.primary = body.AddComponent<GenericSkill>();
        skills.secondary = body.AddComponent<GenericSkill>();
        skills.utility = body.AddComponent<GenericSkill>();
        skills.special = body.AddComponent<GenericSkill>();
        return (body, skills);
    }

    /// <summary>A monster of 1000 health with one spherical hurtbox of radius 0.5 around <paramref name="position"/>.</summary>
    internal static CharacterBody Enemy(Vector3 position)
    {
        var enemy = new GameObject("Enemy", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
        enemy.transform.position = position;
        enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        enemy.GetComponent<CharacterBody>().baseMaxHealth = 1000f;
        // The trigger sphere sits on the entityPrecise layer and points back at the enemy's
        // HealthComponent, so a query on that layer leads to this enemy.
        var hurt = new GameObject("Hurt", typeof(SphereCollider), typeof(HurtBox)) { layer = LayerIndex.entityPrecise.intVal };
        hurt.transform.SetParent(enemy.transform, false);
        hurt.GetComponent<SphereCollider>().radius = .5f;
        hurt.GetComponent<SphereCollider>().isTrigger = true;
        hurt.GetComponent<HurtBox>().healthComponent = enemy.GetComponent<HealthComponent>();
        return enemy.GetComponent<CharacterBody>();
    }

    /// <summary>
    /// A null variant means the family holds only its default. Otherwise the second variant must be
    /// the named skill and run on the same state machine. It must also be locked by an unlockable
    /// whose cached name is reward and whose name token is the skill's own. The default is never
    /// locked.
    /// </summary>
    static void Slot(GenericSkill slot, Type state, string machine, string variant = null, Type variantState = null, string reward = null)
    {
        SkillFamily.Variant[] variants = slot.skillFamily.variants;
        Equal(variant == null ? 1 : 2, variants.Length);
        Equal(state, variants[0].skillDef.activationState.stateType);
        Equal(machine, variants[0].skillDef.activationStateMachineName);
        Null(variants[0].unlockableDef);
        if (variant == null) return;
        Equal(variant, variants[1].skillDef.skillName);
        Equal(variantState, variants[1].skillDef.activationState.stateType);
        Equal(machine, variants[1].skillDef.activationStateMachineName);
        Equal(reward, variants[1].unlockableDef.cachedName);
        Equal(variants[1].skillDef.skillNameToken, variants[1].unlockableDef.nameToken);
    }

    [Fact]
    public void EachSlotGetsItsKitAndOnlyTheVariantsAreLocked()
    {
        var (body, skills) = Body();
        var content = new ContentPack();
        ViltrumiteSkills.Register(body, content);
        Slot(skills.primary, typeof(ViltrumiteAssault), "Weapon", "ROI_InvincibleBarrage", typeof(HyperspeedBarrage), "ROI.Skills.Invincible.Barrage");
        Slot(skills.secondary, typeof(CrushingGrasp), "Weapon", "ROI_InvincibleHeadbutt", typeof(HeadbuttCharge), "ROI.Skills.Invincible.Headbutt");
        Slot(skills.utility, typeof(SupersonicDash), "Body");
        Slot(skills.special, typeof(ViltrumiteBlitz), "Body", "ROI_InvincibleMeteor", typeof(MeteorLaunchAim), "ROI.Skills.Invincible.Meteor");
        Equal(ViltrumiteBlitzRules.Cooldown, skills.special.skillFamily.defaultSkillDef.baseRechargeInterval);
        // Three unlockables for the three locked variants, seven skill defs as four defaults plus
        // three variants, and one family per slot.
        Equal(3, content.unlockableDefs.Count());
        Equal(7, content.skillDefs.Count());
        Equal(4, content.skillFamilies.Count());
        // The states the skills lead on to are registered as well.
        foreach (Type follow in new[] { typeof(GraspRelease), typeof(ViltrumiteHeadbutt), typeof(SupersonicDashLaunch), typeof(MeteorStrike), typeof(MeteorImpact) })
            Contains(follow, content.entityStateTypes);
        // Register also puts the achievement name into R2API's language token table.
        Equal("Invincible: Faster Than You.", R2API.LanguageAPI.Tokens["ACHIEVEMENT_ROI_INVINCIBLEFASTERTHANYOU_NAME"]);
    }

    [Fact]
    public void SupersonicIsReadyOnlyWithAnEnemySurfaceWithin24()
    {
        var (body, skills) = Body();
        ViltrumiteSkills.Register(body, new ContentPack());
        // The hurtbox radius is 0.5, so at z 24.4 the nearest surface is 23.9 away, inside 24; at
        // 24.6 it is 24.1, outside.
        CharacterBody enemy = Enemy(new Vector3(0f, 0f, 24.4f));
        // One fixed step runs before the stock check; no step follows the later move, so readiness
        // is judged from the enemy's position at the time of the call.
        EngineLoop.FixedStep();
        True(skills.special.stock > 0);
        True(skills.special.IsReady());
        enemy.transform.position = new Vector3(0f, 0f, 24.6f);
        False(skills.special.IsReady());
        // Apex Strike needs no target.
        skills.special.SetBaseSkill(skills.special.skillFamily.variants[1].skillDef);
        True(skills.special.IsReady());
    }
}
