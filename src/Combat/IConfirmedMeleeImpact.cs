using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>A state that shows a server-confirmed impact on every peer (PunchAudioRelay calls it).</summary>
public interface IConfirmedMeleeImpact
{
    void ShowConfirmedImpact(Vector3 point);
}
