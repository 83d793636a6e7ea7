using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Building blocks of the scene meshes: a vertex with its texture coordinates, a vertical wall
/// quad, and whole buildings as footprints raised from their pad level to their height, with a
/// flat roof.
/// </summary>
public static class BuildingMesher
{
    /// <summary>Adds a vertex with texture coordinates (u, v); returns its index.</summary>
    public static int V(SceneMesh m, double x, double y, double z, double u, double v)
    {
        int i = m.AddVertex(x, y, z);
        m.Uvs.Add((float)u);
        m.Uvs.Add((float)v);
        return i;
    }

    /// <summary>
    /// A vertical quad from a to b, each end running from its lower to its upper height; U runs from
    /// u0 to u1 along the wall and V is the height. It faces right of a → b when
    /// <paramref name="right"/> is set, otherwise left.
    /// </summary>
    public static void Quad(SceneMesh m, (double X, double Y) a, (double X, double Y) b,
        double aZ0, double aZ1, double bZ0, double bZ1, double u0, double u1, bool right)
    {
        int a0 = V(m, a.X, a.Y, aZ0, u0, aZ0), a1 = V(m, a.X, a.Y, aZ1, u0, aZ1);
        int b0 = V(m, b.X, b.Y, bZ0, u1, bZ0), b1 = V(m, b.X, b.Y, bZ1, u1, bZ1);
        if (right) m.Indices.AddRange([a0, b0, b1, a0, b1, a1]);
        else m.Indices.AddRange([a0, b1, b0, a0, a1, b1]);
    }

    /// <summary>
    /// One wall mesh and one roof mesh for each building, in scene coordinates. A footprint that
    /// cannot be triangulated keeps its walls and loses its roof, with a warning.
    /// </summary>
    public static List<SceneMesh> Build(IEnumerable<BuildingSpec> specs, Scene3DOptions o, SceneOrigin origin,
        List<string> warnings, Dictionary<string, int> stats)
    {
        var meshes = new List<SceneMesh>();
        int built = 0, noRoof = 0;
        foreach (var s in specs)
        {
            if (s.Ring.Count < 3 || !(s.Height > 0)) continue;
            var ring = s.Ring.Select(p => origin.Local(p.X, p.Y)).ToList();
            // Counter-clockwise, so each wall faces out to the right of its edge.
            if (Polygon2D.SignedArea(ring) < 0) ring.Reverse();
            double top = s.BaseZ + s.Height;
            string name = s.Name.Length > 0 ? s.Name : "Nhà " + (built + 1);

            var walls = New(s, name, SceneMaterials.Wall, "wall");
            double u = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                Quad(walls, a, b, s.BaseZ, top, s.BaseZ, top, u, u + len, true);
                u += len;
            }
            meshes.Add(walls);

            var tri = RingTriangulator.Triangulate(ring);
            if (tri is null) noRoof++;
            else
            {
                var roof = New(s, name, SceneMaterials.Roof, "roof");
                foreach (var (x, y) in tri.Points) V(roof, x, y, top, x, y);
                roof.Indices.AddRange(tri.Triangles);
                meshes.Add(roof);
            }
            built++;
        }
        if (noRoof > 0) warnings.Add($"{noRoof} nhà có ranh giới không chia được tam giác (tự cắt / quá hẹp) — chỉ dựng tường, không có mái.");
        TerrainImprint.AddStat(stats, "buildings", built);
        return meshes;
    }

    private static SceneMesh New(BuildingSpec s, string name, string material, string part)
    {
        var m = new SceneMesh { Name = name + (part == "roof" ? " — mái" : ""), Role = SceneRole.Building, Material = material };
        m.Extras["handle"] = s.Handle ?? "";
        m.Extras["part"] = part;
        m.Extras["layer"] = s.Layer ?? "";
        m.Extras["height"] = Math.Round(s.Height, 3);
        m.Extras["base_z"] = Math.Round(s.BaseZ, 3);
        if (s.Floors is { } f) m.Extras["floors"] = f;
        m.Extras["height_source"] = s.HeightSource ?? "";
        return m;
    }
}
