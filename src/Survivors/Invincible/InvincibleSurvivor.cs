/*
 * Builds a new playable survivor at content-load time by cloning the base game's Commando body,
 * master and display prefabs and layering custom components, stats, AI skill drivers, flight,
 * visuals, skins and skills onto the clones. BindFlight must run before Load, because Load hands
 * the static flightProfile it creates to FlightSystem.Attach. Load is a coroutine: it registers
 * language tokens, starts every Addressables load at once, and yields each frame until they
 * finish. It throws InvalidOperationException if a required prefab or shader is missing, and ends
 * by filling a SurvivorDef and adding body, master and survivor to the supplied ContentPack.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RiskOfInvincible.Content;
using RiskOfInvincible.Core;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Audio;
using RoR2;
using RoR2.ContentManagement;
using RuntimeAddressables = UnityEngine.AddressableAssets.Addressables;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RiskOfInvincible.Survivors.Invincible;

internal sealed class InvincibleSurvivor : ISurvivorModule
{
    internal const string SubtitleToken = "ROI_INVINCIBLE_SUBTITLE";
    /// <summary>
    /// Static and shared by every instance; it stays null until BindFlight has run.
    /// </summary>
    static FlightProfile flightProfile;
    AsyncOperationHandle<GameObject> bodyHandle;
    AsyncOperationHandle<GameObject> masterHandle;
    AsyncOperationHandle<GameObject> displayHandle;
    AsyncOperationHandle<Shader> shaderHandle;
    AsyncOperationHandle<Shader> adrenalineShaderHandle;
    internal static void BindFlight(ConfigFile config)
    {
        // Reads its settings from the given config under the "Invincible" name; the numeric
        // arguments are passed through unchanged.
        flightProfile = new FlightProfile(config, "Invincible", 40, 16, 24, 32, 4, 1);
        InvincibleVisualController.Bind(config);
        ReferenceSfx.Bind(config);
    }
    public string Identifier => "Invincible";

    public IEnumerator Load(ContentPack content, ManualLogSource log)
    {
        // Tokens are added before any asset work, so they stay registered even if Load later
        // throws.
        LanguageAPI.Add("ROI_INVINCIBLE_NAME", "Invincible");
        LanguageAPI.Add(SubtitleToken, "Mark Grayson");
        LanguageAPI.Add("ROI_INVINCIBLE_UMBRA_SUBTITLE", "Mark?");
        LanguageAPI.Add("ROI_INVINCIBLE_DESCRIPTION", "Invincible is a young Viltrumite hero who fights at close range, using flight and overwhelming strength to stay on the offensive." +
            "<style=cSub>\r\n\r\n< ! > Your primary attacks close the distance to nearby enemies. Strafe around your target and use flight to keep the pressure on from any angle." +
            "\r\n\r\n< ! > Crushing Grasp turns enemies into weapons. Carry a target into position, then throw it through a crowd or use your primary attack to slam it down." +
            "\r\n\r\n< ! > Charge Full Throttle to scatter enemies and launch into full-speed flight. Use Supersonic to chain punches through groups or focus them on a lone enemy." +
            "\r\n\r\n< ! > Taking damage fuels Adrenaline, making you stronger as the fight wears on. Unbreakable grants brief invulnerability near death; use those seconds to turn the fight around or escape." +
            "\r\n\r\n< ! > Flight controls: hold Jump (Space) to toggle flight, Sprint to boost, and Ctrl to descend. Hold S at full speed to brake.\r\n</style>\r\n");
        LanguageAPI.Add("ROI_INVINCIBLE_OUTRO", "...and so he left, still learning what it means to be a hero.");
        LanguageAPI.Add("ROI_INVINCIBLE_FAILURE", "...and so he vanished, far from home.");

        // All six loads are started before any is awaited, so they run together; the loop below
        // waits for the whole set.
        bodyHandle = RuntimeAddressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
        masterHandle = RuntimeAddressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab");
        displayHandle = RuntimeAddressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
        shaderHandle = RuntimeAddressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
        adrenalineShaderHandle = RuntimeAddressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader");
        AsyncOperationHandle<ItemDef> syringeHandle = RuntimeAddressables.LoadAssetAsync<ItemDef>("RoR2/Base/Syringe/Syringe.asset");
        // Yields one frame at a time until every handle reports done, whether it succeeded or
        // failed.
        while (!bodyHandle.IsDone || !masterHandle.IsDone || !displayHandle.IsDone || !shaderHandle.IsDone || !adrenalineShaderHandle.IsDone || !syringeHandle.IsDone)
            yield return null;
        // Only the three prefabs are checked here; the shaders are checked where they are used,
        // and a failed syringe load just leaves its icons null.
        foreach (AsyncOperationHandle<GameObject> sourceHandle in new[] { bodyHandle, masterHandle, displayHandle })
        {
            if (sourceHandle.Status != AsyncOperationStatus.Succeeded || !sourceHandle.Result)
                throw new InvalidOperationException("Unable to load Invincible prototype assets.", sourceHandle.OperationException);
        }

        // The clones get new names so the base Commando prefabs stay unchanged; the display clone
        // passes false, so R2API does not register it as a network prefab.
        GameObject body = PrefabAPI.InstantiateClone(bodyHandle.Result, "ROI_InvincibleBody");
        GameObject master = PrefabAPI.InstantiateClone(masterHandle.Result, "ROI_InvincibleMaster");
        GameObject display = PrefabAPI.InstantiateClone(displayHandle.Result, "ROI_InvincibleDisplay", false);
        // Points the cloned master at the cloned body, so AI spawned from this master uses the new
        // body rather than Commando's.
        PrefabChecks.Require<CharacterMaster>(master).bodyPrefab = body;
        // Each Skill call gives a label, a skill slot and two distance values; Utility gets two
        // entries with different ranges, and Finish is called once after all of them.
        SurvivorCloneAi ai = new SurvivorCloneAi(master);
        ai.Skill("Close in with Full Throttle", SkillSlot.Utility, 7, 32);
        ai.Skill("Use special", SkillSlot.Special, 0, 18);
        ai.Skill("Use secondary", SkillSlot.Secondary, 0, 14);
        ai.Skill("Dash through nearby enemy", SkillSlot.Utility, 0, 7);
        ai.Skill("Keep punching", SkillSlot.Primary, 0, 16, allowMeleeRange: true);
        ai.Finish();
        CharacterBody characterBody = PrefabChecks.Require<CharacterBody>(body);
        // Clearing the rule set stops item display rules carried over from the source model from
        // being applied to this model.
        body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<CharacterModel>(true).itemDisplayRuleSet = null;
        body.AddComponent<FactionIdentity>().Configure(FactionTag.Viltrumite | FactionTag.EarthsDefenders | FactionTag.CoalitionOfPlanets);
        characterBody.baseMaxHealth = 180f;
        // A portrait that is not a Texture2D casts to null, leaving portraitSprite null; otherwise
        // the sprite covers the whole texture with a centered pivot.
        Texture2D portraitTexture = characterBody.portraitIcon as Texture2D;
        Sprite portraitSprite = portraitTexture ? Sprite.Create(portraitTexture, new Rect(0, 0, portraitTexture.width, portraitTexture.height), new Vector2(.5f, .5f)) : null;
        Sprite syringeSprite = syringeHandle.Result ? syringeHandle.Result.GetIcon() : null;
        AssetReferenceT<Sprite> syringePickupReference = syringeHandle.Result ? syringeHandle.Result.pickupIconSpriteReference : null;
        // Fallback: when the item gave no icon, load its pickup icon through the Addressables
        // reference and wait; a failed load leaves the sprite null.
        if (!syringeSprite && syringePickupReference != null && syringePickupReference.RuntimeKeyIsValid())
        {
            AsyncOperationHandle<Sprite> spriteHandle = RuntimeAddressables.LoadAssetAsync<Sprite>(syringePickupReference.RuntimeKey);
            while (!spriteHandle.IsDone) yield return null;
            if (spriteHandle.Status == AsyncOperationStatus.Succeeded) syringeSprite = spriteHandle.Result;
        }
        // Static registration into the content pack happens before the matching component is added
        // to the body.
        HumanAdrenaline.Register(content, portraitSprite, syringeSprite);
        body.AddComponent<HumanAdrenaline>();
        body.AddComponent<InvincibleCombatPresentation>();
        body.AddComponent<InvincibleMeleePresentation>();
        body.AddComponent<RiskOfInvincible.Combat.MeleeTargetIndicator>();
        body.AddComponent<RiskOfInvincible.Combat.CarryLink>();
        body.AddComponent<InvincibleGrabProfile>();
        body.AddComponent<HeadbuttAudioRelay>();
        body.AddComponent<RiskOfInvincible.Combat.PunchAudioRelay>();
        body.AddComponent<RiskOfInvincible.Combat.DashCollisionGuard>();
        // Unlike the model shader below, only the result is checked here, not the handle status.
        if (!adrenalineShaderHandle.Result) throw new InvalidOperationException("Unable to load adrenaline shader.");
        AdrenalineVisuals.Register(content, adrenalineShaderHandle.Result);
        UnbreakableShield.Load();
        body.AddComponent<UnbreakableShield>();
        ReferenceSfx.Load(); HeadbuttImpactAudio.Load(); EntranceAudio.Load();
        body.AddComponent<FlightAudioDriver>();
        // Reflection sets every public instance string field of SfxLocator to empty, clearing each
        // sound event name copied from the source body.
        SfxLocator source = body.GetComponent<SfxLocator>();
        if (source)
            foreach (System.Reflection.FieldInfo field in typeof(SfxLocator).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                if (field.FieldType == typeof(string)) field.SetValue(source, "");
        body.AddComponent<AdrenalineVisuals>();
        body.AddComponent<FlightVaporEffect>();
        // Flight lets the body fall from any height, so fall damage is switched off.
        characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        FlightSystem.Attach(body, flightProfile);
        InvincibleLandingSlide.Register(body, content);
        // Relies on Attach or Register having added a FlightController; if neither did,
        // GetComponent returns null and this line throws NullReferenceException.
        body.GetComponent<FlightController>().DirectionalSteering = true;
        body.AddComponent<InvincibleHitReaction>();
        // The model shader is required even though it is used only inside the optional visual
        // block below.
        if (shaderHandle.Status != AsyncOperationStatus.Succeeded || !shaderHandle.Result)
            throw new InvalidOperationException("Unable to load Invincible model shader.");
        // The whole custom-visual block runs only when Load returns true; otherwise the clone
        // keeps the Commando model, and the portrait is replaced only when a non-null one was
        // loaded.
        if (InvincibleVisualController.Load(shaderHandle.Result))
        {
            if (InvincibleVisualController.Portrait) characterBody.portraitIcon = InvincibleVisualController.Portrait;
            body.AddComponent<InvincibleVisualController>();
            display.AddComponent<InvincibleVisualController>();
            // The blood overlay reuses the cloud-remap shader already loaded for the adrenaline
            // effect.
            InvincibleBloodOverlay.Initialize(InvincibleVisualController.PrivateModelDirectory, adrenalineShaderHandle.Result);
            body.AddComponent<InvincibleBloodOverlay>();
        }
        InvincibleSkins.Register(body, display, content);
        characterBody.baseNameToken = "ROI_INVINCIBLE_NAME";
        characterBody.subtitleNameToken = SubtitleToken;

        LanguageAPI.Add("ROI_ADRENALINE_NAME", "Unbreakable");
        LanguageAPI.Add("ROI_ADRENALINE_DESCRIPTION", "Dealing and taking damage build <style=cIsUtility>Adrenaline</style>, increasing <style=cIsUtility>attack speed</style>, <style=cIsDamage>melee damage</style> and <style=cIsUtility>damage reduction</style>. Builds faster below <style=cIsUtility>40% health</style> and gradually decays out of combat.\n\nCrossing below <style=cIsUtility>5% combined health</style> grants <style=cIsUtility>3 seconds of invulnerability</style> and <style=cIsUtility>maximum Adrenaline for 10 seconds</style>. Recharges in <style=cIsUtility>90 seconds</style>.\n\n<style=cIsUtility>Faction Tags:</style> Earths Defenders, Viltrumite, Coalition of Planets.");
        // Replaces the passive slot with a new struct whose name and description use the tokens
        // added just above.
        body.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            skillNameToken = "ROI_ADRENALINE_NAME",
            skillDescriptionToken = "ROI_ADRENALINE_DESCRIPTION",
            icon = InvincibleSkillIcons.Get("Unbreakable")
        };
        ViltrumiteSkills.Register(body, content);
        // The same color is copied into the SurvivorDef as its primaryColor further down.
        characterBody.bodyColor = new Color(1f, .85f, .1f);

        SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = "ROI_Invincible";
        survivor.name = survivor.cachedName;
        survivor.bodyPrefab = body;
        survivor.displayPrefab = display;
        survivor.displayNameToken = "ROI_INVINCIBLE_NAME";
        survivor.descriptionToken = "ROI_INVINCIBLE_DESCRIPTION";
        survivor.outroFlavorToken = "ROI_INVINCIBLE_OUTRO";
        survivor.mainEndingEscapeFailureFlavorToken = "ROI_INVINCIBLE_FAILURE";
        survivor.primaryColor = characterBody.bodyColor;
        // Puts this survivor at sort position 100 in the character select order.
        survivor.desiredSortPosition = 100;
        survivor.hidden = false;
        survivor.unlockableDef = null;

        // Body, master and survivor are added last, after every component and setting is in place.
        content.bodyPrefabs.Add(new[] { body });
        content.masterPrefabs.Add(new[] { master });
        content.survivorDefs.Add(new[] { survivor });
        log.LogInfo("Invincible registered with optional private GTG model/animation support and shared hold-to-toggle flight, Human Adrenaline and the Viltrumite skill kit.");
    }
}
