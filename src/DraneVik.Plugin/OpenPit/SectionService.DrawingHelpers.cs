/*
 * Geometry and text helpers for drawing sections. ClipZ splits a profile at the edges of a level
 * band. OutcropStations measures where layer entities cross a section polyline. DrawnParts feeds
 * ProfileStart and ProfileEnd, and TopAt combines surface profiles with the design line. EdgeRow
 * turns an edge section's cut and fill areas into a volume row, measuring reach from terrain when
 * no manual length is given. LineState snapshots a section line's mutable fields so that Restore
 * can write them back afterwards.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using AttachmentPoint = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint;
using AcLayer = Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using AcDimStyleTable = Autodesk.AutoCAD.DatabaseServices.DimStyleTable;
using AcDimStyleTableRecord = Autodesk.AutoCAD.DatabaseServices.DimStyleTableRecord;
using AcMText = Autodesk.AutoCAD.DatabaseServices.MText;
using AcPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace DraneVik.Plugin.Features.OpenPit;

public static partial class SectionService
{
    /// <summary>Cuts a profile part to the levels <paramref name="lo"/>..<paramref name="hi"/>,
    /// starting a new piece wherever it leaves the band and comes back; pieces of fewer
    /// than two points are dropped.</summary>
    internal static List<List<SZ>> ClipZ(IReadOnlyList<SZ> part, double lo, double hi)
    {
        var pieces = new List<List<SZ>>();
        List<SZ> cur = null;
        for (int i = 0; i + 1 < part.Count; i++)
        {
            var a = part[i];
            var b = part[i + 1];
            // Each segment is clipped in Z only, Liang–Barsky style, with a = t 0 and b = t 1.
            // Example: a=(0,0), b=(10,10), lo=2, hi=5 gives t0=0.2 and t1=0.5, so the piece runs
            // from (2,2) to (5,5).
            double t0 = 0, t1 = 1, dz = b.Z - a.Z;
            bool inside = true;
            // Each pair is one bound written as p·t <= q. The first is z >= lo, the second is z <=
            // hi.
            foreach (var (p, q) in new[] { (-dz, a.Z - lo), (dz, hi - a.Z) })
            {
                // On a level segment the bound can't be crossed, so the whole segment lies outside
                // it when q is negative.
                if (Math.Abs(p) < 1e-12)
                {
                    if (q < 0) inside = false;
                }
                else
                {
                    double r = q / p;
                    // A negative p means the segment enters through this bound, which raises the
                    // start. A positive p means it leaves, which lowers the end.
                    if (p < 0) t0 = Math.Max(t0, r);
                    else t1 = Math.Min(t1, r);
                }
            }
            // When a segment misses the band, the current piece is closed, so later points open a
            // new piece.
            if (!inside || t0 > t1) { cur = null; continue; }
            var from = new SZ(a.S + t0 * (b.S - a.S), a.Z + t0 * dz);
            var to = new SZ(a.S + t1 * (b.S - a.S), a.Z + t1 * dz);
            // A new piece opens when none is open or the segment enters the band partway along.
            // Otherwise the clipped segment continues the previous piece.
            if (cur == null || t0 > 1e-9)
            {
                cur = [from];
                pieces.Add(cur);
            }
            cur.Add(to);
            // The segment leaves the band before its end, so the next segment must not extend this
            // piece.
            if (t1 < 0.999999999) cur = null;
        }
        return pieces.Where(l => l.Count >= 2).ToList();
    }

    /// <summary>Chainages along <paramref name="line"/> where it crosses any model-space
    /// entity on <paramref name="layer"/>, in ascending order.</summary>
    static List<double> OutcropStations(DrawHelper d, string layer, IReadOnlyList<(double X, double Y)> line)
    {
        var hits = new List<double>();
        var ms = (BlockTableRecord)d.Tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(d.Db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (d.Tr.GetObject(id, OpenMode.ForRead) is not Entity e
                || !e.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
            // Entities for which DrawHelper.Xy returns no points are skipped.
            var pts = DrawHelper.Xy(e, d.Tr);
            if (pts == null) continue;
            // run is the section chainage at the start of segment i. t from SegIntersect is scaled
            // by the segment length, so hits are measured along the whole polyline.
            double run = 0;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                double len = Math.Sqrt(Math.Pow(line[i + 1].X - line[i].X, 2) + Math.Pow(line[i + 1].Y - line[i].Y, 2));
                for (int j = 0; j + 1 < pts.Count; j++)
                    if (MapTools.SegIntersect(line[i], line[i + 1], pts[j], pts[j + 1], out double t))
                        hits.Add(run + t * len);
                run += len;
            }
        }
        // Hits come from many entities and segments in no order, so they are sorted here.
        // Duplicates are kept.
        return hits.OrderBy(s => s).ToList();
    }

    /// <summary>A level as labelled on the section: signed, up to two decimals, and
    /// "±0" at zero.</summary>
    public static string FormatLevel(double z)
        => Math.Abs(z) < 1e-9
            ? "±0"
            : (z > 0 ? "+" : "") + z.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Shortens <paramref name="s"/> to <paramref name="max"/> characters, ending
    /// in an ellipsis when cut.</summary>
    static string Fit(string s, int max) => s.Length > max ? s.Substring(0, max - 1) + "…" : s;

    /// <summary>The parts of at least two points of those <paramref name="surfaces"/> the
    /// result has a profile for.</summary>
    static IEnumerable<List<SZ>> DrawnParts(SectionResult res, IReadOnlyList<string> surfaces)
        => surfaces.Where(res.Profiles.ContainsKey).SelectMany(n => res.Profiles[n].Parts)
                   .Where(p => p.Count >= 2);

    /// <summary>The lowest chainage any drawn part starts at; null when nothing is drawn.</summary>
    static double? ProfileStart(SectionResult res, IReadOnlyList<string> surfaces)
        => DrawnParts(res, surfaces).Select(p => (double?)p[0].S).Min();

    /// <summary>
    /// The highest chainage any drawn part ends at; null when nothing is drawn. The cast to double?
    /// makes Max return null on an empty sequence instead of throwing.
    /// </summary>
    static double? ProfileEnd(SectionResult res, IReadOnlyList<string> surfaces)
        => DrawnParts(res, surfaces).Select(p => (double?)p[p.Count - 1].S).Max();

    /// <summary>The highest level any of the <paramref name="surfaces"/> or the design
    /// reaches at <paramref name="s"/>; null when none of them covers it.</summary>
    static double? TopAt(SectionResult res, IReadOnlyList<string> surfaces,
        IReadOnlyList<SZ> design, double s)
    {
        // Example: surfaces at 102.0 and 98.5 with the design at 100.0 give 102.0.
        double? best = null;
        foreach (var n in surfaces)
            if (res.Profiles.TryGetValue(n, out var p) && p.TryZ(s, out var z)
                && (best == null || z > best)) best = z;
        // The design counts only within its own chainage range, widened by 1e-6. It is wrapped in
        // a temporary Profile so that Profile.TryZ does the interpolation.
        if (design.Count >= 2 && s >= design[0].S - 1e-6 && s <= design[^1].S + 1e-6
            && new Profile { Length = design[^1].S, Parts = { design.ToList() } }.TryZ(s, out var dz)
            && (best == null || dz > best)) best = dz;
        return best;
    }

    static readonly short[] Palette = [3, 6, 30, 4, 2, 5];

    static readonly HashSet<string> _upgradeSaid = [];

    static readonly short[] SetPalette = [3, 6, 4, 2, 5, 30, 140, 210, 1];

    /// <summary>
    /// Places a plan point on the Z=0 plane.
    /// </summary>
    internal static Point3d ToPoint((double X, double Y) q) => new(q.X, q.Y, 0);

    /// <summary>One volume row for an edge section, or <c>null</c> when there's no cut nor
    /// fill to tabulate.  A positive <paramref name="manual"/> stands for both the cut and
    /// the fill reach; otherwise both are measured beyond the edge, away from the centre
    /// of <paramref name="inner"/>.</summary>
    static SectionVolumeRow EdgeRow(SectionResult edge, SectionResult inner, double manual, bool first,
        ref EdgeTerrain terrain)
    {
        var cf = edge.CutFill;
        // An edge section with neither cut nor fill area yields no row.
        if (cf.CutArea <= 0 && cf.FillArea <= 0) return null;
        double cutLen = manual, fillLen = manual;
        if (manual <= 0)
        {
            // Without both terrain surfaces the reach can't be measured, so no row is made.
            if (terrain.tb == null || terrain.ta == null) return null;
            // The inner section's centroid gives the direction that counts as beyond the edge.
            var extent = Tt34.BeyondEdge(terrain.tb, terrain.ta, edge.Line.Xy(), Centroid(inner.Line.Xy()),
                terrain.boundary, 1000, 0.2);
            cutLen = extent.CutLength;
            fillLen = extent.FillLength;
        }
        double cut = SectionVolume.Edge(cf.CutArea, cutLen);
        double fill = SectionVolume.Edge(cf.FillArea, fillLen);
        // Both volumes can still come out non-positive, for example when the measured reach is
        // zero.
        if (cut <= 0 && fill <= 0) return null;
        // For the first edge the row runs from EdgeName to the section, with its areas in the
        // second slot. For the last edge both are reversed. The length column always takes cutLen.
        return first
            ? new SectionVolumeRow(EdgeName, edge.Line.Name, cutLen, 0, cf.CutArea, 0, cf.FillArea, cut, fill, true)
            : new SectionVolumeRow(edge.Line.Name, EdgeName, cutLen, cf.CutArea, 0, cf.FillArea, 0, cut, fill, true);
    }

    /// <summary>
    /// A plain average of the vertices, not an area centroid. Enumerable.Average throws on an empty
    /// list.
    /// </summary>
    internal static (double X, double Y) Centroid(List<(double X, double Y)> pts)
        => (pts.Average(p => p.X), pts.Average(p => p.Y));

    /// <summary>
    /// Holds the same SectionLine reference. Only the frame, design handle and signature are
    /// copied, so Restore writes those three values back onto the original lines.
    /// </summary>
    readonly record struct LineState(SectionLine Line, SectionFrame Frame, string DesignHandle,
                     string Signature)
    {
        public static List<LineState> Of(IEnumerable<SectionLine> lines) =>
            lines.Select(l => new LineState(l, l.Frame, l.DesignHandle, l.Signature)).ToList();

        public static void Restore(IEnumerable<LineState> states)
        {
            foreach (var (l, frame, d, s) in states)
            { l.Frame = frame; l.DesignHandle = d; l.Signature = s; }
        }
    }

    internal sealed partial record SectionGeom(double Len, double LabelW, double BandH,
        double AreaH, double Bottom, double Top, double K, double Width, double Height,
        List<string> Surfaces, List<SZ> Design, List<SectionBand.Row> Band,
        List<double> Stations, List<SectionHole> Holes, FrameSpan Span);
}
