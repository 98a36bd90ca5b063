/*
 * Boots the game and the plug-in through the example host, then checks the content pack the
 * plug-in registers and that destroying the plug-in object removes every Harmony patch it added,
 * so a second start behaves exactly like the first. The constructor points XDG_DATA_HOME at a
 * fresh temporary folder and resets the engine loop. Dispose resets the loop again and restores
 * the variable, so each test starts from an empty data folder. The second test makes one
 * addressable key serve nothing, then checks that the load throws and that the provider's
 * generator leaves the pack empty.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Invincible.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace Invincible.Tests;

/// Boots the plug-in through the example's host code (BepInEx's part, then the game's content load) and
/// checks what it registered, then that its shutdown leaves nothing behind: a second start works the same.
public class ExampleHostTests : IDisposable
{
    /// <summary>
    /// A GUID makes the folder unique per instance, so repeated or parallel runs never share one.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid());
    /// <summary>
    /// Saved so Dispose can put the caller's value back; it is null when unset, and setting null
    /// removes the variable again.
    /// </summary>
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// No private assets: the folder they would come from is the (empty) config folder.
    public ExampleHostTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", config); EngineLoop.Reset(); }

    public void Dispose()
    {
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        // The folder may never have been created when nothing wrote into it.
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    [Fact]
    public void ThePlugInRegistersItsContentAndItsShutdownAllowsASecondStart()
    {
        Host.StartGame();
        // Taken after the game starts but before any plug-in loads, so it is the level the
        // plug-in's shutdown must return to.
        var patchesBefore = Patches();
        for (var start = 0; start < 2; start++)
        {
            // Cleared each round, so the "Invincible registered" check below can only match this
            // round's log.
            BepInEx.Logging.Logger.Entries.Clear();
            var plugins = Host.StartPlugins(config);
            True(Patches() > patchesBefore);
            ContentManager.LoadContentPacks();
            var pack = Single(ContentManager.allLoadedContentPacks, p => p.identifier == "RiskOfInvincible.Invincible");
            Equal(new[] { "ROI_InvincibleBody" }, pack.bodyPrefabs.Select(b => b.name));
            Equal(new[] { "ROI_InvincibleMaster" }, pack.masterPrefabs.Select(m => m.name));
            var survivor = Single(pack.survivorDefs);
            Equal("ROI_Invincible", survivor.cachedName);
            Equal("ROI_InvincibleDisplay", survivor.displayPrefab.name);
            Superset(new HashSet<string> { "ROI_GrabPhase", "ROI_HumanAdrenaline", "ROI_Unbreakable", "ROI_AdrenalineLock", "ROI_UnbreakableCooldown",
                "ROI_InvincibleTotemLevel", "ROI_GoingSteadyCooldown", "ROI_GoingSteadyCoalition" }, pack.buffDefs.Select(b => b.name).ToHashSet());
            Equal(4, pack.skillFamilies.Count());
            NotEmpty(pack.effectDefs);
            NotEmpty(pack.entityStateTypes);
            NotEmpty(pack.unlockableDefs);
            NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex("ROI_InvincibleBody"));
            Contains(BepInEx.Logging.Logger.Entries, line => line.Contains("Invincible registered"));
            UnityEngine.Object.Destroy(plugins);
            // Destroying the plug-in object must undo all its patches; the next round then shows
            // that registration works again from this state.
            Equal(patchesBefore, Patches());
        }
    }

    [Fact]
    public void APrefabTheGameCannotServeFailsTheLoadAndRegistersNothing()
    {
        Host.StartGame();
        // Registering null under the display key leaves that prefab with nothing to serve.
        UnityEngine.AddressableAssets.Addressables.Register(GameAssets.CommandoDisplayKey, null);
        var plugins = Host.StartPlugins(config);
        var failure = Throws<InvalidOperationException>(ContentManager.LoadContentPacks);
        Equal("Unable to load Invincible prototype assets.", failure.Message);
        var provider = Single(plugins.GetComponents<IContentPackProvider>(), p => p.identifier == "RiskOfInvincible.Invincible");
        var pack = new ContentPack();
        // Steps the provider's enumerator to its end by hand, outside the content manager, and
        // then inspects what it wrote into a fresh pack.
        for (var generate = provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)); generate.MoveNext();) { }
        Empty(pack.bodyPrefabs);
        Empty(pack.survivorDefs);
        Empty(pack.masterPrefabs);
        Empty(pack.skillFamilies);
        Empty(pack.unlockableDefs);
        UnityEngine.Object.Destroy(plugins);
    }

    /// <summary>
    /// Adds up all four patch kinds over every patched method, so any added or leftover patch
    /// changes the count.
    /// </summary>
    static int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count);
}
