// Stand-in for the game's skills: GenericSkill (stock, cooldown, activation into its state machine), SkillLocator, SkillDef, SkillFamily.
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public SkillDef baseSkill;
        public int stock;
        public float rechargeStopwatch;
        public float cooldownScale { get; set; } = 1f;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef => baseSkill ? baseSkill : _skillFamily ? _skillFamily.defaultSkillDef : null;
        /// <summary>
        /// This counts only the def's base stock, unlike RoR2's GenericSkill, whose maxStock also
        /// adds bonus stock from the body.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale));
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        private void Start() => stock = maxStock;

        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
        }

        public void SetBaseSkill(SkillDef newSkillDef) { baseSkill = newSkillDef; stock = maxStock; rechargeStopwatch = 0; }
        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => IsReady() && stateMachine && stateMachine.CanInterruptState(skillDef.interruptPriority);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        /// Queues the activation state on the skill's machine and pays its stock.
        public void OnExecute()
        {
            var def = skillDef;
            var state = EntityStateMachine.Instantiate(def.activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            stateMachine.SetInterruptState(state, def.interruptPriority);
            if (def.cancelSprintingOnActivation && characterBody) characterBody.isSprinting = false;
            stock -= def.stockToConsume;
        }

        public void Reset() { rechargeStopwatch = 0; stock = maxStock; }
        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill secondaryBonusStockSkill => secondary;
        public GenericSkill utilityBonusStockSkill => utility;
        public GenericSkill specialBonusStockSkill => special;

        public GenericSkill GetSkill(SkillSlot slot) =>
            slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName = "Weapon";
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool cancelSprintingOnActivation = true;

        /// Subclasses add their own conditions (a target in range...) to the stock.
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = new Variant[0];
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;
    }
}
