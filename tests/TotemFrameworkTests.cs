using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfInvincible.Content;
using RiskOfInvincible.Framework;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

// The engine stand-in and the private-asset folder (XDG_DATA_HOME) are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Invincible.Tests;

public class TotemFrameworkTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TotemFrameworkTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); EngineLoop.Reset(); TestPlugin.Calls.Clear(); }
    public void Dispose()
    {
        LocalUserManager.ClearUsers(); EngineLoop.Reset(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        if (Directory.Exists(home)) Directory.Delete(home, true);
    }

    [Fact]
    public void PluginLoadsItsModuleAndSynchronizesTheEquippedLevelFromCountedKills()
    {
        var plugin = new GameObject("BepInEx").AddComponent<TestPlugin>();
        Equal(new[] { "init", "module" }, TestPlugin.Calls);
        ContentManager.LoadContentPacks();
        var profile = new UserProfile { fileName = "Profile1" };
        LocalUser user = LocalUserManager.AddUser(profile);
        var master = new GameObject("Master").AddComponent<CharacterMaster>();
        master.bodyPrefab = TestModule.Body; master.teamIndex = TeamIndex.Player;
        var network = new GameObject("User").AddComponent<NetworkUser>();
        network.masterObject = master.gameObject; user.currentNetworkUser = network;
        new GameObject("App").AddComponent<RoR2Application>();
        CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
        var enemy = new GameObject("Enemy", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
        enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        int applied = 0;
        Action count = () => applied++;
        TotemSynchronization.ServerLevelsApplied += count;
        try
        {
            EngineLoop.FixedStep(); EngineLoop.FixedStep();
            Equal(0, body.GetBuffCount(TestModule.Level));
            applied = 0; EngineLoop.FixedStep();
            Equal(0, applied);
            enemy.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1e6f });
            Equal(1ul, PersistentTotemProgress.Kills(profile, "FwTestBody"));
            EngineLoop.FixedStep();
            // One kill of a 2500 total reaches level 1.
            Equal(1, body.GetBuffCount(TestModule.Level));
            Equal(1, applied);
            TestEntry.Worn = false; EngineLoop.FixedStep();
            Equal(0, body.GetBuffCount(TestModule.Level));
            Equal(2, applied);
            body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster; EngineLoop.FixedStep();
            Equal(3, applied);
            // The server takes a level only from the connection that owns the body.
            UnityEngine.Networking.NetworkServer.localConnection.clientOwnedObjects.Clear();
            TestEntry.Worn = true; EngineLoop.FixedStep();
            Equal(0, body.GetBuffCount(TestModule.Level));
        }
        finally { TotemSynchronization.ServerLevelsApplied -= count; TestEntry.Worn = true; }
        UnityEngine.Object.Destroy(plugin);
        Equal("shutdown", TestPlugin.Calls[^1]);
        // Read back from the saved file, since shutdown dropped the cached counts.
        Equal(1ul, PersistentTotemProgress.Kills(profile, "FwTestBody"));
    }

    [Fact]
    public void AFailingModuleLoadIsLoggedAndRethrown()
    {
        new GameObject("BepInEx").AddComponent<TestPlugin>();
        TestModule.Fail = true;
        try { Throws<InvalidOperationException>(ContentManager.LoadContentPacks); }
        finally { TestModule.Fail = false; }
        Contains(BepInEx.Logging.Logger.Entries, line => line.Contains("FwTest failed to load"));
    }
}

[BepInPlugin("test.fwcore", "FwTest", "1.0.0")]
sealed class TestPlugin : CharacterPluginBase
{
    internal static readonly List<string> Calls = new();
    protected override ISurvivorModule CreateModule() { Calls.Add("module"); return new TestModule(); }
    protected override void InitializeCharacter(ConfigFile config) { Calls.Add("init"); TotemRegistry.Register(new TestEntry()); }
    protected override void ShutdownCharacter() { Calls.Add("shutdown"); TotemRegistry.Unregister("FwTestBody"); }
}

sealed class TestModule : ISurvivorModule
{
    internal static BuffDef Level;
    internal static GameObject Body;
    internal static bool Fail;
    public string Identifier => "FwTest";
    public IEnumerator Load(ContentPack content, ManualLogSource log)
    {
        yield return null;
        if (Fail) throw new InvalidOperationException("broken prefab");
        Level = ScriptableObject.CreateInstance<BuffDef>();
        Level.canStack = true;
        Body = new GameObject("FwTestBody", typeof(UnityEngine.Networking.NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
        Body.SetActive(false);
        content.buffDefs.Add(new[] { Level });
        content.bodyPrefabs.Add(new[] { Body });
    }
}

sealed class TestEntry : TotemEntry
{
    internal static bool Worn = true;
    public override string Name => "Test Totem";
    public override string CharacterName => "Test";
    public override string BodyName => "FwTestBody";
    public override string MasteryName => "Mastery";
    public override string MasteryDescription => "";
    public override ConfigEntry<int> MasteryKills => null;
    public override Texture2D Artwork => null;
    public override string SecondaryStyle => "";
    public override BuffDef LevelBuff => TestModule.Level;
    public override int EarnedLevel(UserProfile profile) => Level(profile);
    public override int Level(UserProfile profile) => TotemProgressRules.Level(Kills(profile), 2500);
    public override ulong Kills(UserProfile profile) => PersistentTotemProgress.Kills(profile, BodyName);
    public override bool Equipped(UserProfile profile) => Worn;
    public override void SetEquipped(UserProfile profile, bool value) => Worn = value;
    public override string PrimaryBonus(int level) => "";
    public override string SecondaryBonus(int level) => "";
    public override string UpgradeText(int level) => "";
}
