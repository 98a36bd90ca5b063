// Stand-in for the game's damage path: HealthComponent, death, DamageInfo/DamageReport, damage types, dots and the global damage events.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : NetworkBehaviour
    {
        public float health, shield, barrier;
        private float damageProcessed;

        public float Networkhealth { get => health; set { health = value; SetDirtyBit(1u); } }
        public float Networkshield { get => shield; set { shield = value; SetDirtyBit(2u); } }
        public float Networkbarrier { get => barrier; set { barrier = value; SetDirtyBit(4u); } }

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0;
        public float fullHealth => body ? body.maxHealth : 0;
        /// <summary>
        /// Fixed at 0 in this stub, so shield never counts toward fullCombinedHealth or
        /// combinedHealthFraction; in the game it follows the body's max shield.
        /// </summary>
        public float fullShield => 0;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealthFraction => fullCombinedHealth > 0 ? combinedHealth / fullCombinedHealth : 0;
        public bool IsImmuneToPhysicsForces() => false;

        /// <summary>
        /// Only health regen runs here; barrier does not decay each step as it does in the game, so
        /// it stays until a hit uses it.
        /// </summary>
        private void FixedUpdate()
        {
            var b = body;
            if (NetworkServer.active && alive && b && b.regen > 0) Heal(b.regen * Time.fixedDeltaTime, default, false);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || amount <= 0 || health >= fullHealth) return 0;
            float before = health;
            Networkhealth = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        /// Server entry: runs TakeDamageProcess, then raises the damage events with the same DamageInfo.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo == null) return;
            float before = combinedHealth;
            damageProcessed = 0;
            TakeDamageProcess(damageInfo);
            if (damageInfo.rejected) return;
            var report = new DamageReport(damageInfo, this, damageProcessed, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (NetworkClient.active)
                GlobalEventManager.ClientDamageNotified(new DamageDealtMessage
                {
                    victim = gameObject, attacker = damageInfo.attacker, damage = damageProcessed,
                    damageType = damageInfo.damageType, delayedHit = damageInfo.delayedDamageSecondHalf
                });
            if (alive) return;
            GlobalEventManager.OnCharacterDeath(report);
            GetComponent<CharacterDeathBehavior>()?.OnDeath();
        }

        /// Applies a hit barrier first, then shield, then health, each through its Network* setter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected) return;
            // No armor is applied here, unlike the game, so a 10 damage hit removes 10 (20 on a
            // crit) whatever the victim's armor.
            float damage = Mathf.Max(0, damageInfo.damage * (damageInfo.crit ? 2f : 1f));
            damageProcessed = damage;
            float rest = damage;
            if (barrier > 0 && rest > 0) { float used = Mathf.Min(barrier, rest); Networkbarrier = barrier - used; rest -= used; }
            if (shield > 0 && rest > 0) { float used = Mathf.Min(shield, rest); Networkshield = shield - used; rest -= used; }
            if (rest > 0) Networkhealth = Mathf.Max(0, health - rest);
            var motor = body ? body.characterMotor : null;
            if (motor && damageInfo.force.sqrMagnitude > 0 && !IsImmuneToPhysicsForces()) motor.ApplyForce(damageInfo.force);
        }
    }

    /// The body's death: its death machine enters the death state, the idle machines go idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(new EntityStates.GenericCharacterDeath());
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new EntityStates.Idle());
        }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected, delayedDamageSecondHalf;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public HurtBox inflictedHurtbox;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly BodyIndex victimBodyIndex;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly GameObject attacker;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public readonly DotController.DotIndex dotType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
            victimTeamIndex = victim ? TeamComponent.GetObjectTeam(victim.gameObject) : TeamIndex.None;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }
    }

    public class DamageDealtMessage : MessageBase
    {
        public GameObject victim, attacker;
        public float damage;
        public bool delayedHit;
        public DamageTypeCombo damageType;
    }

    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    [Flags]
    public enum DamageType : uint { Generic = 0, BypassArmor = 2, DoT = 0x400000 }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);
    }

    public struct ProcChainMask { }

    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Burn = 1 }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathServer;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        public static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        public static void ClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
        public static void OnCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }
}
