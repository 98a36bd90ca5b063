/*
 * Builds a player body on a floor, with a Body machine in GenericCharacterMain and a Weapon
 * machine in Idle, attaches flight through FlightSystem.Attach, and steps the body through the
 * engine loop with held input. Run pushes the jump, sprint and move fields into the InputBankTest
 * on every fixed step, so a change to them takes effect from the next Run. Each test first takes
 * off, then puts a Skill state on the Weapon machine. That state's FlightMode, and optionally its
 * ceiling policy, decides how flight and the skill share the body's motion.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using EntityStates;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using Xunit;

namespace Invincible.Tests;

/// A body made of the stand-ins on a floor, with flight attached as the plug-in does (tuning 40, 16, 24,
/// 32, 4, 1), stepped through the engine loop with held input: how skill states share the body with flight
/// (the player's flight itself is SkillJobTests' flight job).
[Collection("EngineLoop")]
public class FlightTests
{
    readonly GameObject body;
    readonly FlightController flight;
    readonly CharacterMotor motor;
    readonly InputBankTest input;
    readonly EntityStateMachine weapon;
    bool jump, sprint;
    Vector3 move;

    public FlightTests()
    {
        EngineLoop.Reset();
        // Input.held is static and survives between tests; clearing it keeps keys from an earlier
        // test out of this one.
        Input.held.Clear();
        var floor = new GameObject("floor") { layer = LayerIndex.world.intVal };
        floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
        // A box 1 m thick centred at -0.5 puts its top surface at y 0.
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        body = new GameObject("body");
        // The body starts 0.91 above the floor; the ceiling test subtracts the same 0.91 from the
        // roof height.
        body.transform.position = new Vector3(0f, 0.91f, 0f);
        motor = body.AddComponent<CharacterMotor>();
        body.AddComponent<CharacterBody>().isPlayerControlled = true;
        body.AddComponent<HealthComponent>();
        body.AddComponent<CharacterDirection>();
        input = body.AddComponent<InputBankTest>();
        var main = body.AddComponent<EntityStateMachine>();
        main.customName = "Body";
        main.initialStateType = main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
        weapon = body.AddComponent<EntityStateMachine>();
        weapon.customName = "Weapon";
        weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
        // A fresh config file per instance, so profile entries written in one test never reach
        // another.
        var config = new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);
        FlightSystem.Attach(body, new FlightProfile(config, "Invincible", 40, 16, 24, 32, 4, 1));
        flight = body.GetComponent<FlightController>();
        flight.DirectionalSteering = true;
        // Steps 0.2 s before any test acts, so every test starts from a frame already past the
        // machines' initial states.
        Run(0.2f);
    }

    void Run(float seconds)
    {
        // The step count is the rounded ratio to the fixed step; with a 0.02 s fixed step, 0.4 s
        // is 20 steps.
        for (int i = 0; i < Mathf.RoundToInt(seconds / Time.fixedDeltaTime); i++)
        {
            // Pushed every step, so both the button's previous and current state follow the held
            // value, and a change shows up as one press or release edge.
            input.jump.PushState(jump);
            input.sprint.PushState(sprint);
            input.moveVector = move;
            EngineLoop.FixedStep();
        }
    }

    float Height => body.transform.position.y;
    float Speed => flight.Velocity.magnitude;

    /// <summary>
    /// Holds jump for 0.4 s to take off, then releases it and waits 0.6 s, so tests begin airborne
    /// with jump up.
    /// </summary>
    void TakeOff()
    {
        jump = true;
        Run(0.4f);
        jump = false;
        Run(0.6f);
    }

    [Fact]
    public void OverrideMotionLeavesTheVelocityToTheSkill()
    {
        TakeOff();
        weapon.SetState(new Skill { mode = FlightSkillMode.OverrideMotion, velocity = new Vector3(30f, 0f, 0f) });
        Run(0.5f);
        Assert.True(flight.IsFlying);
        Assert.Equal(30f, motor.velocity.x, 3);
        weapon.SetState(new Idle());
        Run(0.1f);
        // Once Idle replaces the skill, flight's own motion acts again and pulls x below the
        // skill's 30.
        Assert.True(motor.velocity.x < 30f);
    }

    [Fact]
    public void SustainKeepsFlightOnTheGroundAndBlocksTheToggle()
    {
        TakeOff();
        weapon.SetState(new Skill { mode = FlightSkillMode.Sustain, velocity = new Vector3(0f, -20f, 0f) });
        jump = true;
        Run(1f);
        // Sustain drives the body down at 20 until it lands, yet flight stays on, and the held
        // jump does not toggle it off.
        Assert.True(motor.isGrounded);
        Assert.True(flight.IsFlying);
        jump = false;
        weapon.SetState(new Idle());
        Run(0.05f);
        // With the skill gone, flight ends on the ground within 0.05 s.
        Assert.False(flight.IsFlying);
    }

    [Fact]
    public void BlockWhileFlyingHoldsCourseUntilStopSprintThenHovers()
    {
        TakeOff();
        move = Vector3.forward;
        sprint = true;
        Run(2f);
        weapon.SetState(new Skill { mode = FlightSkillMode.BlockWhileFlying });
        flight.LaunchSprint(false);
        move = Vector3.right;
        sprint = false;
        jump = true;
        Run(0.5f);
        // Move is now to the right and sprint is released, but z stays at 40, the profile's first
        // tuning value, while the skill blocks changes.
        Assert.Equal(40f, flight.Velocity.z, 0);
        Assert.True(flight.PresentationSprinting);
        flight.StopSprint();
        Run(1.5f);
        Assert.True(flight.IsFlying);
        // After StopSprint the body keeps flying and slows to a hover below 0.5.
        Assert.True(Speed < 0.5f);
    }

    [Fact]
    public void ReferenceDiveEndsFlightAndItsAntiGravity()
    {
        TakeOff();
        // Flight holds exactly one channeled anti-gravity grant while airborne; the dive must
        // release it, not just leave flight.
        Assert.Equal(1, motor.gravityParameters.channeledAntiGravityGranterCount);
        weapon.SetState(new Skill { mode = FlightSkillMode.ReferenceDive });
        Run(0.02f);
        Assert.False(flight.IsFlying);
        Assert.Equal(0, motor.gravityParameters.channeledAntiGravityGranterCount);
    }

    [Fact]
    public void ACeilingStateStopsShortOfTheRoof()
    {
        var roof = new GameObject("roof") { layer = LayerIndex.world.intVal };
        roof.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        roof.transform.position = new Vector3(0f, 12.5f, 0f);
        TakeOff();
        weapon.SetState(new Skill { mode = FlightSkillMode.Sustain, velocity = Vector3.up * 30f, ceiling = true });
        Run(1f);
        // The roof's bottom face is at 12.5 - 0.5 = 12; minus 1 of clearance and the body's 0.91
        // offset gives 10.09, checked to one decimal.
        Assert.Equal(12f - 1f - 0.91f, Height, 1);
    }

    /// <summary>
    /// Reports its mode and ceiling flag to flight through the two policy interfaces and, when
    /// velocity is set, writes it into the motor after each base fixed update.
    /// </summary>
    sealed class Skill : EntityState, IFlightSkillPolicy, IFlightCeilingPolicy
    {
        public FlightSkillMode mode;
        public Vector3? velocity;
        public bool ceiling;
        public FlightSkillMode FlightMode => mode;
        public bool ProtectFlightCeiling => ceiling;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A null velocity leaves the motor to flight, which is how the BlockWhileFlying and
            // ReferenceDive tests use it.
            if (velocity is Vector3 v) characterMotor.velocity = v;
        }
    }
}
