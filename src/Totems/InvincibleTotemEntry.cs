/*
 * Adapts InvincibleTotem and InvincibleTotemRules to the shared TotemEntry shape that
 * TotemRegistry stores. Nearly every member forwards to those classes; the rest supply fixed
 * names, mastery text and styles.
 */
using BepInEx.Configuration;
using RiskOfInvincible.Survivors.Invincible;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Totems
{
    internal sealed class InvincibleTotemEntry : TotemEntry
    {
        public override string Name => InvincibleTotem.Name;
        public override string CharacterName => "Invincible";
        public override string BodyName => InvincibleTotem.BodyName;
        /// <summary>
        /// EarnedLevel and Level return the same value.
        /// </summary>
        public override int EarnedLevel(UserProfile profile) => InvincibleTotem.Level(profile);
        public override string MasteryName => "Still Standing";
        public override string MasteryDescription => "Recover <style=cIsHealing>20% max HP</style> when Unbreakable's immunity ends.";
        public override ConfigEntry<int> MasteryKills => InvincibleTotem.MasteryKills;
        public override Texture2D Artwork => InvincibleTotem.Artwork;
        public override int Level(UserProfile p) => InvincibleTotem.Level(p);
        public override ulong Kills(UserProfile p) => InvincibleTotem.Kills(p);
        public override bool Equipped(UserProfile p) => InvincibleTotem.Equipped(p);
        public override void SetEquipped(UserProfile p, bool value) => InvincibleTotem.SetEquipped(p, value);
        public override string PrimaryBonus(int level) => "<style=cIsDamage>+" + InvincibleTotem.DamageText(level) + " damage</style>";
        public override string UpgradeText(int level) => InvincibleTotem.UpgradeText(level);
        /// <summary>
        /// Empty below level 10, where HealingPercent is 0.
        /// </summary>
        public override string SecondaryBonus(int level) => InvincibleTotemRules.HealingPercent(level) > 0f ? InvincibleTotem.HealingText(level) + " max HP per kill" : "";
        public override string SecondaryStyle => "cIsHealing";
        /// <summary>
        /// Going Steady is listed from level 30 upward. The " • " separator before the base class's
        /// names is added only at TotemProgressRules.MaxLevel.
        /// </summary>
        public override string PassiveNames(int level) => (level >= InvincibleTotemRules.GoingSteadyLevel ? InvincibleTotemRules.GoingSteadyName + (level == TotemProgressRules.MaxLevel ? " • " : "") : "") + base.PassiveNames(level);
        public override BuffDef LevelBuff => HumanAdrenaline.TotemLevel;
    }
}
