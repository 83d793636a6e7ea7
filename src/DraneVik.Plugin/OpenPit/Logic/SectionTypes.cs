/*
 * Holds the saved settings of a cross-section series and its section lines, serialized with
 * System.Text.Json; members marked JsonIgnore stay out of the saved data. A SectionSet owns its
 * SectionLine list, and each line keeps its plan points, station, design profile and an optional
 * SectionFrame. The frame converts between section coordinates (offset s, elevation z) and drawing
 * coordinates, and tests whether a point lies in the line's sheet slot. The set also filters and
 * orders lines, gathers the surfaces to draw, and renames a surface everywhere it is referenced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// One section line of a cross-section series.
/// </summary>
public sealed class SectionLine
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Each entry is a plan point whose first two elements are x and y. Xy reads them by index, so
    /// every array must hold at least two values.
    /// </summary>
    public List<double[]> Points { get; set; } = [];
    public double Station { get; set; } = 0;
    public SectionFrame? Frame { get; set; }
    /// <summary>Handle of the section-line curve itself.</summary>
    public string Handle { get; set; } = "";

    /// <summary>
    /// Edited leg points read back from the drawn section frame, keyed by leg; each leg holds a list of point lists.
    /// </summary>
    public Dictionary<string, List<List<double[]>>> Edited { get; set; } = [];

    public bool EditLabels { get; set; }

    /// <summary>Per-leg areas of the section. Null until measured.</summary>
    public double[]? Areas { get; set; }

    public List<(double X, double Y)> Xy() => Points.Select(p => (p[0], p[1])).ToList();
    /// <summary>
    /// Design entries shorter than two values are dropped here rather than failing, unlike Xy,
    /// which needs every point complete.
    /// </summary>
    public List<SZ> DesignPoints() => Design.Where(p => p.Length >= 2).Select(p => new SZ(p[0], p[1])).ToList();

    /// <summary>
    /// The designed profile at this station as {s,z} pairs.
    /// </summary>
    public List<double[]> Design { get; set; } = [];
    /// <summary>Handle of the polyline the design profile belongs to.</summary>
    public string DesignHandle { get; set; } = "";
    /// <summary>Content signature of the line.</summary>
    public string Signature { get; set; } = "";
}

/// <summary>
/// Local frame of a drawn section: its origin, the elevation range it spans, the vertical exaggeration and its slot on the sheet.
/// </summary>
public sealed class SectionFrame
{
    /// <summary>
    /// Ox, Oy is the drawing point that offset 0 at elevation Bottom maps to.
    /// </summary>
    public double Ox { get; set; }
    public double Oy { get; set; }
    public double Bottom { get; set; }
    public double Top { get; set; }
    /// <summary>Vertical exaggeration multiplier. Default 1.</summary>
    public double K { get; set; } = 1;
    public double Length { get; set; }
    /// <summary>Slot rectangle with its top-left corner at (X0, Y0), W wide and H high.</summary>
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    /// <summary>
    /// Offset maps one to one, while height above Bottom is stretched by K. With Ox 1000, Oy 500,
    /// Bottom 100 and K 2, s 30 and z 120 give (1030, 540).
    /// </summary>
    public (double x, double y) ToXy(double s, double z) => (Ox + s, Oy + (z - Bottom) * K);
    /// <summary>
    /// Inverse of ToXy: with the same frame, (1030, 540) gives s 30 and z 100 + 40 / 2 = 120.
    /// </summary>
    public SZ ToSz(double x, double y) => new(x - Ox, Bottom + (y - Oy) / K);
    /// <summary>
    /// The slot hangs down from its top-left corner, so y must lie between Y0 minus H and Y0, and a
    /// 1e-6 margin keeps points exactly on an edge inside. With X0 0, Y0 0, W 200 and H 100, (50,
    /// -30) is inside and (50, 10) is not.
    /// </summary>
    public bool InSlot(double x, double y) => x >= X0 - 1e-6 && x <= X0 + W + 1e-6 && y <= Y0 + 1e-6 && y >= Y0 - H - 1e-6;

    /// <summary>The drawing point of (s, z), as ToXy; also usable as a converter of SZ points.</summary>
    public (double x, double y) At(double s, double z) => ToXy(s, z);
    public (double x, double y) At(SZ p) => ToXy(p.S, p.Z);

    /// <summary>An elevation between Bottom and Top (1e-6 of slack).</summary>
    public bool InRange(double z) => z >= Bottom - 1e-6 && z <= Top + 1e-6;
}

/// <summary>
/// A cross-section SET (hệ tuyến): a baseline, its section lines, the surfaces compared, output scale and
/// vertical exaggeration.
/// </summary>
public sealed class SectionSet
{
    public string Name { get; set; } = "Hệ tuyến 1";
    /// <summary>
    /// Handle of the baseline polyline. Empty string means the baseline has not been drawn yet.
    /// </summary>
    public string AxisHandle { get; set; } = "";
    public double Spacing { get; set; } = 50;            // distance between adjacent section lines (m)
    /// <summary>
    /// Width of a cross-section line on either side of the baseline (m).
    /// </summary>
    public double LeftWidth { get; set; } = 150;
    public double RightWidth { get; set; } = 150;
    public bool AutoWidth { get; set; }

    /// <summary>The section lines of the series.</summary>
    public List<SectionLine> Lines { get; set; } = [];

    /// <summary>Baseline vertices in plan, metres E/N. The baseline is the ordered sequence of these points.</summary>
    public List<double[]> Axis { get; set; } = [];

    /// <summary>
    /// Whether to draw a closing line at the last vertex.
    /// </summary>
    public bool IncludeEnd { get; set; } = true;
    public bool AtVertices { get; set; } = false;
    /// <summary>
    /// The boundary polygon the cross-sections are cut to, as {x,y} in metres.
    /// </summary>
    public List<double[]> Boundary { get; set; } = [];
    /// <summary>
    /// Handle of the boundary polyline in AutoCAD.
    /// </summary>
    public string BoundaryHandle { get; set; } = "";

    /// <summary>Whether a boundary polygon is defined (at least three vertices).</summary>
    [JsonIgnore]
    public bool HasBoundary => Boundary.Count >= 3;

    /// <summary>
    /// The boundary as {x,y} in metres, or null when no boundary is defined.
    /// </summary>
    public List<(double x, double y)>? BoundaryXy()
    {
        // A polygon needs at least three vertices, the same test HasBoundary makes.
        if (!HasBoundary) return null;
        // Returns a fresh list on each call, so editing it leaves Boundary untouched; each entry
        // must hold at least two values.
        return Boundary.Select(p => (p[0], p[1])).ToList();
    }

    public SectionNaming Naming { get; set; } = new();

    public bool EdgeSplit { get; set; }
    public EdgeChain? SplitHead { get; set; }
    public EdgeChain? SplitTail { get; set; }
    public double EdgeHead { get; set; }
    public double EdgeTail { get; set; }
    public int EdgeRingCount { get; set; }

    /// <summary>Colour index of the series.</summary>
    public short Color { get; set; }
    /// <summary>Station range rendered.</summary>
    public double StationFrom { get; set; }
    public double StationTo { get; set; }

    /// <summary>The visual options of the series. Null on a series saved without one.</summary>
    public SectionStyle? Style { get; set; }
    /// <summary>Style the series goes by, falling back to the legacy style when none is set.</summary>
    public SectionStyle Look() => Style ?? SectionStyle.Legacy(this);

    /// <summary>Whether the series has a baseline, drawn or by its vertices.</summary>
    [JsonIgnore]
    public bool HasAxis => AxisHandle.Length > 0 || Axis.Count >= 2;
    /// <summary>Whether the picked polyline's direction has been flipped.</summary>
    public bool AxisReversed { get; set; }
    /// <summary>Surfaces plotted on the cross-sections.</summary>
    public List<string> Surfaces { get; set; } = [];
    /// <summary>
    /// The far end of a line is named by appending the naming end mark to the line name.
    /// </summary>
    public string EndOf(SectionLine l) => l.Name + Naming.EndMark;
    /// <summary>
    /// For a line named T1, the title reads T1, a dash, then T1 followed by the end mark.
    /// </summary>
    public string Title(SectionLine l) => l.Name + " - " + EndOf(l);
    /// <summary>Selection of lines to work on; empty means all.</summary>
    public string Only { get; set; } = "";
    /// <summary>Every line in the series, ordered by station, narrowed to the Only lines when that is set.</summary>
    public List<SectionLine> ActiveLines() => SectionPick.Filter(Lines, Only).OrderBy(l => l.Station).ToList();
    /// <summary>The plotted surfaces plus the two the volume runs between, without blanks or duplicates.</summary>
    public List<string> DrawnSurfaces()
    {
        // Before and After join the plotted surfaces so the volume surfaces are always drawn.
        // Empty names drop out and Distinct keeps first occurrences, so Surfaces [A, B] with
        // Before B and After empty gives [A, B].
        return Surfaces.Concat([Before, After]).Where(n => n.Length > 0).Distinct().ToList();
    }
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    /// <summary>
    /// TextHeight scales with this value, so 1000 gives a text height of 2.5 and 500 gives 1.25
    /// drawing units.
    /// </summary>
    public double Scale { get; set; } = 1000;
    public double VerticalExaggeration { get; set; } = 1;
    /// <summary>
    /// Origin of the output block (metres). Null when not set.
    /// </summary>
    public double[]? Origin { get; set; }
    public double GridZ { get; set; } = 10;
    public double BandStep { get; set; } = 20;
    /// <summary>Number of cross-sections drawn per row on the sheet.</summary>
    public int Columns { get; set; } = 4;
    /// <summary>Sheet layout options.</summary>
    public SectionSheetOptions Sheet { get; set; } = new();
    /// <summary>
    /// Optional band template.
    /// </summary>
    public FieldTemplate? BandTemplate { get; set; }
    public SectionVolumeMethod Method { get; set; } = SectionVolumeMethod.Frustum;
    public CustomVolumeFormula Formula { get; set; } = new();
    public double BoreDistance { get; set; }
    public string BoreProject { get; set; } = "";
    public double LevelFrom { get; set; } = -150;
    public double LevelTo { get; set; } = 300;
    public double LevelStep { get; set; }
    public double StrataBase { get; set; }
    public bool StrataCustom { get; set; }
    public string SeamRoof { get; set; } = "";
    public string SeamFloor { get; set; } = "";
    /// <summary>
    /// A seam counts as defined only when both the roof and floor surfaces are named.
    /// </summary>
    public bool HasSeam => SeamRoof.Length > 0 && SeamFloor.Length > 0;
    /// <summary>
    /// Layer of the outcrop line. Empty when unused.
    /// </summary>
    public string OutcropLayer { get; set; } = "";

    public double StrataStep { get; set; } = 15;

    /// <summary>The design surface reference drawn in plan.</summary>
    public string PlanSurface { get; set; } = "";
    /// <summary>
    /// The design surface a section is cut to.
    /// </summary>
    public string DesignSurface { get; set; } = "";
    /// <summary>The strata levels of the series.</summary>
    public List<double[]> StrataLevels { get; set; } = [];

    public bool EdgeBlocks { get; set; } = true;

    /// <summary>
    /// Renames a surface everywhere this series refers to it: the surfaces it plots, the two it measures the volume
    /// between, and the seam surfaces. Returns whether anything changed.
    /// </summary>
    public bool RenameSurface(string oldName, string newName)
    {
        // Nothing changes when the name is not referenced or the old and new names match, so a
        // false result means the series was left as it was.
        if (!UsesSurface(oldName) || oldName == newName) return false;
        // Distinct merges the renamed entry with an existing one of the new name: renaming A to B
        // in [A, B] leaves [B].
        Surfaces = Surfaces.Select(n => n == oldName ? newName : n).Distinct().ToList();
        // Each single-name reference is replaced only on an exact, case-sensitive match, the same
        // comparison UsesSurface makes.
        if (Before == oldName) Before = newName;
        if (After == oldName) After = newName;
        if (SeamRoof == oldName) SeamRoof = newName;
        if (SeamFloor == oldName) SeamFloor = newName;
        return true;
    }

    /// <summary>The text height the series is drawn at (2.5 mm on paper at the output scale).</summary>
    public double TextHeight => 2.5 * Scale / 1000.0;

    /// <summary>Whether this series refers to a surface in any way.</summary>
    public bool UsesSurface(string name)
        => Surfaces.Contains(name) || Before == name || After == name || SeamRoof == name || SeamFloor == name;
}
