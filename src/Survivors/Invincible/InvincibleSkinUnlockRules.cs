/*
 * Defines the identifiers and checks behind the Invincible skin achievements, and registers each
 * skin's unlockable with its achievement text. The string constants are shared with the
 * achievement attributes and server trackers, so each achievement's reward name matches the
 * cachedName set here. The checks take facts the trackers have already worked out, passed in as
 * booleans and names.
 */
namespace RiskOfInvincible.Survivors.Invincible;

internal static class InvincibleSkinUnlockRules {
    internal const string BodyName = "ROI_InvincibleBody";
    internal const string BlueAchievement = "ROI_InvincibleStillHavingFun";
    internal const string BlueReward = "ROI.Skins.Invincible.BlueSuit";
    internal const string SinisterAchievement = "ROI_InvinciblePathetic";
    internal const string SinisterReward = "ROI.Skins.Invincible.Sinister";
    internal const string OmniAchievement = "ROI_InvincibleIAlwaysHatedYou";
    internal const string OmniReward = "ROI.Skins.Invincible.OmniMark";
    internal const string MohawkAchievement = "ROI_InvincibleThatWouldBeTelling";
    internal const string MohawkReward = "ROI.Skins.Invincible.Mohawk";
    /// <summary>
    /// Both ends of the window count: 0 and 15 seconds pass, while 15.01 or a negative time fails.
    /// </summary>
    internal static bool FastTeleporter(bool isInvincible, bool isTeleporter, float seconds) => isInvincible && isTeleporter && seconds >= 0 && seconds <= 15;
    /// <summary>
    /// The or-pattern applies only to victimBody, so any of the four lunar Scavenger body names
    /// matches; a null or other name fails.
    /// </summary>
    internal static bool TwistedScavenger(bool isInvincible, bool creditedToPlayer, string victimBody) => isInvincible && creditedToPlayer && victimBody is "ScavLunar1Body" or "ScavLunar2Body" or "ScavLunar3Body" or "ScavLunar4Body";
    internal static bool OwnUmbra(bool isInvincible, bool vengeance, bool creditedToPlayer, bool ownUmbra) => isInvincible && vengeance && creditedToPlayer && ownUmbra;
}

internal static class InvincibleSkinUnlocks {
    /// <summary>
    /// Index follows the order of InvincibleSkins.Names; skin is null when only the Mohawk
    /// unlockable is registered, without its skin.
    /// </summary>
    internal static void Register(RoR2.ContentManagement.ContentPack content, RoR2.SkinDef skin, int index) {
        string achievement;
        string reward;
        string name;
        string description;
        // Index 0 and unknown indices return early, so no unlockable is attached to those skins.
        switch (index) {
            case 1: achievement = InvincibleSkinUnlockRules.BlueAchievement; reward = InvincibleSkinUnlockRules.BlueReward; name = "Invincible: Still Having Fun?"; description = "As Invincible, beat the game or obliterate on Monsoon."; break;
            case 2: achievement = InvincibleSkinUnlockRules.SinisterAchievement; reward = InvincibleSkinUnlockRules.SinisterReward; name = "Invincible: Pathetic."; description = "As Invincible, defeat a Teleporter boss within 15 seconds of it spawning."; break;
            case 3: achievement = InvincibleSkinUnlockRules.OmniAchievement; reward = InvincibleSkinUnlockRules.OmniReward; name = "Invincible: I Always Hated You."; description = "As Invincible, defeat a Twisted Scavenger."; break;
            case InvincibleSkins.MohawkIndex:
                achievement = InvincibleSkinUnlockRules.MohawkAchievement; reward = InvincibleSkinUnlockRules.MohawkReward; name = "Invincible: That Would Be Telling"; description = "As Invincible, defeat your own Umbra with the Artifact of Vengeance enabled.";
                // Without a SkinDef to take a name token from, the token the unlockable falls back
                // to is registered here.
                if (!skin) R2API.LanguageAPI.Add($"ROI_MARK_SKIN_{index}", InvincibleSkins.Names[index]);
                break;
            default: return;
        }
        // For example, ROI_InvinciblePathetic gives the tokens
        // ACHIEVEMENT_ROI_INVINCIBLEPATHETIC_NAME and
        // ACHIEVEMENT_ROI_INVINCIBLEPATHETIC_DESCRIPTION.
        var prefix = $"ACHIEVEMENT_{achievement.ToUpperInvariant()}";
        R2API.LanguageAPI.Add($"{prefix}_NAME", name);
        R2API.LanguageAPI.Add($"{prefix}_DESCRIPTION", description);
        var unlock = UnityEngine.ScriptableObject.CreateInstance<RoR2.UnlockableDef>();
        unlock.cachedName = reward;
        // If a skin is given, its token and icon are used and the skin is linked to the
        // unlockable; if not, the token falls back to ROI_MARK_SKIN_{index} and no icon is set.
        unlock.nameToken = skin ? skin.nameToken : $"ROI_MARK_SKIN_{index}";
        if (skin) unlock.achievementIcon = skin.icon;
        content.unlockableDefs.Add(new[] { unlock });
        if (skin) skin.unlockableDef = unlock;
    }
}
