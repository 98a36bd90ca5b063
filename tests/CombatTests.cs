/*
 * Builds small scenes of bodies on a floor and drives them through the fixed-step engine loop to
 * check melee hits, aim-based target picking, the dive and punch attack states and dash strikes.
 * Each test gets a reset loop and a fresh floor from the constructor, and collects server damage
 * reports through a handler added there and removed on disposal. Tests create their bodies, take
 * one step so the scene is live, and only then assert on health, reports or positions.
 */
using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Invincible.Tests;

/// Bodies made of the stand-ins (motor, health, team, a capsule hurtbox on the entityPrecise layer) on a floor.
[Collection("EngineLoop")]
public class CombatTests : IDisposable
{
    /// <summary>
    /// Every server damage event during a test is added here, so an empty list shows that no damage
    /// was dealt at all.
    /// </summary>
    readonly List<DamageReport> reports = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so each one starts from a reset loop. The 1-thick
    /// floor box centered at y -0.5 puts its top face at y 0.
    /// </summary>
    public CombatTests()
    {
        EngineLoop.Reset();
        var floor = new GameObject("floor") { layer = LayerIndex.world.intVal };
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        GlobalEventManager.onServerDamageDealt += reports.Add;
    }

    /// <summary>
    /// Unsubscribing first keeps later tests' damage out of this list. The server flag is set back
    /// to true because a test that turns it off and then fails an assertion would otherwise leave
    /// it off.
    /// </summary>
    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= reports.Add;
        NetworkServer.active = true;
        EngineLoop.Reset();
    }

    /// <summary>
    /// Base crit is zeroed so that damage checks can compare exact multiples of the attacker's
    /// damage. The state machine named "Weapon" starts and rests in Idle, which lets tests push
    /// attack states into it.
    /// </summary>
    static CharacterBody Body(string name, TeamIndex team, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<CharacterMotor>();
        var body = go.AddComponent<CharacterBody>();
        body.baseCrit = 0f;
        var health = go.AddComponent<HealthComponent>();
        go.AddComponent<TeamComponent>().teamIndex = team;
        go.AddComponent<InputBankTest>();
        var weapon = go.AddComponent<EntityStateMachine>();
        weapon.customName = "Weapon";
        weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
        // The hurtbox is a child on the entityPrecise layer, and its 1.8-tall trigger capsule
        // routes hits to the parent's health.
        var hurt = new GameObject(name + " hurtbox") { layer = LayerIndex.entityPrecise.intVal };
        hurt.transform.SetParent(go.transform, false);
        var capsule = hurt.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        capsule.height = 1.8f;
        hurt.AddComponent<HurtBox>().healthComponent = health;
        return body;
    }

    /// <summary>
    /// Each test steps once after building its bodies and before reading their state.
    /// </summary>
    static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) EngineLoop.FixedStep();
    }

    /// <summary>
    /// Walls go on the world layer, which is the same layer as the floor, and they block targeting
    /// and dash strikes.
    /// </summary>
    static GameObject Wall(Vector3 position, Vector3 size)
    {
        var wall = new GameObject("wall") { layer = LayerIndex.world.intVal };
        wall.AddComponent<BoxCollider>().size = size;
        wall.transform.position = position;
        return wall;
    }

    /// <summary>
    /// Stands in for the visual side. It only records hits and returns a settable melee multiplier;
    /// the other callbacks do nothing.
    /// </summary>
    sealed class Presentation : MonoBehaviour, ICombatPresentation
    {
        public float Multiplier = 1f;
        public readonly List<(CharacterBody target, float coefficient)> Hits = new();
        public float MeleeMultiplier => Multiplier;
        public void PlaySkillClip(string name) { }
        public void PauseImpact(float duration) { }
        public void PlayPunch(Vector3 point) { }
        public void Hit(CharacterBody target, float coefficient, bool stun) => Hits.Add((target, coefficient));
    }

    [Fact]
    public void MeleeHitAppliesDamageAndTheMeleeMultiplierOnce()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 1f, 0f));
        var presentation = attacker.gameObject.AddComponent<Presentation>();
        presentation.Multiplier = 1.5f;
        var enemy = Body("enemy", TeamIndex.Monster, new Vector3(0f, 1f, 2f));
        Step();
        float before = enemy.healthComponent.health;
        var hurt = enemy.GetComponentInChildren<HurtBox>();

        // With coefficient 2 and multiplier 1.5, the enemy loses 3 times the attacker's damage in
        // a single primary report, while the presentation sees the raw coefficient 2.
        True(MeleeCombat.HitHurtBox(attacker, hurt, hurt.transform.position, 2f, Vector3.forward * 20f, DamageSource.Primary));

        Equal(attacker.damage * 2f * 1.5f, before - enemy.healthComponent.health, 3);
        Equal(DamageSource.Primary, Single(reports).damageInfo.damageType.damageSource);
        Equal((enemy, 2f), Single(presentation.Hits));
    }

    [Fact]
    public void MeleeHitRefusesAlliesTheDeadSelfAndClients()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 1f, 0f));
        var ally = Body("ally", TeamIndex.Player, new Vector3(2f, 1f, 0f));
        var enemy = Body("enemy", TeamIndex.Monster, new Vector3(0f, 1f, 2f));
        Step();
        HurtBox Hurt(CharacterBody b) => b.GetComponentInChildren<HurtBox>();
        bool Hit(CharacterBody b) => MeleeCombat.HitHurtBox(attacker, Hurt(b), b.corePosition, 1f, Vector3.zero, DamageSource.Primary);

        // Allies, the attacker itself, a call made with the server flag off, and a dead target all
        // return false, and none of them produce a report.
        False(Hit(ally));
        False(Hit(attacker));
        NetworkServer.active = false;
        False(Hit(enemy));
        NetworkServer.active = true;
        // Writing health directly makes the enemy dead without raising a damage event.
        enemy.healthComponent.Networkhealth = 0f;
        False(Hit(enemy));
        Empty(reports);
    }

    [Fact]
    public void MeleeTargetIsTheEnemyAlongTheAimWithAClearPath()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 1f, 0f));
        attacker.inputBank.aimDirection = Vector3.forward;
        var behind = Body("behind", TeamIndex.Monster, new Vector3(0f, 1f, -4f));
        var ahead = Body("ahead", TeamIndex.Monster, new Vector3(1f, 1f, 8f));
        Body("ally", TeamIndex.Player, new Vector3(0f, 1f, 4f));
        Step();

        // The ally at z 4 lies on the aim line yet does not block the search. The enemy behind is
        // skipped, and the one ahead, about 8 away, is within a range of 16 but not 6.
        Same(ahead, GrabContactGeometry.Target(attacker, 16f));
        Null(GrabContactGeometry.Target(attacker, 6f));
        var contact = Vector3.zero;
        False(GrabContactGeometry.Targetable(attacker, behind, 16f, ref contact));
        True(GrabContactGeometry.Targetable(attacker, ahead, 16f, ref contact));
        // The contact point sits about half a unit before the enemy's center at z 8.
        Equal(7.5f, contact.z, 1);

        // A world wall across the line at z 5 leaves no target, even within range.
        Wall(new Vector3(0f, 1f, 5f), new Vector3(10f, 4f, 0.5f));
        Null(GrabContactGeometry.Target(attacker, 16f));
    }

    /// <summary>
    /// Keeps only the first impact, so later calls to FinishImpact cannot overwrite what the test
    /// checks.
    /// </summary>
    sealed class Dive : DiveAttackState
    {
        public (Vector3 point, bool ground, float altitude, float speed)? Impact;
        protected override float DiveStartSpeed => 32f;
        protected override float DiveAcceleration => 180f;
        protected override void FinishImpact(Vector3 point, bool groundContact = true) => Impact ??= (point, groundContact, altitude, impactSpeed);
    }

    sealed class Punch : MeleeAttackState
    {
        public float Clearance;
        protected override bool AimAtHurtBoxes => true;
        protected override float ContactReach => 3.6f;
        protected override bool YieldMovement => false;
        protected override bool Barrage => false;
        protected override bool RetargetFromAim => true;
        /// <summary>
        /// The clearance is read right on entry, before any step moves the attacker.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); Clearance = TargetClearance; }
    }

    [Fact]
    public void DiveAcceleratesWithDistanceAndReportsTheFallAtGroundContact()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 20.91f, 0f));
        Step();
        var dive = new Dive();
        attacker.GetComponent<EntityStateMachine>().SetNextState(dive);
        // The step cap makes a dive that never lands fail on a null impact instead of looping
        // forever.
        for (int i = 0; i < 100 && dive.Impact == null; i++) Step();

        var impact = dive.Impact.Value;
        True(dive.IsAirborne);
        True(impact.ground);
        Equal(0f, impact.point.y, 1);
        Equal(20f, impact.altitude, 0);
        // Constant acceleration from 32 over a 20-unit fall gives v² = 32² + 2·180·20 = 8224, so
        // the speed is about 90.7.
        Equal(Mathf.Sqrt(32f * 32f + 2f * 180f * 20f), impact.speed, 0);
    }

    [Fact]
    public void PunchClosesOnTheAimedEnemyAndStopsShortOfItsSurface()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 0.91f, 0f));
        Body("enemy", TeamIndex.Monster, new Vector3(0f, 0.91f, 10f));
        Step();
        attacker.inputBank.aimDirection = Vector3.forward;
        var punch = new Punch();
        attacker.GetComponent<EntityStateMachine>().SetNextState(punch);
        Step(20);

        // Clearance is measured to the near surface of the enemy, 9.5 for a center 10 away, and
        // after 20 steps the attacker rests at z 7, short of the enemy.
        Equal(9.5f, punch.Clearance, 2);
        Equal(7f, attacker.transform.position.z, 1);
    }

    [Fact]
    public void DashStrikesEachEnemyOnItsPathOncePerDash()
    {
        var attacker = Body("attacker", TeamIndex.Player, new Vector3(0f, 1f, 0f));
        var onPath = Body("on path", TeamIndex.Monster, new Vector3(0.5f, 1f, 6f));
        var offPath = Body("off path", TeamIndex.Monster, new Vector3(6f, 1f, 6f));
        var ally = Body("ally", TeamIndex.Player, new Vector3(0f, 1f, 9f));
        var walled = Body("walled", TeamIndex.Monster, new Vector3(1.4f, 1f, 20f));
        Wall(new Vector3(0.7f, 1f, 20f), new Vector3(0.1f, 4f, 3f));
        Step();
        var struck = new HashSet<HealthComponent>();

        // Both dashes share one struck set. The second covers the stretch of the first, so the
        // enemy on the path, already in the set, is not hit again.
        CombatPhysics.Dash(attacker, new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 12f), struck, 4f, 100f);
        CombatPhysics.Dash(attacker, new Vector3(0f, 1f, 4f), new Vector3(0f, 1f, 12f), struck, 4f, 100f);
        // The third dash passes the walled enemy at x 1.4, but the thin wall at x 0.7 stands
        // between the path and that enemy, so it is spared.
        CombatPhysics.Dash(attacker, new Vector3(0f, 1f, 16f), new Vector3(0f, 1f, 24f), struck, 4f, 100f);

        // Only one report arrives: the enemy on the path, hit for 4 times the attacker's damage
        // from the utility source and pushed along +z with at least twice its mass in force.
        var report = Single(reports);
        Same(onPath, report.victimBody);
        Equal(attacker.damage * 4f, report.damageDealt, 3);
        Equal(DamageSource.Utility, report.damageInfo.damageType.damageSource);
        True(report.damageInfo.force.magnitude >= 2f * CombatPhysics.Mass(onPath));
        True(report.damageInfo.force.z > 0f);
        Equal(new[] { onPath.healthComponent }, struck);
        // The enemy off to the side at x 6, the ally on the path and the walled enemy all keep
        // full health.
        Equal(offPath.healthComponent.fullHealth, offPath.healthComponent.health);
        Equal(ally.healthComponent.fullHealth, ally.healthComponent.health);
        Equal(walled.healthComponent.fullHealth, walled.healthComponent.health);
    }
}
