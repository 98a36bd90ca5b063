// Stand-in for Unity's Mesh and BoneWeight: vertex channels kept CPU-side, arrays copied in and out.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        Vector4[] m_tangents = Array.Empty<Vector4>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        int[] m_triangles = Array.Empty<int>();

        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }

        /// Unity resizes the other vertex channels when the vertex count changes.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                var n = value?.Length ?? 0;
                if (n != m_vertices.Length)
                {
                    Fit(ref m_normals, n); Fit(ref m_tangents, n); Fit(ref m_uv, n); Fit(ref m_boneWeights, n);
                }
                m_vertices = Copy(value);
            }
        }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => SetChannel(ref m_normals, value, "normals"); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => SetChannel(ref m_tangents, value, "tangents"); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => SetChannel(ref m_uv, value, "uv"); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => SetChannel(ref m_boneWeights, value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = Copy(value); }

        /// Like Unity, rejects (with an error) indices outside the vertex range.
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                var t = Copy(value);
                if (t.Length % 3 != 0 || Array.Exists(t, i => i < 0 || i >= m_vertices.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                m_triangles = t;
            }
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        static void Fit<T>(ref T[] channel, int n)
        {
            if (channel.Length != 0) Array.Resize(ref channel, n);
        }

        void SetChannel<T>(ref T[] channel, T[] value, string name)
        {
            var n = value?.Length ?? 0;
            if (n != 0 && n != m_vertices.Length)
            {
                Debug.LogError("Mesh." + name + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            channel = Copy(value);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public enum SkinQuality { Bone4 = 4 }
}
