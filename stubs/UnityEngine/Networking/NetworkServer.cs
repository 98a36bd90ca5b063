// Stand-in for UNet's server, client, connections and messages for one host: a client's send reaches the server's handler through real bytes.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var message = new TMsg();
            message.Deserialize(reader);
            return message;
        }

        // Serializes the message and hands the bytes to the receiving side's handler; false when no handler takes the id.
        internal static bool Deliver(Dictionary<short, NetworkMessageDelegate> handlers, short msgType, MessageBase message, NetworkConnection from)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            if (!handlers.TryGetValue(msgType, out var handler))
            {
                Debug.LogError("Unknown message ID " + msgType);
                return false;
            }
            handler(new NetworkMessage { conn = from, reader = new NetworkReader(writer.ToArray()) });
            return true;
        }
    }

    public class NetworkConnection
    {
        private readonly bool toServer;

        internal NetworkConnection(bool toServer) => this.toServer = toServer;

        public HashSet<NetworkInstanceId> clientOwnedObjects { get; } = new HashSet<NetworkInstanceId>();
        public bool isConnected => toServer ? NetworkClient.active : NetworkServer.active;

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) =>
            isConnected && (toServer
                ? NetworkMessage.Deliver(NetworkServer.handlers, msgType, msg, NetworkServer.localConnection)
                : NetworkMessage.Deliver(NetworkClient.handlers, msgType, msg, ClientScene.readyConnection));

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
    }

    public sealed class NetworkServer
    {
        private static uint lastId;

        /// Settable so tests can play a pure client.
        public static bool active { get; set; } = true;
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects { get; } = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        /// The server's end of the local client's connection: the `conn` of every message the local client sends.
        public static NetworkConnection localConnection { get; } = new NetworkConnection(false);

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId, out var identity) && identity ? identity.gameObject : null;

        public static void Spawn(GameObject obj)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            // An object without a NetworkIdentity is skipped silently here. UNet logs an error for
            // it.
            if (!identity || identity.netId.Value != 0) return;
            identity.netId = new NetworkInstanceId(++lastId);
            objects[identity.netId] = identity;
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            Spawn(obj);
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity || conn == null) return false;
            conn.clientOwnedObjects.Add(identity.netId);
            return true;
        }

        /// <summary>
        /// This only destroys the local object. UNet's NetworkServer.Destroy also tells the clients
        /// to destroy their copies, and no such message is sent here.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkClient
    {
        /// Settable so tests can play a dedicated server.
        public static bool active { get; set; } = true;
        internal static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection => ClientScene.readyConnection;
        public bool isConnected => connection.isConnected;
        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);
    }

    public class ClientScene
    {
        /// The local client's connection to the server.
        public static NetworkConnection readyConnection { get; } = new NetworkConnection(true);
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkManager : MonoBehaviour
    {
        /// Set by the first NetworkManager's Awake; settable for hosts whose subclass replaces Awake.
        public static NetworkManager singleton { get; set; }
        public NetworkClient client { get; set; } = new NetworkClient();

        private void Awake()
        {
            if (!singleton) singleton = this;
        }
    }
}
