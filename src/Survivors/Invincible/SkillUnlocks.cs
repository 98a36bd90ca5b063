/*
 * Defines the unlock conditions for three Invincible skills. InvincibleSkillUnlockRules holds the
 * achievement and reward identifiers and the pure checks, and InvincibleKillWindow counts kills
 * inside a sliding 5-second window. The attack-speed achievement polls the local body through
 * RoR2Application.onUpdate while the body requirement holds. The damage and kill-streak
 * achievements use server trackers that subscribe to GlobalEventManager events on install and
 * unsubscribe on uninstall. Each calls Grant once its check passes.
 */
using RoR2;
using RoR2.Achievements;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class InvincibleSkillUnlockRules
    {
        internal const string BarrageAchievement = "ROI_InvincibleFasterThanYou";
        internal const string BarrageReward = "ROI.Skills.Invincible.Barrage";
        internal const string HeadbuttAchievement = "ROI_InvincibleHardheaded";
        internal const string HeadbuttReward = "ROI.Skills.Invincible.Headbutt";
        internal const string MeteorAchievement = "ROI_InvincibleIWontHesitate";
        internal const string MeteorReward = "ROI.Skills.Invincible.Meteor";

        internal static bool AttackSpeed(bool mark, float speed)
        {
            // NaN fails the >= comparison, and infinity is excluded explicitly.
            return mark && speed >= 3f && !float.IsInfinity(speed);
        }

        internal static bool SurvivedHit(bool mark, bool alive, bool rejected, bool dot, float damage,
            float lostCombinedHealth, float maximumHealth)
        {
            // The smaller of the reported damage and the combined health actually lost must reach
            // 90% of full health. Example: with 500 full health the bar is 450, so a hit reporting
            // 600 damage that removed only 400 health fails. Dead victims, rejected hits and
            // damage-over-time ticks never qualify.
            return mark && alive && !rejected && !dot && maximumHealth > 0f && !float.IsInfinity(maximumHealth) &&
                Math.Min(damage, lostCombinedHealth) >= maximumHealth * 0.9f;
        }

        internal static bool ManagedReward(string id)
        {
            // Membership test over a fixed set of seven reward identifiers.
            return id == "ROI.Skins.Invincible.BlueSuit" || id == "ROI.Skins.Invincible.Sinister" ||
                id == "ROI.Skins.Invincible.OmniMark" || id == "ROI.Skins.Invincible.Mohawk" ||
                id == BarrageReward || id == HeadbuttReward || id == MeteorReward;
        }

        internal static bool ManagedAchievement(string id)
        {
            // Membership test over a fixed set of seven achievement identifiers.
            return id == "ROI_InvincibleStillHavingFun" || id == "ROI_InvinciblePathetic" ||
                id == "ROI_InvincibleIAlwaysHatedYou" || id == "ROI_InvincibleThatWouldBeTelling" ||
                id == BarrageAchievement || id == HeadbuttAchievement || id == MeteorAchievement;
        }
    }

    /// <summary>
    /// Holds kill timestamps in a queue and reports when 25 of them fall inside 5 seconds.
    /// </summary>
    internal sealed class InvincibleKillWindow
    {
        private readonly Queue<float> kills = new Queue<float>(25);
        private float lastTime = float.NegativeInfinity;

        internal void Reset()
        {
            kills.Clear();
            lastTime = float.NegativeInfinity;
        }

        internal bool Add(float now)
        {
            // Invalid timestamps are ignored and leave the window unchanged.
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f)
                return false;
            // A timestamp earlier than the last one clears the window, so entries from an older
            // clock cannot count toward the new one.
            if (now < lastTime)
                Reset();
            lastTime = now;
            // Only entries more than 5 s old are dropped. Example: kills at 0 and 5 both count,
            // but a kill at 5.01 removes the one at 0.
            while (kills.Count > 0 && now - kills.Peek() > 5f)
                kills.Dequeue();
            // Dropping the oldest entry at 25 keeps the queue at no more than 25, matching its
            // initial capacity.
            if (kills.Count == 25)
                kills.Dequeue();
            kills.Enqueue(now);
            return kills.Count >= 25;
        }
    }

    [RegisterAchievement(InvincibleSkillUnlockRules.BarrageAchievement,
        InvincibleSkillUnlockRules.BarrageReward, null, 0, null)]
    public sealed class InvincibleFasterThanYouAchievement : BaseAchievement
    {
        /// <summary>
        /// Unscaled time before which Check skips its work, which limits checks to every 0.25 s.
        /// </summary>
        private float nextCheck;

        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("ROI_InvincibleBody");
        }

        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Resetting to 0 lets the immediate Check below run.
            nextCheck = 0f;
            RoR2Application.onUpdate += Check;
            Check();
        }

        protected override void OnBodyRequirementBroken()
        {
            RoR2Application.onUpdate -= Check;
            base.OnBodyRequirementBroken();
        }

        public override void OnUninstall()
        {
            // Both unsubscribe paths are harmless if the handler was already removed.
            RoR2Application.onUpdate -= Check;
            base.OnUninstall();
        }

        private void Check()
        {
            if (Time.unscaledTime < nextCheck)
                return;
            nextCheck = Time.unscaledTime + 0.25f;
            var body = localUser?.cachedBody;
            if (body && InvincibleSkillUnlockRules.AttackSpeed(body.bodyIndex == requiredBodyIndex, body.attackSpeed))
                Grant();
        }
    }

    [RegisterAchievement(InvincibleSkillUnlockRules.HeadbuttAchievement,
        InvincibleSkillUnlockRules.HeadbuttReward, null, 0, typeof(InvincibleHardheadedAchievement.ServerTracker))]
    public sealed class InvincibleHardheadedAchievement : InvincibleServerSkinAchievement
    {
        public sealed class ServerTracker : BaseServerAchievement
        {
            public override void OnInstall()
            {
                base.OnInstall();
                GlobalEventManager.onServerDamageDealt += OnDamage;
            }

            public override void OnUninstall()
            {
                GlobalEventManager.onServerDamageDealt -= OnDamage;
                base.OnUninstall();
            }

            private void OnDamage(DamageReport report)
            {
                // Only reports on the body that IsCurrentBody accepts are considered.
                if (!NetworkServer.active || report == null || !report.victim || !report.victimBody ||
                    !IsCurrentBody(report.victimBody))
                    return;
                var health = report.victim;
                var mark = report.victimBody.bodyIndex == BodyCatalog.FindBodyIndex("ROI_InvincibleBody");
                // Health lost is combined health before the hit minus combined health now.
                if (InvincibleSkillUnlockRules.SurvivedHit(mark, health.alive, report.damageInfo.rejected,
                    report.dotType != DotController.DotIndex.None, report.damageDealt,
                    report.combinedHealthBeforeDamage - health.combinedHealth, health.fullHealth))
                {
                    Grant();
                }
            }
        }
    }

    [RegisterAchievement(InvincibleSkillUnlockRules.MeteorAchievement,
        InvincibleSkillUnlockRules.MeteorReward, null, 0, typeof(InvincibleIWontHesitateAchievement.ServerTracker))]
    public sealed class InvincibleIWontHesitateAchievement : InvincibleServerSkinAchievement
    {
        public sealed class ServerTracker : BaseServerAchievement
        {
            private readonly InvincibleKillWindow window = new InvincibleKillWindow();

            public override void OnInstall()
            {
                base.OnInstall();
                window.Reset();
                GlobalEventManager.onCharacterDeathServer += OnDeath;
            }

            public override void OnUninstall()
            {
                GlobalEventManager.onCharacterDeathServer -= OnDeath;
                window.Reset();
                base.OnUninstall();
            }

            private void OnDeath(DamageReport report)
            {
                // Only kills credited to this user's master against a different team count.
                if (!NetworkServer.active || !Run.instance || report == null || !report.victimBody ||
                    !networkUser || !networkUser.master || report.attackerMaster != networkUser.master ||
                    report.attackerTeamIndex == report.victimTeamIndex)
                {
                    return;
                }
                var body = GetCurrentBody();
                if (!body || body.bodyIndex != BodyCatalog.FindBodyIndex("ROI_InvincibleBody") ||
                    !window.Add(Run.FixedTimeStamp.now.t))
                {
                    return;
                }
                Grant();
            }
        }
    }
}
