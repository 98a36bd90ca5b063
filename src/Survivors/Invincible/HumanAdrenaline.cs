/*
 * Runs a per-body adrenaline resource on the server, filled by dealing and taking damage and
 * drained in FixedUpdate after time out of combat. Server state is mirrored into buff stack
 * counts, and the melee multiplier, rush check, damage reduction and stat postfix all read those
 * counts. Harmony patches carry the effects into the game. A prefix and transpiler on
 * TakeDamageProcess reject or reduce incoming damage and route health and shield writes through
 * Guard, which runs the lethal save with its 3 s immunity, 10 s lock and 90 s cooldown. A
 * RecalculateStats postfix scales attack speed and damage, and an OverlapAttack transpiler boosts
 * melee hits and tags them for DamageDealt. Initialize must bind config before any body ticks, and
 * Register creates the buffs; two coroutine probes exercise all of this on a summoned test body.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RiskOfInvincible.Totems;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal sealed class HumanAdrenaline : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance, the patches and the probes. All except GraspPhase are created
        /// in Register; GraspPhase is taken from GrabState and is not added to the content pack
        /// here.
        /// </summary>
        internal static BuffDef Resource, Unbreakable, Cooldown, RushLock, GraspPhase, TotemLevel;
        internal int AssaultStrikeCounter, LastAssaultSegment = -1;
        /// <summary>
        /// Holds a DamageInfo only while ApplyMeleeDamage's TakeDamage call is running, so
        /// DamageDealt, raised during that call, can tell overlap-attack hits from other damage.
        /// </summary>
        private static readonly HashSet<DamageInfo> MeleeEvents = new HashSet<DamageInfo>();
        /// <summary>
        /// Delegates bound once to the property setters found by AccessTools, so Stats can
        /// overwrite attackSpeed and damage after RecalculateStats has computed them.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetAttackSpeed = (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(typeof(System.Action<CharacterBody, float>), AccessTools.PropertySetter(typeof(CharacterBody), "attackSpeed"));
        private static readonly System.Action<CharacterBody, float> SetDamage = (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(typeof(System.Action<CharacterBody, float>), AccessTools.PropertySetter(typeof(CharacterBody), "damage"));
        private static Harmony harmony;
        /// <summary>
        /// Bound in Initialize and read on every tick and damage event, so Initialize has to run
        /// before any body with this component becomes active.
        /// </summary>
        private static ConfigEntry<float> dealtGain, takenGain, lowMultiplier, decayDelay, decayRate;
        private CharacterBody body;
        /// <summary>
        /// value is the unrounded resource. immuneTime, lockTime and cooldownTime count down in
        /// seconds. combatAge counts seconds since the last gain or trigger, publishAge collects
        /// time toward the next Publish, and lastImpact is the fixedTime of the last impact.
        /// </summary>
        private float value, combatAge, immuneTime, lockTime, cooldownTime, publishAge, lastImpact;
        private readonly StillStandingRecovery recovery = new StillStandingRecovery();
        /// <summary>
        /// Reads the published stack count, not value, so it can trail value by up to one publish
        /// interval and by rounding.
        /// </summary>
        internal float MeleeMultiplier => 1f + AdrenalineMath.Melee(body.GetBuffCount(Resource));
        /// <summary>
        /// Also reads the published count; during a lock this is true because value is pinned at
        /// 100.
        /// </summary>
        internal bool IsRush => body && body.GetBuffCount(Resource) >= 100;
        /// <summary>
        /// Returns true at most once per 0.08 s of fixed time and stamps lastImpact. DamageDealt
        /// checks that same field against a 0.12 s gap.
        /// </summary>
        internal bool TryImpact() { if (Time.fixedTime - lastImpact < .08f) return false; lastImpact = Time.fixedTime; return true; }

        /// <summary>
        /// Reads settings from the "Human Adrenaline" section. If a transpiler below throws because
        /// its call site is missing, patching stops and the damage event is never subscribed.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            dealtGain = config.Bind("Human Adrenaline", "GainPerDamageEvent", .02f, new ConfigDescription("Gain per successful damaging event.", new AcceptableValueRange<float>(0, 100)));
            takenGain = config.Bind("Human Adrenaline", "GainPerTenPercentHealthLost", 2f, new ConfigDescription("Gain for losing 10% maximum combined health.", new AcceptableValueRange<float>(0, 100)));
            lowMultiplier = config.Bind("Human Adrenaline", "LowHealthGenerationMultiplier", 2f, new ConfigDescription("Generation multiplier below 40% combined health.", new AcceptableValueRange<float>(1, 10)));
            decayDelay = config.Bind("Human Adrenaline", "OutOfCombatDelay", 5f, new ConfigDescription("Seconds without dealing/receiving damage before decay.", new AcceptableValueRange<float>(0, 60)));
            decayRate = config.Bind("Human Adrenaline", "DecayPerSecond", 5f, new ConfigDescription("Full adrenaline decay rate after the out-of-combat delay. Starts at 25% of this rate and smoothly reaches it over six seconds.", new AcceptableValueRange<float>(0, 100)));
            harmony = new Harmony("com.examplemodder.riskofinvincible.invincible.adrenaline");
            // The prefix runs before the rewritten body, so a rejected hit never reaches the
            // guarded health writes.
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"), prefix: new HarmonyMethod(typeof(HumanAdrenaline), nameof(BeforeDamage)), transpiler: new HarmonyMethod(typeof(HumanAdrenaline), nameof(GuardHealthWrites)));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(HumanAdrenaline), nameof(Stats)));
            harmony.Patch(AccessTools.Method(typeof(OverlapAttack), "PerformDamageServer"), transpiler: new HarmonyMethod(typeof(HumanAdrenaline), nameof(GuardMeleeDamage)));
            GlobalEventManager.onServerDamageDealt += DamageDealt;
        }
        /// <summary>
        /// Reverses Initialize. The null check lets it run even if Initialize never created the
        /// Harmony instance.
        /// </summary>
        internal static void Shutdown() { GlobalEventManager.onServerDamageDealt -= DamageDealt; harmony?.UnpatchSelf(); }

        internal static void Register(RoR2.ContentManagement.ContentPack content, Sprite portrait, Sprite syringe)
        {
            InvincibleSkillIcons.Fallback = portrait;
            // The resource buff stacks with the rounded value; the syringe sprite is used when
            // given, otherwise the portrait.
            Resource = Make("ROI_HumanAdrenaline", new Color(1f, .32f, .26f), true, false, syringe ? syringe : portrait);
            Unbreakable = Make("ROI_Unbreakable", Color.white, false, false, InvincibleSkillIcons.Get("ShieldedFury"));
            RushLock = Make("ROI_AdrenalineLock", Color.white, false, false, InvincibleSkillIcons.Get("Unbreakable"));
            // Stacks the whole seconds left on cooldown (Publish uses CeilToInt). It is hidden, so
            // it is only visible through GetBuffCount.
            Cooldown = Make("ROI_UnbreakableCooldown", Color.gray, true, true, null);
            Cooldown.isHidden = true;
            GraspPhase = GrabState.PhaseBuff;
            // The Totem probe selects a level by setting this buff's stack count.
            TotemLevel = Make("ROI_InvincibleTotemLevel", Color.yellow, true, false, portrait);
            TotemLevel.isHidden = true;
            content.buffDefs.Add(new[] { Resource, Unbreakable, RushLock, Cooldown, TotemLevel });
            GoingSteadyEffects.Register(content, portrait);
        }
        /// <summary>
        /// Every buff made here ignores growth nectar.
        /// </summary>
        private static BuffDef Make(string name, Color color, bool stacks, bool cooldown, Sprite sprite)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name; def.buffColor = color; def.canStack = stacks; def.isCooldown = cooldown; def.iconSprite = sprite; def.ignoreGrowthNectar = true;
            return def;
        }
        private void Awake() => body = GetComponent<CharacterBody>();
        /// <summary>
        /// Drops any pending recovery when the component is disabled, so a heal armed by a save
        /// cannot pay out later.
        /// </summary>
        private void OnDisable() => recovery.Cancel();
        /// <summary>
        /// Only ticks on the server with a living body. Timers are decremented first, then recovery
        /// is settled, then decay is applied, and buffs are published about every 0.1 s.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent) return;
            if (!body.healthComponent.alive) { recovery.Cancel(); return; }
            // The pre-tick immunity is kept so recovery.Finish and the Unbreakable clear below can
            // both detect the tick on which immunity crosses from positive to zero.
            float t = Time.fixedDeltaTime; var was = immuneTime;
            immuneTime = Mathf.Max(0, immuneTime - t);
            lockTime = Mathf.Max(0, lockTime - t);
            cooldownTime = Mathf.Max(0, cooldownTime - t);
            // Finish gets the before and after immunity, the current totem level and liveness. It
            // returns a fraction of full health to heal; the Totem probe expects 0.2 at level 50
            // and 0 at levels 0, 20 and 49.
            float paid = recovery.Finish(was, immuneTime, InvincibleTotemRuntime.ActiveLevel(body), body.healthComponent.alive);
            // Clears the Unbreakable buff on the exact expiry tick instead of waiting up to 0.1 s
            // for Publish.
            if (was > 0 && immuneTime <= 0) Set(Unbreakable, 0);
            // Example: paid 0.2 with fullHealth 500 heals 100.
            if (paid > 0) body.healthComponent.Heal(body.healthComponent.fullHealth * paid, new ProcChainMask(), true);
            // Uses combatAge from before this tick's increment, with the configured delay and
            // rate.
            float loss = AdrenalineMath.DecayLoss(combatAge, t, decayDelay.Value, decayRate.Value);
            combatAge += t;
            // While locked, the resource is pinned at 100 no matter how much decay is due;
            // otherwise it floors at zero.
            if (lockTime > 0) value = 100f; else value = Mathf.Max(0, value - loss);
            publishAge += t;
            if (publishAge >= .1f) { publishAge = 0; Publish(); }
        }
        /// <summary>
        /// Copies server state into buff counts. Example: value 57.6 gives 58 resource stacks, and
        /// cooldownTime 89.3 gives 90 cooldown stacks.
        /// </summary>
        private void Publish()
        {
            Set(Resource, Mathf.RoundToInt(value));
            Set(Unbreakable, immuneTime > 0 ? 1 : 0);
            Set(RushLock, lockTime > 0 ? 1 : 0);
            Set(Cooldown, Mathf.CeilToInt(cooldownTime));
        }
        /// <summary>
        /// Writes only when the count changes, avoiding redundant buff updates. It also skips a
        /// buff that Register has not created yet.
        /// </summary>
        private void Set(BuffDef buff, int count) { if (buff && body.GetBuffCount(buff) != count) body.SetBuffCount(buff.buffIndex, count); }
        /// <summary>
        /// Any gain resets combatAge, restarting the out-of-combat delay before decay. Gains are
        /// scaled by the low-health multiplier from the combined health fraction, and a lock keeps
        /// the value at 100.
        /// </summary>
        private void Gain(float amount)
        {
            combatAge = 0;
            amount *= AdrenalineMath.GenerationMultiplier(body.healthComponent.combinedHealthFraction, lowMultiplier.Value);
            value = lockTime > 0 ? 100f : AdrenalineMath.Clamp(value + amount);
        }
        /// <summary>
        /// Runs after damage lands on the server. Zero-damage and rejected hits give nothing, and
        /// one hit can feed both the attacker and the victim.
        /// </summary>
        private static void DamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report.damageDealt <= 0 || report.damageInfo.rejected) return;
            var attacker = report.attackerBody ? report.attackerBody.GetComponent<HumanAdrenaline>() : null;
            var victim = report.victimBody ? report.victimBody.GetComponent<HumanAdrenaline>() : null;
            // Hitting yourself gives no attacker gain, though the victim branch below still
            // applies.
            if (attacker && attacker != victim) attacker.Gain(dealtGain.Value);
            // A Special-source hit that came through the overlap-attack path is passed to the
            // body's "Body" state machine, but only when it is currently in ViltrumiteBlitz.
            if (attacker && report.damageInfo.damageType.damageSource == DamageSource.Special && MeleeEvents.Contains(report.damageInfo))
            { var sm = RoR2.EntityStateMachine.FindByCustomName(attacker.gameObject, "Body"); if (sm?.state is ViltrumiteBlitz b) b.OnStrikeDamage(report); }
            // Impact effects for a rushing attacker are spaced at least 0.12 s apart and only fire
            // for overlap-attack hits.
            if (attacker && attacker.IsRush && Time.fixedTime - attacker.lastImpact >= .12f && MeleeEvents.Contains(report.damageInfo))
            {
                attacker.lastImpact = Time.fixedTime;
                CombatEffects.Spawn(CombatEffects.Impact, new EffectData { origin = report.damageInfo.position, scale = 1f }, true);
            }
            // Example: 50 damage on 500 full combined health with takenGain 2 gives 100*50/500 =
            // 10, then 10*2/10 = 2 points before the low-health multiplier. The Max with 1
            // prevents division by zero.
            if (victim) { victim.Gain(100f * report.damageDealt / Mathf.Max(1, report.victim.fullCombinedHealth) * takenGain.Value / 10f); victim.GetComponent<InvincibleHitReaction>()?.OnDamage(report); }
        }
        /// <summary>
        /// A false return makes Harmony skip TakeDamageProcess entirely. While immune, the hit is
        /// marked rejected and never applied; otherwise damage is cut by the reduction for the
        /// current published stacks.
        /// </summary>
        private static bool BeforeDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!NetworkServer.active) return true;
            var passive = __instance.GetComponent<HumanAdrenaline>();
            if (!passive) return true;
            if (passive.immuneTime > 0) { damageInfo.rejected = true; return false; }
            damageInfo.damage *= 1f - AdrenalineMath.Reduction(passive.body.GetBuffCount(Resource));
            return true;
        }
        /// <summary>
        /// Replaces every call to the Networkhealth and Networkshield setters in TakeDamageProcess
        /// with static WriteHealth or WriteShield. Those take the same instance-then-value stack
        /// shape, so only the opcode and target change. The throw runs when Harmony finishes
        /// enumerating, so the patch fails if no write is found.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuardHealthWrites(IEnumerable<CodeInstruction> instructions)
        {
            var health = AccessTools.PropertySetter(typeof(HealthComponent), nameof(HealthComponent.Networkhealth));
            var shield = AccessTools.PropertySetter(typeof(HealthComponent), nameof(HealthComponent.Networkshield));
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(health) || instruction.Calls(shield))
                {
                    bool wroteHealth = instruction.Calls(health);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(HumanAdrenaline), wroteHealth ? nameof(WriteHealth) : nameof(WriteShield));
                    matches++;
                }
                yield return instruction;
            }
            if (matches == 0) throw new System.InvalidOperationException("Unbreakable health-write guard could not find native damage writes.");
        }
        /// <summary>
        /// Passes through any increase or unchanged value, so healing always reaches the setter,
        /// even during immunity. While immune, a decrease is replaced by the current value, making
        /// the write a no-op.
        /// </summary>
        private static float Guard(HealthComponent health, float proposed, bool healthWrite)
        {
            var passive = health.GetComponent<HumanAdrenaline>();
            float current = healthWrite ? health.health : health.shield;
            if (!NetworkServer.active || !passive || proposed >= current) return proposed;
            if (passive.immuneTime > 0) return current;
            float other = healthWrite ? health.shield : health.health;
            // A lethal save needs no active cooldown and a Crosses result for the combined health
            // before and after the write. The LabProbe expects a 10% to below 5% drop during
            // cooldown not to trigger.
            if (passive.cooldownTime <= 0 && AdrenalineMath.Crosses(health.combinedHealth, proposed + other, health.fullCombinedHealth))
            {
                // Immunity lasts 3 s, the rush lock 10 s and the cooldown 90 s. Publish runs at
                // once so the buffs and the pinned resource are visible within the same damage
                // call.
                passive.immuneTime = 3; passive.lockTime = 10; passive.cooldownTime = 90;
                passive.recovery.Arm(InvincibleTotemRuntime.ActiveLevel(passive.body));
                passive.value = 100; passive.combatAge = 0;
                passive.Publish();
                // Leaves the body at 5% of full combined health counting the other pool. Example:
                // full 400 with shield 0 sets health to max(1, 20) = 20; a shield write with
                // health 30 sets shield to max(0, 20 - 30) = 0.
                return Mathf.Max(healthWrite ? 1 : 0, health.fullCombinedHealth * .05f - other);
            }
            return proposed;
        }
        /// <summary>
        /// WriteHealth and WriteShield stand in for the replaced setter calls and store whatever
        /// Guard decides.
        /// </summary>
        private static void WriteHealth(HealthComponent health, float proposed) => health.Networkhealth = Guard(health, proposed, true);
        private static void WriteShield(HealthComponent health, float proposed) => health.Networkshield = Guard(health, proposed, false);
        /// <summary>
        /// Multiplies values that RecalculateStats has just rebuilt, so repeated recalculations do
        /// not compound. Example: a DamagePercent of 20 turns damage 12 into 14.4.
        /// </summary>
        private static void Stats(CharacterBody __instance)
        {
            if (!__instance.GetComponent<HumanAdrenaline>() || !Resource) return;
            SetAttackSpeed(__instance, __instance.attackSpeed * (1f + AdrenalineMath.AttackSpeed(__instance.GetBuffCount(Resource))));
            SetDamage(__instance, __instance.damage * (1f + (float)InvincibleTotemRules.DamagePercent(InvincibleTotemRuntime.ActiveLevel(__instance)) * .01f));
        }
        /// <summary>
        /// Requires exactly one TakeDamage call in PerformDamageServer; any other count throws
        /// during patching.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuardMeleeDamage(IEnumerable<CodeInstruction> instructions)
        {
            var takeDamage = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage));
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(takeDamage)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(HumanAdrenaline), nameof(ApplyMeleeDamage)); matches++; }
                yield return instruction;
            }
            if (matches != 1) throw new System.InvalidOperationException("Expected one native server overlap damage call.");
        }
        /// <summary>
        /// The attacker's melee multiplier scales the damage before the hit. The info stays in
        /// MeleeEvents only for the duration of the call, and finally removes it even if TakeDamage
        /// throws. The call goes straight to TakeDamage, which this transpiler does not rewrite.
        /// </summary>
        private static void ApplyMeleeDamage(HealthComponent victim, DamageInfo info)
        {
            if (NetworkServer.active && info.attacker && info.attacker.GetComponent<HumanAdrenaline>()) info.damage *= info.attacker.GetComponent<HumanAdrenaline>().MeleeMultiplier;
            MeleeEvents.Add(info); try { victim.TakeDamage(info); } finally { MeleeEvents.Remove(info); }
        }

        /// <summary>
        /// Summons a test body 60 units above the summoner with its motor, AI and regen off, so
        /// health only changes through the mechanics under test. Levels 50, 20, 0, 49, 50 each
        /// check that damage does not accumulate, then trigger a save and check when and how much
        /// recovery pays. A beetle kill then checks a 3% heal.
        /// </summary>
        internal static IEnumerator TotemLabProbe(CharacterBody summoner)
        {
            if (!NetworkServer.active || !summoner) throw new System.InvalidOperationException("Totem probe requires a lab server run.");
            var master = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("ROI_InvincibleMaster"),
                position = summoner.corePosition + Vector3.up * 60f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true
            }.Perform();
            if (!master) throw new System.InvalidOperationException("Unable to summon isolated Totem test body.");
            CharacterBody testBody = null, victimBody = null;
            CharacterMaster victimMaster = null;
            try
            {
                yield return new WaitForSeconds(.3f);
                testBody = master.GetBody();
                if (!testBody) throw new System.InvalidOperationException("Totem test body did not spawn.");
                if (testBody.characterMotor) testBody.characterMotor.enabled = false;
                foreach (RoR2.CharacterAI.BaseAI ai in master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true))
                    ai.enabled = false;
                testBody.baseRegen = 0f; testBody.levelRegen = 0f;
                var passive = testBody.GetComponent<HumanAdrenaline>(); var health = testBody.healthComponent;
                testBody.SetBuffCount(TotemLevel.buffIndex, 0);
                testBody.RecalculateStats();
                float baseline = testBody.damage;
                // Starting at 50, dropping to 49 and returning to 50 checks the level boundary and
                // that state from one round does not carry into the next.
                foreach (int level in new[] { 50, 20, 0, 49, 50 })
                {
                    testBody.SetBuffCount(TotemLevel.buffIndex, level);
                    // Recalculating twice checks that the damage postfix does not stack on itself.
                    testBody.RecalculateStats(); testBody.RecalculateStats();
                    Check(Mathf.Abs(testBody.damage - baseline * (1f + (float)InvincibleTotemRules.DamagePercent(level) * .01f)) < .001f, "damage_no_accumulation_level_" + level);
                    // Clearing the cooldown lets each level trigger a fresh save despite the 90 s
                    // cooldown from the previous round.
                    passive.cooldownTime = passive.immuneTime = passive.lockTime = passive.value = 0f;
                    passive.recovery.Cancel(); passive.Publish();
                    // Setting health to 20% with no shield or barrier means the lethal hit is
                    // decided only by the guarded health write.
                    health.Networkhealth = health.fullHealth * .2f; health.Networkshield = health.Networkbarrier = 0f;
                    health.TakeDamage(new DamageInfo { damage = health.fullCombinedHealth * 10f, position = testBody.corePosition, procCoefficient = 0f, damageType = DamageType.DoT | DamageType.BypassArmor });
                    Check(health.alive && passive.immuneTime > 0, "lethal_trigger_level_" + level);
                    // 2.7 s is still inside the 3 s immunity, so no recovery may have paid yet.
                    float immediate = health.health; yield return new WaitForSeconds(2.7f);
                    Check(Mathf.Abs(health.health - immediate) < .01f, "no_early_recovery_level_" + level);
                    yield return new WaitForSeconds(.5f);
                    float expected = level == 50 ? health.fullHealth * .2f : 0f;
                    // At 3.2 s after the trigger, immunity has expired and the 90 s cooldown is
                    // near 86.8, which is above 86.
                    Check(Mathf.Abs(health.health - immediate - expected) < .02f && passive.cooldownTime > 86, "expiry_recovery_level_" + level);
                    float recovered = health.health; yield return new WaitForSeconds(.3f);
                    Check(Mathf.Abs(health.health - recovered) < .01f, "no_repeat_recovery_level_" + level);
                }
                testBody.SetBuffCount(TotemLevel.buffIndex, 50);
                health.Networkhealth = health.fullHealth * .3f;
                victimMaster = new MasterSummon
                {
                    masterPrefab = MasterCatalog.FindMasterPrefab("BeetleMaster"),
                    position = testBody.corePosition + Vector3.forward * 4f,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                if (!victimMaster) throw new System.InvalidOperationException("Unable to summon Totem heal-on-kill target.");
                yield return new WaitForSeconds(.3f);
                victimBody = victimMaster.GetBody();
                Check(victimBody && victimBody.healthComponent.alive, "kill_target_available");
                float preKill = health.health;
                victimBody.healthComponent.TakeDamage(new DamageInfo { attacker = testBody.gameObject, damage = victimBody.healthComponent.fullCombinedHealth * 100f, position = victimBody.corePosition, procCoefficient = 0f, damageType = DamageType.DoT | DamageType.BypassArmor });
                // The 100x damage kills the beetle; the test body's health must rise by 3% of
                // fullHealth.
                Check(!victimBody.healthComponent.alive && Mathf.Abs(health.health - preKill - health.fullHealth * .03f) < .02f, "native_kill_heals_three_percent");
                CoreDiagnostics.Record("TOTEM_GAMEPLAY_PROBE PASS");
            }
            finally
            {
                if (victimMaster)
                {
                    var body = victimMaster.GetBody(); if (body) NetworkServer.Destroy(body.gameObject);
                    NetworkServer.Destroy(victimMaster.gameObject);
                }
                if (testBody) NetworkServer.Destroy(testBody.gameObject);
                if (master) NetworkServer.Destroy(master.gameObject);
            }
        }
        /// <summary>
        /// Logs every result. A failure throws, which ends the calling coroutine and runs its
        /// finally cleanup.
        /// </summary>
        internal static void Check(bool pass, string label)
        {
            CoreDiagnostics.Record("TOTEM_GAMEPLAY_PROBE " + label + "=" + pass);
            if (!pass) throw new System.InvalidOperationException("Totem gameplay check failed: " + label);
        }

        /// <summary>
        /// Summons a test body beside the summoner and checks in order: the lethal save, a blocked
        /// Burn hit during immunity, immunity expiry with the lock still active, no retrigger
        /// during cooldown, and finally lock expiry. The last step is only logged, not enforced.
        /// </summary>
        internal static IEnumerator LabProbe(CharacterBody summoner)
        {
            if (!NetworkServer.active || !summoner) throw new System.InvalidOperationException("Adrenaline probe requires a lab server run.");
            var master = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("ROI_InvincibleMaster"),
                position = summoner.corePosition + Vector3.up * 3f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Player, summonerBodyObject = summoner.gameObject,
                ignoreTeamMemberLimit = true
            }.Perform();
            if (!master) throw new System.InvalidOperationException("Unable to create isolated passive test body.");
            yield return new WaitForSeconds(.2f);
            CharacterBody testBody = master.GetBody();
            // The try and finally below are not entered yet, so the master has to be destroyed
            // here.
            if (!testBody) { UnityEngine.Object.Destroy(master.gameObject); throw new System.InvalidOperationException("Passive test body did not spawn."); }
            HumanAdrenaline passive = testBody.GetComponent<HumanAdrenaline>();
            HealthComponent health = testBody.healthComponent;
            try
            {
                health.Networkhealth = health.fullHealth * .2f; health.Networkshield = 0f; health.Networkbarrier = 0f;
                health.TakeDamage(new DamageInfo { damage = health.fullCombinedHealth * 10f, position = testBody.corePosition, procCoefficient = 0f, damageType = DamageType.DoT | DamageType.BypassArmor });
                // cooldownTime above 89 confirms the trigger happened during this damage call
                // rather than earlier.
                bool lethalSaved = health.alive && passive.immuneTime > 0 && passive.value == 100 && passive.cooldownTime > 89;
                float dotStart = health.health;
                var dot = new DamageInfo { damage = health.fullCombinedHealth * 10f, position = testBody.corePosition, dotIndex = DotController.DotIndex.Burn, procCoefficient = 0f };
                health.TakeDamage(dot);
                // The prefix rejects this hit during immunity, so health must equal the value read
                // just before.
                bool dotBlocked = dot.rejected && health.health == dotStart;
                CoreDiagnostics.Record("ADRENALINE_PROBE lethalSaved=" + lethalSaved + " dotBlocked=" + dotBlocked + " health=" + health.health + " resource=" + testBody.GetBuffCount(Resource) + " cooldown=" + testBody.GetBuffCount(Cooldown));
                if (!lethalSaved || !dotBlocked) throw new System.InvalidOperationException("Native lethal/DOT passive probe failed.");

                yield return new WaitForSeconds(3.2f);
                // After 3.2 s the 3 s immunity is over while the 10 s lock still has about 6.8 s
                // left.
                bool expired = passive.immuneTime <= 0 && passive.lockTime > 6 && passive.value == 100;
                health.Networkhealth = health.fullHealth * .2f; float secondHealth = health.health;
                health.TakeDamage(new DamageInfo { damage = health.fullCombinedHealth * .01f, position = testBody.corePosition, procCoefficient = 0f, damageType = DamageType.BypassArmor });
                bool resumed = health.health < secondHealth;
                CoreDiagnostics.Record("ADRENALINE_PROBE immunityEnded=" + expired + " damageResumed=" + resumed + " lockRemaining=" + passive.lockTime + " cooldownRemaining=" + passive.cooldownTime);
                if (!expired || !resumed) throw new System.InvalidOperationException("Native immunity expiry probe failed.");

                // Cleared here in case immunity is somehow still positive, so the next hit reaches
                // Guard's cooldown check.
                passive.immuneTime = 0;
                health.Networkhealth = health.fullHealth * .10f;
                health.TakeDamage(new DamageInfo { damage = health.fullCombinedHealth * .075f, position = testBody.corePosition, procCoefficient = 0f, damageType = DamageType.BypassArmor });
                bool cooldownBlocked = passive.immuneTime == 0 && health.combinedHealthFraction < .05f;
                CoreDiagnostics.Record("ADRENALINE_PROBE cooldownBlocksRetrigger=" + cooldownBlocked);
                if (!cooldownBlocked) throw new System.InvalidOperationException("Cooldown retrigger probe failed.");
                // 3.2 + 7.2 = 10.4 s after the trigger, so the 10 s lock should have ended and
                // decay may have begun.
                yield return new WaitForSeconds(7.2f);
                CoreDiagnostics.Record("ADRENALINE_PROBE lockExpired=" + (passive.lockTime == 0) + " decaying=" + (passive.value < 100) + " resource=" + passive.value);
            }
            finally { if (testBody) NetworkServer.Destroy(testBody.gameObject); if (master) NetworkServer.Destroy(master.gameObject); }
        }
    }
}
