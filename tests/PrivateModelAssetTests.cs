/*
 * Builds a small RXM1 model in memory and writes it into a temporary folder as hero_runtime.rxm,
 * which PrivateModelAsset.Load reads back. One test checks the bones, mesh, clips and material,
 * and the height scaling that SurvivorHeight derives from the idle clip. The theory corrupts the
 * same bytes in four ways and expects an InvalidDataException that names the file. Each test
 * instance has its own folder, which Dispose deletes.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Invincible.Tests;

public class PrivateModelAssetTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rxm-" + Guid.NewGuid())).FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// Two bones (Root, Foot.L under it), one triangle, a moving two-frame clip and a held three-frame one.
    static byte[] Model(int footParent = 0, bool trailing = false)
    {
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        // A name is written as its UTF-8 byte count (a 4-byte int) followed by those bytes.
        void Name(string n) { w.Write(Encoding.UTF8.GetByteCount(n)); w.Write(Encoding.UTF8.GetBytes(n)); }
        // Seven floats per pose, with w last. Only the y coordinate and w vary in this model.
        void Pose(float y, float qw) { foreach (var f in new[] { 0f, y, 0f, 0f, 0f, 0f, qw }) w.Write(f); }
        // The magic "RXM1", then the bone count, 2.
        w.Write(Encoding.ASCII.GetBytes("RXM1")); w.Write(2);
        // A parent of -1 marks Root as the top of the hierarchy.
        Name("Root"); w.Write(-1); Pose(0f, 1f);
        Name("Foot.L"); w.Write(footParent); Pose(0.5f, 1.0247f); // q.q = 1.05: normalised on load
        // Three vertices. Their y values of 0, 0 and 2 give the mesh bounds a maximum y of 2,
        // which the height scaling later divides by.
        w.Write(3);
        foreach (var (x, y) in new[] { (0f, 0f), (1f, 0f), (0f, 2f) })
        {
            foreach (var f in new[] { x, y, 0f, 0f, 0f, 1f, x, y / 2 }) w.Write(f);
            // One weight of 1 on bone 1, then three empty index/weight pairs, so every vertex is
            // bound wholly to Foot.L.
            w.Write(1); w.Write(1f); for (int i = 0; i < 3; i++) { w.Write(0); w.Write(0f); }
        }
        // An index count of 3, then the triangle 0, 2, 1, which must come back unchanged.
        w.Write(3); w.Write(0); w.Write(2); w.Write(1);
        w.Write(2);
        // The frame count, then the number of stored frames, then one pose per bone for each
        // stored frame. The idle clip stores both frames, with Foot.L at 0.5 and then 0.25.
        Name("GTG_idle"); w.Write(30f); w.Write(2); w.Write(2); Pose(0f, 1f); Pose(0.5f, 1f); Pose(0f, 1f); Pose(0.25f, 1f);
        // Held declares three frames but stores only one, so the loader must repeat that pose into
        // separate arrays for all three frames.
        Name("Held"); w.Write(30f); w.Write(3); w.Write(1); Pose(0f, 1f); Pose(0.4f, 1f);
        // A final int 0 ends the file. The trailing flag adds one extra byte after it, which Load
        // must refuse.
        w.Write(0);
        if (trailing) w.Write((byte)0);
        return data.ToArray();
    }

    [Fact]
    public void LoadsSkeletonMeshClipsAndOwnMaterial()
    {
        File.WriteAllBytes(Path.Combine(folder, "hero_runtime.rxm"), Model());
        var shader = Shader.Find("HGStandard");
        var a = PrivateModelAsset.Load(shader, folder, "hero");
        Equal(new[] { "Root", "Foot.L" }, a.BoneNames);
        Equal(new[] { -1, 0 }, a.Parents);
        Equal(1f, a.Rest[1].Rotation.w, 4);
        Equal(new[] { 0, 2, 1 }, a.Mesh.triangles);
        Equal(1, a.Mesh.boneWeights[2].boneIndex0);
        Equal(2f, a.Mesh.bounds.max.y);
        Equal(0.25f, a.Clips[0].Frames[1][1].Position.y);
        Equal(3, a.Clips[1].Frames.Length);
        Equal(0.4f, a.Clips[1].Frames[2][1].Position.y);
        NotSame(a.Clips[1].Frames[0], a.Clips[1].Frames[2]);
        Same(shader, a.Material.shader);
        // Each Load creates its own Material rather than handing back a shared one.
        NotSame(a.Material, PrivateModelAsset.Load(shader, folder, "hero").Material);
        // The standing height above the sole (Foot.L at 0.25 on the last frame, minus 0.075) is scaled to 71 in.
        float sole = SurvivorHeight.IdleSole(a, "missing", true, "GTG_idle");
        // 0.25 − 0.075 = 0.175.
        Equal(0.175f, sole, 4);
        var pivot = new GameObject("pivot").transform;
        SurvivorHeight.Apply(pivot, a.Mesh, a.BoneNames, 71f, false, null, sole);
        // Scale = 71 in × 0.0254 m/in ÷ (mesh top 2 − sole 0.175) = 1.8034 ÷ 1.825 ≈ 0.988.
        Equal(71f * 0.0254f / (2f - 0.175f), pivot.localScale.x, 4);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("parent")]
    [InlineData("trailing")]
    [InlineData("truncated")]
    public void BadFileThrowsWithItsPath(string fault)
    {
        // "parent" makes Foot.L its own parent, "trailing" adds a byte, "truncated" drops the last
        // 10 bytes, and "missing" writes no file at all.
        var bytes = fault == "parent" ? Model(footParent: 1) : Model(trailing: fault == "trailing");
        if (fault == "truncated") Array.Resize(ref bytes, bytes.Length - 10);
        if (fault != "missing") File.WriteAllBytes(Path.Combine(folder, "hero_runtime.rxm"), bytes);
        var error = Throws<InvalidDataException>(() => PrivateModelAsset.Load(Shader.Find("HGStandard"), folder, "hero"));
        Contains("hero_runtime.rxm", error.Message);
    }
}
