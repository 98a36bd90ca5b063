/*
 * Connects the totem effects to game events on the host. Initialize installs the Going Steady
 * patch, recomputes team buffs whenever server totem levels are applied, and heals killers on each
 * server-side death. Shutdown removes both handlers and then the patch.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Totems
{
    internal static class InvincibleTotemRuntime
    {
        internal static void Initialize(GameObject owner)
        {
            GoingSteadyEffects.Initialize();
            TotemSynchronization.ServerLevelsApplied += Refresh;
            GlobalEventManager.onCharacterDeathServer += OnKill;
        }

        internal static void Shutdown()
        {
            TotemSynchronization.ServerLevelsApplied -= Refresh;
            GlobalEventManager.onCharacterDeathServer -= OnKill;
            GoingSteadyEffects.Shutdown();
        }

        /// <summary>
        /// A body's active level is its TotemLevel buff count. It counts only on bodies that have a
        /// HumanAdrenaline component, and only when that buff exists; otherwise it is 0.
        /// </summary>
        internal static int ActiveLevel(CharacterBody body) => body && body.GetComponent<RiskOfInvincible.Survivors.Invincible.HumanAdrenaline>() && RiskOfInvincible.Survivors.Invincible.HumanAdrenaline.TotemLevel ? body.GetBuffCount(RiskOfInvincible.Survivors.Invincible.HumanAdrenaline.TotemLevel) : 0;
        private static void OnKill(DamageReport report)
        {
            // Ignores clients, missing bodies, self-kills and kills of a teammate.
            if (!NetworkServer.active || !report.attackerBody || !report.victimBody || report.attackerBody == report.victimBody || report.attackerTeamIndex == report.victimTeamIndex) return;
            HealthComponent attacker = report.attackerBody.healthComponent;
            // Converts the tier percentage to a fraction. For example, at level 30 that is 1.5 ×
            // 0.01 = 0.015, so a body with 1000 full health heals 15.
            float percent = InvincibleTotemRules.HealingPercent(ActiveLevel(report.attackerBody)) * 0.01f;
            if (attacker && attacker.alive && percent > 0f) attacker.Heal(attacker.fullHealth * percent, default, true);
        }

        private static void Refresh() => GoingSteadyEffects.RefreshTeams();
    }
}
