// Stand-in for RoR2.CharacterAI: a master's BaseAI picks the nearest enemy, takes the first AISkillDriver whose conditions hold and drives the body's InputBankTest.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public TargetType moveTargetType = TargetType.CurrentEnemy;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtCurrentEnemy;
        public ButtonPressType buttonPressType = ButtonPressType.Hold;
        public bool shouldSprint;
        public float moveInputScale = 1f;
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => gameObject ? gameObject.GetComponent<HealthComponent>() : null;
        }

        public struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
            public Target target;
        }

        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public readonly Target currentEnemy = new Target();
        public SkillDriverEvaluation skillDriverEvaluation { get; private set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;
        bool tapped;

        protected virtual void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
        }

        /// Server: every fixed frame, target the nearest living body of another team, evaluate the drivers in order
        /// and send the first match's inputs to the (living) body.
        protected virtual void FixedUpdate()
        {
            var self = body;
            if (!NetworkServer.active || !self || !self.inputBank) return;
            currentEnemy.gameObject = FindEnemy(self);
            // A dead body is driven no more (its buttons are let go).
            skillDriverEvaluation = self.healthComponent && !self.healthComponent.alive ? default : Evaluate(self);
            SendInputs(self, skillDriverEvaluation.dominantSkillDriver);
        }

        GameObject FindEnemy(CharacterBody self)
        {
            CharacterBody best = null;
            var bestDistance = float.PositiveInfinity;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && other.teamComponent.teamIndex == master.teamIndex) continue;
                var distance = (other.corePosition - self.corePosition).sqrMagnitude;
                if (distance < bestDistance) { best = other; bestDistance = distance; }
            }
            return best ? best.gameObject : null;
        }

        public SkillDriverEvaluation Evaluate(CharacterBody self)
        {
            var enemy = currentEnemy.characterBody;
            foreach (var driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (driver.skillSlot != SkillSlot.None)
                {
                    var skill = self.skillLocator ? self.skillLocator.GetSkill(driver.skillSlot) : null;
                    if (!skill || driver.requireSkillReady && !skill.IsReady()) continue;
                }
                var health = self.healthComponent ? self.healthComponent.combinedHealthFraction : 1f;
                if (health < driver.minUserHealthFraction || health > driver.maxUserHealthFraction) continue;
                if (driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy)
                {
                    if (!enemy) continue;
                    var distance = (enemy.corePosition - self.corePosition).magnitude;
                    if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                }
                return new SkillDriverEvaluation { dominantSkillDriver = driver, target = currentEnemy };
            }
            return default;
        }

        void SendInputs(CharacterBody self, AISkillDriver driver)
        {
            var bank = self.inputBank;
            var move = Vector3.zero;
            var press = false;
            if (driver)
            {
                var toTarget = currentEnemy.gameObject ? currentEnemy.characterBody.corePosition - self.corePosition : Vector3.zero;
                var flat = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized;
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = flat; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: move = -flat; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: move = Vector3.Cross(Vector3.up, flat); break;
                }
                move *= driver.moveInputScale;
                if (driver.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero) bank.aimDirection = move.normalized;
                else if (driver.aimType != AISkillDriver.AimType.None && toTarget != Vector3.zero)
                    bank.aimDirection = (currentEnemy.characterBody.corePosition - bank.aimOrigin).normalized;
                press = driver.buttonPressType == AISkillDriver.ButtonPressType.Hold ||
                    driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous && !tapped;
            }
            tapped = press;
            var slot = driver ? driver.skillSlot : SkillSlot.None;
            bank.moveVector = move;
            bank.sprint.PushState(driver && driver.shouldSprint);
            bank.skill1.PushState(press && slot == SkillSlot.Primary);
            bank.skill2.PushState(press && slot == SkillSlot.Secondary);
            bank.skill3.PushState(press && slot == SkillSlot.Utility);
            bank.skill4.PushState(press && slot == SkillSlot.Special);
        }
    }
}
