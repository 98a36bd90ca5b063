namespace Invincible.Tests;

public class BloodAtlasLayoutTests
{
    [Fact]
    public void SplitsSharedVerticesAcrossSides()
    {
        // Right triangle (sum 1) first, then a left one (sum -1), a repeat on the right, and one
        // summing exactly 0, which counts as right. Vertex 4 is unused.
        float[] x = { -1f, 1f, 0f, 0f, 9f, -1f };
        float[] u = { .125f, .25f, .375f, .5f, .625f, .75f };
        var l = BloodAtlasLayout.Split(x, u, new[] { 1, 2, 3, 0, 2, 3, 3, 2, 1, 5, 1, 2 });
        Equal(new[] { 1, 2, 3, 0, 6, 7, 3, 2, 1, 5, 1, 2 }, l.Triangles);
        Equal(new[] { 0, 1, 2, 3, 4, 5, 2, 3 }, l.Sources);
        Equal(new[] { .125f, 1.25f, 1.375f, 1.5f, .625f, 1.75f, .375f, .5f }, l.U);
    }
}
