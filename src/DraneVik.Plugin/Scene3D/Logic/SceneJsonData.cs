/*
 * Holds every value read from one scene sidecar as a mutable container. Text header fields start
 * as empty strings rather than null. The collections are created empty and exposed get-only, so a
 * reader fills them with Add and never replaces them.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Everything read from one .scene.json sidecar.
/// </summary>
public sealed class SceneJsonData
{
    public int Version { get; set; }

    public string Format { get; set; } = "";
    public string Generator { get; set; } = "";
    public string Source { get; set; } = "";
    public string Surface { get; set; } = "";
    public string Exported { get; set; } = "";
    public string Unit { get; set; } = "";

    public double OriginX { get; set; }
    public double OriginY { get; set; }
    public string Crs { get; set; } = "";
    /// <summary>
    /// The horizontal and vertical bounds travel as one value tuple, so changing any bound means
    /// assigning the whole tuple again.
    /// </summary>
    public (double MinX, double MinY, double MaxX, double MaxY, double MinZ, double MaxZ) Extent { get; set; }

    public string Glb { get; set; } = "";

    public List<(double X, double Y)> Region { get; } = [];
    public List<SceneMaterial> Materials { get; } = [];
    public List<SceneJsonMesh> Meshes { get; } = [];
    public List<SceneInstance> Instances { get; } = [];
    public List<SceneLabel> Labels { get; } = [];
    public List<SceneCamera> Cameras { get; } = [];
    public List<SceneRoute> Routes { get; } = [];
    public List<P3> Points { get; } = [];

    public SceneSun? Sun { get; set; }
    public long GlbBytes { get; set; }

    public Dictionary<string, int> Stats { get; } = [];
    public Dictionary<string, long> Totals { get; } = [];

    /// <summary>The warning lines stored in the sidecar.</summary>
    public List<string> Warnings { get; } = [];
}
