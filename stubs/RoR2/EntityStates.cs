// Stand-in for the game's EntityStates: the state base classes run by EntityStateMachine.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; set; }
        public float fixedAge { get; set; }

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => outer && outer.hasAuthority;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    /// Placeholder state a machine holds before its initial state is set.
    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed; damageStat = body.damage; critStat = body.crit;
        }

        public Ray GetAimRay()
        {
            var bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        public bool RollCrit() => characterBody && Util.CheckRoll(critStat);

        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            var direction = characterDirection;
            if (!direction) return;
            var aim = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            direction.moveVector = aim;
            if (snap && aim.sqrMagnitude > 0) direction.forward = aim;
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class FrozenState : BaseState { }

    /// A dead body: takes no input and is destroyed on the server after a short while.
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter() { base.OnEnter(); if (characterMotor) characterMotor.moveDirection = Vector3.zero; }
        public override void FixedUpdate() { base.FixedUpdate(); if (NetworkServer.active && fixedAge >= 2f) Destroy(gameObject); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState { }

    /// The body's main state: turns input into movement, jumps, sprint and skill activations.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var bank = inputBank; var motor = characterMotor; var body = characterBody;
            if (!bank) return;
            if (motor)
            {
                motor.moveDirection = bank.moveVector;
                if (bank.jump.justPressed && motor.isGrounded)
                {
                    motor.Motor.ForceUnground();
                    // Only one grounded jump is modelled, with none of the air jumps the game
                    // grants from the body's jump count.
                    motor.velocity.y = body ? body.jumpPower : 16f;
                }
            }
            if (characterDirection) characterDirection.moveVector = bank.moveVector;
            // Sprint latches: once on (the key, or a skill) it lasts while the body keeps moving.
            if (body) body.isSprinting = (body.isSprinting || bank.sprint.down) && bank.moveVector.sqrMagnitude > 0;
            var skills = skillLocator;
            if (!skills) return;
            Handle(skills.primary, bank.skill1); Handle(skills.secondary, bank.skill2);
            Handle(skills.utility, bank.skill3); Handle(skills.special, bank.skill4);
        }

        /// <summary>
        /// A skill fires on every tick its button is held, with no check for skills that need a
        /// fresh press, which the game's main state honours.
        /// </summary>
        private static void Handle(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            if (button.down) skill.ExecuteIfReady();
        }
    }
}

namespace EntityStates.Huntress
{
    public class BaseArrowBarrage : BaseState { }

    public class ArrowRain : BaseArrowBarrage
    {
        public static GameObject areaIndicatorPrefab;
    }
}
