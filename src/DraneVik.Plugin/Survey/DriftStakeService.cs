/*
 * Turns a picked centreline into surveyed stakes. Run reads the entity through ReadAxis, oriented
 * from the end nearest the pick, then loops on a prompt that edits a shared options object. It
 * passes points, bulges and options to DriftStakes.Build. It then draws the result with Draw, and
 * can place a table with InsertTable and save a workbook with WriteExcel. Drawn objects and the
 * table are tagged with the entity handle, so running again on the same axis replaces the earlier
 * output. Options persist between runs in the static _last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Cọc tim lò: vẽ đường phương án + các mốc, xuất bảng toạ độ VN-2000.
/// </summary>
public static class DriftStakeService
{
    /// <summary>
    /// Each tag is followed by the axis handle. Stakes and the table use different prefixes, so
    /// clearing the table never touches the stake drawing, and the reverse.
    /// </summary>
    public const string Tag = "COCLO:";
    public const string TableTag = "COCLOBANG:";
    public const string StakeLayer = "TD-COC_LO";
    public const string LabelLayer = "TD-COC_LO_NHAN";

    /// <summary>
    /// Options from the previous run in this session. Run edits this same object in place, so
    /// keyword changes made before a cancel are kept too.
    /// </summary>
    private static DriftStakeOptions? _last;

    /// <summary>Đọc trục (polyline / polyline2d / polyline3d / line) → (N,E,Z) + bulge theo đỉnh (cho bán kính).</summary>
    public static (List<(double N, double E, double Z)> Pts, List<double> Bulges, bool HasZ) ReadAxis(
        Transaction tr, Entity e, bool reverse)
    {
        // N and E hold the drawing's X and Y here. Run compares N with the pick point's X.
        var pts = PointToolCommands.Vertices3d(e, tr);
        // Only the lightweight and 2D polylines carry bulges. Lines and 3D polylines get zero
        // bulges, one per vertex. Curve-fit vertices are skipped so the 2D bulges line up with the
        // vertex list returned above.
        List<double> bulges = e switch
        {
            Polyline pl => Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetBulgeAt).ToList(),
            Polyline2d pl2 => pl2.Cast<ObjectId>().Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                .Where(v => v.VertexType != Vertex2dType.CurveFitVertex).Select(v => v.Bulge).ToList(),
            _ => pts.Select(_ => 0.0).ToList()
        };
        // A closed polyline is opened into a loop by repeating its first vertex, so the closing
        // segment becomes an ordinary last segment.
        bool kin = e is Polyline pl3 && pl3.Closed || e is Polyline2d pl2c && pl2c.Closed || e is Polyline3d pl3c && pl3c.Closed;
        if (kin)
        {
            pts.Add(pts[0]);
            // A closed lightweight polyline already has one bulge per vertex, which covers the
            // closing segment. The pad only brings the count up to the new point count, so the
            // last point gets a zero bulge.
            if (bulges.Count < pts.Count) bulges.Add(0.0);
        }
        // Elevations count as present if any vertex is off zero by more than 1e-9. This later
        // decides whether a Z column is shown.
        bool hasZ = pts.Any(p => Math.Abs(p.Z) > 1e-9);
        if (reverse)
        {
            pts.Reverse();
            var rev = new List<double>();
            // New segment i joins what were old points count-1-i and count-2-i, so it takes old
            // bulge count-2-i. The sign flips because the arc is now walked the other way. Example
            // with A,B,C and bulges [b0,b1,0]: C,B,A gets [-b1,-b0,0].
            for (int i = 0; i < pts.Count - 1; i++)
                rev.Add(-(pts.Count - 2 - i < bulges.Count ? bulges[pts.Count - 2 - i] : 0.0));
            rev.Add(0.0);
            bulges = rev;
        }
        return (pts, bulges, hasZ);
    }

    /// <summary>Vẽ trục + các mốc (+ nhãn) vào layer TD; kích cỡ văn bản/mốc nhân theo tỷ lệ in.</summary>
    public static int Draw(Database db, string key, DriftStakeResult r, DriftStakeOptions o)
    {
        // Output from an earlier run on the same axis is found by this tag. It is erased only
        // after the new output is committed.
        string tag = Tag + key;
        var old = DrawHelper.Collect(db, t => t == tag);
        // Paper millimetres are turned into drawing metres. At 1:500, k = 0.5, so 2.5 mm text
        // becomes 1.25 m. A scale below 1 is clamped to 1.
        double k = Math.Max(1, o.MapScale) / 1000.0;       // mm trên giấy → đơn vị mét thực địa
        double h = o.TextMm * k;
        int n = 0;
        using (var d = new DrawHelper(db, tag))
        {
            // The smooth axis is drawn only when curves exist and a corner radius is set. It is
            // sampled at least every 0.5 m, or every 2 paper mm, whichever is longer.
            if (o.Radius > 0 && r.Alignment.Curves.Count > 0)
            {
                var xs = r.Alignment.Samples(r.Alignment.StartStation, r.Alignment.EndStation, Math.Max(0.5, 2 * k));
                d.Poly(xs.Select(x => r.Alignment.At(x)).Select(p => (p.X, p.Y)), StakeLayer);
                n++;
            }
            foreach (var s in r.Stakes)
            {
                var p = r.Alignment.At(s.Station);
                // Stakes on curves get a shorter tick, 3.6 paper mm long against 6 mm elsewhere,
                // so they can be told apart.
                double half = (s.Kind is StakeKind.CurveStart or StakeKind.CurveMid or StakeKind.CurveEnd ? 1.8 : 3.0) * k;
                // (nx, ny) is the unit normal, turned 90° anticlockwise from the direction (cos
                // Heading, sin Heading). Each tick is drawn across the axis along it.
                double nx = -Math.Sin(p.Heading), ny = Math.Cos(p.Heading);
                d.Add(new Line(new Point3d(p.X - nx * half, p.Y - ny * half, 0), new Point3d(p.X + nx * half, p.Y + ny * half, 0)), StakeLayer);
                n++;
                if (o.DrawLabels)
                {
                    double a = Math.Atan2(ny, nx); double flip = 1;
                    // Text pointing into the left half-plane would read upside down, so it is
                    // turned 180° and right-justified. It then still starts at the offset point
                    // and runs outward. A normal pointing straight up (a = π/2) is not flipped;
                    // one pointing straight down (a = −π/2) is.
                    if (a > Math.PI / 2 + 1e-9 || a <= -Math.PI / 2) { a += Math.PI; flip = -1; }
                    // The label starts 0.8 paper mm beyond the tick end.
                    double off = half + 0.8 * k;
                    string txt = $"{s.Name}  {DriftStakes.StationText(s.Station, o.KmFormat)}";
                    d.Text(txt, p.X + nx * off, p.Y + ny * off, h, LabelLayer,
                        flip > 0 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid, a);
                    n++;
                }
            }
            d.Commit();
        }
        // The old entities are erased only after the new ones are committed. If drawing throws,
        // the earlier stakes are left in place.
        DrawHelper.Erase(db, old);
        // Counts the axis polyline, every tick and every label. Run reports this number.
        return n;
    }

    /// <summary>Bảng toạ độ cọc — chèn theo tỷ lệ 1:<see cref="DriftStakeOptions.MapScale"/>.</summary>
    public static void InsertTable(Document doc, Point3d at, string key, DriftStakeResult r, DriftStakeOptions o, bool hasZ)
    {
        // Any table already placed for this axis is cleared first, so each axis has at most one
        // table.
        DrawHelper.Clear(doc.Database, TableTag + key);
        // The text height follows the same paper-to-ground rule as Draw, so table and labels match
        // in size.
        double h = o.TextMm * Math.Max(1, o.MapScale) / 1000.0;
        VolumeService.InsertTable(doc, at,
            "BẢNG TOẠ ĐỘ CỌC TIM LÒ (VN-2000)", DriftStakes.Header(hasZ),
            DriftStakes.Rows(r, o.KmFormat, hasZ), h, LabelLayer,
            $"Lý trình đầu {DriftStakes.StationText(o.Start, o.KmFormat)}, bước cọc {o.Step.ToString("0.##", Inv)} m" +
            (r.Alignment.Curves.Count > 0 ? $", {r.Alignment.Curves.Count} đường cong" : "") + ". X = Bắc, Y = Đông.",
            TableTag + key);
    }

    /// <summary>Xuất Excel toạ độ cọc: sheet toạ độ + sheet yếu tố cong + sheet căn cứ.</summary>
    public static void WriteExcel(string path, string title, DriftStakeResult r, DriftStakeOptions o, bool hasZ)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Toạ độ cọc");
        var header = DriftStakes.Header(hasZ);
        ws.Cell(1, 1).Value = "BẢNG TOẠ ĐỘ CỌC TIM LÒ " + title.Trim().ToUpperInvariant();
        // The title is merged across exactly as many columns as the header row has. This changes
        // with hasZ.
        ws.Range(1, 1, 1, header.Length).Merge().Style.Font.SetBold().Font.SetFontSize(13).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        for (int c = 0; c < header.Length; c++) ws.Cell(3, c + 1).Value = header[c];
        ws.Range(3, 1, 3, header.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
        // Data starts on row 4, leaving row 2 empty between title and header.
        int rNo = 4;
        for (int i = 0; i < r.Stakes.Count; i++)
        {
            var s = r.Stakes[i];
            int col = 1;
            ws.Cell(rNo, col++).Value = i + 1;
            ws.Cell(rNo, col++).Value = s.Name;
            if (o.KmFormat) ws.Cell(rNo, col++).Value = DriftStakes.StationText(s.Station, true);
            else ws.Cell(rNo, col++).Value = Math.Round(s.Station, 3);
            // The first stake has no step. Its cell is left blank, but col still advances, so the
            // later columns stay aligned.
            if (i > 0)
            {
                // In Km format, column C holds text and cannot be subtracted, so the stored step
                // is written. In plain metres, the step is a live formula on column C, the station
                // column.
                if (o.KmFormat) ws.Cell(rNo, col).Value = Math.Round(s.Step, 3);
                else ws.Cell(rNo, col).FormulaA1 = $"C{rNo}-C{rNo - 1}";
            }
            col++;
            ws.Cell(rNo, col++).Value = Math.Round(s.N, 3);
            ws.Cell(rNo, col++).Value = Math.Round(s.E, 3);
            // The Z column is kept even for a stake without elevation, so N, E and Note stay in
            // fixed columns.
            if (hasZ) { if (s.Z is double z) ws.Cell(rNo, col).Value = Math.Round(z, 3); col++; }
            ws.Cell(rNo, col).Value = s.Note;
            rNo++;
        }
        ws.Columns().AdjustToContents();

        var wc2 = wb.AddWorksheet("Yếu tố cong");
        string[] ch = { "Đỉnh", "Góc chuyển hướng α", "R (m)", "T (m)", "K (m)", "P (m)", "D (m)", "Lý trình TĐ", "Lý trình P", "Lý trình TC" };
        for (int c = 0; c < ch.Length; c++) wc2.Cell(1, c + 1).Value = ch[c];
        wc2.Range(1, 1, 1, ch.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
        int rr = 2;
        foreach (var c in r.Alignment.Curves)
        {
            wc2.Cell(rr, 1).Value = c.Name + (c.Left ? " (trái)" : " (phải)");
            wc2.Cell(rr, 2).Value = Alignment.Dms(Math.Abs(c.AlphaDeg));
            wc2.Cell(rr, 3).Value = Math.Round(c.Radius, 3);
            // T = R·tan(α/2), K = R·α (α in radians), P = R·(sec(α/2) − 1) and D = 2T − K. For α =
            // 30° and R = 100: T = 26.795, K = 52.360, P = 3.528, D = 1.230. The "R" format keeps
            // α exact, and invariant culture keeps the decimal point Excel expects.
            wc2.Cell(rr, 4).FormulaA1 = $"ROUND(C{rr}*TAN(RADIANS({Math.Abs(c.AlphaDeg).ToString("R", Inv)})/2),3)";
            wc2.Cell(rr, 5).FormulaA1 = $"ROUND(C{rr}*RADIANS({Math.Abs(c.AlphaDeg).ToString("R", Inv)}),3)";
            wc2.Cell(rr, 6).FormulaA1 = $"ROUND(C{rr}*(1/COS(RADIANS({Math.Abs(c.AlphaDeg).ToString("R", Inv)})/2)-1),3)";
            wc2.Cell(rr, 7).FormulaA1 = $"ROUND(2*D{rr}-E{rr},3)";
            wc2.Cell(rr, 8).Value = DriftStakes.StationText(c.StationTd, o.KmFormat);
            wc2.Cell(rr, 9).Value = DriftStakes.StationText(c.StationP, o.KmFormat);
            wc2.Cell(rr, 10).Value = DriftStakes.StationText(c.StationTc, o.KmFormat);
            rr++;
        }
        // With no curves, row 2 holds a note instead of staying empty.
        if (r.Alignment.Curves.Count == 0) wc2.Cell(2, 1).Value = "Tim không có đường cong (gãy khúc / thẳng).";
        wc2.Columns().AdjustToContents();

        // Sheet cắm cong chi tiết
        if (r.CurvePoints.Count > 0)
        {
            // This sheet is added only when detailed setting-out points exist.
            var wc3 = wb.AddWorksheet("Cắm cong chi tiết");
            string[] ch3 = { "Đường cong", "Từ", "Cung l (m)", "x (m)", "y (m)", "X (m)", "Y (m)", "Lý trình" };
            for (int c = 0; c < ch3.Length; c++) wc3.Cell(1, c + 1).Value = ch3[c];
            wc3.Range(1, 1, 1, ch3.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
            int c3 = 2;
            foreach (var pt in r.CurvePoints)
            {
                wc3.Cell(c3, 1).Value = pt.Curve;
                wc3.Cell(c3, 2).Value = pt.From;
                wc3.Cell(c3, 3).Value = Math.Round(pt.L, 3);
                wc3.Cell(c3, 4).Value = Math.Round(pt.Xl, 3);
                wc3.Cell(c3, 5).Value = Math.Round(pt.Yl, 3);
                // The X column is filled from pt.Y and the Y column from pt.X.
                wc3.Cell(c3, 6).Value = Math.Round(pt.Y, 3);
                wc3.Cell(c3, 7).Value = Math.Round(pt.X, 3);
                wc3.Cell(c3, 8).Value = DriftStakes.StationText(pt.Station, o.KmFormat);
                c3++;
            }
            wc3.Columns().AdjustToContents();
        }

        var wb2 = wb.AddWorksheet("Căn cứ");
        wb2.Cell(1, 1).Value = "CĂN CỨ / CÔNG THỨC";
        wb2.Cell(1, 1).Style.Font.SetBold();
        for (int i = 0; i < DriftStakes.Basis.Length; i++) wb2.Cell(i + 2, 1).Value = DriftStakes.Basis[i];
        // The basis lines are followed by one blank row, then the settings line. Each issue goes
        // on the next row after that.
        int nr = DriftStakes.Basis.Length + 3;
        wb2.Cell(nr, 1).Value = $"Thiết lập: lý trình đầu {o.Start.ToString("0.###", Inv)} m, bước {o.Step.ToString("0.##", Inv)} m, cọc 100 m: {(o.Hundred ? "có" : "không")}, R gán đỉnh gãy: {(o.Radius > 0 ? o.Radius.ToString("0.##", Inv) + " m" : "không")}.";
        foreach (string s in r.Issues) wb2.Cell(++nr, 1).Value = "Lưu ý: " + s;
        wb2.Column(1).Width = 150;
        XlKit.Save(wb, path);
    }

    /// <summary>Luồng lệnh </summary>
    public static void Run(Document doc)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        // The end picked nearest decides where chainage starts. The prompt text says so.
        var pe = new PromptEntityOptions("\nChọn polyline tim lò (bấm gần đầu làm điểm đầu lý trình): ");
        pe.SetRejectMessage("\nChỉ chọn polyline / polyline 3D / line.");
        pe.AddAllowedClass(typeof(Polyline), true);
        pe.AddAllowedClass(typeof(Polyline2d), true);
        pe.AddAllowedClass(typeof(Polyline3d), true);
        pe.AddAllowedClass(typeof(Line), true);
        var pr = ed.GetEntity(pe);
        if (pr.Status != PromptStatus.OK) return;
        // The picked point is in UCS. It is moved to world coordinates so it can be compared with
        // vertex coordinates.
        var click = pr.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);

        List<(double N, double E, double Z)> pts;
        List<double> bulges;
        bool hasZ;
        string handle;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var e = (Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead);
            var first = PointToolCommands.Vertices3d(e, tr);
            // Fewer than two vertices cannot form an axis, so the command stops with a message for
            // the user.
            if (first.Count < 2) throw new UserException("Tim lò cần ít nhất 2 đỉnh.");
            // Squared plan distances are enough to decide which end is nearer. If the click is
            // closer to the last vertex, ReadAxis reverses the axis. On a tie the axis is not
            // reversed.
            double d0 = Math.Pow(first[0].X - click.X, 2) + Math.Pow(first[0].Y - click.Y, 2);
            double d1 = Math.Pow(first[first.Count - 1].X - click.X, 2) + Math.Pow(first[first.Count - 1].Y - click.Y, 2);
            (pts, bulges, hasZ) = ReadAxis(tr, e, d1 < d0);
            // The handle is the key that links this axis to its stakes and table across runs.
            handle = e.Handle.ToString();
            tr.Commit();
        }

        // On first use the map scale comes from saved survey settings. After that, the last run's
        // options are reused.
        var o = _last ?? new DriftStakeOptions { MapScale = SurveySettings.Load().MapScale };
        // A number sets the stake step and leaves the loop. A keyword changes one option and
        // prompts again. Any other result ends the command without drawing.
        for (;;)
        {
            string cur = $"lý trình đầu {DriftStakes.StationText(o.Start, o.KmFormat)}, cọc 100 m {(o.Hundred ? "có" : "không")}, R đỉnh gãy {(o.Radius > 0 ? o.Radius.ToString("0.##", Inv) : "không")}, ghi {(o.KmFormat ? "Km" : "m")}, cắm cong {(o.CurveDetail ? o.CurveStep.ToString("0.##", Inv) + " m" : "không")}, tỷ lệ 1:{o.MapScale.ToString("0", Inv)}";
            var pd = new PromptDoubleOptions("\nBước cọc (m) — " + cur) { DefaultValue = o.Step };
            // Zero is accepted as a step. Negative values are rejected.
            pd.UseDefaultValue = true; pd.AllowNegative = false; pd.AllowZero = true;
            foreach (string k in new[] { "Lytrinh", "Bankinh", "C100", "Kieu", "Camcong", "Tyle" }) pd.Keywords.Add(k);
            var pv = ed.GetDouble(pd);
            if (pv.Status == PromptStatus.OK) { o.Step = pv.Value; break; }
            if (pv.Status != PromptStatus.Keyword) return;
            switch (pv.StringResult)
            {
                case "Lytrinh":
                    var v1 = Num(ed, "\nLý trình điểm đầu (m)", o.Start, true);
                    if (v1 is null) break;
                    o.Start = v1.Value; break;
                case "Bankinh":
                    var v2 = Num(ed, "\nBán kính cong gán cho đỉnh gãy không có cung (m, 0 = giữ gãy góc)", o.Radius, false);
                    if (v2 is null) break;
                    o.Radius = v2.Value; break;
                case "C100":
                    o.Hundred = !o.Hundred; break;
                case "Kieu":
                    o.KmFormat = !o.KmFormat; break;
                case "Camcong":
                    // When detailed staking is off, the prompt offers 5 m. Entering 0 turns it off
                    // but keeps the earlier step for next time.
                    var v3 = Num(ed, "\nBước cắm cong chi tiết (m, 0 = không cắm)", o.CurveDetail ? o.CurveStep : 5.0, false);
                    if (v3 is null) break;
                    o.CurveDetail = v3.Value > 0; if (v3.Value > 0) o.CurveStep = v3.Value; break;
                case "Tyle":
                    var v4 = Num(ed, "\nTỷ lệ bản đồ 1:", o.MapScale, false);
                    // A scale below 1:10, or a cancelled prompt, leaves the scale unchanged.
                    if (v4 is double vm && vm >= 10) o.MapScale = vm; break;
            }
        }
        // Stored only after a step is accepted. The options are then reused on the next run.
        _last = o;

        var res = DriftStakes.Build(pts, bulges, o, hasZ);
        int drawn = Draw(db, handle, res, o);
        ed.WriteMessage($"\n[ZALDELIA] Cọc tim lò: {res.Stakes.Count} cọc, dài {res.Alignment.Length.ToString("0.00", Inv)} m, {res.Alignment.Curves.Count} đường cong ({drawn} đối tượng, layer {StakeLayer} / {LabelLayer}).");
        foreach (string s in res.Issues) ed.WriteMessage("\n  " + s);

        // Enter skips the table and also ends the command without the Excel prompt. Esc skips the
        // table but still goes on to the Excel question.
        var ins = ed.GetPoint(new PromptPointOptions("\nĐiểm chèn bảng toạ độ cọc (góc trên trái; Enter = không chèn bảng): ") { AllowNone = true });
        if (ins.Status == PromptStatus.None) return;
        if (ins.Status == PromptStatus.OK) InsertTable(doc, ins.Value.TransformBy(ed.CurrentUserCoordinateSystem), handle, res, o, hasZ);

        var pk = new PromptKeywordOptions("\nXuất Excel toạ độ cọc [Co/Khong]", "Co Khong") { AllowNone = true };
        // Pressing Enter answers Khong, so nothing is exported.
        pk.Keywords.Default = "Khong";
        var go = ed.GetKeywords(pk);
        if (go.Status == PromptStatus.OK && go.StringResult == "Co")
        {
            var sfd = new SaveFileDialog { Title = "Xuất toạ độ cọc tim lò", FileName = "Toạ độ cọc tim lò", Filter = "Excel (*.xlsx)|*.xlsx" };
            if (sfd.ShowDialog() == true)
            {
                // A write failure is turned into a user-facing message. The prompt text names a
                // workbook still open in Excel as one cause.
                try { WriteExcel(sfd.FileName, "", res, o, hasZ); }
                catch (IOException ex) { throw new UserException("Không ghi được file (đang mở trong Excel?): " + ex.Message); }
                ed.WriteMessage($"\n[ZALDELIA] Đã xuất {Path.GetFileName(sfd.FileName)}.");
            }
        }
        ed.WriteMessage("\n");
    }

    /// <summary>
    /// Returns null when the prompt is not answered with a number. Callers then keep the current
    /// value. Pressing Enter returns the default.
    /// </summary>
    private static double? Num(Editor ed, string msg, double def, bool allowNeg)
    {
        var pd = new PromptDoubleOptions(msg) { DefaultValue = def };
        pd.UseDefaultValue = true; pd.AllowNegative = allowNeg; pd.AllowZero = true;
        var r = ed.GetDouble(pd);
        return r.Status == PromptStatus.OK ? r.Value : null;
    }

    /// <summary>
    /// Numbers in prompts, labels and Excel formulas always use '.' as the decimal mark, whatever
    /// the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
