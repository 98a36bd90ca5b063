/*
 * Splits mesh vertices so each triangle either keeps its U or has U shifted by +1, depending on
 * which side of x = 0 its centroid falls. The first side to use a vertex keeps its index; the
 * other side gets an appended copy that records its source vertex.
 */
using System.Collections.Generic;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// Assigns each triangle to a side of x = 0 and duplicates vertices shared across sides, so a single
    /// vertex never needs both offset and unoffset U.
    /// </summary>
    internal static class BloodAtlasLayout
    {
        /// <summary>
        /// Sources[i] is the original vertex behind output vertex i, U holds each output vertex's
        /// coordinate, and Triangles holds the rewritten indices.
        /// </summary>
        internal sealed class Layout { internal int[] Sources; internal int[] Triangles; internal float[] U; }

        internal static Layout Split(float[] x, float[] u, int[] triangles)
        {
            List<int> sources = new List<int>(x.Length); List<float> outputU = new List<float>(u);
            bool[] used = new bool[x.Length]; Dictionary<int, int> cells = new Dictionary<int, int>(); int[] output = new int[triangles.Length];
            for (int vertex = 0; vertex < x.Length; vertex++) sources.Add(vertex);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // A sum of x values that is at least zero means the centroid is at or right of x =
                // 0, so column 1; a sum of exactly zero also lands in column 1.
                int column = x[triangles[i]] + x[triangles[i + 1]] + x[triangles[i + 2]] >= 0f ? 1 : 0;
                for (int corner = 0; corner < 3; corner++)
                {
                    // The key packs (vertex, column), so a vertex yields at most two output
                    // vertices.
                    int source = triangles[i + corner], key = source * 2 + column; int outputVertex;
                    if (!cells.TryGetValue(key, out outputVertex))
                    {
                        // If vertex 7 has U 0.3 and a right triangle uses it first, it becomes 1.3
                        // in place; a later left triangle appends a copy at 0.3. Unreferenced
                        // vertices keep their U.
                        if (!used[source]) { used[source] = true; outputVertex = source; outputU[outputVertex] = u[source] + column; }
                        else { outputVertex = sources.Count; sources.Add(source); outputU.Add(u[source] + column); }
                        cells[key] = outputVertex;
                    }
                    output[i + corner] = outputVertex;
                }
            }
            return new Layout { Sources = sources.ToArray(), U = outputU.ToArray(), Triangles = output };
        }
    }
}
