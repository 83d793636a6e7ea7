/*
 * Produces plan-view geology drawings: contour lines of seam roof and floor surfaces with a
 * spreadsheet summary, fault symbols, faults traced on cross-sections, and seam boundaries carried
 * from cross-sections onto the plan. SeamTin and SeamTinEx supply the surface, using a stored
 * surface first and otherwise building a temporary TIN from borehole points. Collect resolves each
 * section's plan line with PlanLine and calls Scan, which reads model space once and hands every
 * hatch, point and curve to each matching section frame. Collect then turns section positions into
 * plan coordinates, and DrawToPlan draws the results. Each drawing method locks the document and
 * groups its entities under a tag string.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using ClosedXML.Excel;
using ACTrx = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Exception = Autodesk.AutoCAD.Runtime.Exception;


namespace DraneVik.Plugin.Features.Geology.Mapping;

/// <summary>DL2: bình đồ mức + chuyển mặt cắt lên bình đồ + đứt gãy. Bề mặt vách/trụ = bề mặt đã dựng;
/// chưa có thì dựng TIN tạm qua lỗ khoan.</summary>
public static class MappingService
{
    /// <summary>
    /// All numbers are formatted with the invariant culture, so the decimal separator does not
    /// depend on the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- khóa canh (tag), layer, thông số ------------------------------------------------------------------
    public const string LevelTag = "DCBDM|";                     // DCBDM|<vỉa>|<side>
    /// <summary>
    /// Plan symbols continue with "BD|" and the fault name. Section faults continue with "MC|", the
    /// set, the line and a running number.
    /// </summary>
    public const string FaultTag = "DCDG|";                      // BD|<tên>   MC|<bộ>|<tuyến>|<số>
    /// <summary>
    /// The projection mode comes next, then the level (only in Level mode), then the section set.
    /// </summary>
    public const string PlanTag = "DCRB|";                      // DCRB|<mode>[|<mức>]|<bộ>
    public const string LevelLayer = "DC-BINH_DO_MUC";
    public const string LevelTextLayer = "DC-BINH_DO_MUC_CHU";
    public const string FaultLayer = "DC-DUT_GAY";
    public const string SectionFaultLayer = "DC-MC_DUT_GAY";
    public const string ToPlanLayer = "DC-RA_BINH_DO";

    /// <summary>
    /// Returns the first stored entry under this key, or a default style when none is stored. It is
    /// paired with SaveLevelStyle, which writes under the same key.
    /// </summary>
    public static LevelPlanStyle LoadLevelStyle(Database db) =>
        DwgJsonStore.List<LevelPlanStyle>(db, "ZALDELIA_DIACHAT_BDMUC").FirstOrDefault() ?? new LevelPlanStyle();

    public static void SaveLevelStyle(Database db, LevelPlanStyle s)
        => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_BDMUC", "last", s);

    public static ToPlanStyle LoadPlanStyle(Database db) =>
        DwgJsonStore.List<ToPlanStyle>(db, "ZALDELIA_DIACHAT_RABD").FirstOrDefault() ?? new ToPlanStyle();

    public static void SavePlanStyle(Database db, ToPlanStyle s)
        => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_RABD", "last", s);

    /// <summary>
    /// Always shows a sign on positive values and at most two decimals, e.g. 150 → "+150", 12.5 →
    /// "+12.5", -3 → "-3", 0 → "0".
    /// </summary>
    public static string Lv(double z) => z.ToString("+0.##;-0.##;0", Inv);

    /// <summary>TIN của vách/trụ vỉa để bình đồ: ưu tiên bề mặt đã dựng (tên theo SeamSurface.SurfaceName);
    /// chưa có thì dựng TIN tạm qua lỗ khoan. Trả (TIN, ghi chú).</summary>
    public static (TinModel Tin, string note) SeamTin(Document doc, GeoProject p, RockTable rocks, string seam, SeamSide side)
    {
        // Same lookup as SeamTinEx; the borehole count is discarded.
        var (t, note, _) = SeamTinEx(doc, p, rocks, seam, side);
        return (t, note);
    }

    /// <summary>Như <see cref="SeamTin"/> + số lỗ khoan của vỉa đi vào bề mặt (0 = dữ liệu lấy từ bề mặt CAD —
    /// không thể hiệu chỉnh độ dốc/lỗ khoan: dùng cho Báo cáo hiệu chỉnh).</summary>
    public static (TinModel Tin, string note, int Holes) SeamTinEx(Document doc, GeoProject p, RockTable rocks,
        string seam, SeamSide side)
    {
        // The stored surface is matched case-insensitively on the name that SeamSurface builds for
        // this seam and side.
        var sname = SeamSurface.SurfaceName(seam, side);
        var sd = SurfaceStore.List(doc.Database).FirstOrDefault(d => string.Equals(d.Name, sname, StringComparison.OrdinalIgnoreCase));
        // A stored surface returns a hole count of 0. AutoCAD runtime, InvalidOperation and
        // Argument exceptions are only logged and fall through to the borehole path; any other
        // exception propagates.
        if (sd != null)
            try { return (SurfaceService.GetOrBuild(doc, sd).Tin, $"bề mặt {sname}", 0); }
            catch (System.Exception e) when (e is Exception || e is InvalidOperationException || e is ArgumentException)
            { Log.Info($"Bình đồ mức: không dựng được bề mặt {sname}: {e.Message}"); }

        // When the borehole points fail the check, the result has no TIN and the note joins all
        // the error messages.
        var chk = SeamSurface.Check(SeamSurface.HolePoints(p, rocks, seam, side), seam, side);
        if (!chk.Ok) return (null, string.Join(" ", chk.Errors), 0);
        // Project faults are passed to the TIN builder as break lines.
        var faultRanges = ReserveCommands.ProjectFaults(p);  // ngắt dải nội suy qua đứt gãy
        try
        {
            // A nonzero cut count adds the number of project faults to the note. That is the total
            // fault count, not the number that actually cut the TIN.
            var (t, cut, _) = SeamSurface.BuildTin(chk.Points, faults: faultRanges);
            var g = $"TIN tạm qua {chk.Holes} lỗ khoan" +
                    (cut > 0 ? $", ngắt {faultRanges.Count} đứt gãy dự án" : "") +
                    $" (chưa có bề mặt {sname} — ZALDELIA_DC_BEMATVIA)";
            // Here the hole count is the number of boreholes that passed the check. An
            // InvalidOperationException from the builder becomes a null TIN with the message as
            // the note.
            return (t, g, chk.Holes);
        }
        catch (InvalidOperationException e) { return (null, e.Message, 0); }
    }

    // ---- dựng bình đồ mức ----------------------------------------------------------------------------------
    /// <summary>Dựng đường mức lên cả hai lớp (mỗi vỉa có lớp khóa riêng — vẽ lại sẽ thay đúng vỉa đó).</summary>
    public static (int Contours, int Labels) DrawLevels(Document doc, string seam,
        IReadOnlyList<LevelLine> lines, LevelPlanStyle s)
    {
        // Counts cover both sides together. Each side is drawn and committed through its own
        // DrawHelper.
        int nLines = 0, nLabels = 0;
        double th = s.TextHeight;
        using var _ = doc.LockDocument();
        foreach (var side in new[] { SeamSide.Roof, SeamSide.Floor })
        {
            var tag = $"{LevelTag}{seam}|{side}";
            // A side not listed in the style is skipped before Clear, so any earlier drawing of
            // that side stays as it was.
            if (!s.SideList().Contains(side)) continue;
            // Clearing the tag first means a repeated run replaces this seam and side instead of
            // stacking copies.
            DrawHelper.Clear(doc.Database, tag);
            using var dh = new DrawHelper(doc.Database, tag);
            dh.Layer(LevelLayer, 1, LineWeight.LineWeight025);
            dh.Layer(LevelTextLayer, 7, LineWeight.ByLineWeightDefault);
            // Colour indices: roof 3, floor 1. The label uses the same colour as its line.
            short col = side == SeamSide.Roof ? (short)3 : (short)1;    // vách xanh lá, trụ đỏ
            foreach (var ln in lines.Where(x => x.Side == side))
            {
                var pl = dh.Poly(ln.Points, LevelLayer, ln.Closed, col);
                // Setting Elevation puts the contour polyline at its real z level.
                pl.Elevation = ln.Level;
                nLines++;
                // Labels need at least two points, since Middle measures along segments.
                if (s.Labels && ln.Points.Count >= 2)
                {
                    var mid = Middle(ln.Points);
                    var ang = mid.Angle;
                    // Flips the angle by π when the tangent points leftward, so text is never
                    // upside down; e.g. a tangent of 170° is drawn at 350°.
                    if (ang > Math.PI / 2 || ang < -Math.PI / 2) ang += Math.PI;
                    // The label sits centred at the midpoint, with its bottom 0.3 text heights
                    // above the line.
                    dh.Text($"{seam} {SeamSurface.SideName(side)} {Lv(ln.Level)}",
                        mid.X, mid.Y + th * 0.3, th, LevelTextLayer, TextHorizontalMode.TextCenter,
                        TextVerticalMode.TextBottom, ang, col);
                    nLabels++;
                }
            }
            dh.Commit();
        }
        return (nLines, nLabels);
    }

    /// <summary>Điểm giữa trên chiều dài đường và góc tiếp tuyến tại đó (đo bằng tỷ lệ đồ họa).</summary>
    public static (double X, double Y, double Angle) Middle(IReadOnlyList<(double X, double Y)> pts)
    {
        // Walks the segments, adding up length until the running total reaches half the total
        // length, then interpolates inside that segment. Example: (0,0),(10,0),(10,10) has length
        // 20 and half 10; the first segment reaches 10 with f = 1, giving (10,0) at angle 0.
        double half = LevelPlan.Length(pts, false) / 2, acc = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            double dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y, seg = Math.Sqrt(dx * dx + dy * dy);
            // The seg > 0 check skips zero-length segments, so the fraction never divides by zero.
            if (acc + seg >= half && seg > 0)
            {
                double f = (half - acc) / seg;
                return (pts[i - 1].X + f * dx, pts[i - 1].Y + f * dy, Math.Atan2(dy, dx));
            }
            acc += seg;
        }
        // Reached when no segment gets to half, e.g. a single point or all points coincident. The
        // result is then the first point with angle 0.
        return (pts[0].X, pts[0].Y, 0);
    }

    // ---- tổng hợp Excel ----
    public static string[] LevelHeader => new[] { "Mức (m)", "Vách: chiều dài (m)", "Vách: số đoạn", "Trụ: chiều dài (m)", "Trụ: số đoạn" };

    /// <summary>
    /// Builds one text row per summary in LevelHeader's column order. A side with no parts gets
    /// blank length and count cells instead of zeros.
    /// </summary>
    public static List<string[]> LevelRows(IReadOnlyList<LevelSummary> sum) => sum.Select(r => new[]
    {
        Lv(r.Level),
        r.RoofParts > 0 ? VolumeService.F(r.RoofLength) : "", r.RoofParts > 0 ? r.RoofParts.ToString(Inv) : "",
        r.FloorParts > 0 ? VolumeService.F(r.FloorLength) : "", r.FloorParts > 0 ? r.FloorParts.ToString(Inv) : "",
    }).ToList();

    /// <summary>
    /// Layout: title in row 1, source description in row 2, headers in row 4, data from row 5.
    /// </summary>
    public static void WriteLevelExcel(string path, string seam, IReadOnlyList<LevelSummary> sum, string source)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Bình đồ mức");
        ws.Cell(1, 1).Value = $"BÌNH ĐỒ MỨC CAO VỈA {seam}";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Value = $"Đường vỉa trên mức = giao bề mặt vách / trụ vỉa với mặt phẳng nằm ngang z = mức; nguồn: {source}. "
            + "Bề mặt nội suy tuyến tính (TIN) qua lỗ khoan.";
        var h = LevelHeader;
        for (int i = 0; i < h.Length; i++) ws.Cell(4, i + 1).Value = h[i];
        ws.Row(4).Style.Font.Bold = true;
        int r = 5;
        foreach (var x in sum)
        {
            // Writes numbers rather than LevelRows' formatted text, so the spreadsheet can compute
            // with them. Lengths are rounded to 2 decimals.
            ws.Cell(r, 1).Value = x.Level;
            if (x.RoofParts > 0) { ws.Cell(r, 2).Value = Math.Round(x.RoofLength, 2); ws.Cell(r, 3).Value = x.RoofParts; }
            if (x.FloorParts > 0) { ws.Cell(r, 4).Value = Math.Round(x.FloorLength, 2); ws.Cell(r, 5).Value = x.FloorParts; }
            r++;
        }
        ws.Columns().AdjustToContents();
        // Save turns file-access errors into a readable message for the user.
        Save(wb, path);
    }

    // ---- đứt gãy dự án trên bình đồ: biểu tượng -----
    public static int DrawFaultSymbols(Document doc, IReadOnlyList<GeoFault> faults, double h)
    {
        // Returns the number of faults that had at least two points. This count includes faults
        // whose outline was not redrawn.
        int n = 0;
        using var _ = doc.LockDocument();
        // Clears every plan fault symbol, not only those of the listed faults. A fault missing
        // from the list therefore loses its old symbol.
        DrawHelper.Clear(doc.Database, t => t.StartsWith($"{FaultTag}BD|", StringComparison.Ordinal));
        foreach (var f in faults)
        {
            var line = f.Points;
            // Faults with fewer than two points get no symbol and are not counted.
            if (line.Count < 2) continue;
            using var dh = new DrawHelper(doc.Database, $"{FaultTag}BD|{f.Name}");
            dh.Layer(FaultLayer, 1, LineWeight.ByLineWeightDefault);
            if (DrawHelper.XyByHandle(doc.Database, f.Handle) == null)        // đường gốc còn trong bản vẽ thì không vẽ lại
                dh.Poly(line, FaultLayer).Elevation = f.ZRef;
            // The symbol is anchored at the midpoint along the fault line's length.
            var mid = Middle(line);
            // mũi tên theo hướng cắm + nhãn
            var (ax, ay) = FaultGeometry.Dir(f.DipAzimuth);
            // The arrow shaft runs 2h from the midpoint in the dip direction given by
            // FaultGeometry.Dir.
            double len = h * 2;
            dh.Add(new Line(new Point3d(mid.X, mid.Y, 0), new Point3d(mid.X + ax * len, mid.Y + ay * len, 0)), FaultLayer);
            double tx = mid.X + ax * len, ty = mid.Y + ay * len;
            // (px, py) is the dip direction turned 90° and scaled to 0.35h. Each barb runs from
            // the tip 0.6h back along the shaft and 0.35h to one side.
            double px = -ay * h * 0.35, py = ax * h * 0.35;                    // cánh mũi tên
            dh.Add(new Line(new Point3d(tx, ty, 0), new Point3d(tx - ax * h * 0.6 + px, ty - ay * h * 0.6 + py, 0)), FaultLayer);
            dh.Add(new Line(new Point3d(tx, ty, 0), new Point3d(tx - ax * h * 0.6 - px, ty - ay * h * 0.6 - py, 0)), FaultLayer);
            double ang = mid.Angle;
            if (ang > Math.PI / 2 || ang < -Math.PI / 2) ang += Math.PI;
            // The label sits 0.8h behind the midpoint, on the side opposite the arrow. It is
            // rotated along the fault with the same upright flip as the contour labels.
            dh.Text(f.Label, mid.X - ax * h * 0.8, mid.Y - ay * h * 0.8, h, FaultLayer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, ang);
            dh.Commit();
            n++;
        }
        return n;
    }

    // ---- đứt gãy đo trên mặt cắt: hai điểm → polyline 3D có elevation ---
    public static void DrawSectionFault(Document doc, GeoSectionFrame f, List<(double X, double Y)> pts, string name, double h)
    {
        using var _ = doc.LockDocument();
        // Nothing is cleared here. The new tag takes the first unused number from one past the
        // count of entities already tagged on this set and line (a fault's line and its label each
        // count), skipping numbers still held after an earlier fault was erased.
        var held = new HashSet<string>();
        int existing = DrawHelper.Collect(doc.Database, t =>
        {
            if (!t.StartsWith($"{FaultTag}MC|{f.Set}|{f.Line}|", StringComparison.Ordinal)) return false;
            held.Add(t);
            return true;
        }).Count;
        int num = existing + 1;
        while (held.Contains($"{FaultTag}MC|{f.Set}|{f.Line}|{num}"))
            num++;
        using var dh = new DrawHelper(doc.Database, $"{FaultTag}MC|{f.Set}|{f.Line}|{num}");
        dh.Layer(SectionFaultLayer, 1, LineWeight.LineWeight035);
        // Points are drawn as given, in section drawing coordinates.
        dh.Poly(pts, SectionFaultLayer);
        // A blank or whitespace-only name draws no label.
        if (name.Trim().Length > 0)
        {
            // The label is centred over the highest point (largest Y): 0.4h above it, with text
            // height 0.8h.
            var top = pts.OrderByDescending(p => p.Y).First();
            dh.Text(name.Trim(), top.X, top.Y + h * 0.4, h * 0.8, SectionFaultLayer, TextHorizontalMode.TextCenter,
                TextVerticalMode.TextBase);
        }
        dh.Commit();
    }

    // ---- đường mặt cắt trên bình đồ (toạ độ thật) ----
    public static List<(double X, double Y)> PlanLine(Database db, GeoSectionFrame f,
        IReadOnlyList<SectionSet> sets = null)
    {
        // An external frame carries its own plan line. Fewer than two points counts as unknown and
        // returns null.
        if (f.External)
            return f.PlanLine.Count < 2 ? null : f.PlanXy();
        // Section sets are loaded only when the caller passes none; Collect passes them so they
        // are not reloaded for every frame.
        sets ??= SectionService.List(db);
        // The set name and line name must match exactly (ordinal, case-sensitive). A missing line
        // or one with fewer than two points gives null.
        var line = sets.FirstOrDefault(s => s.Name == f.Set)?.Lines.FirstOrDefault(l => l.Name == f.Line);
        return line == null || line.Points.Count < 2 ? null : line.Xy();
    }

    /// <summary>Đường ranh giới các vỉa trên mặt cắt (toạ độ s, z), chỉ phần điểm nằm trong khung.</summary>
    public static List<(string Name, List<(double X, double Y)> Pts)> Boundaries(Database db, GeoSectionFrame f, ToPlanStyle s)
        => Scan(db, new[] { f }, s, ground: false)[0].Bounds;

    /// <summary>
    /// Same single-frame scan as Boundaries, but returns the ground lines found on the style's
    /// ground layers.
    /// </summary>
    public static List<List<(double X, double Y)>> Ground(Database db, GeoSectionFrame f, ToPlanStyle s)
        => Scan(db, new[] { f }, s, ground: true)[0].Ground;

    /// <summary>Quét MỘT lần toàn bản vẽ, đưa mỗi đối tượng cho mọi mặt cắt có layer/khoanh trùng.</summary>
    private static List<FrameScan> Scan(Database db, IReadOnlyList<GeoSectionFrame> frames, ToPlanStyle s, bool ground)
    {
        // Layer lists are semicolon-separated; entries are trimmed and empty ones dropped.
        var baseLayers = s.Layers.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        var groundL = new HashSet<string>(s.GroundLayers.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // mặt cắt từ DWG ngoài: thêm các layer ranh giới đã khai báo
        var external = frames.Any(f => f.External) ? ExistingSectionService.LoadBoundaryLayers(db) : new List<string>();
        // Each frame gets its own case-insensitive layer set. External frames also get the
        // boundary layers declared for existing sections.
        var scans = frames.Select(f => new FrameScan(f,
            new HashSet<string>(f.External ? baseLayers.Concat(external) : baseLayers, StringComparer.OrdinalIgnoreCase))).ToList();
        // With no frames, the method returns before opening a transaction or showing progress.
        if (scans.Count == 0) return scans;
        using var prog = new Core.ScanProgress("ZALDELIA: đọc đường ranh giới trên mặt cắt", db.ApproxNumObjects);
        // A read-only open-close transaction covers the whole model-space pass and is committed at
        // the end.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            prog.Step();
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            // The tag is read once per entity and used for both the hatch prefix test and the seam
            // prefix test.
            string tag = DrawHelper.TagOf(e);

            // Hatches are matched only by tag prefix, never by layer or frame window. With Regions
            // off they are ignored.
            if (e is Hatch h)                                            // mã thạch học: khoanh viền hatch
            {
                // nhãn theo tag (mã|tên); mọi loop của hatch thành ranh giới
                if (s.Regions && tag != null)
                    foreach (var fs in scans)
                        if (tag.StartsWith(fs.Nt, StringComparison.Ordinal))
                        {
                            // After the prefix, part 0 is a code and part 1 a name.
                            var r = tag.Substring(fs.Nt.Length).Split('|');
                            // Example: suffix "12|A" gives "NT A"; suffix "12" gives "NT mã 12".
                            string nm = r.Length > 1 && r[1].Length > 0 ? r[1] : $"mã {(r.Length > 0 ? r[0] : "?")}";
                            foreach (var loop in GeologySectionService.HatchLoops(h))
                                fs.Bounds.Add(($"NT {nm}", loop.Select(q => fs.F.ToSz(q.s, q.z)).ToList()));
                        }
                // Hatches always stop here, whether or not they matched any frame.
                continue;
            }
            // A point counts only when it lies on one of the frame's boundary layers and inside
            // its window, edges included. It is added as a one-point boundary.
            if (e is DBPoint pt)
            {
                foreach (var fs in scans)                               // điểm vách/trụ trong khung
                    if (fs.Layers.Contains(pt.Layer) && pt.Position.X >= fs.X0 && pt.Position.X <= fs.X1
                        && pt.Position.Y >= fs.Y0 && pt.Position.Y <= fs.Y1)
                        fs.Bounds.Add(($"điểm vách / trụ", new List<(double, double)> { fs.F.ToSz(pt.Position.X, pt.Position.Y) }));
                continue;
            }
            // Entities that are not curves, hatches or points are ignored.
            if (e is not Curve c) continue;
            string l = c.Layer;
            // hasEx and ex cache the curve's extents for the local Ext function below.
            bool? hasEx = null;
            Extents3d ex = default;
            // Extents are computed once per curve and shared by every frame and by the ground
            // pass. If reading them throws, the curve is skipped for all frames.
            bool Ext()
            {
                if (hasEx == null)
                {
                    try { ex = c.GeometricExtents; hasEx = true; }
                    catch (Exception) { hasEx = false; }
                }
                return hasEx.Value;
            }
            // Samples are taken lazily, at most once per curve, and reused for every frame and the
            // ground pass.
            List<(double X, double Y)> samp = null;
            // vỉa đã khoanh (tag VIA): nhãn "tên vỉa vách/trụ"; đường thường: theo layer ranh giới
            foreach (var fs in scans)
            {
                string name;
                // A curve with a seam tag is taken whatever its layer. Part 0 is the seam name and
                // part 2 "V" means roof, anything else floor; e.g. suffix "S1|x|V" gives "S1
                // vách". Fewer than three parts gives a generic name.
                if (tag != null && tag.StartsWith(fs.Via, StringComparison.Ordinal))
                {
                    var r = tag.Substring(fs.Via.Length).Split('|');
                    name = r.Length >= 3 ? $"{r[0]} {(r[2] == "V" ? "vách" : "trụ")}" : "vỉa";
                }
                else
                {
                    if (!fs.Layers.Contains(l)) continue;                // đường nét thường: chỉ các lớp ranh giới
                    name = l;
                }
                // chỉ đường chạm khung; giữ các điểm có X trong khung
                if (!Ext() || !fs.Overlaps(ex)) continue;
                samp ??= Sample(c, tr);
                // Only X is clipped, with a 1e-6 tolerance; Y outside the window is kept.
                var sz = samp.Where(q => q.X >= fs.X0 - 1e-6 && q.X <= fs.X1 + 1e-6)
                             .Select(q => fs.F.ToSz(q.X, q.Y)).ToList();
                // A piece needs at least two in-window points.
                if (sz.Count >= 2) fs.Bounds.Add((name, sz));
            }
            // The ground pass is separate from the boundary pass, so a curve can count as both.
            // Ground lines are not clipped to the window.
            if (ground && groundL.Contains(l))
                foreach (var fs in scans)
                {
                    if (!Ext() || !fs.Overlaps(ex)) continue;
                    samp ??= Sample(c, tr);
                    var sz = samp.Select(q => fs.F.ToSz(q.X, q.Y)).ToList();
                    if (sz.Count >= 2) fs.Ground.Add(sz);
                }
        }
        tr.Commit();
        return scans;
    }

    /// <summary>Điểm mẫu của một đường ranh giới (toạ độ bản vẽ X, Y).</summary>
    private static List<(double X, double Y)> Sample(Curve c, ACTrx tr)
    {
        // Uses the curve's own vertices from DrawHelper.Xy when they give at least two points.
        var xy = DrawHelper.Xy(c, tr);
        if (xy != null && xy.Count >= 2) return xy;
        try
        {
            double len = c.GetDistanceAtParameter(c.EndParam);
            // Otherwise samples about one point per drawing unit, clamped to 16–400 segments; e.g.
            // length 50 gives 51 points, length 5 gives 17, length 1000 gives 401.
            int n = Math.Max(16, Math.Min(400, (int)(len / 1.0)));
            var res = new List<(double, double)>();
            for (int i = 0; i <= n; i++)
            {
                // Math.Min keeps the last distance from exceeding the length through rounding.
                var p = c.GetPointAtDist(Math.Min(len, len * i / n));
                res.Add((p.X, p.Y));
            }
            // A curve that cannot be measured yields an empty list, which callers drop because
            // they need at least two points.
            return res;
        }
        catch (Exception) { return new List<(double, double)>(); }
    }

    /// <summary>Điểm chiếu lên bình đồ của mọi vỉa trên mặt cắt (mức / mặt đất / điểm).</summary>
    public static (List<PlanPick> Picks, List<string> Notes) Collect(Database db, ToPlanStyle s)
    {
        // Picks hold plan positions with z. Notes explain why a section was skipped.
        var picks = new List<PlanPick>();
        var notes = new List<string>();
        var sets = SectionService.List(db);
        var frames = new List<(GeoSectionFrame F, List<(double X, double Y)> Line)>();
        // An empty set name in the style selects frames from every set.
        foreach (var f in GeologySectionService.Frames(db).Where(f => s.Set.Length == 0 || f.Set == s.Set))
        {
            var line = PlanLine(db, f, sets);
            // A frame whose plan line cannot be resolved is skipped with a note.
            if (line == null)
                notes.Add($"Mặt cắt {f.Line} ({f.Set}): chưa biết tuyến trên bình đồ — " +
                    (f.External ? "chạy ZALDELIA_DC_CHIEUTD (chọn tuyến trên bình đồ) cho mặt cắt này trước."
                                : "hệ tuyến không còn tuyến này."));
            else
                frames.Add((f, line));
        }
        // One scan covers all resolved frames. Scan keeps the input order, so scans[k] belongs to
        // frames[k]. Ground lines are read only in Ground mode.
        var scans = Scan(db, frames.Select(w => w.F).ToList(), s, ground: s.Mode == PlanProjectMode.Ground);

        for (int k = 0; k < frames.Count; k++)
        {
            var (f, line) = frames[k];
            // mặt cắt từ DWG ngoài: s tính từ PlanOffset, tuyến có thể đảo chiều
            double s0 = f.External ? f.PlanOffset : 0;
            bool rev = f.External && f.PlanReversed;
            double len = GeoSection.Length(line);
            (double X, double Y) ToPlan(double sFrame)
            {
                // Example: length 200, offset 30, section s = 50 gives u = 20; with reversal, u =
                // 180 measured from the line's start.
                double u = sFrame - s0; if (rev) u = len - u;
                return SeamSurface.PointAt(line, u);
            }

            var bounds = scans[k].Bounds;
            // Points mode keeps every boundary point with its own z and skips the crossing search
            // below.
            if (s.Mode == PlanProjectMode.Points)
            {
                // mỗi ranh giới cùng tên đánh số theo X nhỏ nhất, giữ nguyên s trên mặt cắt
                foreach (var (name, idx, pts) in IndexBounds(bounds))
                    foreach (var (sx, zx) in pts)
                    {
                        var (px, py) = ToPlan(sx);
                        picks.Add(new PlanPick(f.Line, f.Station, name, idx, sx, px, py, zx));
                    }
                continue;
            }
            var grounds = scans[k].Ground;
            // In Ground mode a frame with no ground line is skipped with a note.
            if (s.Mode == PlanProjectMode.Ground && grounds.Count == 0)
            { notes.Add($"Mặt cắt {f.Line}: không thấy đường mặt đất (layer {s.GroundLayers})."); continue; }
            // Pieces with the same name, ignoring case, are pooled so their crossings share one
            // numbering.
            foreach (var g in bounds.GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
            {
                var cand = new List<(double, double)>();
                foreach (var b in g)
                {
                    var pts = b.Pts;
                    // Level mode takes the crossings of each piece with z = level. Ground mode
                    // takes its intersections with every ground line.
                    if (s.Mode == PlanProjectMode.Level)
                        cand.AddRange(SectionToPlan.LevelCrossings(pts, s.Level).Select(x => (x, s.Level)));
                    else
                        foreach (var er in grounds) cand.AddRange(SectionToPlan.Intersections(pts, er));
                }
                int idx = 0;
                // Candidates are sorted by s and numbered from 0 per name and section, so the k-th
                // crossing along the section gets index k.
                foreach (var (sx, zx) in cand.OrderBy(x => x.Item1))
                {
                    var (px, py) = ToPlan(sx);
                    picks.Add(new PlanPick(f.Line, f.Station, g.Key, idx++, sx, px, py, zx));
                }
            }
        }
        return (picks, notes);

        // Numbers same-name boundaries by their smallest X; e.g. two "S1 vách" pieces starting at
        // X 120 and 40 get indexes 1 and 0.
        static IEnumerable<(string Name, int Index, List<(double X, double Y)> Pts)> IndexBounds(
            List<(string Name, List<(double X, double Y)> Pts)> all)
        {
            foreach (var g in all.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                int i = 0;
                foreach (var b in g.OrderBy(x => x.Pts.Min(p => p.X)))
                    yield return (g.Key, i++, b.Pts);
            }
        }
    }

    public static (int Points, int Curves) DrawToPlan(Document doc, ToPlanStyle s, IReadOnlyList<PlanPick> picks)
    {
        // Mode, level and set make the tag, so each combination is redrawn independently; e.g.
        // Level mode at 150 for set "A" ends "Level|+150|A".
        string tag = $"{PlanTag}{s.Mode}{(s.Mode == PlanProjectMode.Level ? "|" + Lv(s.Level) : "")}|{s.Set}";
        int nPt = 0, nCurve = 0;
        double th = s.TextHeight;
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag);
            using var dh = new DrawHelper(doc.Database, tag);
            dh.Layer(ToPlanLayer, 4, LineWeight.ByLineWeightDefault);
            foreach (var p in picks)
            {
                // Each pick becomes a point at its plan position carrying its z.
                dh.Add(new DBPoint(new Point3d(p.X, p.Y, p.Z)), ToPlanLayer);
                nPt++;
                // In Points mode no per-point label is drawn.
                if (s.Labels && s.Mode != PlanProjectMode.Points)
                    dh.Text($"{p.Key} {Lv(p.Z)} ({p.Section})", p.X + th * 0.4, p.Y + th * 0.2, th * 0.6, ToPlanLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
            }
            if (s.Join)
            {
                // Points mode joins by JoinCurves; the other modes use SectionToPlan.Join.
                foreach (var jd in s.Mode == PlanProjectMode.Points ? JoinCurves(picks) : SectionToPlan.Join(picks))
                {
                    // Level mode draws a 2D polyline at the level's elevation. Ground and Points
                    // modes keep each point's own z in a 3D polyline.
                    if (s.Mode == PlanProjectMode.Level)
                        dh.Poly(jd.Points.Select(p => (p.X, p.Y)), ToPlanLayer, false).Elevation = s.Level;
                    else                                                  // mặt đất / điểm: polyline 3D
                    {
                        var pc = new Point3dCollection();
                        foreach (var p in jd.Points) pc.Add(new Point3d(p.X, p.Y, p.Z));
                        dh.Add(new Polyline3d(Poly3dType.SimplePoly, pc, false), ToPlanLayer);
                    }
                    if (s.Labels)
                    {
                        // The curve label goes at the middle vertex by count, not by length: 0.4
                        // text heights below it, top-aligned.
                        var mid = jd.Points[jd.Points.Count / 2];
                        dh.Text(jd.Key, mid.X, mid.Y - th * 0.4, th * 0.8, ToPlanLayer, TextHorizontalMode.TextCenter,
                            TextVerticalMode.TextTop);
                    }
                    nCurve++;
                }
            }
            dh.Commit();
        }
        return (nPt, nCurve);
    }

    /// <summary>
    /// Picks sharing section, name and index form one curve in their original order. Groups of
    /// fewer than two picks are dropped.
    /// </summary>
    private static List<PlanJoin> JoinCurves(IReadOnlyList<PlanPick> picks) =>
        picks.GroupBy(p => (p.Section, p.Key, p.Index))
            .Where(g => g.Count() >= 2)
            .Select(g => new PlanJoin(g.Key.Key, g.Key.Index, g.ToList())).ToList();

    /// <summary>
    /// IOException and UnauthorizedAccessException become a UserException naming the path. Other
    /// exceptions propagate unchanged.
    /// </summary>
    private static void Save(XLWorkbook wb, string path)
    {
        // tệp đích đang mở trong Excel: báo lỗi dễ hiểu cho người dùng
        try { XlKit.Save(wb, path); }
        catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new UserException($"Không ghi được {path} (tệp đang mở trong Excel?): {e.Message}");
        }
    }
    /// <summary>
    /// Per-frame state for one Scan pass: the layer set, the two tag prefixes, the drawing window
    /// and the collected boundaries and ground lines.
    /// </summary>
    private sealed class FrameScan
    {
        public readonly GeoSectionFrame F;
        public readonly HashSet<string> Layers;
        public readonly string Via, Nt;
        public readonly double X0, X1, Y0, Y1;
        public readonly List<(string Name, List<(double X, double Y)> Pts)> Bounds = new List<(string Name, List<(double X, double Y)> Pts)>();
        public readonly List<List<(double X, double Y)>> Ground = new List<List<(double X, double Y)>>();

        public FrameScan(GeoSectionFrame f, HashSet<string> layers)
        {
            F = f; Layers = layers;
            // Prefixes for seam-tagged curves and hatch region tags that belong to this section.
            Via = f.SectionTag + "|VIA|"; Nt = f.SectionTag + "|NT|";
            // The window runs from Ox over Length in X, and from Oy over (Top − Bottom) × K in Y.
            X0 = f.Ox; X1 = f.Ox + f.Length; Y0 = f.Oy; Y1 = f.Oy + (f.Top - f.Bottom) * f.K;
        }
        /// <summary>
        /// Axis-aligned rectangle overlap test. Touching edges count as overlapping.
        /// </summary>
        public bool Overlaps(Extents3d ex) => !(ex.MaxPoint.X < X0 || ex.MinPoint.X > X1
                                             || ex.MaxPoint.Y < Y0 || ex.MinPoint.Y > Y1);
    }
}
