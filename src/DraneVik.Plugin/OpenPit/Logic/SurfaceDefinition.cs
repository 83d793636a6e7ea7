/*
 * Holds the saved inputs for building one surface, plus display settings for contours, colour
 * bands and outline. It is written and read back through System.Text.Json, so every public
 * settable property is part of the stored schema. Callers use SameData to decide whether the data
 * inputs changed, Clone to take an independent copy before editing, and LayerKey wherever the name
 * must become a layer name. IsComposite and SmoothingIterations are computed on read and store
 * nothing.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>Level 1 — the saved DEFINITION of one surface (INPUT only). Reviewing a
/// definition DRAWS nothing: the Level-2 builders materialise it into the entity
/// bank actions :OpenPit.BINH read. Serialised to a drawing-interior XRecord.</summary>
public sealed class SurfaceDefinition
{
    public string Name { get; set; } = "Bề mặt mới";
    public List<string> PointLayers { get; set; } = new();     // independent / additional source layers
    public List<string> BreaklineLayers { get; set; } = new();
    public string BoundaryHandle { get; set; } = "";
    public double MaxEdge { get; set; }
    public double? ZMin { get; set; }                   // null = unlimited
    public double? ZMax { get; set; }
    public bool CheckBreaklines { get; set; } = true;
    public double BreaklineTolerance { get; set; } = 10.0;
    public bool Use2dLinesOnPointLayers { get; set; }
    public bool KeepOtherPeriodLines { get; set; }
    public List<string> HoleHandles { get; set; } = new();       // HOLE LIST
    public List<string> AddedHandles { get; set; } = new();      // ADD LIST — exact entities, independent of PointLayers
    public List<double[]> Flips { get; set; } = new();
    public List<double[]> ExcludedTriangles { get; set; } = new();
    public string ContourCorridorHandle { get; set; } = "";
    public double ContourCorridorWidth { get; set; }
    public double ContourInterval { get; set; } = 1.0;
    public int MajorEvery { get; set; } = 5;
    /// <summary>Smoothing level: 0 = none, 1 = Khô Mềm, 2 = Khô Vừa. The iteration count is
    /// derived (Mềm → 2, Vừa → 3) so the legacy schema stays readable.</summary>
    public int ContourSmoothing { get; set; } = 1;
    /// <summary>Map scale 1:N applied to vertical exaggeration (Khớp Cao Độ).</summary>
    public int MapScale { get; set; }
    public double TextHeight { get; set; } = 1.5;
    public int ColorBands { get; set; } = 12;
    public string ComposeBase { get; set; } = "";   // base surface name → composite
    public ComposeMode ComposeMode { get; set; }
    public bool OutlineAlpha { get; set; }
    public double OutlineValue { get; set; }
    public string Note { get; set; } = "";
    /// <summary>
    /// Set from the local clock when the object is constructed, so a stored record that lacks this
    /// value keeps its load time. Clone copies the value instead of setting a new time.
    /// </summary>
    public DateTime Updated { get; set; } = DateTime.Now;

    /// <summary>math.artrice "ok.SMOOTH DEGREE": Khô Mềm 2 / Khô Vừa 3, else 0. Kept on
    /// the Level-1 schema (not only the saved bank) because the chain recomputes the
    /// seed bank per composite base's synthesis and the overlay must share that XỌC.</summary>
    public int SmoothingIterations => ContourSmoothing switch { <= 0 => 0, 1 => 2, _ => 3 };

    /// <summary>Composite having no source layers of its own. Detection is on the base
    /// link so an unnamed composite (the button's "Bề mặt mới" default) reads composite
    /// too — it must never be dropped as an empty independent surface.</summary>
    [JsonIgnore]
    public bool IsComposite => !string.IsNullOrWhiteSpace(ComposeBase);

    /// <summary>The DATA-flow comparison: composition (base link + mode) excluded,
    /// because SYN re-reads live bases and needn't rebuild on composition flips.</summary>
    public static bool SameData(SurfaceDefinition a, SurfaceDefinition b)
    {
        // Lists are compared as case-insensitive sets, so order and duplicates are ignored:
        // ["A","b","b"] equals ["B","a"].
        bool Eq(List<string> x, List<string> y) => new HashSet<string>(x, StringComparer.OrdinalIgnoreCase).SetEquals(new HashSet<string>(y, StringComparer.OrdinalIgnoreCase));
        // A definition with no point layers never counts as the same data, even compared with
        // itself, and Eq then requires b to hold the same non-empty set. Only source layers,
        // boundary, Z limits and added handles are compared. Nullable limits match when both are
        // null. The added-handle set uses a's case-insensitive comparer against b's list.
        return a.PointLayers.Count > 0 && Eq(a.PointLayers, b.PointLayers)
            && Eq(a.BreaklineLayers, b.BreaklineLayers)
            && a.BoundaryHandle == b.BoundaryHandle
            && a.ZMin == b.ZMin && a.ZMax == b.ZMax
            && new HashSet<string>(a.AddedHandles, StringComparer.OrdinalIgnoreCase).SetEquals(b.AddedHandles);
    }

    /// <summary>
    /// Copies every property. Lists get new instances, and each Flips and ExcludedTriangles array
    /// is cloned, so editing the copy's collections leaves the original untouched. A property added
    /// to the class must also be added here, or the copy gets its default value.
    /// </summary>
    public SurfaceDefinition Clone() => new()
    {
        Name = Name, PointLayers = PointLayers.ToList(), BreaklineLayers = BreaklineLayers.ToList(), BoundaryHandle = BoundaryHandle,
        MaxEdge = MaxEdge, ZMin = ZMin, ZMax = ZMax, CheckBreaklines = CheckBreaklines, BreaklineTolerance = BreaklineTolerance,
        Use2dLinesOnPointLayers = Use2dLinesOnPointLayers, KeepOtherPeriodLines = KeepOtherPeriodLines,
        HoleHandles = HoleHandles.ToList(), AddedHandles = AddedHandles.ToList(),
        Flips = Flips.Select(f => (double[])f.Clone()).ToList(), ExcludedTriangles = ExcludedTriangles.Select(t => (double[])t.Clone()).ToList(),
        ContourCorridorHandle = ContourCorridorHandle, ContourCorridorWidth = ContourCorridorWidth, ContourInterval = ContourInterval, MajorEvery = MajorEvery, ContourSmoothing = ContourSmoothing,
        MapScale = MapScale, TextHeight = TextHeight, ColorBands = ColorBands, ComposeBase = ComposeBase, ComposeMode = ComposeMode,
        OutlineAlpha = OutlineAlpha, OutlineValue = OutlineValue, Note = Note, Updated = Updated
    };

    /// <summary>Layer-safe variant of Name (Windows-invalid chars → '_', max 60).</summary>
    public string LayerKey
    {
        get
        {
            // Each character in the listed set becomes '_', and surrounding whitespace is then
            // trimmed: "Pit: 2021/A" gives "Pit_ 2021_A".
            string safe = new string(Name.Select(c => "<>/\\\":;?*|=,`".Contains(c) ? '_' : c).ToArray()).Trim();
            // Keeps at most the first 60 characters. A name that is empty or only whitespace after
            // trimming falls back to "BM".
            return safe.Length > 0 ? (safe.Length > 60 ? safe[..60] : safe) : "BM";
        }
    }
}
