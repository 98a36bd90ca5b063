using System;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RiskOfInvincible.Survivors.Invincible;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Invincible.Tests;

/// <summary>The grab played out on stand-in bodies: dive and seize, hold, throw, slam, strike, yield.</summary>
[Collection("EngineLoop")]
public sealed class GrabTests
{
    readonly CharacterBody carrier, victim;
    readonly EntityStateMachine weapon, carrierBody;
    readonly TestGrabProfile profile;

    public GrabTests()
    {
        EngineLoop.Reset();
        NetworkServer.active = NetworkClient.active = true;
        BuffCatalog.SetBuffDefs(new[] { GrabState.PhaseBuff });
        carrier = Body("carrier", TeamIndex.Player, Vector3.zero);
        carrier.isPlayerControlled = true;
        carrier.baseCrit = 0;
        carrierBody = Machine(carrier.gameObject, "Body", typeof(GenericCharacterMain));
        weapon = Machine(carrier.gameObject, "Weapon", typeof(Idle));
        var def = ScriptableObject.CreateInstance<SkillDef>();
        def.activationState = new SerializableEntityStateType(typeof(CrushingGrasp));
        def.baseRechargeInterval = 5;
        var skill = carrier.gameObject.AddComponent<GenericSkill>();
        skill.baseSkill = def;
        carrier.gameObject.AddComponent<SkillLocator>().secondary = skill;
        carrier.gameObject.AddComponent<CarryLink>();
        profile = carrier.gameObject.AddComponent<TestGrabProfile>();
        victim = Body("victim", TeamIndex.Monster, new Vector3(0, 0, 8));
        Machine(victim.gameObject, "Body", typeof(GenericCharacterMain));
    }

    /// <summary>A body hovering in open air (anti-gravity), so velocities read exactly.</summary>
    static CharacterBody Body(string name, TeamIndex team, Vector3 position, bool motor = true)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        if (motor) go.AddComponent<CharacterMotor>().gravityParameters = new CharacterGravityParameters { environmentalAntiGravityGranterCount = 1 };
        go.AddComponent<InputBankTest>();
        var body = go.AddComponent<CharacterBody>();
        var health = go.AddComponent<HealthComponent>();
        go.AddComponent<TeamComponent>().teamIndex = team;
        var box = new GameObject(name + " hurtbox") { layer = LayerIndex.entityPrecise.intVal };
        box.transform.SetParent(go.transform, false);
        box.AddComponent<SphereCollider>().isTrigger = true;
        box.AddComponent<HurtBox>().healthComponent = health;
        body.baseRegen = 0;
        body.RecalculateStats();
        return body;
    }

    static EntityStateMachine Machine(GameObject go, string name, Type main)
    {
        var machine = go.AddComponent<EntityStateMachine>();
        machine.customName = name;
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
        return machine;
    }

    void Step(int frames, bool skill1 = false, bool skill2 = false)
    {
        for (int i = 0; i < frames; i++)
        {
            carrier.inputBank.skill1.PushState(skill1);
            carrier.inputBank.skill2.PushState(skill2);
            EngineLoop.FixedStep();
        }
    }

    int Phase => carrier.GetBuffCount(GrabState.PhaseBuff);
    bool Held => ComponentPolicies.Find<IGrabOccupancy>(victim.gameObject) != null;

    /// <summary>Presses secondary and holds it until the victim is locked at the chest.</summary>
    void Seize()
    {
        Step(2, skill2: true);
        var grasp = Assert.IsType<CrushingGrasp>(weapon.state);
        Assert.Equal(CrushingGrasp.GraspPhase.Diving, grasp.PresentationPhase);
        Assert.Equal((int)GrabPhase.Diving, Phase);
        Assert.True(grasp.DiveDirection.z > 0.99f);
        for (int i = 0; i < 20 && Phase != (int)GrabPhase.LockingChest; i++) Step(1, skill2: true);
        Assert.Equal(GraspPresentation.HeldImpact, grasp.PresentationPhase);
        Assert.Equal(1, (int)GrabPhase.LockingChest);
        Assert.Equal(1, profile.Dives);
        Assert.True(carrier.GetComponent<CarryLink>().HasLiveVictim && Held);
    }

    [Fact]
    public void SeizedVictimIsHurtStunnedAndCarriedInFront()
    {
        Seize();
        Assert.Equal(victim.maxHealth - 2 * carrier.damage, victim.healthComponent.health, 3);
        Step(30, skill2: true);
        Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(victim.gameObject, "Body").state);
        Vector3 offset = victim.transform.position - carrier.corePosition;
        Assert.Equal(1.3f, offset.z, 2);
        Assert.Equal(0.3f, offset.y, 2);
        Assert.Equal((int)GrabPhase.LockingChest, Phase);
    }

    [Fact]
    public void LettingGoOfSecondaryThrowsAtTheReleaseFrame()
    {
        Seize();
        float before = victim.healthComponent.health;
        Step(10, skill2: true);
        Step(2);
        var release = Assert.IsType<GraspRelease>(weapon.state);
        Assert.True(release.AnimatedThrow && !release.Slam);
        Step(19);
        Assert.True(Held && profile.Playbacks == 0);
        Step(2);
        Assert.False(Held || carrier.GetComponent<CarryLink>().HasVictim);
        Assert.Equal(1, profile.Playbacks);
        Assert.Equal(before - 4 * carrier.damage, victim.healthComponent.health, 3);
        // (aim × 5000 + up × 900) / mass 100 = (0, 9, 50), less a frame or two of air drag.
        Vector3 velocity = victim.characterMotor.velocity;
        Assert.InRange(velocity.z, 49f, 50f);
        Assert.Equal(9f, velocity.y, 3);
        Step(22);
        Assert.IsType<Idle>(weapon.state);
        Assert.Equal(0, Phase);
        Assert.IsType<GenericCharacterMain>(EntityStateMachine.FindByCustomName(victim.gameObject, "Body").state);
    }

    [Fact]
    public void PrimaryWhileHoldingSlamsStraightDownAtContact()
    {
        Seize();
        Step(2, skill1: true, skill2: true);
        Assert.True(Assert.IsType<GraspRelease>(weapon.state).Slam);
        Step(11, skill2: true);
        Assert.True(Held);
        Step(2, skill2: true);
        Assert.False(Held);
        Assert.Equal(new Vector3(0, -70, 0), victim.characterMotor.velocity);
        Assert.Equal(victim.maxHealth - 8 * carrier.damage, victim.healthComponent.health, 3);
        Step(10, skill2: true);
        Assert.IsType<Idle>(weapon.state);
    }

    [Fact]
    public void ThrownVictimStrikesEachEnemyInItsPathOnce()
    {
        Seize();
        var bystander = Body("bystander", TeamIndex.Monster, Vector3.zero, motor: false);
        bystander.transform.position = victim.transform.position + Vector3.forward * 5;
        var ally = Body("ally", TeamIndex.Player, Vector3.zero, motor: false);
        ally.transform.position = victim.transform.position + Vector3.forward * 7;
        Step(10, skill2: true);
        Step(40);
        Assert.Equal(bystander.maxHealth - 3 * carrier.damage, bystander.healthComponent.health, 3);
        Assert.Equal(ally.maxHealth, ally.healthComponent.health);
    }

    [Fact]
    public void AnUnholdableTargetIsStruckInstead()
    {
        victim.isBoss = true;
        Step(2, skill2: true);
        var grasp = Assert.IsType<CrushingGrasp>(weapon.state);
        for (int i = 0; i < 20 && grasp.PresentationPhase == GraspPresentation.Diving; i++) Step(1, skill2: true);
        Assert.Equal(GraspPresentation.ThrowRelease, grasp.PresentationPhase);
        Assert.False(Held);
        Assert.Equal(victim.maxHealth - 8 * carrier.damage, victim.healthComponent.health, 3);
        Step(20, skill2: true);
        Assert.IsType<Idle>(weapon.state);
    }

    [Fact]
    public void AnotherSkillOnTheCarrierDropsTheVictimAndEndsTheGrab()
    {
        Seize();
        carrierBody.SetNextState(new OtherSkill());
        Step(1, skill2: true);
        Assert.False(Held);
        Step(2, skill2: true);
        Assert.IsType<Idle>(weapon.state);
        Assert.Equal(0, Phase);
    }

    [Fact]
    public void TheGrabYieldsButTheHoldLastsThroughTheYieldState()
    {
        Seize();
        carrierBody.SetNextState(new YieldingSkill());
        Step(3, skill2: true);
        Assert.IsType<Idle>(weapon.state);
        Assert.True(Held);
        carrierBody.SetNextStateToMain();
        Step(1, skill2: true);
        Assert.False(Held);
    }

    [Fact]
    public void AnAiCarrierThrowsWithoutInput()
    {
        carrier.isPlayerControlled = false;
        Seize();
        Step(25, skill2: true);
        Assert.IsType<CrushingGrasp>(weapon.state);
        Step(8, skill2: true);
        Assert.IsType<GraspRelease>(weapon.state);
    }

    sealed class YieldingSkill : BaseSkillState { }
    sealed class OtherSkill : BaseSkillState { }
}

/// <summary>Invincible's tuning without flight: the momentum rules of InvincibleGrabProfile.</summary>
sealed class TestGrabProfile : GrabSkillProfile
{
    public int Dives, Playbacks;
    public override float NonGrabbableDamage => 8f;
    public override bool HoldsDuring(EntityState state) => base.HoldsDuring(state) || YieldsTo(state);
    public override bool YieldsTo(EntityState state) => state?.GetType().Name == "YieldingSkill";
    public override void BeginGrabDive() => Dives++;
    public override bool AnimatedThrow => true;
    public override bool SynchronizeThrow => true;
    public override bool AiAutoThrows => true;
    public override float HammerContact => 0.26f;
    public override float HammerDuration => 0.46f;
    public override float ThrowRelease => 0.42f;
    public override float ThrowDuration => 0.82f;
    public override Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim) => ThrowVelocity(victim, slam, aim, null);
    public override Vector3 CaptureThrowMomentum() => CombatPhysics.Velocity(GetComponent<CharacterBody>());
    public override Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim, Vector3? captured)
    {
        if (slam) return Vector3.down * 70f;
        Vector3 momentum = captured ?? CaptureThrowMomentum();
        var v = InvincibleMomentumRules.ThrowVelocity(new System.Numerics.Vector3(aim.x, aim.y, aim.z), CombatPhysics.Mass(victim),
            new System.Numerics.Vector3(momentum.x, momentum.y, momentum.z));
        return new Vector3(v.X, v.Y, v.Z);
    }
    public override void PrepareThrowPlayback(CharacterBody victim) => Playbacks++;
}
