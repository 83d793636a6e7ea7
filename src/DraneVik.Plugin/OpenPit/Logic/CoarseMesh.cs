/*
 * Thins a triangulated surface for display by snapping its vertices to a square plan grid. Cluster
 * measures the plan extent of the vertices that triangles use and guesses a cell size from the
 * target count. It then calls Build with ever larger cells until the count fits, keeping the
 * smallest result. Build merges each cell's vertices into one averaged vertex and keeps only
 * triangles spanning three distinct cells, while Copy gives the unchanged mesh.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// A decimated TIN: vertex coordinate arrays and a flat triangle index list, three
/// indices per triangle.
/// </summary>
public sealed record CoarseMesh(double[] X, double[] Y, double[] Z, int[] Triangles)
{
    public int TriangleCount => Triangles.Length / 3;
}

/// <summary>
/// Vertex clustering (Rossignac &amp; Borrel): the plan plane is cut into square cells,
/// every vertex collapses to the centroid of its cell, and triangles whose corners
/// share a cell are dropped.
/// </summary>
public static class MeshDecimator
{
    /// <summary>
    /// The surface reduced to at most ~<paramref name="targetTriangles"/> triangles.
    /// The cell side starts at the analytic estimate and grows by a quarter per try
    /// (at most 12 tries); a TIN already within the target comes back unchanged.
    /// </summary>
    public static CoarseMesh Cluster(TinModel tin, int targetTriangles)
    {
        // Only vertices that some triangle uses feed the extent and, in Build, the cells, so stray
        // vertices neither widen the box nor reach the output.
        var used = new bool[tin.VertexCount];
        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            foreach (int v in new[] { a, b, c })
                if (!used[v])
                {
                    used[v] = true;
                    minX = Math.Min(minX, tin.X[v]); maxX = Math.Max(maxX, tin.X[v]);
                    minY = Math.Min(minY, tin.Y[v]); maxY = Math.Max(maxY, tin.Y[v]);
                }
        }
        if (tin.TriangleCount <= targetTriangles || targetTriangles <= 0)
            return Copy(tin);
        // Analytic first guess; count triangles, grow the cell.
        double cell = Math.Sqrt(Math.Max((maxX - minX) * (maxY - minY), 1e-6) / Math.Max(targetTriangles, 1));
        // Starting from the full mesh, best keeps the fewest triangles seen, so if no try reaches
        // the target the coarsest one is returned. The last try uses 1.25^11, about 11.6 times the
        // first cell.
        var best = Copy(tin);
        for (int tries = 0; tries < 12; tries++)
        {
            var coarse = Build(tin, used, minX, minY, cell);
            if (coarse.TriangleCount < best.TriangleCount) best = coarse;
            if (coarse.TriangleCount <= targetTriangles) break;
            cell *= 1.25;
        }
        return best;
    }

    private static CoarseMesh Build(TinModel tin, bool[] used, double minX, double minY, double cell)
    {
        var remap = new int[tin.VertexCount];
        var cells = new Dictionary<(int cx, int cy), int>();
        var sumX = new List<double>(); var sumY = new List<double>(); var sumZ = new List<double>();
        var count = new List<int>();
        for (int v = 0; v < tin.VertexCount; v++)
        {
            if (!used[v]) continue;
            var key = ((int)Math.Floor((tin.X[v] - minX) / cell), (int)Math.Floor((tin.Y[v] - minY) / cell));
            // Ids are handed out in first-seen order and become the output vertex indices.
            if (!cells.TryGetValue(key, out int id))
            {
                cells[key] = id = count.Count;
                sumX.Add(0); sumY.Add(0); sumZ.Add(0); count.Add(0);
            }
            remap[v] = id;
            sumX[id] += tin.X[v]; sumY[id] += tin.Y[v]; sumZ[id] += tin.Z[v]; count[id]++;
        }

        var tris = new List<int>();
        var seen = new HashSet<(int, int, int)>();
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            int i = remap[a], j = remap[b], k = remap[c];
            if (i == j || j == k || i == k) continue;          // corners share a cell
            // Ascending order makes the key independent of winding, so (5, 2, 9) gives (2, 5, 9).
            var sorted = i < j ? (Math.Min(i, k), Math.Min(j, Math.Max(i, k)), Math.Max(j, k))
                               : (Math.Min(j, k), Math.Min(i, Math.Max(j, k)), Math.Max(i, k));
            if (!seen.Add(sorted)) continue;                    // two triangles collapsed onto one
            // The original corner order i, j, k is kept, so surviving triangles keep their
            // winding.
            tris.Add(i); tris.Add(j); tris.Add(k);
        }

        int n = count.Count;
        var x = new double[n]; var y = new double[n]; var z = new double[n];
        // Each id got a count when its first vertex arrived, so there is no division by zero.
        for (int v = 0; v < n; v++) { x[v] = sumX[v] / count[v]; y[v] = sumY[v] / count[v]; z[v] = sumZ[v] / count[v]; }
        return new CoarseMesh(x, y, z, tris.ToArray());
    }

    private static CoarseMesh Copy(TinModel tin)
    {
        var tris = new int[tin.TriangleCount * 3];
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            tris[3 * t] = a; tris[3 * t + 1] = b; tris[3 * t + 2] = c;
        }
        return new CoarseMesh(tin.X, tin.Y, tin.Z, tris);
    }
}
