// Stand-in for RoR2.CharacterAI: a master's BaseAI picks the nearest enemy, takes the first AISkillDriver whose conditions hold and drives the body's InputBankTest.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget }
        public enum AimType { None, AtCurrentEnemy }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public TargetType moveTargetType = TargetType.CurrentEnemy;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtCurrentEnemy;
        public bool shouldSprint;
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        }

        public struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
        }

        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public readonly Target currentEnemy = new Target();
        public SkillDriverEvaluation skillDriverEvaluation { get; private set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;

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
            // The target is refreshed every fixed frame to the nearest living body of another
            // team, judged by distance alone, unlike the game's BaseAI, which refreshes its target
            // on a timer.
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
            // A driver is judged only by being enabled, by its skill being present and, when
            // required, ready, and by the enemy's distance; the game's drivers have further
            // conditions, such as the user's health fraction and line of sight to the target, that
            // this stub never checks.
            foreach (var driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (driver.skillSlot != SkillSlot.None)
                {
                    var skill = self.skillLocator ? self.skillLocator.GetSkill(driver.skillSlot) : null;
                    if (!skill || driver.requireSkillReady && !skill.IsReady()) continue;
                }
                if (driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy)
                {
                    if (!enemy) continue;
                    var distance = (enemy.corePosition - self.corePosition).magnitude;
                    if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                }
                return new SkillDriverEvaluation { dominantSkillDriver = driver };
            }
            return default;
        }

        void SendInputs(CharacterBody self, AISkillDriver driver)
        {
            var bank = self.inputBank;
            var move = Vector3.zero;
            if (driver)
            {
                var toTarget = currentEnemy.gameObject ? currentEnemy.characterBody.corePosition - self.corePosition : Vector3.zero;
                var flat = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized;
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = flat; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: move = Vector3.Cross(Vector3.up, flat); break;
                }
                if (driver.aimType != AISkillDriver.AimType.None && toTarget != Vector3.zero)
                    bank.aimDirection = (currentEnemy.characterBody.corePosition - bank.aimOrigin).normalized;
            }
            var slot = driver ? driver.skillSlot : SkillSlot.None;
            bank.moveVector = move;
            bank.sprint.PushState(driver && driver.shouldSprint);
            bank.skill1.PushState(slot == SkillSlot.Primary);
            bank.skill2.PushState(slot == SkillSlot.Secondary);
            bank.skill3.PushState(slot == SkillSlot.Utility);
            bank.skill4.PushState(slot == SkillSlot.Special);
        }
    }
}
