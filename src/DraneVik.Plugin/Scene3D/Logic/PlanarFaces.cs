/*
 * Builds a planar graph from the paths, optionally rebuilds it once with extra cuts computed from
 * that first graph, then keeps adding hole cuts and rebuilding for at most three passes before
 * returning the faces of the last graph. Each rebuild starts from the accumulated path list, so
 * earlier cuts stay in. Bump, MainLayer and Vn are independent helpers for counting, naming a face
 * by its layer and formatting numbers.
 */
namespace DraneVik.Plugin.Features.Scene3D.Logic;

using System.Globalization;

/// <summary>Shared face-extraction pipeline used by both the 2D diagram
/// (ProfileEngine) and the 3D scene.</summary>
internal static class PlanarFaces
{
    private static readonly NumberFormatInfo VnFormat = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ","
    };

    /// <summary>Polygonise the curves. Optional extra cut paths are added first and
    /// the graph is rebuilt; then hole faces are cut open for up to three passes.
    /// Whatever is enclosed becomes a face, and open loops are reported as dangles
    /// instead of failing the whole run.</summary>
    public static List<PlanarFace> Extract(
        List<GraphPath> paths, double snap, out int dangles,
        Func<PlanarGraph, List<GraphPath>>? extra = null)
    {
        var g = new PlanarGraph(paths, snap);
        if (extra != null)
        {
            var cuts = extra(g);
            if (cuts.Count > 0)
            {
                // The spread builds a new list, so the caller's list is never modified.
                paths = [.. paths, .. cuts];
                g = new PlanarGraph(paths, snap);
            }
        }
        // Dangles are counted only here; later passes discard their count, so it reflects the
        // graph before any hole cuts.
        var faces = g.Faces(out dangles);

        // Add hole cuts and rebuild until none are left. Bounded so it can't loop
        // forever on geometry that doesn't converge.
        for (int pass = 0; pass < 3; pass++)
        {
            var cuts = g.HoleCuts();
            // If cuts still appear after the third pass, the faces of that last rebuild are
            // returned with those holes left in.
            if (cuts.Count == 0) break;
            paths = [.. paths, .. cuts];
            g = new PlanarGraph(paths, snap);
            faces = g.Faces(out _);
        }
        return faces;
    }

    /// <summary>Bump a statistics counter by n. A null dictionary is ignored.</summary>
    public static void Bump(Dictionary<string, int>? stats, string key, int n)
    {
        if (stats == null) return;
        // A missing key starts at zero, so calls with 2 and then 3 leave 5.
        stats[key] = (stats.TryGetValue(key, out var v) ? v : 0) + n;
    }

    /// <summary>The layer contributing the most boundary length to a face; ties go
    /// to the layer name that sorts first.</summary>
    public static string MainLayer(PlanarFace f, IReadOnlyList<RawLine> lines)
    {
        var by = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in f.SrcLength)
        {
            // Keys of SrcLength index into lines; a null layer is pooled under the empty name, and
            // case-insensitive keys merge ROCK and rock under the spelling seen first.
            string lay = lines[kv.Key].Layer ?? "";
            by[lay] = (by.TryGetValue(lay, out double c) ? c : 0) + kv.Value;
        }
        if (by.Count == 0) return "";
        // With lengths A 10, b 10 and C 4, A and b tie and A wins because it sorts first ignoring
        // case.
        return by.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).First().Key;
    }

    /// <summary>VN thousands format.</summary>
    public static string Vn(double v) => v.ToString("#,##0.00", VnFormat);
}
