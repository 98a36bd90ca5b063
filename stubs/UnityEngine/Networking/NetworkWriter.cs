// Stand-in for UNet's NetworkWriter and NetworkReader: a little-endian byte buffer read back in write order.
using System.IO;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream); }

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        /// <summary>
        /// This writes the id as a fixed four-byte uint, where UNet packs it into a variable
        /// length. ReadNetworkId reads it back the same way, so byte counts differ from UNet's.
        /// </summary>
        public void Write(NetworkInstanceId value) => w.Write(value.Value);
        public void Write(NetworkIdentity value) => Write(value ? value.netId : default);
        public void Write(GameObject value) => Write(value ? value.GetComponent<NetworkIdentity>() : null);
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;

        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }


        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());

        public GameObject ReadGameObject() => ClientScene.FindLocalObject(ReadNetworkId());
    }
}
