using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>A synthetic "primary held" input (scripted or AI), OR-ed with the primary button.</summary>
public class SkillInputOverride : MonoBehaviour
{
    public bool Primary { get; set; }
}
