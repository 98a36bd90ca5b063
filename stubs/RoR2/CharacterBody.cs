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
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, SprintAnyDirection = 32 }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public Transform coreTransform, aimOriginTransform;
        public float baseMaxHealth = 110, levelMaxHealth = 33, baseRegen = 1, levelRegen = 0.2f, baseMaxShield, levelMaxShield,
            baseMoveSpeed = 7, levelMoveSpeed, baseAcceleration = 80, baseJumpPower = 15, levelJumpPower,
            baseDamage = 12, levelDamage = 2.4f, baseAttackSpeed = 1, levelAttackSpeed, baseCrit = 1, levelCrit,
            baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
        public float level { get; set; } = 1;
        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public GameObject masterObject { get; set; }
        public bool isPlayerControlled { get; set; }
        public bool isBoss { get; set; }
        public bool isChampion { get; set; }

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float maxBarrier { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public bool statsDirty;
        public float aimTimer;

        private bool sprinting;
        private float lastMaxHealth, lastMaxShield;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }

        private int[] buffs = new int[0];
        private readonly List<(BuffIndex index, float timer)> timedBuffs = new List<(BuffIndex, float)>();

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

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition => characterMotor ? transform.position + Vector3.down * (characterMotor.capsuleHeight * 0.5f) : transform.position;
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
        private void Start()
        {
            RecalculateStats();
            var health = healthComponent;
            if (health && NetworkServer.active) { health.Networkhealth = maxHealth; health.Networkshield = maxShield; }
        }

        private void FixedUpdate()
        {
            aimTimer = Mathf.Max(0, aimTimer - Time.fixedDeltaTime);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= Time.fixedDeltaTime;
                if (timed.timer > 0) { timedBuffs[i] = timed; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.index);
            }
            if (statsDirty) RecalculateStats();
        }

        /// Rebuilds every stat from base and level values; the skills' cooldownScale starts again from 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            float levels = level - 1, oldHealth = lastMaxHealth, oldShield = lastMaxShield;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            maxShield = baseMaxShield + levelMaxShield * levels;
            maxBarrier = maxHealth + maxShield;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels) * (isSprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levels;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            armor = baseArmor + levelArmor * levels;
            var skills = skillLocator;
            if (skills)
                foreach (var skill in new[] { skills.primary, skills.secondaryBonusStockSkill, skills.utilityBonusStockSkill, skills.specialBonusStockSkill })
                    if (skill) skill.cooldownScale = 1f;
            var health = healthComponent;
            if (health && NetworkServer.active)
            {
                // Raised maxima raise the current values by the same amount, as the game does.
                if (maxHealth > oldHealth) health.Networkhealth = health.health + maxHealth - oldHealth;
                if (maxShield > oldShield) health.Networkshield = health.shield + maxShield - oldShield;
            }
            lastMaxHealth = maxHealth; lastMaxShield = maxShield;
        }

        public string GetSubtitle() => Language.GetString(subtitleNameToken);
        public void SetAimTimer(float duration) => aimTimer = duration;

        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (!NetworkServer.active || buffType < 0 || GetBuffCount(buffType) == newCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, (int)buffType + 1);
            buffs[(int)buffType] = Math.Max(0, newCount);
            statsDirty = true;
            SetDirtyBit(1u);
        }

        public void AddBuff(BuffIndex buffType)
        {
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && HasBuff(buffType)) return;
            SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        }
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex < 0 || !NetworkServer.active) return;
            if (!buffDef.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == buffDef.buffIndex) { timedBuffs[i] = (buffDef.buffIndex, Mathf.Max(timedBuffs[i].timer, duration)); return; }
            timedBuffs.Add((buffDef.buffIndex, duration));
            AddBuff(buffDef.buffIndex);
        }
        public void AddTimedBuff(BuffIndex buffType, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(buffType), duration);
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

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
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

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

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
            return identity ? identity.hasAuthority : NetworkServer.active;
        }

        public static bool CheckRoll(float percentChance) => percentChance > 0 && UnityEngine.Random.Range(0, 10000) < percentChance * 100f;
    }
}
