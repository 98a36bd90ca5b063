// Stand-in for the game's CharacterBody with stats, buffs and teams, plus BuffDef/BuffCatalog, Inventory/ItemDef and Util.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { IgnoreFallDamage = 1 }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public Transform aimOriginTransform;
        public float baseMaxHealth = 110, baseRegen = 1, levelRegen = 0.2f, baseMoveSpeed = 7, baseAcceleration = 80, baseJumpPower = 15,
            baseDamage = 12, baseAttackSpeed = 1, baseCrit = 1, sprintingSpeedMultiplier = 1.45f;
        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public GameObject masterObject { get; set; }
        public bool isPlayerControlled { get; set; }
        public bool isBoss { get; set; }
        public bool isChampion { get; set; }

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public bool statsDirty;
        public float aimTimer;

        private bool sprinting;
        private float lastMaxHealth;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }

        private int[] buffs = new int[0];

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => masterObject ? masterObject.GetComponent<Inventory>() : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public HurtBoxGroup hurtBoxGroup
        {
            get { var model = modelLocator ? modelLocator.modelTransform : null; return model ? model.GetComponent<HurtBoxGroup>() : GetComponentInChildren<HurtBoxGroup>(true); }
        }
        public HurtBox mainHurtBox { get { var group = hurtBoxGroup; return group ? group.mainHurtBox : GetComponentInChildren<HurtBox>(true); } }

        public Vector3 corePosition => transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition => characterMotor ? transform.position + Vector3.down * (characterMotor.capsuleHeight * 0.5f) : transform.position;
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
        private void Start()
        {
            RecalculateStats();
            var health = healthComponent;
            if (health && NetworkServer.active) health.Networkhealth = maxHealth;
        }

        private void FixedUpdate()
        {
            aimTimer = Mathf.Max(0, aimTimer - Time.fixedDeltaTime);
            if (statsDirty) RecalculateStats();
        }

        /// Rebuilds every stat from base values; the skills' cooldownScale starts again from 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            float oldHealth = lastMaxHealth;
            // Only base values and sprinting count here, unlike the game, which adds per-level
            // growth and the effects of items and buffs; levelRegen is read nowhere in this stub.
            maxHealth = baseMaxHealth;
            regen = baseRegen;
            moveSpeed = baseMoveSpeed * (isSprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            var skills = skillLocator;
            if (skills)
                foreach (var skill in new[] { skills.primary, skills.secondaryBonusStockSkill, skills.utilityBonusStockSkill, skills.specialBonusStockSkill })
                    if (skill) skill.cooldownScale = 1f;
            var health = healthComponent;
            if (health && NetworkServer.active)
            {
                // A raised maximum raises the current value by the same amount, as the game does.
                if (maxHealth > oldHealth) health.Networkhealth = health.health + maxHealth - oldHealth;
            }
            lastMaxHealth = maxHealth;
        }

        public string GetSubtitle() => Language.GetString(subtitleNameToken);
        public void SetAimTimer(float duration) => aimTimer = duration;

        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (!NetworkServer.active || buffType < 0 || GetBuffCount(buffType) == newCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, (int)buffType + 1);
            buffs[(int)buffType] = Math.Max(0, newCount);
            statsDirty = true;
            SetDirtyBit(1u);
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, ignoreGrowthNectar, isCooldown, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    /// Assigns buff indices; the content load calls SetBuffDefs with every pack's buffDefs.
    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];

        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            buffDefs = newBuffDefs;
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }

    public class ItemDef : ScriptableObject
    {
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public Sprite GetIcon() => pickupIconSprite;
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) items[itemDef] = Math.Max(0, GetItemCount(itemDef) + count); }
        public int GetItemCount(ItemDef itemDef) => itemDef && items.TryGetValue(itemDef, out var count) ? count : 0;
        public int GetItemCountEffective(ItemDef itemDef) => GetItemCount(itemDef);
    }

    /// <summary>
    /// Only three teams exist in this stub, unlike the game, whose TeamIndex also has Neutral as 0,
    /// plus Lunar and Void.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Player = 1, Monster = 2 }

    public class TeamComponent : NetworkBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private bool joined;

        public CharacterBody body => GetComponent<CharacterBody>();
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { if (value == _teamIndex) return; bool was = joined; Leave(); _teamIndex = value; if (was) Join(); }
        }

        private void OnEnable() => Join();
        private void OnDisable() => Leave();
        private void Join() { if (joined) return; List(_teamIndex).Add(this); joined = true; }
        private void Leave() { if (joined) List(_teamIndex).Remove(this); joined = false; }
        private static List<TeamComponent> List(TeamIndex team) => members.TryGetValue(team, out var list) ? list : members[team] = new List<TeamComponent>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => List(teamIndex).AsReadOnly();
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public static class Util
    {
        /// The object's NetworkIdentity decides (a host owns everything unless a test marks a copy remote); without one, the server.
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            var identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            // Where no NetworkIdentity is found, the game's Util gives false, whereas this stub
            // gives true whenever the server is active.
            return identity ? identity.hasAuthority : NetworkServer.active;
        }

        public static bool CheckRoll(float percentChance) => percentChance > 0 && UnityEngine.Random.Range(0, 10000) < percentChance * 100f;
    }
}
