/*
 * HostedRun is a shared fixture. Its constructor points XDG_DATA_HOME at a fresh temporary folder,
 * resets the engine loop and records every server damage report. Start optionally copies the
 * placeholder sounds into that folder, starts the game, the plug-ins and a run with the given
 * loadout, then strips each beetle of its AI and places it. Hold steps 50 frames a second with the
 * held buttons and the current aim. Dispose undoes all of this, including the reference sounds'
 * static timers. SkillJobTests drives flight, client authority and each skill through Hold, and
 * checks states, velocities, damage reports, sounds and effects.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Invincible.Example;
using RiskOfInvincible.Flight;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Invincible.Tests;

/// A run as the example plays it: the plug-in started through the example's Host, the survivor with a loadout,
/// beetles that stand where they are put, and buttons held frame by frame.
[Collection("EngineLoop")]
public abstract class HostedRun : IDisposable
{
    /// <summary>
    /// One folder serves as both the data home and the plug-in config path. Dispose deletes it only
    /// if something created it.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly List<DamageReport> hits = new();
    protected GameObject plugins;
    protected Session session;
    protected CharacterBody body;
    /// <summary>
    /// Passed into every step as the aim direction; tests change it between Holds.
    /// </summary>
    protected Vector3 aim = Vector3.forward;
    /// The placeholders' private sounds are there (only those: the one-shots and the reference punch), so they play.
    protected bool Sounds;

    protected HostedRun()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", config);
        EngineLoop.Reset();
        GlobalEventManager.onServerDamageDealt += hits.Add;
    }

    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= hits.Add;
        if (plugins) Object.DestroyImmediate(plugins);
        LocalUserManager.ClearUsers();
        EngineLoop.Reset();
        // The engine's clock starts again at 0, so the reference sounds' retry and cooldown times start again with it.
        var sfx = typeof(ReferenceSfx);
        // Without this, times left over from a previous test would lie ahead of the new clock, and
        // loads and sounds would be held back.
        sfx.GetField("nextLoad", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0f);
        ((Dictionary<string, float>)sfx.GetField("nextSound", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    /// Starts the plug-in and a run; each enemy is a beetle without its AI, placed at its position.
    protected CharacterBody[] Start(string loadout, params Vector3[] enemies)
    {
        if (Sounds)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "assets", "RiskOfInvincible"))) dir = dir.Parent;
            // Only the OneShots and InvincibleReference placeholder folders are copied, each into
            // the matching path under the data home.
            foreach (var sounds in new[] { "OneShots", "InvincibleReference" }.Select(s => Path.Combine("RiskOfInvincible", "PrivateAudio", s)))
                foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "assets", sounds)))
                    File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(config, sounds)).FullName, Path.GetFileName(file)));
        }
        Host.StartGame();
        plugins = Host.StartPlugins(config);
        ContentManager.LoadContentPacks();
        // The loadout is comma-separated "slot=index" pairs with case-insensitive slot names. For
        // example, "special=1" gives {Special: 1}, and "" gives an empty dictionary, which is the
        // default loadout.
        var slots = loadout.Split(',', StringSplitOptions.RemoveEmptyEntries).ToDictionary(p => Enum.Parse<SkillSlot>(p.Split('=')[0], true), p => int.Parse(p.Split('=')[1]));
        session = Host.StartRun("ROI_Invincible", slots, 0, enemies.Select(_ => "BeetleMaster"), true);
        body = session.player.GetBody();
        // No critical hits, so the damage ratios that tests check are exact.
        body.baseCrit = 0f;
        body.RecalculateStats();
        var placed = session.enemies.Select((e, i) =>
        {
            // Without its BaseAI a beetle stays at the position set below.
            Object.DestroyImmediate(e.master.GetComponent<BaseAI>());
            var enemy = e.master.GetBody();
            enemy.transform.position = enemies[i];
            return enemy;
        }).ToArray();
        // One frame is stepped so that the placed positions are in effect before the test's first
        // Hold.
        Hold(0.02f);
        return placed;
    }

    protected void Hold(float seconds, params string[] buttons)
    {
        // 0.02 s per frame. The count is rounded, so 0.1 s gives 5 frames and 0.04 s gives 2. The
        // set of buttons is rebuilt on every frame.
        for (int i = 0, frames = Mathf.RoundToInt(seconds * 50f); i < frames; i++) Host.Step(session, new HashSet<string>(buttons), aim);
    }

    /// <summary>
    /// The name of the current state's type in the state machine with the given custom name.
    /// </summary>
    protected string State(string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state.GetType().Name;
    protected Vector3 Velocity => body.characterMotor.velocity;
    protected static void Near(Vector3 expected, Vector3 actual, float within = 0.01f) => True((expected - actual).magnitude <= within, $"{expected} != {actual}");
}

/// Flight and each skill as the example plays them.
public class SkillJobTests : HostedRun
{
    [Fact]
    public void FlightTogglesOnHeldJumpBoostsOnSprintDescendsOnCtrlAndBrakesOnlyAtFullSpeed()
    {
        Start("");
        Hold(0.2f, "jump");
        Equal("Idle", State("ROI_Flight"));
        // Jump is held through both calls, 0.4 s in all: 0.2 s was not yet enough to start flying.
        Hold(0.2f, "jump");
        Equal("FlightState", State("ROI_Flight"));
        aim = new Vector3(0f, 1f, 1f).normalized;
        Hold(1f, "forward");
        // Cruise speed is 24 along the aim, including its upward part.
        Near(aim * 24f, Velocity);
        aim = Vector3.forward;
        Hold(1f, "forward");
        Near(new Vector3(0f, 0f, 24f), Velocity);
        Hold(0.2f, "back");
        // Back brakes at 32 per second: 24 − 0.2 × 32 = 17.6 forward.
        Near(new Vector3(0f, 0f, 24f - 0.2f * 32f), Velocity);
        Hold(2f, "forward", "sprint");
        Equal(40f, Velocity.magnitude, 2);
        Hold(0.1f, "back");
        // At the sprint top speed, back brakes at 128 per second: 40 − 0.1 × 128 = 27.2.
        Equal(40f - 0.1f * 128f, Velocity.magnitude, 2);
        Hold(0.3f, "back");
        // 27.2 needs only about 0.21 s more at 128 per second, so after 0.3 s the body is at rest.
        Near(Vector3.zero, Velocity);
        Hold(1f, "descend");
        Near(new Vector3(0f, -16f, 0f), Velocity);
        Hold(0.4f, "jump");
        Equal("Idle", State("ROI_Flight"));
        // Flying again, Ctrl descends to a touchdown, which ends flight.
        Hold(0.1f);
        Hold(0.4f, "jump");
        Equal("FlightState", State("ROI_Flight"));
        Hold(3f, "descend");
        Equal("Idle", State("ROI_Flight"));
        True(body.characterMotor.isGrounded);
    }

    [Fact]
    public void ARemoteClientsFlightDataReachesTheServerOnlyFromItsOwner()
    {
        Start("");
        var flight = body.GetComponent<FlightController>();
        var identity = body.GetComponent<NetworkIdentity>();
        // The owner steps as a pure client; the server then reads its copy of the body, marked remote.
        void Client(float seconds, params string[] buttons)
        {
            (identity.hasAuthority, NetworkServer.active) = (true, false);
            Hold(seconds, buttons);
            (identity.hasAuthority, NetworkServer.active) = (false, true);
        }
        Hold(0.4f, "jump");
        aim = new Vector3(0f, 1f, 1f).normalized;
        // Clearing the dirty bits first shows that the client steps themselves marked the flight
        // data for sending.
        flight.ClearAllDirtyBits();
        Client(1f, "forward");
        Near(aim * 24f, flight.Velocity, 0.5f);
        Near(aim, flight.AimDirection);
        NotEqual(0u, flight.syncVarDirtyBits);
        // Sent through a connection that does not own the body, the data is dropped.
        NetworkServer.localConnection.clientOwnedObjects.Remove(identity.netId);
        var sent = aim;
        aim = Vector3.forward;
        Client(0.02f);
        // The aim is still the one sent earlier, so the server ignored the non-owner's data.
        Near(sent, flight.AimDirection);
    }

    [Fact]
    public void AssaultChainsPunchesOnTheEnemyInReachWithEveryFourthAFinisher()
    {
        // One enemy is 20 ahead and the other 5 to the side, neither in reach of the first punch.
        var enemies = Start("", new Vector3(0f, 0.91f, 20f), new Vector3(-5f, 0.91f, 0f));
        // 1000 health, so no punch kills and the whole chain lands on one target.
        foreach (var enemy in enemies) { enemy.baseMaxHealth = 1000f; enemy.RecalculateStats(); }
        // The first punch finds nothing in reach: it whiffs where it stands.
        Hold(0.1f, "primary");
        Equal("ViltrumiteAssault", State("Weapon"));
        Hold(0.4f);
        Equal("Idle", State("Weapon"));
        Empty(hits);
        // 0.91 is the standing height, so the body has stayed within 0.05 of its starting point.
        Near(Vector3.zero, body.transform.position - new Vector3(0f, 0.91f, 0f), 0.05f);
        enemies[0].transform.position = new Vector3(0f, 0.91f, 8f);
        // Punches 2 to 5 close in and land; the fourth is the finisher (force 160 against 20).
        Hold(1.5f, "primary");
        Equal(new[] { 20f, 20f, 160f, 20f }, hits.Select(h => h.damageInfo.force.magnitude));
        True(hits.All(h => h.victimBody == enemies[0] && h.damageInfo.damageType.damageSource == DamageSource.Primary));
        // The finisher deals twice a normal punch's damage, checked to one decimal place.
        Equal(2f, hits[2].damageInfo.damage / hits[1].damageInfo.damage, 1);
    }

    [Fact]
    public void BarrageStreamsPunchesAndTheServerChecksAClientsReports()
    {
        Sounds = true;
        var enemy = Start("primary=1", new Vector3(0f, 0.91f, 2.5f))[0];
        enemy.baseMaxHealth = 10000f;
        enemy.RecalculateStats();
        Hold(2f, "primary");
        // Two seconds of barrage give 28 to 30 hits, about 15 a second.
        InRange(hits.Count, 28, 30);
        True(hits.All(h => h.victimBody == enemy && h.damageInfo.damageType.damageSource == DamageSource.Primary));
        Hold(0.1f);

        // The body becomes a remote client's: its barrage reaches the server as the state payload, and the
        // client's punch reports come in through the message path.
        NetworkServer.SpawnWithClientAuthority(body.gameObject, NetworkServer.localConnection);
        Hold(0.02f, "primary");
        var machines = body.GetComponent<NetworkStateMachine>();
        var payload = new NetworkWriter();
        // The state machines are serialized with authority, then read back without it, just as the
        // server receives a client's payload.
        machines.OnSerialize(payload, false);
        body.GetComponent<NetworkIdentity>().hasAuthority = false;
        machines.OnDeserialize(new NetworkReader(payload.ToArray()), false);
        var barrage = IsType<HyperspeedBarrage>(EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state);
        // The barrage's private cast id, which the reports below must quote.
        var cast = (uint)typeof(HyperspeedBarrage).GetField("cast", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(barrage);
        Hold(0.2f);
        hits.Clear();
        AkSoundEngine.Record.Clear();
        // Sends one contact report and returns how many new damage reports it produced.
        int Report(uint id, int first, int count)
        {
            int before = hits.Count;
            InvincibleMeleeContactNetwork.Send(body, enemy, id, body.corePosition, body.corePosition, first, (byte)count);
            return hits.Count - before;
        }
        // Indices 0 to 2 of the current cast land. A wrong cast id, an oversized batch of 20 and
        // an already-reported index each add nothing, and the next index 3 alone then lands.
        Equal(3, Report(cast, 0, 3));
        Equal(0, Report(cast + 1, 3, 1));
        Equal(0, Report(cast, 3, 20));
        Equal(0, Report(cast, 2, 1));
        Equal(1, Report(cast, 3, 1));
        // The relay plays each confirmed punch (one a frame: the sound's own throttle).
        Single(AkSoundEngine.Record, r => r.Contains("ROI_ReferenceSfx_punch ->"));
    }

    [Fact]
    public void HeadbuttChargesLungesAndStrikesTheFirstEnemyWithItsSoundAndEffect()
    {
        Sounds = true;
        var enemy = Start("secondary=1", new Vector3(0f, 0.91f, 6f))[0];
        enemy.baseMaxHealth = 1000f;
        enemy.RecalculateStats();
        AkSoundEngine.Record.Clear();
        // Holding secondary for 0.1 s stays in the charge; after release the lunge starts at 50
        // along the aim.
        Hold(0.1f, "secondary");
        Equal("HeadbuttCharge", State("Weapon"));
        Hold(0.04f);
        Equal("ViltrumiteHeadbutt", State("Weapon"));
        Near(new Vector3(0f, 0f, 50f), Velocity);
        Hold(0.1f);
        var hit = hits.Single();
        // Six times the body's damage, with a force of 2500 along the lunge, and the lunge stops
        // dead on contact.
        Equal(6f, hit.damageInfo.damage / body.damage, 1);
        Equal(DamageSource.Secondary, hit.damageInfo.damageType.damageSource);
        Near(new Vector3(0f, 0f, 2500f), hit.damageInfo.force);
        Equal(0f, Velocity.z);
        Contains(AkSoundEngine.Record, r => r.Contains("HeavyBodyImpact"));
        Equal("ROI_HeadbuttImpact", EffectManager.spawned.Last().prefab.name);
        Hold(0.4f);
        Equal("Idle", State("Weapon"));
    }

    [Fact]
    public void FullThrottleDashesFromItsChargeStrikingAlongThePathWithASonicBoomOnlyAtFullCharge()
    {
        Sounds = true;
        var enemies = Start("", new Vector3(0f, 0.91f, 12f), new Vector3(0f, 0.91f, 24f));
        foreach (var enemy in enemies) { enemy.baseMaxHealth = 1000f; enemy.RecalculateStats(); }
        foreach (var full in new[] { false, true })
        {
            // The cooldown is reset so that the second, full-charge pass can fire straight away.
            body.skillLocator.utility.Reset();
            AkSoundEngine.Record.Clear();
            Hold(full ? 1.3f : 0.6f, "utility");
            Equal("SupersonicDash", State("Body"));
            Hold(0.04f);
            var dash = IsType<SupersonicDashLaunch>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            Equal(full ? 1f : 0.5f, dash.Charge, 1);
            // Launch speed is 65 + 30 × charge: 80 at half charge and 95 at full.
            float speed = 65f + 30f * dash.Charge, from = body.transform.position.z;
            Near(new Vector3(0f, 0f, speed), Velocity);
            int frames = 1;
            for (; State("Body") == "SupersonicDashLaunch"; frames++) Hold(0.02f, "forward");
            // Frames are counted from 1, and the dash lasts lerp(0.4, 0.55, charge): 0.475 s at
            // half charge and 0.55 s at full, within 0.03.
            Equal(Mathf.Lerp(0.4f, 0.55f, dash.Charge), frames * 0.02f, 0.03f);
            Equal(speed * frames * 0.02f, body.transform.position.z - from, speed * 0.03f);
            True(body.isSprinting);
            Equal(full, AkSoundEngine.Record.Any(r => r.Contains("SonicBoom")));
            Hold(1f);
            body.transform.position = Vector3.up * 0.91f;
            foreach (var enemy in enemies) enemy.transform.position = new Vector3(0f, 0.91f, enemy.transform.position.z % 100f);
        }
        // Two dashes through two enemies give four utility hits, each dealing 4 times the body's
        // damage.
        Equal(4, hits.Count(h => h.damageInfo.damageType.damageSource == DamageSource.Utility));
        Equal(4f, hits[0].damageInfo.damage / body.damage, 1);
    }

    [Fact]
    public void ALivingBystanderBlocksOutsideTheBypassAndALaunchPassesIt()
    {
        var beetles = Start("", new Vector3(0f, 0.91f, 3f), new Vector3(0f, 0.91f, 6f));
        foreach (var beetle in beetles) { beetle.baseMaxHealth = 1000f; beetle.RecalculateStats(); }
        // The near beetle now belongs to the player's team, so it is a living ally in the path.
        beetles[0].teamComponent.teamIndex = TeamIndex.Player;
        Hold(0.4f, "forward");
        // Walking stops at 1.99, against the ally standing at 3.
        Equal(1.99f, body.transform.position.z, 3);
        // Supersonic at the enemy behind the ally: the ally holds the hop up until it stalls, then lets it through.
        Hold(0.02f, "special");
        Hold(0.14f);
        // During the hop the ally holds the body back and nothing is struck, until the next frame
        // lets it through to the far beetle.
        Equal(1.99f, body.transform.position.z, 3);
        Empty(hits);
        Hold(0.02f);
        Equal(beetles[1], hits.Single().victimBody);
        Hold(2f);
        aim = Vector3.back;
        Hold(0.6f, "utility");
        Hold(0.6f);
        True(body.transform.position.z < 2f);
    }

    [Fact]
    public void SupersonicChainsStrikesHealsFromItsPoolAndRefundsWithoutATarget()
    {
        var enemies = Start("", new Vector3(0f, 0.91f, 8f), new Vector3(3f, 0.91f, 11f), new Vector3(-3f, 0.91f, 14f));
        foreach (var enemy in enemies) { enemy.baseMaxHealth = 1000f; enemy.RecalculateStats(); }
        // No regeneration, so any change in health from 50 comes only from the skill's heal.
        body.baseRegen = 0f;
        body.RecalculateStats();
        body.healthComponent.Networkhealth = 50f;
        var special = body.skillLocator.special;
        Hold(0.02f, "special");
        Hold(2f);
        Equal("GenericCharacterMain", State("Body"));
        Equal(6, hits.Count(h => h.damageInfo.damageType.damageSource == DamageSource.Special));
        // Each of the three enemies is struck twice, and each strike deals 4.4 times the body's
        // damage.
        All(enemies, enemy => Equal(2, hits.Count(h => h.victimBody == enemy)));
        Equal(4.4f, hits[0].damageInfo.damage / body.damage, 1);
        // The heal is 12% of 180, so health goes 50 + 21.6 = 71.6.
        Equal(50f + 0.12f * 180f, body.healthComponent.health, 2);
        Equal(0, special.stock);

        // No enemy within 24: the skill is not ready; one that leaves reach as the state starts gets the stock back.
        special.Reset();
        // Moving every enemy 30 further puts all of them beyond 24, so pressing special uses no
        // stock.
        foreach (var enemy in enemies) enemy.transform.position += Vector3.forward * 30f;
        Hold(0.1f, "special");
        Equal(1, special.stock);
        foreach (var enemy in enemies) enemy.transform.position -= Vector3.forward * 30f;
        Hold(0.02f, "special");
        Equal(0, special.stock);
        // The enemies leave reach just as the state starts, so the stock comes back and no new hit
        // is added to the six.
        foreach (var enemy in enemies) enemy.transform.position += Vector3.forward * 30f;
        Hold(0.04f);
        Equal(1, special.stock);
        Equal("GenericCharacterMain", State("Body"));
        Equal(6, hits.Count);
    }

    [Fact]
    public void SupersonicsFollowThroughReachIsOnlyForBodiesItStruck()
    {
        // The near beetle dies to the first strike; the far one was in reach at the start but is past the hop's reach from there.
        var enemies = Start("", new Vector3(0f, 0.91f, 8f), new Vector3(0f, 0.91f, -23.5f));
        // At 1 health the near beetle dies to the first strike.
        enemies[0].healthComponent.Networkhealth = 1f;
        Hold(0.02f, "special");
        Hold(2f);
        Equal("GenericCharacterMain", State("Body"));
        Single(hits);
        Equal(enemies[0], hits[0].victimBody);
    }

    [Fact]
    public void ApexStrikeLaunchesAimsFiresOnPrimaryAndDivesIntoTheRadiusItPreviewed()
    {
        var enemies = Start("special=1", new Vector3(6f, 0.91f, 16f), new Vector3(0f, 0.91f, 45f));
        float ground = body.transform.position.y;
        Hold(0.04f, "special");
        var launch = IsType<MeteorLaunchAim>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        // The launch throws the body upward and backward, away from the aim.
        True(Velocity.y > 40f && Velocity.z < -20f);
        var ring = (GameObject)typeof(MeteorLaunchAim).GetField("indicator", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(launch);
        // Primary during the launch does not fire; the ring shows once the launch is over.
        Hold(0.1f, "primary");
        False(ring.activeSelf);
        Hold(0.3f);
        True(ring.activeSelf);
        Near(Vector3.zero, Velocity);
        // The launch ends at rest, between 8.5 and 9.12 above the starting ground.
        InRange(body.transform.position.y - ground, 8.5f, 9.12f);
        aim = new Vector3(0f, -0.5f, 1f).normalized;
        Hold(0.1f);
        // The ring's scale is the previewed impact radius, and TargetPoint is where the dive is
        // aimed.
        float radius = ring.transform.localScale.x;
        Vector3 target = launch.TargetPoint;
        Hold(0.04f, "primary");
        Equal("MeteorStrike", State("Body"));
        for (int i = 0; i < 50 && State("Body") == "MeteorStrike"; i++) Hold(0.02f);
        var impact = IsType<MeteorImpact>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        // Gravity bends the dive a little, so it lands just short of the aimed point.
        Near(target, impact.Origin, 0.5f);
        // The radius recomputed from the impact's altitude and speed matches the preview to within
        // 0.1.
        Equal(radius, MeteorImpact.Radius(impact.Altitude, impact.Speed), 0.1f);
        // Only the beetle near the target point is struck, taking 10 times the body's damage; the
        // one at 45 is out of range.
        Equal(enemies[0], hits.Single().victimBody);
        Equal(10f, hits[0].damageInfo.damage / body.damage, 1);
    }

    [Fact]
    public void ApexStrikesTargetedImpactSetsTheFeetOnThePoint()
    {
        Start("special=1");
        // A steeper downward aim, so the dive reaches a point on the ground.
        aim = new Vector3(0f, -1f, 1f).normalized;
        Hold(0.04f, "special");
        Hold(0.6f);
        Hold(0.04f, "primary");
        for (int i = 0; i < 50 && State("Body") == "MeteorStrike"; i++) Hold(0.02f);
        Near(IsType<MeteorImpact>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state).Origin, body.footPosition);
    }
}
