using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// One built scene, in scene coordinates (drawing coordinates less OriginX/OriginY): the meshes
/// written to the .glb and everything the scene.json sidecar carries.
/// </summary>
public sealed class SceneDoc
{
    public string Generator { get; set; } = "";
    public string Source { get; set; } = "";
    public string Surface { get; set; } = "";
    public string Exported { get; set; } = "";
    public double OriginX { get; set; }
    public double OriginY { get; set; }
    public string Crs { get; set; } = "";

    public List<(double X, double Y)> Region { get; } = [];
    public List<SceneMesh> Meshes { get; } = [];
    public List<SceneInstance> Instances { get; } = [];
    public List<SceneLabel> Labels { get; } = [];
    public List<SceneCamera> Cameras { get; } = [];
    public List<SceneRoute> Routes { get; } = [];
    public List<P3> Points { get; } = [];
    public SceneSun? Sun { get; set; }

    public Dictionary<string, int> Stats { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Bounds of the mesh vertices and labels, as (xmin, ymin, zmin, xmax, ymax, zmax); all zero
    /// for an empty scene.
    /// </summary>
    public (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ) Extent()
    {
        var pts = Meshes.SelectMany(m => Enumerable.Range(0, m.VertexCount)
                .Select(i => ((double)m.Positions[3 * i], (double)m.Positions[3 * i + 1], (double)m.Positions[3 * i + 2])))
            .Concat(Labels.Select(l => (l.X, l.Y, l.Z)))
            .ToList();
        if (pts.Count == 0) return (0, 0, 0, 0, 0, 0);
        return (pts.Min(p => p.Item1), pts.Min(p => p.Item2), pts.Min(p => p.Item3),
                pts.Max(p => p.Item1), pts.Max(p => p.Item2), pts.Max(p => p.Item3));
    }
}
