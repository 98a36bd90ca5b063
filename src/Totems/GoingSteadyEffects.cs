/*
 * Gives bodies the Going Steady totem effects through two hidden buffs. On the server,
 * RefreshTeams works out the buff counts: the number of qualifying sources on each team, plus a
 * marker for each source that has a living Earth's Defenders teammate. A Harmony postfix on
 * CharacterBody.RecalculateStats reads those counts on every stat pass and scales damage and skill
 * cooldowns. Register must run before Initialize or RefreshTeams can do anything, because both of
 * those check that the buffs exist.
 */
using System.Collections.Generic;
using HarmonyLib;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Totems
{
    internal static class GoingSteadyEffects
    {
        /// <summary>
        /// TeamCooldown stacks, and its count is the number of sources on the body's team.
        /// AllyAttack does not stack; it only marks a source.
        /// </summary>
        internal static BuffDef TeamCooldown, AllyAttack;
        private static Harmony hooks;
        /// <summary>
        /// Scratch state for one RefreshTeams pass. It is cleared at the start of each pass and
        /// again in Shutdown.
        /// </summary>
        private static readonly Dictionary<TeamIndex, int> sources = new Dictionary<TeamIndex, int>();
        private static readonly HashSet<CharacterBody> marksWithDefenderAlly = new HashSet<CharacterBody>();
        /// <summary>
        /// Delegate built by reflection over the setter of CharacterBody.damage. The postfix uses
        /// it to write the damage stat directly.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetDamage = (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(typeof(System.Action<CharacterBody, float>), AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.damage)));

        internal static void Register(RoR2.ContentManagement.ContentPack content, Sprite icon)
        {
            TeamCooldown = Make("ROI_GoingSteadyCooldown", icon, true);
            AllyAttack = Make("ROI_GoingSteadyCoalition", icon, false);
            content.buffDefs.Add(new BuffDef[] { TeamCooldown, AllyAttack });
        }
        private static BuffDef Make(string name, Sprite icon, bool stack)
        {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.iconSprite = icon; b.canStack = stack; b.isHidden = true; b.ignoreGrowthNectar = true;
            return b;
        }
        internal static void Initialize()
        {
            hooks = new Harmony("com.oatmeal.riskofinvincible.invincible.goingsteady");
            hooks.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(GoingSteadyEffects), nameof(ApplyStats)));
        }
        internal static void Shutdown()
        {
            // Called with false, the refresh sets every body's count for both buffs to zero before
            // the patch is removed, so no stacks are left behind. On a client the early return
            // skips this step.
            RefreshTeams(false);
            hooks?.UnpatchSelf();
            hooks = null;
            sources.Clear();
            marksWithDefenderAlly.Clear();
        }
        internal static void RefreshTeams(bool allowSources = true)
        {
            // Server only, and a no-op until Register has created both buffs.
            if (!NetworkServer.active || !TeamCooldown || !AllyAttack) return;
            sources.Clear();
            marksWithDefenderAlly.Clear();
            if (allowSources)
                foreach (CharacterBody source in CharacterBody.readOnlyInstancesList)
                {
                    if (!Living(source) || !InvincibleTotemRules.GoingSteadyActive(InvincibleTotemRuntime.ActiveLevel(source), true)) continue;
                    TeamIndex team = source.teamComponent.teamIndex;
                    // Each qualifying source adds one to its team's count. For example, two
                    // level-30 Invincibles on the same team give that team a count of 2.
                    sources[team] = sources.TryGetValue(team, out int used) ? used + 1 : 1;
                    foreach (TeamComponent member in TeamComponent.GetTeamMembers(team))
                    {
                        CharacterBody body = member.body;
                        // A source is marked once it finds any living teammate, other than itself,
                        // that carries the EarthsDefenders faction tag. The break stops the search
                        // after that first match.
                        if (body && body != source && Living(body) && body.GetComponent<FactionIdentity>()?.Has(FactionTag.EarthsDefenders) == true) { marksWithDefenderAlly.Add(source); break; }
                    }
                }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body) continue;
                // Dead or teamless bodies get a count of 0, which strips any stacks they held.
                int cooldown = Living(body) && sources.TryGetValue(body.teamComponent.teamIndex, out int n) ? n : 0;
                Set(body, TeamCooldown, cooldown);
                Set(body, AllyAttack, marksWithDefenderAlly.Contains(body) ? 1 : 0);
            }
        }
        private static bool Living(CharacterBody body) => body && body.isActiveAndEnabled && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.None && body.healthComponent && body.healthComponent.alive;
        /// <summary>
        /// Writes the buff count only when it differs from the current one.
        /// </summary>
        private static void Set(CharacterBody body, BuffDef buff, int count) { if (body.GetBuffCount(buff) != count) body.SetBuffCount(buff.buffIndex, count); }
        internal static void ApplyStats(CharacterBody __instance)
        {
            // A marked body gets its computed damage multiplied by 1.05.
            if (AllyAttack && __instance.HasBuff(AllyAttack)) SetDamage(__instance, __instance.damage * InvincibleTotemRules.AllyDamageMultiplier(true));
            if (!TeamCooldown || !__instance.skillLocator) return;
            int count = __instance.GetBuffCount(TeamCooldown);
            if (count <= 0) return;
            float multiplier = InvincibleTotemRules.CooldownMultiplier(count);
            SkillLocator locator = __instance.skillLocator;
            // The same GenericSkill can fill more than one slot. The inequality checks below make
            // sure each distinct skill is scaled only once. For example, with a count of 2, each
            // distinct skill's cooldownScale is multiplied by 0.8649.
            GenericSkill primary = locator.primary, secondary = locator.secondaryBonusStockSkill, utility = locator.utilityBonusStockSkill, special = locator.specialBonusStockSkill;
            if (primary) primary.cooldownScale *= multiplier;
            if (secondary && secondary != primary) secondary.cooldownScale *= multiplier;
            if (utility && utility != primary && utility != secondary) utility.cooldownScale *= multiplier;
            if (special && special != primary && special != secondary && special != utility) special.cooldownScale *= multiplier;
        }
    }
}
