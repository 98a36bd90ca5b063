// Stand-in for the game's movement: KCC motor, CharacterMotor (velocity, gravity, ground), direction, input and network transform.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float CapsuleRadius = 0.5f, CapsuleHeight = 1.82f;
        /// Seconds left during which the motor must not snap to the ground.
        public float mustUngroundTime;
        public bool MustUnground => mustUngroundTime > 0;
        public void ForceUnground(float time = 0.1f) => mustUngroundTime = Mathf.Max(mustUngroundTime, time);
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public struct CharacterGravityParameters
    {
        public int channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() => channeledAntiGravityGranterCount <= 0;
    }

    /// Moves its body each fixed step: horizontal velocity eases toward moveDirection × moveSpeed, gravity
    /// pulls unless suspended, rootMotion is added once, another body's capsule that the controller counts
    /// stops the move, and a downward ray against the world layer grounds it.
    public class CharacterMotor : BaseCharacterController
    {
        public static Vector3 gravity = new Vector3(0, -30f, 0);
        public Vector3 velocity, rootMotion, moveDirection;
        public float mass = 100f, airControl = 0.25f, groundSnapDistance = 0.1f;
        public CharacterGravityParameters gravityParameters { get; set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public bool isGrounded { get; private set; }
        public float capsuleRadius => Motor ? Motor.CapsuleRadius : 0.5f;
        public float capsuleHeight => Motor ? Motor.CapsuleHeight : 1.82f;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public CharacterBody body => GetComponent<CharacterBody>();
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public float acceleration => body ? body.acceleration : 80f;

        private void Awake() { if (!Motor) gameObject.AddComponent<KinematicCharacterMotor>(); }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var kcc = Motor;
            bool unground = kcc && kcc.MustUnground;
            if (kcc) kcc.mustUngroundTime = Mathf.Max(0, kcc.mustUngroundTime - dt);
            if (unground) isGrounded = false;
            var flat = new Vector3(velocity.x, 0, velocity.z);
            var target = new Vector3(moveDirection.x, 0, moveDirection.z) * walkSpeed;
            flat += Vector3.ClampMagnitude(target - flat, acceleration * (isGrounded ? 1f : airControl) * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity += gravity * dt;
            Vector3 from = transform.position, to = from + StopAtBodies(velocity * dt + rootMotion);
            rootMotion = Vector3.zero;
            float half = capsuleHeight * 0.5f;
            isGrounded = false;
            // Forced off the ground it still stops on the floor, without snapping to it or being grounded.
            if (velocity.y <= 0 && to.y <= from.y + 0.001f)
            {
                var start = new Vector3(to.x, from.y, to.z);
                float reach = from.y - to.y + half + (unground ? 0f : groundSnapDistance);
                if (Physics.Raycast(new Ray(start, Vector3.down), out var hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    to.y = hit.point.y + half;
                    velocity.y = 0;
                    isGrounded = !unground;
                }
            }
            transform.position = to;
        }

        /// The game's motor asks its controller, before it collides with a collider, whether that collider counts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsColliderValidForCollisions(Collider coll) => coll.GetComponentInParent<CharacterMotor>() != this;

        /// Sweeps this capsule along the move at the other bodies' capsules; the nearest one the move goes into and that
        /// counts ends the move a skin short of it and takes the velocity into it.
        private Vector3 StopAtBodies(Vector3 move)
        {
            const float skin = 0.01f;
            float half = Mathf.Max(capsuleHeight * 0.5f - capsuleRadius, 0f), reach = move.magnitude + skin;
            Vector3 a = transform.position + Vector3.down * half, b = transform.position + Vector3.up * half;
            RaycastHit? nearest = null;
            foreach (var collider in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (collider.GetComponentInParent<CharacterBody>() && Physics.Sweep(collider, a, b, capsuleRadius, move, reach, out var hit) &&
                    Vector3.Dot(move, hit.normal) < 0f && IsColliderValidForCollisions(collider))
                {
                    nearest = hit;
                    reach = hit.distance;
                }
            if (nearest is not { } stop) return move;
            velocity -= stop.normal * Mathf.Min(0f, Vector3.Dot(velocity, stop.normal));
            return move.normalized * Mathf.Max(0f, stop.distance - skin);
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (force.y > 0 && Motor) Motor.ForceUnground();
            velocity += force / mass;
        }
    }

    public class CharacterDirection : NetworkBehaviour
    {
        public Vector3 moveVector;
        public float yaw, turnSpeed = 720f;
        public Transform targetTransform;

        public Vector3 forward
        {
            get => Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            set { if (new Vector3(value.x, 0, value.z).sqrMagnitude > 0) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; Apply(); }
        }

        private void Update()
        {
            var flat = new Vector3(moveVector.x, 0, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
                yaw += Mathf.Clamp(Mathf.DeltaAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg), -turnSpeed * Time.deltaTime, turnSpeed * Time.deltaTime);
            Apply();
        }

        private void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0, yaw, 0); }
    }

    public class InputBankTest : MonoBehaviour
    {
        /// One button; the driver calls PushState once per frame with the held state.
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;

        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin
        {
            get { var body = GetComponent<CharacterBody>(); return body ? body.aimOrigin : transform.position; }
        }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// Keeps the latest snapshot of its own pose, taken every positionTransmitInterval on the authority.
    public class CharacterNetworkTransform : NetworkBehaviour
    {
        public struct Snapshot
        {
            public float serverTime;
            public Vector3 position, aimDirection;
        }

        public float positionTransmitInterval = 0.1f, interpolationFactor = 1f, lastPositionTransmitTime = float.NegativeInfinity;
        public Snapshot newestNetSnapshot;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        private void FixedUpdate()
        {
            if (!hasEffectiveAuthority || Time.fixedTime - lastPositionTransmitTime < positionTransmitInterval) return;
            lastPositionTransmitTime = Time.fixedTime;
            var bank = GetComponent<InputBankTest>();
            newestNetSnapshot = new Snapshot
            {
                serverTime = Time.fixedTime, position = transform.position, aimDirection = bank ? bank.aimDirection : transform.forward
            };
        }
    }
}
