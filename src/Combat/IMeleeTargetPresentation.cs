using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>What the melee target highlight shows: the caller passes a cleared list; empty and null mean no highlight.</summary>
public interface IMeleeTargetPresentation
{
    Color SelectedColor { get; }
    Color CandidateColor { get; }
    void CollectMeleeTargets(List<CharacterBody> candidates, out CharacterBody selected);
}
