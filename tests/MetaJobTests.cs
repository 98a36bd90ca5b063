/*
 * Boots the game, the plug-in and a run through the example host, then checks features that need a
 * whole run. These are the seven achievements and their rewards, the umbras with their subtitles
 * and ownership, the hit flinch clip, the melee target rings, the cloned master's AI, and the
 * console probes. The constructor gives each test its own XDG_DATA_HOME folder and clears local
 * users, the engine loop and Debug.messages; Dispose destroys the plug-in object and undoes the
 * rest. Time advances through Step at 50 fixed steps per second.
 */
using System.IO;
using System.Linq;
using Invincible.Example;
using RoR2;
using RoR2.Artifacts;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Invincible.Tests;

/// Jobs of issue 12 run as the example runs them (Host): achievements, the umbra, the hit flinch, the melee highlight, the AI, the lab probes.
public class MetaJobTests : IDisposable
{
    readonly string config = Path.Combine(Path.GetTempPath(), "meta-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Kept in a field so Dispose can destroy it even when a test fails midway.
    /// </summary>
    GameObject plugins;

    /// Local users outlive the engine's reset: only this test's player is signed in.
    public MetaJobTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", config); LocalUserManager.ClearUsers(); EngineLoop.Reset(); Debug.messages.Clear(); }

    public void Dispose()
    {
        if (plugins) Object.Destroy(plugins);
        LocalUserManager.ClearUsers();
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    Session Boot(params string[] enemies)
    {
        Host.StartGame();
        plugins = Host.StartPlugins(config);
        ContentManager.LoadContentPacks();
        // The player spawns as ROI_Invincible with no skill variant choices, plus one enemy for
        // each master name given.
        var session = Host.StartRun("ROI_Invincible", new Dictionary<SkillSlot, int>(), 0, enemies, false);
        // 0.1 s (5 steps) passes before the test reads the spawned bodies.
        Step(0.1f);
        return session;
    }

    static void Step(float seconds)
    {
        // 0.02 s is 1 step and 3.1 s is 155.
        for (var i = 0; i < Math.Round(seconds * 50f); i++) EngineLoop.FixedStep();
    }

    /// <summary>
    /// Forced onto the monster team, and past the team member limit, so any number of enemies can
    /// be summoned.
    /// </summary>
    static CharacterBody Summon(string master, Vector3 position) => new MasterSummon
    {
        masterPrefab = MasterCatalog.FindMasterPrefab(master), position = position, rotation = Quaternion.identity,
        teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
    }.Perform().GetBody();

    /// <summary>
    /// 1e6 damage always kills; with no attacker the kill is credited to nobody, and a proc
    /// coefficient of 0 triggers no item effects.
    /// </summary>
    static void Kill(CharacterBody victim, CharacterBody attacker) => victim.healthComponent.TakeDamage(new DamageInfo
    {
        attacker = attacker ? attacker.gameObject : null, damage = 1e6f, position = victim.corePosition, procCoefficient = 0f
    });

    [Fact]
    public void EachAchievementIsGrantedOnlyOnceItsConditionHoldsAndItsRewardGoesToTheProfile()
    {
        var session = Boot();
        var body = session.player.GetBody();
        var health = body.healthComponent;
        var profile = LocalUserManager.GetFirstLocalUser().userProfile;
        void Speed(float value) { body.baseAttackSpeed = value; body.RecalculateStats(); }
        // A hit on full health; below 25 Adrenaline (half health lost gives 10) does not reduce it.
        void Hit(float fraction)
        {
            // Restoring full health first makes the fraction a share of full health on every hit.
            health.Networkhealth = health.fullHealth;
            health.TakeDamage(new DamageInfo { damage = health.fullHealth * fraction, position = body.corePosition, procCoefficient = 0f });
        }
        void Kills(int count, string master = "BeetleMaster", bool credited = true)
        {
            var victims = Enumerable.Range(0, count).Select(i => Summon(master, new Vector3(i, 1f, 30f))).ToList();
            // One step passes between spawning and killing the victims.
            Step(0.02f);
            foreach (var victim in victims) Kill(victim, credited ? body : null);
            True(victims.All(v => !v.healthComponent.alive));
        }
        void Ending(DifficultyIndex difficulty, bool win)
        {
            Run.instance.selectedDifficulty = difficulty;
            var ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.isWin = win;
            Run.instance.BeginGameOver(ending);
        }
        void Boss(float seconds, bool teleporter)
        {
            var group = new GameObject("Boss", teleporter ? new[] { typeof(TeleporterInteraction), typeof(BossGroup) } : new[] { typeof(BossGroup) });
            Step(seconds);
            group.GetComponent<BossGroup>().OnDefeatedServer();
        }
        void Umbra(bool vengeance, bool credited)
        {
            RunArtifactManager.instance.SetArtifactEnabledServer(RoR2Content.Artifacts.shadowCloneArtifactDef, vengeance);
            DoppelgangerInvasionManager.PerformInvasion();
            Step(0.02f);
            var umbra = CharacterBody.readOnlyInstancesList.Last(b => b.inventory && b.inventory.GetItemCountEffective(RoR2Content.Items.InvadingDoppelganger) > 0);
            // Held still; the first lethal hit is its Unbreakable save (3 s immune), the second kills it.
            umbra.master.GetComponent<BaseAI>().enabled = false;
            Kill(umbra, credited ? body : null);
            Step(3.1f);
            Kill(umbra, credited ? body : null);
            False(umbra.healthComponent.alive);
        }

        Superset(new HashSet<string> { "ROI_InvincibleFasterThanYou", "ROI_InvincibleHardheaded", "ROI_InvincibleIWontHesitate", "ROI_InvincibleStillHavingFun",
            "ROI_InvinciblePathetic", "ROI_InvincibleIAlwaysHatedYou", "ROI_InvincibleThatWouldBeTelling" }, AchievementManager.readOnlyAchievementDefs.Select(a => a.identifier).ToHashSet());
        // Each case first runs the unmet step and checks that nothing was granted, then runs the
        // met step and checks the grant and its reward. For example, attack speed 2.9 does not
        // count but 3 does. In the kill case, 24 kills, a 5.1 s wait and 1 kill fail, while 24
        // more right after that 1 make 25 together. A teleporter boss beaten in 1 s counts, but
        // one beaten after 16 s does not.
        var cases = new (string achievement, string reward, Action unmet, Action met)[]
        {
            ("ROI_InvincibleFasterThanYou", "ROI.Skills.Invincible.Barrage", () => Speed(2.9f), () => Speed(3f)),
            ("ROI_InvincibleHardheaded", "ROI.Skills.Invincible.Headbutt", () => Hit(0.5f), () => Hit(0.92f)),
            ("ROI_InvincibleIWontHesitate", "ROI.Skills.Invincible.Meteor", () => { Kills(24); Step(5.1f); Kills(1); }, () => Kills(24)),
            ("ROI_InvincibleStillHavingFun", "ROI.Skins.Invincible.BlueSuit", () => { Ending(DifficultyIndex.Normal, true); Ending(DifficultyIndex.Hard, false); }, () => Ending(DifficultyIndex.Hard, true)),
            ("ROI_InvinciblePathetic", "ROI.Skins.Invincible.Sinister", () => { Boss(16f, true); Boss(1f, false); }, () => Boss(1f, true)),
            ("ROI_InvincibleIAlwaysHatedYou", "ROI.Skins.Invincible.OmniMark", () => { Kills(1); Kills(1, "ScavLunar1Master", false); }, () => Kills(1, "ScavLunar1Master")),
            ("ROI_InvincibleThatWouldBeTelling", "ROI.Skins.Invincible.Mohawk", () => { Umbra(false, true); Umbra(true, false); }, () => Umbra(true, true)),
        };
        foreach (var (achievement, reward, unmet, met) in cases)
        {
            unmet();
            Step(0.3f);
            // The achievement name is passed as the message, so a failure names its case.
            False(profile.HasAchievement(achievement), achievement);
            met();
            Step(0.3f);
            True(profile.HasAchievement(achievement), achievement);
            True(profile.HasUnlockable(UnlockableCatalog.GetUnlockableDef(reward)), reward);
        }
        // Dead enemies stay still: the player lives through it all.
        True(health.alive);
    }

    /// <summary>
    /// Umbras are found by the InvadingDoppelganger item in their inventory.
    /// </summary>
    static IEnumerable<CharacterBody> Umbras() => CharacterBody.readOnlyInstancesList.Where(b => b.inventory && b.inventory.GetItemCountEffective(RoR2Content.Items.InvadingDoppelganger) > 0);

    [Fact]
    public void AnUmbraOfInvincibleIsOwnedByItsPlayerUnderVengeanceAndIsSubtitledMark()
    {
        var session = Boot();
        // The first invasion runs with Vengeance off and the second with it on, so umbras[0] and
        // umbras[1] differ only in that.
        DoppelgangerInvasionManager.PerformInvasion();
        RunArtifactManager.instance.SetArtifactEnabledServer(RoR2Content.Artifacts.shadowCloneArtifactDef, true);
        DoppelgangerInvasionManager.PerformInvasion();
        var umbras = Umbras().ToArray();
        Equal(2, umbras.Length);
        Equal("Mark Grayson", session.player.GetBody().GetSubtitle());
        All(umbras, u => Equal("Mark?", u.GetSubtitle()));
        // Only the umbra spawned with Vengeance on is recorded as the player's own.
        False(InvincibleUmbraOwnership.IsOwnUmbra(session.player, umbras[0].master));
        True(InvincibleUmbraOwnership.IsOwnUmbra(session.player, umbras[1].master));
        // One umbra's master is not taken as the owner of another.
        False(InvincibleUmbraOwnership.IsOwnUmbra(umbras[0].master, umbras[1].master));
    }

    [Fact]
    public void ADirectHitMakesTheBodyFlinchAndADamageOverTimeTickDoesNot()
    {
        // Only the placeholder model (with its GTG_hit clip), no other private asset; loaded afresh (once per process).
        var gtg = Path.Combine("RiskOfInvincible", "PrivateAssets", "InvincibleGTG");
        // Copies only the InvincibleGTG files from the private assets into this test's data
        // folder; the finally block calls Forget again even when the test fails.
        foreach (var file in Directory.GetFiles(Path.Combine(PrivateAssetTests.Assets(), gtg)))
            File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(config, gtg)).FullName, Path.GetFileName(file)));
        VisualJobTests.Forget();
        try
        {
            var session = Boot("BeetleMaster");
            var body = session.player.GetBody();
            var health = body.healthComponent;
            var visual = body.GetComponent<InvincibleVisualController>();
            // Tagged as a Burn damage-over-time tick: health drops, but the clip stays GTG_idle.
            health.TakeDamage(new DamageInfo
            {
                attacker = session.enemies[0].master.GetBody().gameObject, damage = 5f, position = body.corePosition,
                dotIndex = DotController.DotIndex.Burn, inflictedHurtbox = body.mainHurtBox
            });
            Step(0.02f);
            True(health.health < health.fullHealth);
            Equal("GTG_idle", visual.CurrentClip);
            // The beetle walks up and headbutts.
            var before = health.health;
            // Waits at most 250 steps (5 s) for the beetle's first hit.
            for (var frame = 0; frame < 250 && health.health >= before; frame++) Step(0.02f);
            True(health.health < before);
            Equal("GTG_hit", visual.CurrentClip);
        }
        finally { VisualJobTests.Forget(); }
    }

    [Fact]
    public void TheMeleeHighlightRingsTheTargetsInReachAndMarksTheSelectedOne()
    {
        var session = Boot("BeetleMaster", "BeetleMaster", "BeetleMaster");
        var body = session.player.GetBody();
        var beetles = session.enemies.Select(e => e.master.GetBody()).ToArray();
        (CharacterBody, bool)[] Rings(Vector3 aim)
        {
            Host.Step(session, new HashSet<string>(), aim);
            return Host.MeleeRings(body).OrderBy(r => Array.IndexOf(beetles, r.target)).ToArray();
        }
        // With aim forward, all three beetles get a ring and only the second is selected.
        Equal(new[] { (beetles[0], false), (beetles[1], true), (beetles[2], false) }, Rings(Vector3.forward));
        // Out of reach (16) the first beetle has no ring; the aim picks the selected one.
        beetles[0].transform.position = new Vector3(-4f, 1f, 40f);
        // With the first beetle moved out of reach, the aim toward (4, 0, 12) selects the third
        // beetle instead of the second.
        Equal(new[] { (beetles[1], false), (beetles[2], true) }, Rings(new Vector3(4f, 0f, 12f).normalized));
    }

    [Fact]
    public void TheClonedMastersAiDrivesAnInvincibleThroughItsSkillsAgainstItsEnemy()
    {
        var session = Boot("ROI_InvincibleMaster");
        var master = session.enemies[0].master;
        // Compared as an ordered sequence of name, slot and distance range, so reordering or
        // retuning any driver fails this check.
        Equal(new[] { ("Close in with Full Throttle", SkillSlot.Utility, 7f, 32f), ("Use special", SkillSlot.Special, 0f, 18f), ("Use secondary", SkillSlot.Secondary, 0f, 14f),
                ("Dash through nearby enemy", SkillSlot.Utility, 0f, 7f), ("Keep punching", SkillSlot.Primary, 0f, 16f),
                ("Chase", SkillSlot.None, 0f, float.PositiveInfinity), ("Idle", SkillSlot.None, 0f, float.PositiveInfinity) },
            master.GetComponent<BaseAI>().skillDrivers.Select(d => (d.customName, d.skillSlot, d.minDistance, d.maxDistance)));
        var enemy = master.GetBody();
        var player = session.player.GetBody().healthComponent;
        // The longest each state ran, and the lowest the body got.
        var longest = new Dictionary<string, float>();
        var lowest = float.PositiveInfinity;
        void Run(float seconds)
        {
            // Three seconds is 150 steps of 0.02 s.
            for (var frame = 0; frame < seconds * 50f; frame++)
            {
                Step(0.02f);
                foreach (var state in enemy.GetComponents<EntityStateMachine>().Select(m => m.state))
                    longest[state.GetType().Name] = Math.Max(longest.GetValueOrDefault(state.GetType().Name), state.fixedAge);
                lowest = Math.Min(lowest, enemy.transform.position.y);
            }
        }
        Run(3f);
        Superset(new HashSet<string> { "SupersonicDash", "SupersonicDashLaunch", "ViltrumiteBlitz", "CrushingGrasp", "GraspRelease", "ViltrumiteAssault" }, longest.Keys.ToHashSet());
        // Its enemy 12 m away (under 15): Full Throttle charges 0.45 s before the launch.
        InRange(longest["SupersonicDash"], 0.44f, 0.47f);
        // With the variants: the headbutt charges 0.18 s, Apex Strike aims 0.5 s before it dives onto the enemy.
        foreach (var slot in new[] { SkillSlot.Secondary, SkillSlot.Special })
            enemy.skillLocator.GetSkill(slot).SetBaseSkill(enemy.skillLocator.GetSkill(slot).skillFamily.variants[1].skillDef);
        Run(4f);
        InRange(longest["HeadbuttCharge"], 0.18f, 0.22f);
        InRange(longest["MeteorLaunchAim"], 0.48f, 0.52f);
        Contains("MeteorImpact", longest.Keys);
        // Dashing down at its enemy it stays on the floor.
        True(lowest > 0.85f);
        // It hurts the player (who may have died and been removed by now).
        True(!player.alive || player.health < player.fullHealth);
    }

    [Fact]
    public void TheLabProbesStartFromTheConsoleOnThePlayersBodyPassAndRecordTheirLines()
    {
        Boot();
        Host.Console("roi_adrenaline_probe");
        Host.Console("roi_totem_probe");
        // 19 s is 950 steps, the time allowed for both probes to finish.
        Step(19f);
        var lines = Debug.messages.Select(m => m.message).Where(m => m.Contains("_PROBE")).ToArray();
        DoesNotContain(Debug.messages, m => m.type is LogType.Error or LogType.Exception);
        Equal(4, lines.Count(l => l.StartsWith("ADRENALINE_PROBE ")));
        Equal(28, lines.Count(l => l.StartsWith("TOTEM_GAMEPLAY_PROBE ")));
        DoesNotContain(lines, l => l.Contains("=False"));
        // Exactly 4 adrenaline and 28 totem lines, none with =False and no logged errors, and the
        // last line reports PASS.
        Equal("TOTEM_GAMEPLAY_PROBE PASS", lines.Last());
    }
}
