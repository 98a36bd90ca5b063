// Stand-in for UNet's NetworkInstanceId, NetworkIdentity and NetworkBehaviour for one host (server and local client in one process).
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private uint value;

        public NetworkInstanceId(uint value) { this.value = value; }

        /// 0 means "not spawned yet".
        public uint Value => value;

        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        /// Host: every object's authority lies in this process. Settable so tests can play a copy owned by a remote peer.
        public bool hasAuthority { get; set; } = true;

        private float lastSend = float.NegativeInfinity;

        private void Awake()
        {
            // A clone copies its source's id; on a running server it is spawned afresh, as the game spawns every networked instance.
            netId = default;
            if (NetworkServer.active) NetworkServer.Spawn(gameObject);
        }

        private void OnDestroy()
        {
            if (NetworkServer.objects.TryGetValue(netId, out var known) && known == this) NetworkServer.objects.Remove(netId);
        }

        /// Replication's payload: OnSerialize of every NetworkBehaviour on the object, in component order.
        public byte[] SerializeAll(bool initialState)
        {
            var writer = new NetworkWriter();
            foreach (var behaviour in GetComponents<NetworkBehaviour>()) behaviour.OnSerialize(writer, initialState);
            return writer.ToArray();
        }

        // The server's update pass: once a dirty behaviour's send interval has passed, the object is serialized and its bits cleared.
        private void LateUpdate()
        {
            if (!NetworkServer.active || netId.Value == 0) return;
            var behaviours = GetComponents<NetworkBehaviour>();
            var due = false;
            foreach (var behaviour in behaviours)
                due |= behaviour.syncVarDirtyBits != 0 && Time.unscaledTime - lastSend >= behaviour.GetNetworkSendInterval();
            if (!due) return;
            lastSend = Time.unscaledTime;
            SerializeAll(false);
            foreach (var behaviour in behaviours) behaviour.ClearAllDirtyBits();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is { } identity ? identity.netId : default;

        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual int GetNetworkChannel() => Channels.DefaultReliable;
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public static class Channels
    {
        public const int DefaultReliable = 0;
    }

    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
}
