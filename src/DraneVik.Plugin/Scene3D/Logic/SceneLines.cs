/*
 * Turns raw CAD lines into line-list meshes draped on the TIN. Build gives each vertex a height:
 * its own Z, else the TIN height plus the lift, else it stays unresolved. It tessellates segments
 * at a drape step so they follow the ground. It writes index pairs only between consecutive
 * resolved points, into one mesh per role and material. Afterwards unreferenced vertices are
 * compacted away, and segment counts go into the optional stats dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Builds line meshes draped over the TIN: contours and the lines of the recognized layers.
/// </summary>
public static class SceneLines
{
    /// <summary>
    /// Gap above the draped height (m).
    /// </summary>
    public const double Lift = 5.0 / 100.0;

    /// <summary>A contour whose folded layer name contains "cai" is a major contour.</summary>
    public static bool IsMajorContour(string? layer) =>
        DraneVik.Plugin.Features.Layers.Logic.LayerQuick.Fold(layer ?? "").Contains("cai");

    /// <summary>
    /// Draped meshes of the contour lines; major contours get their own material.
    /// </summary>
    public static List<SceneMesh> Contours(IEnumerable<RawLine> lines, TinModel? tin, SceneOrigin origin,
        Dictionary<string, int>? stats = null) =>
        Build(lines.Where(l => l.Role == SceneRole.Contour), tin, origin,
            l => IsMajorContour(l.Layer) ? "ZALDELIA_dong_muc_cai" : "ZALDELIA_dong_muc",
            stats, Lift, null);

    /// <summary>
    /// Draped line shapes: one mesh per (role, material). A closed line repeats its first vertex; a vertex
    /// that cannot be resolved on the TIN is dropped along with the segments it would have carried — never
    /// painted at elevation 0. Vertices no segment references are removed from the mesh.
    /// </summary>
    public static List<SceneMesh> Build(IEnumerable<RawLine> lines, TinModel? tin, SceneOrigin origin,
        Func<RawLine, string> material, Dictionary<string, int>? stats = null,
        double lift = Lift, double? drapeStep = null)
    {
        // The caller's drape step wins; otherwise it is a quarter of the TIN index cell, but at
        // least 0.5. For example, IndexCell 10 gives 2.5 and IndexCell 1 gives 0.5. With no usable
        // TIN the step is 0, and segments are not subdivided.
        double drape = drapeStep ?? (tin != null && tin.TriangleCount > 0 ? Math.Max(0.5, tin.IndexCell / 4.0) : 0);
        var meshes = new Dictionary<(SceneRole, string), SceneMesh>();
        // Keys are kept in first-seen order, so the returned meshes follow the order in which
        // their lines were met.
        var order = new List<(SceneRole, string)>();
        var segByRole = new Dictionary<SceneRole, int>();
        var segByMat = new Dictionary<(SceneRole, string), int>();
        int dropped = 0;
        var pts = new List<(double X, double Y, double Z, bool Ok)>();
        foreach (var line in lines)
        {
            // A line needs two points to form a segment; shorter ones are skipped and leave the
            // stats untouched.
            if (line.Points.Count < 2) continue;
            string mat = material(line);
            var key = (line.Role, mat);
            pts.Clear();
            // A closed line of more than two points wraps back to its start, so five points give
            // five segments. An open line, or a closed line of two points, gives n - 1 segments.
            int n = line.Points.Count, count = line.Closed && n > 2 ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                AddVertex(pts, line, line.Points[i], tin, lift, ref dropped);
                if (i >= count) continue;
                var a = line.Points[i];
                var b = line.Points[(i + 1) % n];
                if (tin == null || drape <= 0) continue;
                // Tessellate the segment at the drape step so the line follows the ground; a segment whose
                // two ends carry their own Z stays straight.
                if (UsesOwnZ(line, a) && UsesOwnZ(line, b)) continue;
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // For example, a 10 m segment at step 2.5 gives 4 pieces, inserting points at t =
                // 0.25, 0.5 and 0.75. A zero-length segment inserts none, and the piece count is
                // capped at 10000.
                int segs = Math.Min(10000, (int)Math.Ceiling(len / drape));
                for (int s = 1; s < segs; s++)
                {
                    double t = (double)s / segs;
                    double x = a.X + (b.X - a.X) * t, y = a.Y + (b.Y - a.Y) * t;
                    // Inserted points that miss the TIN stay unresolved and break the chain below,
                    // but they are not counted in dropped.
                    pts.Add(tin.TryGetZ(x, y, out double rz) ? (x, y, rz + lift, true) : (x, y, 0, false));
                }
            }
            if (line.Closed && n > 2) pts.Add(pts[0]);

            if (!meshes.TryGetValue(key, out var mesh))
            {
                mesh = new SceneMesh { Name = MeshName(line.Role, mat), Role = line.Role, Material = mat, IsLines = true };
                mesh.Extras["role"] = SceneRoles.Key(line.Role);
                meshes[key] = mesh;
                order.Add(key);
            }
            int first = -1, prev = -1, segsWritten = 0;
            bool havePrev = false;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                bool tailDupe = line.Closed && n > 2 && i == pts.Count - 1;
                int idx = -1;
                if (p.Ok)
                {
                    // A closed line's repeated vertex reuses the first vertex's index.
                    if (tailDupe && first >= 0)
                        idx = first;
                    else
                    {
                        // Only X and Y go through the origin's local conversion; the resolved
                        // height is written unchanged.
                        var (lx, ly) = origin.Local(p.X, p.Y);
                        idx = mesh.AddVertex(lx, ly, p.Z);
                    }
                    if (i == 0) first = idx;
                }
                // A pair is written only between consecutive resolved points, so an unresolved
                // point splits the line into separate runs. For example, points ok, missing, ok,
                // ok yield one segment, between the last two.
                if (p.Ok && havePrev)
                {
                    mesh.Indices.Add(prev);
                    mesh.Indices.Add(idx);
                    segsWritten++;
                }
                prev = idx;
                havePrev = p.Ok;
            }
            // A line with no segment adds nothing to the counts. Any lone vertex it added is
            // removed later by DropUnused, and a mesh that only this line created has no indices
            // and is skipped.
            if (segsWritten == 0) continue; // nothing drapable remains — no mesh from this line
            segByRole[line.Role] = (segByRole.TryGetValue(line.Role, out int v) ? v : 0) + segsWritten;
            // segByRole counts written pieces, tessellated ones included, while segByMat counts
            // lines and becomes the mesh's "lines" extra.
            segByMat[key] = (segByMat.TryGetValue(key, out int w) ? w : 0) + 1;
        }
        var result = new List<SceneMesh>();
        foreach (var key in order)
        {
            var m = meshes[key];
            if (m.Indices.Count == 0) continue;
            DropUnused(m);
            m.Extras["lines"] = segByMat.TryGetValue(key, out int s) ? s : 0;
            result.Add(m);
        }
        if (stats != null)
        {
            foreach (var kv in segByRole.OrderBy(k => (int)k.Key))
                TerrainImprint.AddStat(stats, SceneRoles.Key(kv.Key) + "_segments", kv.Value);
            if (dropped > 0) TerrainImprint.AddStat(stats, "lines_dropped_no_z", dropped);
        }
        return result;
    }

    /// <summary>
    /// The mesh name / metadata key: Contour gets its Vietnamese name; the rest pair role and material.
    /// </summary>
    public static string MeshName(SceneRole role, string material) =>
        role == SceneRole.Contour
            ? (material == "ZALDELIA_dong_muc_cai" ? "Đồng mức cái" : "Đồng mức con")
            : (material == "ZALDELIA_net" ? SceneRoles.Name(role) : $"{SceneRoles.Name(role)} – {material}");

    /// <summary>
    /// A stored Z of exactly 0 counts as missing, so such a vertex is draped like a 2D one.
    /// </summary>
    private static bool UsesOwnZ(RawLine line, P3 p) => line.HasZ && p.Z != 0;

    private static void AddVertex(List<(double X, double Y, double Z, bool Ok)> pts, RawLine line, P3 p,
        TinModel? tin, double lift, ref int dropped)
    {
        // An own height is used without the lift, and a TIN height gets the lift added. A vertex
        // with neither is marked unresolved and counted in dropped.
        if (UsesOwnZ(line, p)) { pts.Add((p.X, p.Y, p.Z, true)); return; }
        if (tin != null && tin.TryGetZ(p.X, p.Y, out double z)) { pts.Add((p.X, p.Y, z + lift, true)); return; }
        pts.Add((p.X, p.Y, 0, false));
        dropped++;
    }

    /// <summary>Removes vertices no index references and compacts the rest — dropped ground points must not bloat the GLB.</summary>
    private static void DropUnused(SceneMesh m)
    {
        int n = m.VertexCount;
        var used = new bool[n];
        foreach (int i in m.Indices) used[i] = true;
        if (used.All(u => u)) return;
        var remap = new int[n];
        var pos = new List<float>(m.Positions);
        m.Positions.Clear();
        int next = 0;
        // Positions hold three floats per vertex. Kept vertices are copied in order, and remap
        // gives each one its new index. For example, with vertex 1 unused, vertices 0, 2 and 3
        // become 0, 1 and 2.
        for (int i = 0; i < n; i++)
        {
            if (!used[i]) { remap[i] = -1; continue; }
            remap[i] = next++;
            m.Positions.Add(pos[3 * i]);
            m.Positions.Add(pos[3 * i + 1]);
            m.Positions.Add(pos[3 * i + 2]);
        }
        for (int i = 0; i < m.Indices.Count; i++) m.Indices[i] = remap[m.Indices[i]];
    }
}
