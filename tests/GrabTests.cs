/*
 * Runs Crushing Grasp on the plug-in's body inside HostedRun, whose Start, Hold, State, body and
 * hits members drive each test. A victim counts as held while any component on it implements
 * IGrabOccupancy, and the grab phase is read from the carrier's PhaseBuff stack count. The tests
 * cover the seize hit, the carry in front of the chest, the throw on release with the walk added,
 * the slam on primary, and a remote client's aim. They also cover strikes from the thrown victim,
 * an unholdable boss, other skills cutting in, and an AI carrier.
 */
using System.Linq;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;

namespace Invincible.Tests;

/// Crushing Grasp on the plug-in's body with its own InvincibleGrabProfile: seize, carry, throw, slam and the branches.
public sealed class GrabTests : HostedRun
{
    static bool Held(CharacterBody victim) => ComponentPolicies.Find<IGrabOccupancy>(victim.gameObject) != null;
    /// <summary>
    /// The phase is stored as a buff count, so 0 means no grab is in progress.
    /// </summary>
    int Phase => body.GetBuffCount(GrabState.PhaseBuff);

    /// Presses secondary and holds it until the victim is locked at the chest.
    void Seize(CharacterBody victim)
    {
        // Tries at most 30 holds of 0.02 s (0.6 s) and stops as soon as the chest lock is reached;
        // the next line fails the test if the victim still is not held.
        for (int i = 0; i < 30 && Phase != (int)GrabPhase.LockingChest; i++) Hold(0.02f, "secondary");
        True(Held(victim));
    }

    [Fact]
    public void GraspSeizesCarriesThrowsAndSlams()
    {
        var victim = Start("", new Vector3(0f, 0.91f, 6f))[0];
        // High health, so the seize, throw and slam hits cannot kill the victim before both halves
        // of the test have run.
        victim.baseMaxHealth = 1000f;
        victim.RecalculateStats();
        Seize(victim);
        // The seize hit deals twice the body's damage, and Single also proves that no other hit
        // has landed yet.
        Equal(2f * body.damage, hits.Single().damageInfo.damage, 1);
        Hold(0.5f, "secondary", "forward");
        IsType<EntityStates.StunState>(EntityStateMachine.FindByCustomName(victim.gameObject, "Body").state);
        // Carried 1.3 ahead of the body's chest along z, the direction the body faces.
        Equal(body.corePosition.z + 1.3f, victim.transform.position.z, 1);

        // Let go while walking: the throw leaves at the release frame with the aim's push and the walk added.
        Hold(0.04f, "forward");
        Equal("GraspRelease", State("Weapon"));
        Hold(0.38f);
        True(Held(victim));
        Hold(0.04f);
        False(Held(victim));
        var mass = victim.characterMotor.mass;
        // Force divided by mass gives the launch velocity: (0, 900, 5000) / mass from the aim plus
        // (0, 0, 7) from walking forward, within 0.05.
        Near(new Vector3(0f, 900f, 5000f) / mass + new Vector3(0f, 0f, 7f), hits.Last().damageInfo.force / mass, 0.05f);
        var sends = new HashSet<float>();
        // Records the newest snapshot's server time after each of 10 holds of 0.02 s; 5 or 6
        // distinct values means a new snapshot about every other step.
        for (int i = 0; i < 10; i++, Hold(0.02f)) sends.Add(victim.GetComponent<CharacterNetworkTransform>().newestNetSnapshot.serverTime);
        InRange(sends.Count, 5, 6);

        // Primary while holding: the slam.
        Hold(1f);
        // Resets the secondary's cooldown, so a second grab can start at once.
        body.skillLocator.secondary.Reset();
        victim.transform.position = body.transform.position + new Vector3(0f, 0f, 4f);
        Seize(victim);
        Hold(0.04f, "secondary", "primary");
        Equal("GraspRelease", State("Weapon"));
        Hold(0.3f, "secondary");
        False(Held(victim));
        // The slam sends the victim straight down at 70 per unit of mass.
        Near(new Vector3(0f, -70f, 0f), hits.Last().damageInfo.force / mass);
    }

    [Fact]
    public void TheServerThrowsForARemoteClientAlongItsNewestAim()
    {
        var victim = Start("", new Vector3(0f, 0.91f, 6f))[0];
        Seize(victim);
        Hold(0.5f, "secondary");
        Hold(0.04f);
        Equal("GraspRelease", State("Weapon"));
        // The body is marked remote, and the owner's newest snapshot aims to the right.
        body.GetComponent<UnityEngine.Networking.NetworkIdentity>().hasAuthority = false;
        body.GetComponent<CharacterNetworkTransform>().newestNetSnapshot.aimDirection = Vector3.right;
        Hold(0.5f);
        // Only the horizontal direction is compared, because the throw also has an upward part.
        Near(Vector3.right, Vector3.ProjectOnPlane(hits.Last().damageInfo.force, Vector3.up).normalized);
    }

    [Fact]
    public void TheThrownVictimStrikesEachEnemyInItsPathOnceAndSparesAllies()
    {
        var beetles = Start("", new Vector3(0f, 0.91f, 4f), new Vector3(0f, 0.91f, 7f), new Vector3(0f, 0.91f, 5.5f));
        // The beetle at 5.5 sits between the other two and is put on the player's team, so the
        // throw path from 4 to 7 holds one ally.
        beetles[2].teamComponent.teamIndex = TeamIndex.Player;
        Seize(beetles[0]);
        Hold(0.2f, "secondary");
        Hold(1f);
        // Hits in order: the seize and the throw on the grabbed beetle, then one strike on the far
        // beetle; the ally takes nothing, and no enemy is struck twice.
        Equal(new[] { beetles[0], beetles[0], beetles[1] }, hits.Select(h => h.victimBody));
        Equal(3f * body.damage, hits[2].damageInfo.damage, 1);
    }

    [Fact]
    public void AnUnholdableTargetIsStruckInstead()
    {
        var boss = Start("", new Vector3(0f, 0.91f, 6f))[0];
        boss.isBoss = true;
        Hold(0.5f, "secondary");
        False(Held(boss));
        // A boss cannot be held, so the grasp lands a single strike at 8 times the body's damage
        // and the Weapon machine returns to Idle.
        Equal(8f * body.damage, hits.Single().damageInfo.damage, 1);
        Hold(0.3f, "secondary");
        Equal("Idle", State("Weapon"));
    }

    [Fact]
    public void AnotherSkillDropsTheVictimButApexStrikeKeepsTheHoldUntilItEnds()
    {
        var victim = Start("special=1", new Vector3(0f, 0.91f, 6f))[0];
        Seize(victim);
        Hold(0.1f, "secondary", "special");
        Equal("MeteorLaunchAim", State("Body"));
        Equal("Idle", State("Weapon"));
        // Apex Strike takes the Body machine while Weapon goes idle, yet the victim stays held
        // until Apex Strike ends within the next 5.4 s.
        True(Held(victim));
        Hold(5.4f);
        Equal("GenericCharacterMain", State("Body"));
        False(Held(victim));

        body.skillLocator.secondary.Reset();
        victim.transform.position = body.transform.position + new Vector3(0f, 0f, 4f);
        Seize(victim);
        Hold(0.1f, "secondary", "utility");
        Equal("SupersonicDash", State("Body"));
        // Full Throttle, by contrast, drops the victim at once and clears the phase buff.
        False(Held(victim));
        Equal("Idle", State("Weapon"));
        Equal(0, Phase);
    }

    [Fact]
    public void AVictimLetGoInTheFrameItIsSeizedLeavesTheStun()
    {
        var victim = Start("", new Vector3(0f, 0.91f, 6f))[0];
        // Full Throttle pressed with the grab runs when the grab seizes, so the hold ends in that frame.
        Hold(0.3f, "secondary", "utility");
        Equal(2f * body.damage, hits.Single().damageInfo.damage, 1);
        // The victim's Body machine is back in GenericCharacterMain rather than stunned.
        IsType<EntityStates.GenericCharacterMain>(EntityStateMachine.FindByCustomName(victim.gameObject, "Body").state);
    }

    [Fact]
    public void AnAiCarrierThrowsWithoutInput()
    {
        var victim = Start("", new Vector3(0f, 0.91f, 6f))[0];
        // Without player control the carrier releases on its own: with secondary still held it is
        // in CrushingGrasp at 0.5 s and in GraspRelease 0.16 s later.
        body.isPlayerControlled = false;
        Seize(victim);
        Hold(0.5f, "secondary");
        Equal("CrushingGrasp", State("Weapon"));
        Hold(0.16f, "secondary");
        Equal("GraspRelease", State("Weapon"));
    }
}
