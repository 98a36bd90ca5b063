using System;
using System.IO;
using System.Text;
using RiskOfInvincible.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiskOfInvincible.Visuals;

// <directory>/<name>_runtime.rxm, little-endian; ints are int32, floats float32, a pose is px py pz qx qy qz qw:
//   "RXM1"
//   bones (1-1024); each: name length (1-160), UTF-8 name, parent (negative = root, else below its own
//     index, so bone 0 is a root), rest pose local to the parent (a root's to the pivot)
//   vertices (at least 3); each: px py pz, nx ny nz, u v, 4 x (bone index, weight)
//   indices (a multiple of 3, at least 3); each below the vertex count: one triangle list, one material
//   clips (1-1024); each: name length (1-160), UTF-8 name, fps (> 0), frames (1-10,000), stored frames
//     (= frames, or 1: that pose holds on every frame), then stored x bones poses
//   texture length (0 = none), then that many bytes of PNG/JPG: the material's _MainTex
//   nothing after. Pivot space at rest, metres, Y up, front +Z, left -X. Floats are finite, weights >= 0,
//   quaternions have q.q in 0.9-1.1 and are normalised on load.
public static class PrivateModelAsset
{
    public struct Pose
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public sealed class Clip
    {
        public string Name;
        public float Fps;
        public Pose[][] Frames;
    }

    public sealed class Data
    {
        public string[] BoneNames;
        public int[] Parents;
        public Pose[] Rest;
        public Clip[] Clips;
        public Mesh Mesh;
        public Material Material;
    }

    /// <summary>Every call builds a new Data with its own mesh and material; a missing or bad file throws.</summary>
    public static Data Load(Shader shader, string directory, string name)
    {
        string path = Path.Combine(directory, name + "_runtime.rxm");
        Texture2D texture = null;
        try
        {
            using var reader = new BinaryReader(AssetFiles.OpenRead(path));
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RXM1") throw new InvalidDataException("not an RXM1 file");
            int bones = Count(reader, 1, 1024, "bone count");
            var data = new Data { BoneNames = new string[bones], Parents = new int[bones], Rest = new Pose[bones] };
            for (int i = 0; i < bones; i++)
            {
                data.BoneNames[i] = Name(reader);
                if ((data.Parents[i] = reader.ReadInt32()) >= i) throw new InvalidDataException("bone " + data.BoneNames[i] + " comes before its parent");
                data.Rest[i] = ReadPose(reader);
            }
            int vertexCount = Count(reader, 3, Left(reader) / 64, "vertex count");
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            var weights = new BoneWeight[vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                vertices[v] = ReadVector(reader);
                normals[v] = ReadVector(reader);
                uv[v] = new Vector2(Finite(reader.ReadSingle()), Finite(reader.ReadSingle()));
                weights[v] = new BoneWeight
                {
                    boneIndex0 = Bone(reader, bones), weight0 = Weight(reader),
                    boneIndex1 = Bone(reader, bones), weight1 = Weight(reader),
                    boneIndex2 = Bone(reader, bones), weight2 = Weight(reader),
                    boneIndex3 = Bone(reader, bones), weight3 = Weight(reader),
                };
            }
            var triangles = new int[Count(reader, 3, Left(reader) / 4, "index count")];
            if (triangles.Length % 3 != 0) throw new InvalidDataException("index count is not a multiple of 3");
            for (int i = 0; i < triangles.Length; i++)
                if ((uint)(triangles[i] = reader.ReadInt32()) >= vertexCount) throw new InvalidDataException("triangle index out of range");
            data.Clips = new Clip[Count(reader, 1, 1024, "clip count")];
            for (int c = 0; c < data.Clips.Length; c++)
            {
                var clip = data.Clips[c] = new Clip { Name = Name(reader), Fps = reader.ReadSingle() };
                if (!(clip.Fps > 0f) || float.IsInfinity(clip.Fps)) throw new InvalidDataException("clip " + clip.Name + " fps");
                int frames = Count(reader, 1, 10_000, "frame count"), stored = reader.ReadInt32();
                if (stored != frames && stored != 1) throw new InvalidDataException("clip " + clip.Name + " stored frames");
                clip.Frames = new Pose[frames][];
                for (int f = 0; f < frames; f++)
                {
                    var pose = clip.Frames[f] = new Pose[bones];
                    if (f < stored) for (int b = 0; b < bones; b++) pose[b] = ReadPose(reader);
                    else Array.Copy(clip.Frames[0], pose, bones);
                }
            }
            byte[] image = reader.ReadBytes(Count(reader, 0, Left(reader), "texture length"));
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("data after the end");
            if (image.Length > 0)
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + "_MainTex" };
                if (!ImageConversion.LoadImage(texture, image)) throw new InvalidDataException("texture does not decode");
            }
            data.Mesh = new Mesh
            {
                name = name,
                // 32-bit: copies that split vertices (the blood atlas halves) can pass 65,535.
                indexFormat = IndexFormat.UInt32,
                vertices = vertices, normals = normals, uv = uv, boneWeights = weights, triangles = triangles,
            };
            data.Mesh.RecalculateBounds();
            data.Material = new Material(shader) { name = name };
            if (texture) data.Material.SetTexture("_MainTex", texture);
            return data;
        }
        catch (Exception error)
        {
            if (texture) UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Private model " + path + ": " + error.Message, error);
        }
    }

    static int Count(BinaryReader reader, int min, int max, string what)
    {
        int value = reader.ReadInt32();
        return value >= min && value <= max ? value : throw new InvalidDataException(what + " " + value + " out of range");
    }

    static int Left(BinaryReader reader) => (int)Math.Min(int.MaxValue, reader.BaseStream.Length - reader.BaseStream.Position);

    static string Name(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(Count(reader, 1, 160, "name length")));

    static float Finite(float value) => float.IsNaN(value) || float.IsInfinity(value) ? throw new InvalidDataException("non-finite value") : value;

    static Vector3 ReadVector(BinaryReader reader) => new(Finite(reader.ReadSingle()), Finite(reader.ReadSingle()), Finite(reader.ReadSingle()));

    static Pose ReadPose(BinaryReader reader)
    {
        Vector3 position = ReadVector(reader);
        var q = new Quaternion(Finite(reader.ReadSingle()), Finite(reader.ReadSingle()), Finite(reader.ReadSingle()), Finite(reader.ReadSingle()));
        float length = Quaternion.Dot(q, q);
        if (length < 0.9f || length > 1.1f) throw new InvalidDataException("rotation is not a unit quaternion");
        return new Pose { Position = position, Rotation = q.normalized };
    }

    static int Bone(BinaryReader reader, int bones) => (uint)reader.ReadInt32() is var b && b < bones ? (int)b : throw new InvalidDataException("bone weight index out of range");

    static float Weight(BinaryReader reader) => Finite(reader.ReadSingle()) is var w && w >= 0f ? w : throw new InvalidDataException("negative bone weight");
}
