 /*
  * Three editor commands each choose a surface, prompt for parameters and pass them to a static
  * worker that reads the TIN and writes entities through a DrawHelper under a document lock. Print
  * contours are smoothed and clipped to a corridor axis when one exists, and major lines are cut
  * into gaps that hold rotated level labels. Elevation bands split every triangle into per-band
  * polygons filled with Solids and add a legend. Point sampling walks a grid over the surface or a
  * picked boundary. Bands and points count their entities first and ask through ConfirmMany when
  * the count is above AskAbove.
  */
 using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey;
using Polyfills;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using AcPoint3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Map-production tools on a surface: print contours, elevation bands, point sampling.</summary>
public class MapToolCommands
{
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in labels and prompts on any
    /// machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ═══ 1. Print contour sheet (nhãn + lọc hành lang) ═══
    [CommandMethod("ZALDELIA_LT_DMIN")]
    public void PrintContours() => CommandGuard.Run("ZALDELIA_LT_DMIN", (doc, ed) =>
    {
        var built = SurfaceToolCommands.ChooseSurface(doc, ed, "\nĐồng mức để in cho bề mặt");
        if (built == null) return;
        var d = built.Definition;
        // The interval must be strictly positive, and it defaults to the surface definition's own
        // interval.
        var pInterval = new PromptDoubleOptions("\nKhoảng cao đều (m)") { DefaultValue = d.ContourInterval, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
        var resInterval = ed.GetDouble(pInterval);
        if (resInterval.Status != PromptStatus.OK) return;
        var pH = new PromptDoubleOptions("\nCao chữ nhãn (m bản vẽ)") { DefaultValue = d.TextHeight, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
        var resH = ed.GetDouble(pH);
        if (resH.Status != PromptStatus.OK) return;

        // Math.Max keeps a zero or negative MajorEvery in the definition from reaching the
        // builder, so at least every line counts as major.
        var (count, labels) = DrawPrintContours(doc, d, built.Tin, resInterval.Value, Math.Max(d.MajorEvery, 1), resH.Value);
        ed.WriteMessage($"\n[ZALDELIA] Đồng mức để in \"{d.Name}\": {count} đường đã làm trơn, {labels} nhãn (layer {PrintLayer(d, "CAI")} — nhãn chung layer đường cái, {PrintLayer(d, "CON")}). " +
            "Tắt layer đồng mức thường khi in.\n");
    });

    /// <summary>Layer the print contours draw onto.</summary>
    public static string PrintLayer(SurfaceDefinition d, string part) => PluginLayers.Surface(d.Name, "DM_IN_" + part);

    internal static (int Count, int Labels) DrawPrintContours(Document doc, SurfaceDefinition def, TinModel tin, double interval, int majorEvery, double h)
    {
        // The same tag goes to Clear before drawing and to the DrawHelper that draws, which keys
        // the print contours by surface name.
        string tag = "LT_DMIN|" + def.Name;
        var lines = ContourBuilder.Build(tin, interval, majorEvery);
        var axis = SurfaceStyleCommands.CorridorAxis(doc.Database, def);
        // Clipping runs only when the definition yields a corridor axis, and otherwise every built
        // contour is drawn.
        if (axis != null) lines = ContourCorridor.ClipAll(lines, axis, def.ContourCorridorWidth);
        int count = 0, labels = 0;
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag);
            using (var d = new DrawHelper(doc.Database, tag))
            {
                string major = PrintLayer(def, "CAI");
                string minor = PrintLayer(def, "CON");
                // The major layer uses colour index 30 at 0.35 mm and the minor layer uses 32 at
                // 0.13 mm, so major lines print heavier.
                d.Layer(major, 30, LineWeight.LineWeight035);
                d.Layer(minor, 32, LineWeight.LineWeight013);
                foreach (var line in lines)
                {
                    // Gaps and label positions are taken from the smoothed points, not from the
                    // raw TIN contour.
                    var pts = MapTools.Smooth(line.Points, line.Closed, 2);
                    // The format "0.##" drops trailing zeros, so 125.50 gives "125.5" and 130
                    // gives "130".
                    string text = line.Level.ToString("0.##", Inv);
                    if (!line.Major)
                    {
                        AddContour(d, pts, line.Closed, line.Level, minor);
                        count++;
                        continue;
                    }
                    // labels sit in gaps cut into the major line; closed lines are walked round once more
                    double gap = h * (0.75 * text.Length + 1.2);
                    // A new list is built so that closing the loop never touches pts, which is
                    // still drawn whole when no label fits.
                    var path = line.Closed ? new List<(double, double)>(pts) { pts[0] } : pts;
                    // The second argument is max(80·h, 50), so h = 0.5 gives 50 and h = 2 gives
                    // 160.
                    var (pieces, marks) = MapTools.LabelGaps(path, Math.Max(h * 80, 50), gap);
                    // When no mark was placed, the major line keeps its closed flag, and when
                    // marks exist the pieces are drawn as open polylines.
                    if (marks.Count == 0)
                        AddContour(d, pts, line.Closed, line.Level, major);
                    else
                        foreach (var piece in pieces) AddContour(d, piece, false, line.Level, major);
                    foreach (var m in marks)
                    {
                        // Labels are centred on each mark, rotated by its angle, and share the
                        // major layer.
                        d.AsNumber(d.Text(text, m.X, m.Y, h, major, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, m.Angle));
                        labels++;
                    }
                    count++;
                }
                d.Commit();
            }
        }
        // Count is the number of contour lines, not of polyline pieces, so a major line split by
        // several labels still adds one.
        return (count, labels);
    }

    // ═══ 3. Elevation bands ═══
    [CommandMethod("ZALDELIA_LT_TODAI")]
    public void ElevationBands() => CommandGuard.Run("ZALDELIA_LT_TODAI", (doc, ed) =>
    {
        var built = SurfaceToolCommands.ChooseSurface(doc, ed, "\nTô dải cao độ cho bề mặt");
        if (built == null) return;
        var tin = built.Tin;
        // The suggestion aims at about ten bands: a range of 237 m gives a raw 23.7, which
        // NiceStep rounds up to 25.
        double suggest = NiceStep((tin.MaxZ - tin.MinZ) / 10.0);
        var p = new PromptDoubleOptions($"\nBước dải cao độ (m) — bề mặt {tin.MinZ.ToString("0.#", Inv)} … {tin.MaxZ.ToString("0.#", Inv)} m") { DefaultValue = suggest, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
        // The keyword leaves this command and opens the slope-class flow for the same surface.
        p.Keywords.Add("Docdoc");
        var res = ed.GetDouble(p);
        if (res.Status == PromptStatus.Keyword) { SurfaceStyleCommands.SlopeClassesFlow(doc, ed, built.Definition.Name); return; }
        if (res.Status != PromptStatus.OK) return;

        var (count, bands) = DrawBands(doc, built.Definition, tin, res.Value, n => ConfirmMany(ed, n, "mảnh tô (Solid)", "tăng bước dải"));
        // A negative count means the user declined at the confirmation prompt, so nothing was
        // drawn and no message is shown.
        if (count < 0) return;
        ed.WriteMessage($"\n[ZALDELIA] Đã tô {bands} dải cao độ ({VolumeService.N(count)} mảnh tô) + chú giải trên layer {BandLayer(built.Definition)}. " +
            "Đưa layer xuống dưới (DRAWORDER) nếu che nét bản đồ.\n");
    });

    /// <summary>Band surfaces live on their own layer so they can be sent to the back with DRAWORDER.</summary>
    public static string BandLayer(SurfaceDefinition d) => PluginLayers.Surface(d.Name, "DAI_CAO");

    /// <summary>Smallest 1/2/2.5/5/10 × 10ⁿ step not below the raw value.</summary>
    internal static double NiceStep(double raw)
    {
        // A flat surface (raw of zero or less) falls back to a step of 1.
        if (raw <= 0) return 1;
        // For raw 23.7, pow is 10, so the candidates are 10, 20, 25, 50 and 100, and 25 is the
        // first not below raw.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (var m in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
            if (raw <= m * pow + 1e-9) return m * pow;
        return 10 * pow;
    }

    /// <summary>One drawing command can otherwise mint hundreds of thousands of entities silently —
    /// the DWG balloons and the command looks hung. Ask above 50 000.</summary>
    public const int AskAbove = 50_000;

    internal static bool ConfirmMany(Editor ed, long n, string what, string hint)
    {
        // Counts up to 50 000 pass without a prompt.
        if (n <= AskAbove) return true;
        var kio = new PromptKeywordOptions($"\nSẽ tạo {n:N0} {what} — nhiều, vẽ lâu và tệp DWG nặng lên ({hint} để ít hơn). Vẫn vẽ? [Co/Khong] <Khong>: ", "Co Khong") { AllowNone = true };
        kio.Keywords.Default = "Khong";
        var ko = ed.GetKeywords(kio);
        // Only an explicit "Co" returns true, so Enter (default "Khong"), cancel or Esc all
        // decline.
        bool yes = ko.Status == PromptStatus.OK && ko.StringResult == "Co";
        if (!yes) ed.WriteMessage("\n[ZALDELIA] Không vẽ.\n");
        return yes;
    }

    /// <summary>Solids that the bands would emit, computed analytically (no geometry built).</summary>
    internal static long CountBandPieces(TinModel tin, double step)
    {
        // z0 snaps MinZ down to a multiple of the step: MinZ 103.4 with step 5 gives z0 100, and
        // MaxZ 127 gives ceil(5.4) = 6 bands.
        double z0 = Math.Floor(tin.MinZ / step) * step;
        // Subtracting 1e-9 stops an exact multiple from adding an empty band, so MaxZ 130 gives 6
        // bands, not 7.
        int bands = Math.Max(1, (int)Math.Ceiling((tin.MaxZ - z0) / step - 1e-9));
        long total = 0;
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (ta, tb, tc) = tin.Triangle(t);
            var pa = tin.World(ta); var pb = tin.World(tb); var pc = tin.World(tc);
            double lo = Math.Min(pa.Z, Math.Min(pb.Z, pc.Z)), hi = Math.Max(pa.Z, Math.Max(pb.Z, pc.Z));
            // Clamping puts a vertex lying exactly on the top boundary into the last band: hi 130
            // with z0 100 and step 5 gives floor(6), which clamps to 5.
            int b0 = Polyfill.Clamp((int)Math.Floor((lo - z0) / step), 0, bands - 1);
            int b1 = Polyfill.Clamp((int)Math.Floor((hi - z0) / step), 0, bands - 1);
            // A triangle within one band becomes exactly one solid, as DrawBands draws it
            // unclipped.
            if (b0 == b1) { total++; continue; }
            for (int b = b0; b <= b1; b++)
                total += Math.Max(0, MapTools.ClipBand(pa, pb, pc, z0 + b * step, z0 + (b + 1) * step).Count - 2);
        }
        return total;
    }

    internal static (int Count, int Bands) DrawBands(Document doc, SurfaceDefinition def, TinModel tin, double step, Func<long, bool>? confirm = null)
    {
        // z0 and the band count must be computed exactly as in CountBandPieces, or the confirmed
        // count would differ from what is drawn.
        double z0 = Math.Floor(tin.MinZ / step) * step;
        int bands = Math.Max(1, (int)Math.Ceiling((tin.MaxZ - z0) / step - 1e-9));
        if (bands > 60) throw new UserException($"Bước {step:0.##} m cho {bands} dải — quá nhiều (tối đa 60), tăng bước.");
        // The prompt comes before any geometry is written, and a refusal returns -1 with the band
        // count.
        if (confirm != null && !confirm(CountBandPieces(tin, step))) return (-1, bands);
        string layer = BandLayer(def);
        int count = 0;
        string tag = "LT_TODAI|" + def.Name;
        using (doc.LockDocument())
        {
            // The earlier bands are collected now but erased only after the new set is committed,
            // so an exception while drawing leaves the previous bands in place.
            var oldBands = DrawHelper.Collect(doc.Database, t => t == tag);
            using (var d = new DrawHelper(doc.Database, tag))
            using (var scan = new ScanProgress("ZALDELIA: tô dải cao độ", tin.TriangleCount))
            {
                d.Layer(layer, 8, LineWeight.ByLineWeightDefault);
                var band = Enumerable.Range(0, bands).Select(b =>
                {
                    // Bands are spread evenly over the ramp from 0 to 1, and a single band takes
                    // the middle 0.5 so the divisor bands−1 is never zero.
                    var (r, g, bb) = ColorRamp.At(bands == 1 ? 0.5 : (double)b / (bands - 1));
                    return AcColor.FromRgb(r, g, bb);
                }).ToArray();
                for (int t = 0; t < tin.TriangleCount; t++)
                {
                    scan.Step();
                    var (ta, tb, tc) = tin.Triangle(t);
                    var pa = tin.World(ta); var pb = tin.World(tb); var pc = tin.World(tc);
                    double lo = Math.Min(pa.Z, Math.Min(pb.Z, pc.Z)), hi = Math.Max(pa.Z, Math.Max(pb.Z, pc.Z));
                    int b0 = Polyfill.Clamp((int)Math.Floor((lo - z0) / step), 0, bands - 1);
                    int b1 = Polyfill.Clamp((int)Math.Floor((hi - z0) / step), 0, bands - 1);
                    for (int b = b0; b <= b1; b++)
                    {
                        // Only triangles that cross band boundaries are clipped, and a triangle in
                        // one band is drawn from its own three vertices.
                        List<(double X, double Y)> pts = b0 != b1
                            ? MapTools.ClipBand(pa, pb, pc, z0 + b * step, z0 + (b + 1) * step)
                            : new List<(double, double)> { (pa.X, pa.Y), (pb.X, pb.Y), (pc.X, pc.Y) };
                        // Each polygon is fanned from pts[0] into three-point Solids flattened to
                        // Z = 0.
                        for (int i = 1; i + 1 < pts.Count; i++)
                        {
                            var sol = d.Add(new Solid(new AcPoint3d(pts[0].X, pts[0].Y, 0), new AcPoint3d(pts[i].X, pts[i].Y, 0), new AcPoint3d(pts[i + 1].X, pts[i + 1].Y, 0)), layer);
                            sol.Color = band[b];
                            count++;
                        }
                    }
                }

                // legend: stacked swatches + 2-decimal elevation per band, top = highest band
                double sMaj = Math.Max((tin.MaxY - tin.MinY) / 60.0, 1.0), lx = tin.MaxX + sMaj * 4, ly = tin.MaxY;
                // The legend unit sMaj is the Y extent over 60, at least 1 (a 600 m extent gives
                // 10), and the legend starts 4 units right of the surface.
                d.Text($"DẢI CAO ĐỘ \"{def.Name}\" (m)", lx, ly + sMaj * 0.8, sMaj, layer);
                for (int b = bands - 1; b >= 0; b--)
                {
                    ly -= sMaj * 1.6;
                    // The Solid corners go in Z order (bottom-left, bottom-right, top-left,
                    // top-right), which is how AutoCAD fills a four-point Solid as a rectangle.
                    d.Add(new Solid(new AcPoint3d(lx, ly, 0), new AcPoint3d(lx + sMaj * 3, ly, 0), new AcPoint3d(lx, ly + sMaj * 1.2, 0), new AcPoint3d(lx + sMaj * 3, ly + sMaj * 1.2, 0)), layer).Color = band[b];
                    // Each swatch is labelled with its range, for example "100 ÷ 105".
                    d.Text($"{(z0 + b * step).ToString("0.##", Inv)} ÷ {(z0 + (b + 1) * step).ToString("0.##", Inv)}", lx + sMaj * 3.6, ly + sMaj * 0.6, sMaj, layer, TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
                }
                d.Commit();
            }
            DrawHelper.Erase(doc.Database, oldBands);
        }
        return (count, bands);
    }

    // ═══ 4. Point sampling ═══
    [CommandMethod("ZALDELIA_LT_SINHDIEM")]
    public void GeneratePoints() => CommandGuard.Run("ZALDELIA_LT_SINHDIEM", (doc, ed) =>
    {
        var built = SurfaceToolCommands.ChooseSurface(doc, ed, "\nSinh điểm trên bề mặt");
        if (built == null) return;
        var pStep = new PromptDistanceOptions("\nKhoảng cách lưới điểm (m)") { DefaultValue = 10, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
        var resStep = ed.GetDistance(pStep);
        if (resStep.Status != PromptStatus.OK) return;
        // Pressing Enter returns a null id, which leaves poly null and samples the whole surface.
        var polyId = PickPoly(ed, "\nChọn polyline kín giới hạn vùng <Enter = cả bề mặt>: ");
        List<(double, double)>? poly = null;
        if (!polyId.IsNull)
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                poly = DrawHelper.Xy((Entity)tr.GetObject(polyId, OpenMode.ForRead), tr);
                tr.Commit();
            }
        // Each point costs two entities, so 25 001 points already reach the prompt.
        int pts = GeneratePoints(doc, built, resStep.Value, poly, k => ConfirmMany(ed, 2L * k, "đối tượng (" + VolumeService.N(k) + " điểm × POINT + chữ cao độ)", "tăng khoảng cách hoặc khoanh vùng nhỏ hơn"));
        if (pts < 0) return;
        ed.WriteMessage("\n[ZALDELIA] Đã sinh " + VolumeService.N(pts) + " điểm cách " + resStep.Value.ToString("0.##", Inv) + " m trên layer " + GenLayer + ".\n");
    });

    public const string GenLayer = "ZALDELIA-LT-DIEM_SINH";

    internal static int GeneratePoints(Document doc, BuiltSurface s, double step, IReadOnlyList<(double X, double Y)>? poly, Func<int, bool>? confirm = null)
    {
        var tin = s.Tin;
        // The grid bounds come from the boundary polygon when one is given, and otherwise from the
        // TIN extents.
        double minX = poly?.Min(p => p.X) ?? tin.MinX, maxX = poly?.Max(p => p.X) ?? tin.MaxX;
        double minY = poly?.Min(p => p.Y) ?? tin.MinY, maxY = poly?.Max(p => p.Y) ?? tin.MaxY;
        // The estimate covers the whole bounding box before polygon filtering: 1000 × 500 m at 10
        // m gives 101 × 51 = 5151.
        double est = (Math.Floor((maxX - minX) / step) + 1) * (Math.Floor((maxY - minY) / step) + 1);
        if (est > 500_000) throw new UserException($"Sẽ sinh {est:N0} điểm — quá nhiều, tăng khoảng cách hoặc khoanh vùng nhỏ hơn.");
        var found = new List<(double X, double Y, double Z)>();
        // Grid lines sit on multiples of the step (minX 103 with step 10 starts at 110), and the
        // 1e-9 tolerance keeps a last line that falls exactly on the maximum.
        for (double x = Math.Ceiling(minX / step) * step; x <= maxX + 1e-9; x += step)
            for (double y = Math.Ceiling(minY / step) * step; y <= maxY + 1e-9; y += step)
            {
                if (poly != null && !TinBuilder.PointInPolygon(x, y, poly)) continue;
                // Grid nodes outside the triangulation, where TryGetZ fails, are dropped.
                if (tin.TryGetZ(x, y, out double z)) found.Add((x, y, z));
            }
        // Each point is a DBPoint + a number → 2·N entities; confirm before that.
        if (confirm != null && !confirm(found.Count)) return -1;

        // The label height is at least 0.5 even if the definition holds a smaller text height.
        double th = Math.Max(s.Definition.TextHeight, 0.5);
        using (doc.LockDocument())
        using (var d = new DrawHelper(doc.Database, "LT_SINHDIEM"))
        using (var scan = new ScanProgress("ZALDELIA: sinh điểm trên bề mặt", found.Count))
        {
            d.Layer(GenLayer, 4, LineWeight.ByLineWeightDefault);
            foreach (var (x, y, z) in found)
            {
                scan.Step();
                d.Add(new DBPoint(new Point3d(x, y, z)), GenLayer);
                // The label sits up and right of the point by 0.3 of the text height and shows two
                // decimals.
                d.AsNumber(d.Text(z.ToString("0.00", Inv), x + th * 0.3, y + th * 0.3, th, GenLayer));
            }
            d.Commit();
        }
        return found.Count;
    }

    internal static ObjectId PickPoly(Editor ed, string msg) => MapEditCommands.PickPoly(ed, msg);

    internal static void AddContour(DrawHelper d, List<(double, double)> pts, bool closed, double z, string layer)
    {
        // Pieces of fewer than two points, which a gap can leave, are skipped rather than drawn as
        // polylines.
        if (pts.Count < 2) return;
        // The polyline's elevation is set to the contour level, so the flat contour sits at its
        // true height.
        d.Poly(pts, layer, closed).Elevation = z;
    }
}
