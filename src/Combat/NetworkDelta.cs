using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>
/// The header of a NetworkBehaviour's OnSerialize/OnDeserialize. UNet serializes every behaviour of an object in each
/// update, dirty or not, so an update always carries one flag; the initial state carries none and always a payload.
/// </summary>
public static class NetworkDelta
{
    public static bool Write(NetworkWriter writer, bool initialState, bool dirty)
    {
        if (initialState) return true;
        writer.Write(dirty);
        return dirty;
    }

    public static bool Read(NetworkReader reader, bool initialState) => initialState || reader.ReadBoolean();
}
