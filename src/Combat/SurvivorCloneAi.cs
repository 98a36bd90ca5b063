using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Rebuilds the AI of a cloned master prefab: the inherited drivers go, one driver per <see cref="Skill"/> call is added in
/// call order (= priority), and <see cref="Finish"/> appends the movement fallbacks and refreshes the BaseAI's list.
/// </summary>
public class SurvivorCloneAi
{
    readonly GameObject master;

    public SurvivorCloneAi(GameObject masterPrefab)
    {
        master = masterPrefab;
        foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>()) Object.DestroyImmediate(driver);
    }

    /// <summary>A driver that fires the slot's skill while the enemy is between the distances (m). Without melee range the body strafes instead of closing in.</summary>
    public SurvivorCloneAi Skill(string customName, SkillSlot slot, float minDistance, float maxDistance, bool allowMeleeRange = false)
    {
        AISkillDriver driver = Add(customName, slot, minDistance, maxDistance,
            allowMeleeRange ? AISkillDriver.MovementType.ChaseMoveTarget : AISkillDriver.MovementType.StrafeMovetarget);
        driver.requireSkillReady = true;
        return this;
    }

    public void Finish()
    {
        Add("Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget).shouldSprint = true;
        // No enemy: stand still with no target needed.
        AISkillDriver idle = Add("Idle", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.Stop);
        idle.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
        idle.aimType = AISkillDriver.AimType.None;
        BaseAI ai = master.GetComponent<BaseAI>();
        if (ai) ai.skillDrivers = master.GetComponents<AISkillDriver>();
    }

    /// <summary>The AI driving the body's master, or null for a player.</summary>
    public static BaseAI Brain(CharacterBody body)
    {
        CharacterMaster owner = body ? body.master : null;
        BaseAI ai = owner ? owner.GetComponent<BaseAI>() : null;
        return ai && ai.enabled ? ai : null;
    }

    public static CharacterBody Enemy(CharacterBody body, BaseAI brain)
    {
        CharacterBody enemy = brain ? brain.currentEnemy.characterBody : null;
        return enemy && enemy != body && enemy.healthComponent && enemy.healthComponent.alive ? enemy : null;
    }

    AISkillDriver Add(string customName, SkillSlot slot, float minDistance, float maxDistance, AISkillDriver.MovementType movement)
    {
        AISkillDriver driver = master.AddComponent<AISkillDriver>();
        driver.customName = customName;
        driver.skillSlot = slot;
        driver.minDistance = minDistance;
        driver.maxDistance = maxDistance;
        driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
        driver.movementType = movement;
        driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
        return driver;
    }
}
