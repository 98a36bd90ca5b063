// Stand-in for the game's shipped assets: the Commando, Beetle and twisted scavenger prefabs, the player master, shaders and the Syringe item, served by address and as the game's own content pack.
using System.Collections;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class GameAssets
    {
        public const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab",
            CommandoMasterKey = "RoR2/Base/Commando/CommandoMonsterMaster.prefab",
            CommandoDisplayKey = "RoR2/Base/Commando/CommandoDisplay.prefab",
            StandardShaderKey = "RoR2/Base/Shaders/HGStandard.shader",
            CloudRemapShaderKey = "RoR2/Base/Shaders/HGCloudRemap.shader",
            SyringeKey = "RoR2/Base/Syringe/Syringe.asset";

        static readonly FieldInfo childPairs = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo networkedMachines = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly GameContent provider = new GameContent();
        static Transform holder;
        static Material standard;

        /// Builds the prefab set (dormant, under an inactive holder), serves it under the addresses the game uses and
        /// adds the game's own content pack (bodies, masters incl. "PlayerMaster", the Commando survivor) to the content load.
        public static void Register()
        {
            holder = new GameObject("GameAssets").transform;
            holder.gameObject.SetActive(false);
            var standardShader = Shader.Find("Hopoo Games/Deferred/Standard");
            standardShader.properties.UnionWith(new[] { "_Color", "_MainTex", "_Smoothness", "_ForceSpecOn", "_EnableCutout", "_Cull", "_EmColor" });
            var remapShader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            remapShader.properties.UnionWith(new[] { "_TintColor", "_MainTex", "_RemapTex", "_Cull", "_InvFade" });
            standard = new Material(standardShader) { name = "matStandIn" };

            // Every Commando skill here activates Idle and runs on the "Weapon" machine, so using
            // one does nothing, unlike the game, whose skills enter firing and rolling states.
            var primary = Family("CommandoBodyPrimaryFamily", Skill("CommandoBodyFirePistol", typeof(Idle), "Weapon", 0f));
            var secondary = Family("CommandoBodySecondaryFamily", Skill("CommandoBodyFireFMJ", typeof(Idle), "Weapon", 3f));
            var utility = Family("CommandoBodyUtilityFamily", Skill("CommandoBodyRoll", typeof(Idle), "Weapon", 4f));
            var special = Family("CommandoBodySpecialFamily", Skill("CommandoBodyBarrage", typeof(Idle), "Weapon", 9f));
            var commando = Body("CommandoBody", "mdlCommandoDualies", 110f, 7f, primary, secondary, utility, special);
            var beetleHeadbutt = Family("BeetleBodyPrimaryFamily", Skill("BeetleBodyHeadbutt", typeof(EntityStates.BeetleMonster.HeadbuttState), "Body", 2f));
            var beetle = Body("BeetleBody", "mdlBeetle", 80f, 6f, beetleHeadbutt);
            // The twisted scavenger reuses the beetle's headbutt family and gets only a chase
            // driver, where the game's scavenger has its own weapons and AI.
            var scavenger = Body("ScavLunar1Body", "mdlScavLunar", 120f, 6f, beetleHeadbutt);
            var hitBox = Child("Headbutt", beetle.GetComponent<ModelLocator>().modelTransform, new Vector3(0f, 0.9f, 1.2f));
            hitBox.localScale = new Vector3(2f, 2f, 2.4f);
            var hitBoxGroup = beetle.GetComponent<ModelLocator>().modelTransform.gameObject.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "Headbutt";
            hitBoxGroup.hitBoxes = new[] { hitBox.gameObject.AddComponent<HitBox>() };

            var display = Prefab("CommandoDisplay");
            Model("mdlCommandoDualies", display.transform).AddComponent<ModelSkinController>().skins =
                commando.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;

            var playerMaster = Master("PlayerMaster", null);
            var commandoMaster = Master("CommandoMonsterMaster", commando);
            Driver(commandoMaster, "StrafeAndShoot", SkillSlot.Primary, 0f, 40f, AISkillDriver.MovementType.StrafeMovetarget);
            Driver(commandoMaster, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            var beetleMaster = Master("BeetleMaster", beetle);
            Driver(beetleMaster, "Headbutt", SkillSlot.Primary, 0f, 3f, AISkillDriver.MovementType.ChaseMoveTarget);
            Driver(beetleMaster, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            var scavengerMaster = Master("ScavLunar1Master", scavenger);
            Driver(scavengerMaster, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);

            // The item has only a name and a blank 16×16 icon, without the tier, tokens and tags
            // that the game's Syringe carries.
            var syringe = ScriptableObject.CreateInstance<ItemDef>();
            syringe.name = "Syringe";
            syringe.pickupIconSprite = Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "texSyringeIcon" }, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            var indicator = Prefab("HuntressArrowRainIndicator");
            indicator.AddComponent<MeshRenderer>().sharedMaterial = new Material(remapShader);
            EntityStates.Huntress.ArrowRain.areaIndicatorPrefab = indicator;

            Addressables.Register(CommandoBodyKey, commando);
            Addressables.Register(CommandoMasterKey, commandoMaster);
            Addressables.Register(CommandoDisplayKey, display);
            Addressables.Register(StandardShaderKey, standardShader);
            Addressables.Register(CloudRemapShaderKey, remapShader);
            Addressables.Register(SyringeKey, syringe);

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivor.cachedName = "Commando";
            survivor.bodyPrefab = commando;
            survivor.displayPrefab = display;
            survivor.displayNameToken = "COMMANDO_BODY_NAME";
            var pack = provider.pack = new ContentPack();
            pack.bodyPrefabs.Add(new[] { commando, beetle, scavenger });
            pack.masterPrefabs.Add(new[] { playerMaster, commandoMaster, beetleMaster, scavengerMaster });
            pack.survivorDefs.Add(new[] { survivor });
            pack.skillFamilies.Add(new[] { primary, secondary, utility, special, beetleHeadbutt });
            foreach (var family in pack.skillFamilies) pack.skillDefs.Add(new[] { family.variants[0].skillDef });
            pack.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(Idle), typeof(EntityStates.BeetleMonster.HeadbuttState) });
            ContentManager.collectContentPackProviders -= provider.Collect;
            ContentManager.collectContentPackProviders += provider.Collect;
        }

        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder, false);
            return prefab;
        }

        static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        static SkillDef Skill(string name, System.Type state, string machine, float cooldown)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name;
            skill.skillNameToken = name.ToUpperInvariant() + "_NAME";
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            skill.baseRechargeInterval = cooldown;
            return skill;
        }

        static SkillFamily Family(string name, SkillDef skill)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            return family;
        }

        /// A character model: bones named in its ChildLocator, a skinned renderer registered on its CharacterModel, an Animator.
        static GameObject Model(string name, Transform parent)
        {
            var model = Child(name, parent, Vector3.zero).gameObject;
            var pairs = new[] { ("Pelvis", 0.9f), ("Chest", 1.3f), ("Head", 1.7f), ("HandL", 1.0f), ("HandR", 1.0f), ("MuzzleLeft", 1.0f), ("MuzzleRight", 1.0f) };
            var named = new ChildLocator.NameTransformPair[pairs.Length];
            for (var i = 0; i < pairs.Length; i++)
            {
                var side = pairs[i].Item1.EndsWith("L") || pairs[i].Item1.EndsWith("Left") ? -0.4f : pairs[i].Item1.EndsWith("R") || pairs[i].Item1.EndsWith("Right") ? 0.4f : 0f;
                named[i] = new ChildLocator.NameTransformPair { name = pairs[i].Item1, transform = Child(pairs[i].Item1, model.transform, new Vector3(side, pairs[i].Item2, 0f)) };
            }
            childPairs.SetValue(model.AddComponent<ChildLocator>(), named);
            var meshObject = Child(name + "Mesh", model.transform, Vector3.zero).gameObject;
            var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = name + "Mesh", vertices = new[] { new Vector3(-0.4f, 0f, -0.3f), new Vector3(0.4f, 0f, -0.3f), new Vector3(0f, 1.8f, 0.3f) }, triangles = new[] { 0, 1, 2 } };
            renderer.sharedMaterial = standard;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = standard } };
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            model.AddComponent<Animator>();
            return model;
        }

        /// A body as the game builds one: motor with its capsule, direction, input, team, health, skills with their families, the
        /// "Body" and "Weapon" machines (networked), and a model (hurtbox, default skin) under a base at the feet.
        static GameObject Body(string name, string modelName, float health, float speed, params SkillFamily[] families)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<NetworkIdentity>();
            var body = prefab.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.baseMoveSpeed = speed;
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.portraitIcon = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "tex" + name + "Icon" };
            prefab.AddComponent<HealthComponent>();
            var kcc = prefab.AddComponent<KinematicCharacterMotor>();
            var bodyCapsule = prefab.AddComponent<CapsuleCollider>();
            bodyCapsule.radius = kcc.CapsuleRadius;
            bodyCapsule.height = kcc.CapsuleHeight;
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<CharacterNetworkTransform>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<AkGameObj>();
            var sfx = prefab.AddComponent<SfxLocator>();
            sfx.landingSound = "Play_char_land";
            sfx.fallDamageSound = "Play_char_land_fall_damage";
            var main = Machine(prefab, "Body", typeof(GenericCharacterMain));
            var weapon = Machine(prefab, "Weapon", typeof(Idle));
            networkedMachines.SetValue(prefab.AddComponent<NetworkStateMachine>(), new[] { main, weapon });
            var death = prefab.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.idleStateMachine = new[] { weapon };
            var locator = prefab.AddComponent<SkillLocator>();
            var slots = new GenericSkill[families.Length];
            for (var i = 0; i < families.Length; i++)
            {
                slots[i] = prefab.AddComponent<GenericSkill>();
                slots[i]._skillFamily = families[i];
            }
            locator.primary = slots.Length > 0 ? slots[0] : null;
            locator.secondary = slots.Length > 1 ? slots[1] : null;
            locator.utility = slots.Length > 2 ? slots[2] : null;
            locator.special = slots.Length > 3 ? slots[3] : null;
            body.aimOriginTransform = Child("AimOrigin", prefab.transform, new Vector3(0f, 0.6f, 0f));
            var modelBase = Child("ModelBase", prefab.transform, new Vector3(0f, -0.91f, 0f));
            prefab.AddComponent<CharacterDirection>().targetTransform = modelBase;
            var model = Model(modelName, modelBase);
            var modelLocator = prefab.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            var hurtBoxObject = Child("HurtBox", model.transform, new Vector3(0f, 0.91f, 0f)).gameObject;
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = prefab.GetComponent<HealthComponent>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default";
            skin.nameToken = name.ToUpperInvariant() + "_DEFAULT_SKIN_NAME";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
            skin.skinDefParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[0];
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return prefab;
        }

        static EntityStateMachine Machine(GameObject prefab, string name, System.Type main)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        static GameObject Master(string name, GameObject body)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<NetworkIdentity>();
            prefab.AddComponent<CharacterMaster>().bodyPrefab = body;
            prefab.AddComponent<Inventory>();
            if (body) prefab.AddComponent<BaseAI>();
            return prefab;
        }

        static void Driver(GameObject master, string name, SkillSlot slot, float min, float max, AISkillDriver.MovementType movement)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.requireSkillReady = slot != SkillSlot.None;
            driver.minDistance = min;
            driver.maxDistance = max;
            driver.movementType = movement;
        }

        sealed class GameContent : IContentPackProvider
        {
            internal ContentPack pack = new ContentPack();
            public string identifier => "RoR2.BaseContent";
            internal void Collect(ContentManager.AddContentPackProviderDelegate add) => add(this);
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
        }
    }
}

namespace EntityStates.BeetleMonster
{
    using RoR2;
    using UnityEngine;

    /// The beetle's melee: stands, faces its aim, hits its "Headbutt" hitbox once halfway through, then back to main.
    public class HeadbuttState : BaseSkillState
    {
        public static float baseDuration = 1.2f, damageCoefficient = 2f, forceMagnitude = 1200f;
        OverlapAttack attack;
        bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            StartAimMode(baseDuration, true);
            var model = GetModelTransform();
            HitBoxGroup group = null;
            if (model) foreach (var candidate in model.GetComponents<HitBoxGroup>()) if (candidate.groupName == "Headbutt") group = candidate;
            attack = new OverlapAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = TeamComponent.GetObjectTeam(gameObject), hitBoxGroup = group,
                damage = damageStat * damageCoefficient, isCrit = RollCrit(), forceVector = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized * forceMagnitude,
                damageType = DamageTypeCombo.GenericPrimary
            };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (!isAuthority) return;
            // The hit lands at a fixed half of an unscaled duration, while the game's headbutt
            // follows its animation and shortens with attack speed.
            if (!fired && fixedAge >= baseDuration * 0.5f) { fired = true; attack.Fire(); }
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
