/*
 * Registers the unlockables for three Invincible skills and defines the achievements that grant
 * the skin unlockables. Skill unlocks are matched by skill name and return their UnlockableDef to
 * the caller. Each skin achievement is tied to the Invincible body. The server-tracked ones add a
 * ServerTracker only while the body requirement holds. Each tracker subscribes to one game event
 * on install, rechecks the player's current body and the event details through
 * InvincibleSkinUnlockRules, and grants the achievement when the check passes.
 */
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible;
internal static class InvincibleSkillUnlocks
{
    /// <summary>
    /// Unrecognised skill names return null without adding any tokens or unlockables.
    /// </summary>
    internal static UnlockableDef Register(ContentPack content, SkillDef skill) => skill.skillName switch
    {
        "ROI_InvincibleBarrage" => Register(content, "ROI_InvincibleFasterThanYou", "ROI.Skills.Invincible.Barrage", "Invincible: Faster Than You.", "As Invincible, reach 300% attack speed.", skill),
        "ROI_InvincibleHeadbutt" => Register(content, "ROI_InvincibleHardheaded", "ROI.Skills.Invincible.Headbutt", "Invincible: Hardheaded.", "As Invincible, survive a hit dealing at least 90% of your maximum health.", skill),
        "ROI_InvincibleMeteor" => Register(content, "ROI_InvincibleIWontHesitate", "ROI.Skills.Invincible.Meteor", "Invincible: I Won't Hesitate.", "As Invincible, kill 25 enemies within 5 seconds.", skill),
        _ => null
    };

    /// <summary>
    /// Works like the skin version, except the name token and icon always come from the skill, and
    /// the def is returned instead of being assigned to the skill here.
    /// </summary>
    private static UnlockableDef Register(ContentPack content, string achievement, string reward, string name, string description, SkillDef skill)
    {
        var prefix = $"ACHIEVEMENT_{achievement.ToUpperInvariant()}";
        R2API.LanguageAPI.Add($"{prefix}_NAME", name);
        R2API.LanguageAPI.Add($"{prefix}_DESCRIPTION", description);
        var unlock = ScriptableObject.CreateInstance<UnlockableDef>();
        unlock.cachedName = reward;
        unlock.nameToken = skill.skillNameToken;
        unlock.achievementIcon = skill.icon;
        content.unlockableDefs.Add(new[] { unlock });
        return unlock;
    }
}

/// <summary>
/// The reward string matches the cachedName given to the blue skin's unlockable, which links this
/// achievement to that skin; no server tracker is listed.
/// </summary>
[RegisterAchievement(InvincibleSkinUnlockRules.BlueAchievement, InvincibleSkinUnlockRules.BlueReward, null, 0u, null)]
public sealed class InvincibleStillHavingFunAchievement : BasePerSurvivorClearGameMonsoonAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex(InvincibleSkinUnlockRules.BodyName);
}

/// <summary>
/// Common base for the server-side skin achievements: server tracking is switched on and off
/// together with the Invincible body requirement.
/// </summary>
public abstract class InvincibleServerSkinAchievement : BaseAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex(InvincibleSkinUnlockRules.BodyName);
    protected override void OnBodyRequirementMet()
    {
        base.OnBodyRequirementMet();
        SetServerTracked(true);
    }
    /// <summary>
    /// Teardown runs in the reverse order of OnBodyRequirementMet: tracking stops before the base
    /// handling.
    /// </summary>
    protected override void OnBodyRequirementBroken()
    {
        SetServerTracked(false);
        base.OnBodyRequirementBroken();
    }
}

[RegisterAchievement(InvincibleSkinUnlockRules.SinisterAchievement, InvincibleSkinUnlockRules.SinisterReward, null, 0u, typeof(InvinciblePatheticAchievement.ServerTracker))]
public sealed class InvinciblePatheticAchievement : InvincibleServerSkinAchievement
{
    /// <summary>
    /// Installed on the server only while tracking is on; the event subscription lasts exactly from
    /// install to uninstall.
    /// </summary>
    public sealed class ServerTracker : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            BossGroup.onBossGroupDefeatedServer += OnBossDefeated;
        }
        public override void OnUninstall()
        {
            // Without this unsubscribe, the handler would keep granting after tracking stops.
            BossGroup.onBossGroupDefeatedServer -= OnBossDefeated;
            base.OnUninstall();
        }
        void OnBossDefeated(BossGroup group)
        {
            // Returns early for missing groups and off the server.
            if (!NetworkServer.active || !group) return;
            var body = GetCurrentBody();
            // The body is checked again here because it can be missing, for example after death,
            // even while tracking is on.
            var invincible = body && body.bodyIndex == BodyCatalog.FindBodyIndex(InvincibleSkinUnlockRules.BodyName);
            // Boss groups without a TeleporterInteraction become false when passed as a bool, so
            // only teleporter bosses count.
            var teleporter = group.GetComponent<TeleporterInteraction>();
            // Example: a teleporter group defeated 12.4 seconds after it was enabled grants; one
            // at 16 seconds does not.
            if (InvincibleSkinUnlockRules.FastTeleporter(invincible, teleporter, group.fixedTimeSinceEnabled)) Grant();
        }
    }
}

[RegisterAchievement(InvincibleSkinUnlockRules.OmniAchievement, InvincibleSkinUnlockRules.OmniReward, null, 0u, typeof(InvincibleIAlwaysHatedYouAchievement.ServerTracker))]
public sealed class InvincibleIAlwaysHatedYouAchievement : InvincibleServerSkinAchievement
{
    public sealed class ServerTracker : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            GlobalEventManager.onCharacterDeathServer += OnDeath;
        }
        public override void OnUninstall()
        {
            GlobalEventManager.onCharacterDeathServer -= OnDeath;
            base.OnUninstall();
        }
        void OnDeath(DamageReport report)
        {
            // A victim with no body index has no name to look up, and without this player's master
            // the kill cannot be credited.
            if (!NetworkServer.active || report == null || report.victimBodyIndex == BodyIndex.None || !networkUser || !networkUser.master) return;
            var body = GetCurrentBody();
            var invincible = body && body.bodyIndex == BodyCatalog.FindBodyIndex(InvincibleSkinUnlockRules.BodyName);
            // Credit needs the attacker's master to be this player's own master, so kills by other
            // players never count.
            if (InvincibleSkinUnlockRules.TwistedScavenger(invincible, report.attackerMaster == networkUser.master, BodyCatalog.GetBodyName(report.victimBodyIndex))) Grant();
        }
    }
}

[RegisterAchievement(InvincibleSkinUnlockRules.MohawkAchievement, InvincibleSkinUnlockRules.MohawkReward, null, 0u, typeof(InvincibleThatWouldBeTellingAchievement.ServerTracker))]
public sealed class InvincibleThatWouldBeTellingAchievement : InvincibleServerSkinAchievement
{
    public sealed class ServerTracker : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            RoR2.Artifacts.DoppelgangerInvasionManager.onDoppelgangerDeath += OnDeath;
        }
        public override void OnUninstall()
        {
            RoR2.Artifacts.DoppelgangerInvasionManager.onDoppelgangerDeath -= OnDeath;
            base.OnUninstall();
        }
        void OnDeath(DamageReport report)
        {
            // Unlike the Twisted Scavenger check, victimBodyIndex is not checked, since ownership
            // is decided from the victim's master.
            if (!NetworkServer.active || report == null || !networkUser || !networkUser.master) return;
            var master = networkUser.master;
            var body = GetCurrentBody();
            var invincible = body && body.bodyIndex == BodyCatalog.FindBodyIndex(InvincibleSkinUnlockRules.BodyName);
            // Besides the body check, all three facts must hold: the VengeanceEnabled flag, this
            // master dealt the kill, and IsOwnUmbra for this master and the victim master.
            if (InvincibleSkinUnlockRules.OwnUmbra(invincible, InvincibleUmbraOwnership.VengeanceEnabled, report.attackerMaster == master, InvincibleUmbraOwnership.IsOwnUmbra(master, report.victimMaster))) Grant();
        }
    }
}
