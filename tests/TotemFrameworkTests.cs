using System.IO;
using Invincible.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

// The engine stand-in and the private-asset folder (XDG_DATA_HOME) are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Invincible.Tests;

/// The totem levels' synchronization on the plug-in as the example runs it (Host), in the branches the job tests don't reach.
public class TotemFrameworkTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TotemFrameworkTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); LocalUserManager.ClearUsers(); EngineLoop.Reset(); }
    public void Dispose()
    {
        LocalUserManager.ClearUsers(); EngineLoop.Reset(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        if (Directory.Exists(home)) Directory.Delete(home, true);
    }

    [Fact]
    public void ATeamChangeRefreshesGoingSteadyAndOnlyTheOwnersConnectionSetsALevel()
    {
        Host.StartGame();
        Host.StartPlugins(Path.Combine(home, "config"));
        ContentManager.LoadContentPacks();
        var session = Host.StartRun("ROI_Invincible", new Dictionary<SkillSlot, int>(), 0, new[] { "BeetleMaster" }, false, null, 18000);
        void Play(float seconds) { for (var i = 0; i < Mathf.RoundToInt(seconds * 50f); i++) Host.Step(session, new HashSet<string>(), Vector3.forward); }
        Play(0.1f);
        var body = session.player.GetBody();
        var beetle = session.enemies[0].master.GetBody();
        Equal(0, beetle.GetBuffCount(GoingSteadyEffects.TeamCooldown));
        // The beetle joins the player's team, and the level-50 totem's team cooldown reaches it.
        beetle.teamComponent.teamIndex = TeamIndex.Player;
        Play(0.02f);
        Equal(1, beetle.GetBuffCount(GoingSteadyEffects.TeamCooldown));
        // Unequipped, but the level comes from a connection that doesn't own the body: the server keeps level 50.
        NetworkServer.localConnection.clientOwnedObjects.Clear();
        TotemRegistry.Find("ROI_InvincibleBody").SetEquipped(LocalUserManager.GetFirstLocalUser().userProfile, false);
        Play(0.02f);
        Equal(50, body.GetBuffCount(HumanAdrenaline.TotemLevel));
    }
}
