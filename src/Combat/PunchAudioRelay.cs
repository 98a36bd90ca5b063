using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Punch impacts and whiffs decided on the server, replayed on every peer: an impact plays the body's punch
/// (<see cref="ICombatPresentation"/>), a whiff nothing; a confirmed impact is also shown by each state of the body
/// that implements <see cref="IConfirmedMeleeImpact"/>.
/// </summary>
public class PunchAudioRelay : NetworkBehaviour
{
    public void Emit(Vector3 point, bool flag, bool barrage, bool confirmed)
    {
        if (NetworkServer.active) RpcPunch(point, true, barrage, confirmed);
    }

    public void Miss(Vector3 origin, bool barrage)
    {
        if (NetworkServer.active) RpcPunch(origin, false, barrage, false);
    }

    /// <summary>Runs on every client, the host's own included.</summary>
    [ClientRpc]
    void RpcPunch(Vector3 point, bool impact, bool barrage, bool confirmed)
    {
        if (impact) GetComponent<ICombatPresentation>()?.PlayPunch(point);
        if (confirmed)
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                if (machine.state is IConfirmedMeleeImpact shown) shown.ShowConfirmedImpact(point);
    }
}
