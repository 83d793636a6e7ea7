using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Survey points lying far from every other point of a TIN: a vertex whose shortest triangle edge
/// is longer than a threshold. Such points stretch the automatic volume grid and the TIN edge.
/// </summary>
public static class StrayPoints
{
    /// <summary>A stray vertex (world coordinates) and the length of its shortest edge.</summary>
    public sealed record Stray(P3 Point, double Gap);

    /// <summary>Median length of the TIN's triangle edges; NaN for a TIN without triangles.</summary>
    public static double MedianEdge(TinModel tin)
    {
        var lens = Edges(tin).Select(e => e.Len).OrderBy(l => l).ToList();
        return lens.Count == 0 ? double.NaN : lens.Count % 2 == 1 ? lens[lens.Count / 2] : (lens[lens.Count / 2 - 1] + lens[lens.Count / 2]) / 2;
    }

    /// <summary>The gap beyond which a point counts as stray: 20 median edges, at least <paramref name="minimum"/>.</summary>
    public static double Threshold(TinModel tin, double minimum)
    {
        double med = MedianEdge(tin);
        return double.IsNaN(med) ? minimum : Math.Max(minimum, 20 * med);
    }

    /// <summary>The stray vertices, farthest first; a threshold of 0 or less takes <see cref="Threshold"/> with 200 m.</summary>
    public static List<Stray> Find(TinModel tin, double threshold = 0)
    {
        if (threshold <= 0) threshold = Threshold(tin, 200);
        var shortest = new Dictionary<int, double>();
        foreach (var (a, b, len) in Edges(tin))
        {
            shortest[a] = shortest.TryGetValue(a, out var x) ? Math.Min(x, len) : len;
            shortest[b] = shortest.TryGetValue(b, out var y) ? Math.Min(y, len) : len;
        }
        return shortest.Where(kv => kv.Value > threshold)
            .Select(kv => new Stray(tin.World(kv.Key), kv.Value))
            .OrderByDescending(s => s.Gap).ToList();
    }

    /// <summary>A warning naming up to three stray points, or null when there are none.</summary>
    public static string? Message(IReadOnlyList<Stray> strays, string prefix = "")
    {
        if (strays.Count == 0) return null;
        var named = string.Join("; ", strays.Take(3).Select(s => FormattableString.Invariant($"X {s.Point.X:0.##} Y {s.Point.Y:0.##}")
            + (double.IsNaN(s.Gap) ? "" : FormattableString.Invariant($" (cách {s.Gap:0} m)"))));
        return prefix + $"{strays.Count} điểm đo lạc xa các điểm khác (gần {named}{(strays.Count > 3 ? "; …" : "")}) — kiểm tra lại hoặc xóa / vẽ ranh giới để loại.";
    }

    private static IEnumerable<(int A, int B, double Len)> Edges(TinModel tin)
    {
        var seen = new HashSet<long>();
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                long key = p < q ? ((long)p << 32) | (uint)q : ((long)q << 32) | (uint)p;
                if (!seen.Add(key)) continue;
                double dx = tin.X[p] - tin.X[q], dy = tin.Y[p] - tin.Y[q];
                yield return (p, q, Math.Sqrt(dx * dx + dy * dy));
            }
        }
    }
}
