/*
 * Computes haul distances for the material cut between a current and a planned surface, then
 * labels and tabulates the results. LoadLast and SaveLast keep one request in the drawing, and the
 * grade factor table lives in user settings. Compute works on a copy of the request and builds the
 * cut blocks from a grid volume pass between the two TINs. It reads the road curves from one
 * layer, gives them elevations when needed, builds a network and hands blocks, dumps and factors
 * to HaulCalculator. The HaulReport it returns is the only input that Draw and SummaryRows need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Block volumetric computation + haul distance (cung độ) — orchestration on top of the
/// pure logic in Logic/.</summary>
public static class HaulService
{
    public const string Dict = "ZALDELIA_LOTHIEN_CUNGDO";

    /// <summary>
    /// Returns the first request stored under Dict. With none stored, it starts from the saved
    /// factor table and takes the surfaces and boundary from the last volume request, so a first
    /// haul run reuses the volume selection.
    /// </summary>
    public static HaulRequest LoadLast(Database db)
    {
        var r = DwgJsonStore.List<HaulRequest>(db, Dict).FirstOrDefault();
        if (r != null) return r;
        r = new HaulRequest { Factors = LoadFactors() };
        var v = VolumeService.LoadLast(db);
        r.Before = v.Before; r.After = v.After; r.BoundaryHandle = v.BoundaryHandle;
        return r;
    }

    /// <summary>
    /// Always saves under the key "last", so the single stored entry is the one LoadLast picks up
    /// with FirstOrDefault.
    /// </summary>
    public static void SaveLast(Database db, HaulRequest r) => DwgJsonStore.Save(db, Dict, "last", r);

    /// <summary>The grade factor table (machine/rock/grade). Persisted in the user's settings.</summary>
    public static List<GradeFactor> LoadFactors()
        => SettingsStore.Load<FactorFile>("cungdo-heso").Factors;

    /// <summary>
    /// Replaces the whole stored table with the given list.
    /// </summary>
    public static void SaveFactors(List<GradeFactor> f) =>
        SettingsStore.Save("cungdo-heso", new FactorFile { Factors = f });

    public sealed class FactorFile
    {
        /// <summary>
        /// A fresh FactorFile carries the example table, so there are factors before the user saves
        /// any.
        /// </summary>
        public List<GradeFactor> Factors { get; set; } = GradeFactor.Examples();
    }

    public static HaulReport Compute(Document doc, HaulRequest req)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Works on a copy, and only this copy is saved, after every check has passed. A run that
        // throws leaves both the caller's object and the stored request untouched.
        req = req.Clone();
        if (req.Dumps.Count == 0) throw new UserException("Chưa có điểm đổ — bấm \"Chọn điểm đổ...\" để thêm (bãi thải, kho than...).");
        if (req.BlockSize < 5) throw new UserException("Cạnh khối tối thiểu 5 m.");
        // Keyed by surface name; ToDictionary throws if two stored surfaces share a name.
        var defs = SurfaceStore.List(doc.Database).ToDictionary(d => d.Name);

        // Surfaces are resolved only when asked for, and an unknown name becomes a UserException
        // that the user can see.
        TinModel Get(string name) =>
            defs.TryGetValue(name, out var d) ? SurfaceService.GetOrBuild(doc, d).Tin
                                              : throw new UserException($"Không có bề mặt \"{name}\".");
        if (req.Before.Length == 0 || req.After.Length == 0 || req.Before == req.After)
            throw new UserException("Chọn 2 bề mặt khác nhau: trước (hiện trạng) và sau (kế hoạch).");
        // Materials and their rules come from the last volume request, not from the haul request,
        // and they share the same surface lookup.
        var v = VolumeService.LoadLast(doc.Database);
        var mats = v.Materials;
        var opt = new VolumeOptions { LevelStep = 0 };
        VolumeService.ApplyMaterialRules(opt, v, doc.Database, Get);
        if (req.BoundaryHandle.Length > 0)
            opt.Boundary = DrawHelper.XyByHandle(doc.Database, req.BoundaryHandle)
                           ?? throw new UserException("Polyline ranh giới không còn — chọn lại.");

        var a = Get(req.Before);
        var b = Get(req.After);
        // The grid origin is the lower-left corner of the overlap of both TINs. For example,
        // a.MinX = 100 and b.MinX = 120 give ox = 120.
        double ox = Math.Max(a.MinX, b.MinX), oy = Math.Max(a.MinY, b.MinY);
        var acc = new BlockAccumulator(ox, oy, req.BlockSize, mats.Count);
        // Must be wired before GridVolume.Compute, because every cut piece reaches the accumulator
        // only through this callback.
        opt.OnCut = acc.Add;
        GridVolume.Compute(a, b, opt);

        var lines = RoadLines(doc.Database, req.RoadLayer, out int skipped);
        if (lines.Count == 0)
            throw new UserException(
                $"Layer \"{req.RoadLayer}\" không có polyline / line / cung tuyến đường nào" +
                (skipped > 0 ? $" ({skipped} đối tượng không đọc được thành tuyến)." : "."));

        // Có cao độ trên tuyến: dùng thẳng. Tuyến 2D (CAD AutoCAD không có bề mặt đường):
        // với phép so sánh cung độ thì có mặt đường = cùng cao độ bề mặt trước -> rải lên đó.
        var drapeSurface = req.DrapeSurface;
        var note = "";
        // Only when the user named no drape surface and every line is flat does the before surface
        // stand in. The note records this for the report.
        if (drapeSurface.Length == 0 && HaulCalculator.IsFlat(lines))
        {
            drapeSurface = req.Before;
            note = $"tuyến 2D — cao độ lấy theo bề mặt {req.Before}";
        }
        if (drapeSurface.Length > 0)
        {
            var tin = Get(drapeSurface);
            lines = lines.Select(l => (IReadOnlyList<P3>)Drape(l, tin)).ToList();
        }
        var net = RoadNetwork.Build(lines, req.Tolerance);

        // Maps each material index to its dump, or -1 where the list is shorter. With 3 materials
        // and DumpOfMaterial [0, 1], the result is [0, 1, -1].
        var cutMats = Enumerable.Range(0, mats.Count).Select(m => m < req.DumpOfMaterial.Count ? req.DumpOfMaterial[m] : -1).ToList();
        var summary = HaulCalculator.Compute(net, req.Dumps, acc.Blocks.Values, cutMats, req.Factors, req.SlopeLength, out var legs);
        SaveLast(doc.Database, req);

        // The summary used every block, but the report keeps only blocks with positive volume.
        return new HaulReport(req, mats, summary, acc.Blocks.Values.Where(x => x.Volume > 0).ToList(), legs,
                              net, lines.Count, sw.Elapsed.TotalSeconds, Path.GetFileName(doc.Name), note) { Skipped = skipped };
    }

    // Polyline + old-style morph Polyline2d + native Polyline3d + LINE, Arc là cung tuyến
    // (bán kính nhỏ nghĩa là cung quay nhanh — vẫn là tuyến chạy xe); các loại khác bỏ qua.
    private static List<IReadOnlyList<P3>> RoadLines(Database db, string layer, out int skipped)
    {
        // Only counts curves that failed or gave fewer than 2 points. Objects that are not curves,
        // or that sit on other layers, are passed over without counting.
        skipped = 0;
        var lines = new List<IReadOnlyList<P3>>();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        using var scan = new ScanProgress("ZALDELIA: đọc tuyến đường", db.ApproxNumObjects);
        foreach (ObjectId id in space)
        {
            scan.Step();
            // The layer name is compared without regard to case.
            if (tr.GetObject(id, OpenMode.ForRead) is not Curve c ||
                !c.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
            List<P3> pts;
            try { pts = RoadPoints(c, tr); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { Log.Info($"Cung độ: bỏ đối tượng {c.GetType().Name} trên layer tuyến đường — {ex.Message}"); pts = null; }
            if (pts == null || pts.Count < 2) { skipped++; continue; }
            lines.Add(pts);
        }
        // The transaction only reads, and committing it simply ends it.
        tr.Commit();
        return lines;
    }

    private static List<P3> RoadPoints(Curve c, Transaction tr)
    {
        // A closed shape gets its first point appended, so the segment back to the start becomes
        // part of the road.
        static List<P3> Close(List<P3> pts, bool closed)
        { if (closed && pts.Count >= 2) pts.Add(pts[0]); return pts; }  // vòng khép lại cho đủ kênh

        // Polyline + old-style morph (Polyline2d): giữ bulge/cao độ, cung 3 điểm cũng vào.
        if (c is Polyline lw)
        {
            if (lw.NumberOfVertices < 2) return null;
            // A lightweight polyline has one elevation, so vertex 0's Z is used for every point,
            // including those PolyXy yields for bulges.
            double z = lw.GetPoint3dAt(0).Z;
            return Close(DrawHelper.PolyXy(lw).Select(p => new P3(p.Item1, p.Item2, z)).ToList(), lw.Closed);
        }
        if (c is Polyline2d p2d)
        {
            // Elevation comes from the first vertex that is not a spline control vertex. Without
            // such a vertex the curve is dropped.
            var pv = p2d.Cast<ObjectId>().Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                        .FirstOrDefault(v => v.VertexType != Vertex2dType.SplineControlVertex);
            var xy = pv != null ? DrawHelper.Xy(p2d, tr) : null;
            if (xy == null || xy.Count < 2) return null;
            double z = p2d.VertexPosition(pv).Z;
            return Close(xy.Select(p => new P3(p.Item1, p.Item2, z)).ToList(), p2d.Closed);
        }
        // Polyline3d (autocad native): cao độ tại đỉnh -> dùng thẳng, không cần bề mặt để rải.
        if (c is Polyline3d p3d)
        {
            // Control vertices are dropped, and every fit vertex keeps its own Z.
            var pts = p3d.Cast<ObjectId>().Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                         .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                         .Select(v => new P3(v.Position.X, v.Position.Y, v.Position.Z)).ToList();
            return Close(pts, p3d.Closed);
        }
        if (c is Line ln) return new List<P3>
            { new(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z), new(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z) };
        if (c is Arc || c is Spline || c is Ellipse || c is Circle)
        {
            // Cung tròn / elip / đường cong tham số: đo chiều dài và lấy mẫu đều ~2 m một đoạn.
            double len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
            // The negated comparison also rejects a NaN length.
            if (!(len > 1e-6) || double.IsInfinity(len)) return null;
            // Aims for about 2 m per segment, bounded to 4..5000 segments. A 7 m arc gives
            // ceil(3.5) = 4 segments, 100 m gives 50, and 20 000 m is capped at 5000 segments of 4
            // m.
            int n = (int)Math.Ceiling(len / 2).Clamp(4, 5000);
            double s0 = c.GetDistanceAtParameter(c.StartParam);
            var res = new List<P3>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                // The last sample is taken as EndPoint exactly, so rounding in the distance sum
                // cannot leave it short.
                var p = i == n ? c.EndPoint : c.GetPointAtDist(s0 + len * i / n);
                res.Add(new P3(p.X, p.Y, p.Z));
            }
            return res;
        }
        return null;
    }

    /// <summary>Rải polyline lên bề mặt: Z ở tất cả đỉnh, chèn thêm điểm giữa mỗi ~10 m
    /// vì đỉnh thưa sẽ nói dối về độ dốc trong đoạn thẳng (đoạn thẳng nối đỉnh ở CAD).</summary>
    private static List<P3> Drape(IReadOnlyList<P3> pts, TinModel tin)
    {
        // Points that lie outside the TIN keep the Z they already had.
        P3 H(P3 p) => tin.TryGetZ(p.X, p.Y, out var z) ? p with { Z = z } : p;
        var res = new List<P3>();
        for (int i = 0; i < pts.Count; i++)
        {
            if (i > 0)
            {
                var a = pts[i - 1];
                var b = pts[i];
                // Adds subN - 1 interior points per segment, so segments shorter than 20 m get
                // none. A 35 m segment gives subN = 3, with points at t = 1/3 and 2/3 about 11.7 m
                // apart.
                int subN = (int)Math.Floor(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) / 10);
                for (int k = 1; k < subN; k++)
                {
                    double t = (double)k / subN;
                    res.Add(H(new P3(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z))));
                }
            }
            res.Add(H(pts[i]));
        }
        return res;
    }

    // ==================================================================== drawing === //

    public const string ResultLayer = "ZALDELIA-VC-CUNG_DO";
    private const string Tag = "VC_CUNGDO";

    /// <summary>
    /// Block size / 10 kept within 0.5..3. 20 m gives 2, 50 m gives 3, and the 5 m minimum gives
    /// 0.5.
    /// </summary>
    public static double LabelHeight(double blockSize) => (blockSize / 10).Clamp(0.5, 3);

    /// <summary>
    /// Removes the earlier output under Tag first, so redrawing replaces it. Returns the number of
    /// block labels drawn, not counting the dump markers.
    /// </summary>
    public static int Draw(Document doc, HaulReport rep, double textHeight)
    {
        using var _ = doc.LockDocument();
        DrawHelper.Clear(doc.Database, Tag);
        using var d = new DrawHelper(doc.Database, Tag);
        int n = 0;
        foreach (var b in rep.Blocks.Where(b => b.Dump >= 0))  // Dump = -1: không tới nổi điểm đổ nào
        {
            d.Text($"{b.Equivalent:0}", b.X, b.Y, textHeight, ResultLayer,
                   TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 0, (short)(b.Dump % 5 + 2));
            n++;
        }
        foreach (var dp in rep.Request.Dumps)
        {
            d.Add(new Circle(new Point3d(dp.X, dp.Y, 0), Vector3d.ZAxis, textHeight * 2), ResultLayer, (short)1);
            d.Text(dp.Name, dp.X + textHeight * 2.5, dp.Y, textHeight * 1.5, ResultLayer,
                   TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, (short)1);
        }
        d.Commit();
        return n;
    }

    // ==================================================================== table   === //

    public static string[] SummaryHeader => new[]
    { "Điểm đổ", "Khối lượng (m³)", "Số khối", "Cung độ TB thực tế (m)", "Cung độ TB quy đổi (m)" };

    /// <summary>
    /// One row per dump, then a total row. Its volume and block count are plain sums, while its two
    /// averages come from HaulCalculator.Overall.
    /// </summary>
    public static List<string[]> SummaryRows(HaulReport rep)
    {
        var rows = rep.Summary.Select(s => new[] { s.Dump, VolumeService.N(s.Volume), s.Blocks.ToString(),
                                                   VolumeService.N(s.AvgActual), VolumeService.N(s.AvgEquivalent) }).ToList();
        var (act, eq) = HaulCalculator.Overall(rep.Summary);
        rows.Add(new[] { "Bình quân chung", VolumeService.N(rep.Summary.Sum(s => s.Volume)),
                         rep.Summary.Sum(s => s.Blocks).ToString(), VolumeService.N(act), VolumeService.N(eq) });
        return rows;
    }
}

/// <summary>
/// Remembers the last text entered, starting as an empty string.
/// </summary>
public sealed class LevelContourSettings
{
    public string LastInput { get; set; } = "";
}
