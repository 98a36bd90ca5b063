using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Flight;

/// <summary>
/// Hold-to-toggle flight on a body. Flight is on while the "ROI_Flight" machine runs FlightState, which
/// replicates with the body's states. The authority steers from input and sends its velocity, aim, move
/// and flags (a client sends them to the server as a message, and the server replicates them on); every peer
/// derives the bank angles from the velocity. Runs after the state machines, so it sees the velocity the
/// skills set this tick, and before the motor's next step.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class FlightController : NetworkBehaviour
{
    internal const string MachineName = "ROI_Flight";
    /// <summary>A client's flight data for the body it owns, next to messages 27956 and 27957.</summary>
    internal const short MessageId = 27958;
    /// <summary>Seconds Jump is held to toggle flight.</summary>
    const float ToggleHold = 0.3f;
    /// <summary>Holding back brakes from this share of the maximum speed up.</summary>
    const float BrakeFrom = 0.9f;
    [SerializeField] bool directionalSteering;
    [SerializeField] internal string profile;
    CharacterBody body;
    CharacterMotor motor;
    InputBankTest inputs;
    EntityStateMachine machine;
    float jumpHeld;
    bool toggleSpent, sprintLatched, sprintCancelled, braking, boosting;
    Vector3 velocity, aim = Vector3.forward, move, lastVelocity;

    public bool DirectionalSteering { get => directionalSteering; set => directionalSteering = value; }
    public FlightProfile Settings => FlightProfile.Find(profile);
    public bool IsFlying => machine && machine.state is FlightState;
    public bool IsBraking => IsFlying && braking;
    public bool PresentationSprinting => IsFlying && boosting;
    public Vector3 Velocity => Authority ? motor.velocity : velocity;
    public Vector3 AimDirection => Authority && inputs ? inputs.aimDirection : aim;
    /// <summary>In flight the steered 3-D intent; on the ground the input's move vector.</summary>
    public Vector3 MoveDirection => move;
    public float BankAngle { get; private set; }
    public float PitchBankAngle { get; private set; }
    /// <summary>The movement-speed stat over its base, without the sprint factor: flight has its own boost.</summary>
    public float MovementSpeedMultiplier => body && body.baseMoveSpeed > 0f
        ? body.moveSpeed / (body.baseMoveSpeed * (body.isSprinting ? body.sprintingSpeedMultiplier : 1f)) : 1f;
    public float MaximumSpeed => Settings.MaximumSpeed * MovementSpeedMultiplier;
    public float NormalizedSpeed => Mathf.Clamp01(Velocity.magnitude / Mathf.Max(1f, MaximumSpeed));
    bool Authority => motor && Util.HasEffectiveAuthority(gameObject);
    bool Descending => body.isPlayerControlled && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
        inputs = GetComponent<InputBankTest>();
        machine = EntityStateMachine.FindByCustomName(gameObject, MachineName);
    }

    /// <summary>Latches the boost; a full-charge launch also starts flight.</summary>
    public void LaunchSprint(bool full)
    {
        if (full && !IsFlying) SetFlying(true);
        sprintLatched = true;
        sprintCancelled = false;
    }

    /// <summary>Ends the boost; the Sprint key boosts again only after it is pressed anew.</summary>
    public void StopSprint()
    {
        sprintLatched = boosting = false;
        sprintCancelled = true;
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (Authority && inputs && body)
        {
            Steer(dt);
            if (NetworkServer.active) SetDirtyBit(1u);
            else ClientScene.readyConnection.Send(MessageId, new FlightMessage { Flight = this });
        }
        Vector3 v = Velocity, turn = (v - lastVelocity) / dt;
        lastVelocity = v;
        float bank = 0f, pitch = 0f;
        if (IsFlying && v.sqrMagnitude > 1f)
        {
            // A coordinated turn leans by atan(acceleration across the path / g): sideways is the bank,
            // up or down is the pitch bank.
            Vector3 right = Vector3.Cross(Vector3.up, v).normalized, lift = Vector3.Cross(v, right).normalized;
            bank = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(turn, right), 9.81f) * Mathf.Rad2Deg, -60f, 60f);
            pitch = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(turn, lift), 9.81f) * Mathf.Rad2Deg, -30f, 30f);
        }
        float ease = 1f - Mathf.Exp(-8f * dt);
        BankAngle = Mathf.Lerp(BankAngle, bank, ease);
        PitchBankAngle = Mathf.Lerp(PitchBankAngle, pitch, ease);
    }

    void Steer(float dt)
    {
        FlightSkillMode? mode = null;
        bool ceiling = false;
        foreach (EntityStateMachine m in GetComponents<EntityStateMachine>())
        {
            if (m.state is IFlightSkillPolicy policy && (mode == null || policy.FlightMode > mode)) mode = policy.FlightMode;
            ceiling |= m.state is IFlightCeilingPolicy c && c.ProtectFlightCeiling;
        }
        bool flying = IsFlying, held = mode == FlightSkillMode.BlockWhileFlying;
        if (flying && (mode == FlightSkillMode.ReferenceDive || !body.healthComponent.alive)) SetFlying(flying = false);

        jumpHeld = (mode == null || held && !flying) && inputs.jump.down ? jumpHeld + dt : 0f;
        if (!inputs.jump.down) toggleSpent = false;
        if (jumpHeld >= ToggleHold && !toggleSpent)
        {
            toggleSpent = true;
            SetFlying(flying = !flying);
        }
        if (flying && mode != FlightSkillMode.Sustain && motor.isGrounded && machine.state.fixedAge > 0.2f)
            SetFlying(flying = false);

        Vector3 input = inputs.moveVector, look = inputs.aimDirection.normalized;
        Vector3 flat = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
        if (flat == Vector3.zero) flat = body.characterDirection ? body.characterDirection.forward : transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, flat);
        float ahead = Vector3.Dot(input, flat);
        move = !flying ? input : directionalSteering ? look * ahead + right * Vector3.Dot(input, right)
            : Vector3.ProjectOnPlane(input, Vector3.up);

        if (inputs.sprint.justPressed) sprintCancelled = false;
        bool moving = move.sqrMagnitude >= 0.01f;
        if (!held && !moving) sprintLatched = false;
        boosting = flying && !sprintCancelled && (sprintLatched || !held && moving && inputs.sprint.down);
        braking = flying && !held && ahead < -0.5f && (braking || motor.velocity.magnitude >= BrakeFrom * MaximumSpeed);

        if (flying && (mode == null || held))
        {
            FlightProfile p = Settings;
            float scale = MovementSpeedMultiplier;
            Vector3 v = motor.velocity, target;
            if (braking) target = Vector3.zero;
            else if (held) target = boosting ? v.normalized * MaximumSpeed : Vector3.zero;
            else
            {
                target = move * ((boosting ? p.MaximumSpeed : p.Cruise) * scale);
                if (Descending) target.y = -p.VerticalSpeed * scale;
            }
            v += Vector3.ClampMagnitude(target - v, (braking ? p.BrakeDeceleration : p.Acceleration) * dt);
            motor.velocity = v;
            // The motor eases horizontal velocity toward moveDirection × moveSpeed: aimed at the flight
            // velocity, that ease does not drag on it.
            motor.moveDirection = Vector3.ProjectOnPlane(v, Vector3.up) / Mathf.Max(1f, body.moveSpeed);
            if (directionalSteering && body.characterDirection) body.characterDirection.moveVector = flat;
        }
        if (flying ? mode == null || held || ceiling : ceiling) KeepCeiling(dt);
    }

    /// <summary>Stops a rise short of an overhead surface, leaving the clearance.</summary>
    void KeepCeiling(float dt)
    {
        Vector3 v = motor.velocity;
        if (v.y <= 0f) return;
        float clearance = Settings.CeilingClearance;
        Vector3 head = transform.position + Vector3.up * (motor.capsuleHeight * 0.5f);
        if (!Physics.Raycast(head, Vector3.up, out RaycastHit hit, v.y * dt + clearance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            return;
        v.y = Mathf.Max(0f, hit.distance - clearance) / dt;
        motor.velocity = v;
    }

    void SetFlying(bool on)
    {
        braking = sprintLatched = boosting = false;
        if (!on)
        {
            machine.SetState(new Idle());
            return;
        }
        machine.SetState(new FlightState());
        motor.Motor.ForceUnground();
        // Takeoff: a grounded body rises at the vertical speed.
        if (motor.isGrounded) motor.velocity.y = Mathf.Max(motor.velocity.y, Settings.VerticalSpeed * MovementSpeedMultiplier);
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        writer.Write((byte)((boosting ? 1 : 0) | (braking ? 2 : 0)));
        writer.Write(Velocity);
        writer.Write(AimDirection);
        writer.Write(move);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        byte flags = reader.ReadByte();
        boosting = (flags & 1) != 0;
        braking = (flags & 2) != 0;
        velocity = reader.ReadVector3();
        aim = reader.ReadVector3();
        move = reader.ReadVector3();
    }

    /// <summary>Server: only the connection that owns a body sets its flight data, which then replicates on.</summary>
    internal static void Receive(NetworkMessage message)
    {
        NetworkInstanceId id = message.reader.ReadNetworkId();
        GameObject found = message.conn?.clientOwnedObjects.Contains(id) == true ? NetworkServer.FindLocalObject(id) : null;
        FlightController flight = found ? found.GetComponent<FlightController>() : null;
        if (!flight) return;
        flight.OnDeserialize(message.reader, false);
        flight.SetDirtyBit(1u);
    }

    /// <summary>The body's id, then its flight data as OnSerialize writes it.</summary>
    sealed class FlightMessage : MessageBase
    {
        public FlightController Flight;
        public override void Serialize(NetworkWriter writer) { writer.Write(Flight.netId); Flight.OnSerialize(writer, false); }
    }
}
