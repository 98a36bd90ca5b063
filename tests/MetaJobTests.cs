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

/// Jobs of issue 12 run as the example runs them (Host): achievements, the umbra, the AI, the melee highlight, the lab probes.
public class MetaJobTests : IDisposable
{
    readonly string config = Path.Combine(Path.GetTempPath(), "meta-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    GameObject plugins;

    public MetaJobTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", config); EngineLoop.Reset(); Debug.messages.Clear(); }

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
        var session = Host.StartRun("ROI_Invincible", new Dictionary<SkillSlot, int>(), 0, enemies, false);
        Step(0.1f);
        return session;
    }

    static void Step(float seconds)
    {
        for (var i = 0; i < Math.Round(seconds * 50f); i++) EngineLoop.FixedStep();
    }

    static CharacterBody Summon(string master, Vector3 position) => new MasterSummon
    {
        masterPrefab = MasterCatalog.FindMasterPrefab(master), position = position, rotation = Quaternion.identity,
        teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
    }.Perform().GetBody();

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
            health.Networkhealth = health.fullHealth;
            health.TakeDamage(new DamageInfo { damage = health.fullHealth * fraction, position = body.corePosition, procCoefficient = 0f });
        }
        void Kills(int count, string master = "BeetleMaster", bool credited = true)
        {
            var victims = Enumerable.Range(0, count).Select(i => Summon(master, new Vector3(i, 1f, 30f))).ToList();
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
            False(profile.HasAchievement(achievement), achievement);
            met();
            Step(0.3f);
            True(profile.HasAchievement(achievement), achievement);
            True(profile.HasUnlockable(UnlockableCatalog.GetUnlockableDef(reward)), reward);
        }
        True(health.alive);
    }
}
