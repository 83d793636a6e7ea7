/*
 * Runs the interactive drift-direction command. A dialog loop lets the user pick the design axis
 * from a polyline or accept a computed result, and it saves the drift after every pass; the Insert
 * action then places a report sheet and a plan sketch in the drawing. DataRows, PointRows and
 * CheckRows build string rows that feed both the drawing tables in InsertSheet and the Excel
 * export in WriteExcel, so the two outputs carry the same content. DrawSketch first erases every
 * entity tagged with the drift's prefix, so each run replaces the earlier sketch instead of adding
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Cho hướng lò theo TCVN 10673:2015: α_AB tại trạm A, chân vuông góc L trên trục
/// → β_L = α₀ − α_AL + 180° (công thức 21–22).</summary>
public static class DirectionService
{
    public const string AxisLayer = "TD-TRUC_TK";
    public const string SketchLayer = "TD-CHO_HUONG";
    static SurveyController C => SurveyController.Instance;
    /// <summary>
    /// Tag prefix for one drift's sketch entities. The name is trimmed and upper-cased, so " d1"
    /// and "D1" share a tag. The trailing colon stops Erase("D1") from also matching entities of
    /// "D10".
    /// </summary>
    static string Prefix(string name) => "TD:CH:" + name.Trim().ToUpperInvariant() + ":";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Fixed decimals in invariant culture, so F(12.3456) gives "12.346" and F(2.5, 2) gives
    /// "2.50". The nullable overload turns null into an empty cell.
    /// </summary>
    static string F(double v, int d = 3) => v.ToString("0." + new string('0', d), Inv);
    static string F(double? v, int d = 3) => v is { } x ? F(x, d) : "";

    #region Run

    public static void Run(Document doc)
    {
        var drift = DriftService.ChooseDrift(doc);
        if (drift is null) return;

        string station = null, back = null;
        // The dialog opens on action 1 when the drift already has an axis of at least two
        // vertices, otherwise on 0. After an axis pick it is reset to 0.
        int action = drift.DesignAxis.Count >= 2 ? 1 : 0;

        // Only the PickAxis branch loops back to the dialog; Insert and every other action end the
        // command. The station and backsight names carry over, so the reopened dialog shows them
        // again.
        while (true)
        {
            var (act, res) = DirectionDialog.Show(drift, C.All, station, back, action);
            if (res is null) return;
            drift = res.Result;
            station = res.StationName; back = res.BacksightName;
            // The drift is saved before the chosen action runs, so dialog edits persist even if
            // the user then cancels the polyline pick or the insertion point prompt.
            SurveyStore.SaveDrift(doc.Database, drift);
            C.LastDrift = drift.Name;

            switch (act)
            {
                case DirectionAction.PickAxis:
                    var axis = PickAxis(doc, drift);
                    if (axis != null)
                    {
                        // The record copy with the new axis is saved again, because the save above
                        // stored the old axis.
                        drift = drift with { DesignAxis = axis };
                        SurveyStore.SaveDrift(doc.Database, drift);
                        doc.Editor.WriteMessage(
                            $"\n[ZALDELIA] Trục thiết kế lò \"{drift.Name}\": {axis.Count} đỉnh, dài {TunnelDrive.Length(axis):0.00} m" +
                            (axis.All(v => v.H.HasValue) ? "" : " (chưa có cao độ — nhập H nền trong bảng đỉnh)") + ".");
                    }
                    action = 0;
                    break;

                // This case matches only when the dialog returned a computed result. Otherwise
                // control falls to default, which only reports that data was saved.
                case DirectionAction.Insert when res.Computed is { } result:
                    var p = doc.Editor.GetPoint("\nĐiểm chèn phiếu cho hướng (góc trên trái): ");
                    if (p.Status == PromptStatus.OK)
                    {
                        InsertSheet(doc, drift, result, station, back, res.Signers,
                            p.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
                        DrawSketch(doc.Database, drift, result, SurveySettings.Load());
                        C.Status = $"Đã chèn phiếu + sơ đồ cho hướng lò \"{drift.Name}\" (β_L = {Angle.ToDms(result.BetaL, 0)}).";
                        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
                    }
                    return;

                default:
                    C.Status = $"Đã lưu trục thiết kế / sổ cho hướng lò \"{drift.Name}\".";
                    return;
            }
        }
    }

    /// <summary>Pick một polyline (trục) trong bản vẽ lấy danh sách đỉnh.</summary>
    public static List<AxisVertex>? PickAxis(Document doc, Drift d)
    {
        var opt = new PromptEntityOptions($"\nChọn polyline trục thiết kế lò \"{d.Name}\": ");
        opt.SetRejectMessage("\nChỉ chọn polyline.");
        opt.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), false);
        opt.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline2d), false);
        opt.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d), false);
        var res = doc.Editor.GetEntity(opt);
        if (res.Status != PromptStatus.OK) return null;

        var pts = new List<Point3d>();
        // A lightweight or 2D polyline can carry height only through its elevation, so a nonzero
        // elevation counts as an axis with heights. A 3D polyline counts when any vertex has a
        // nonzero Z.
        bool hasZ;
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var e = (Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead);
            switch (e)
            {
                case Autodesk.AutoCAD.DatabaseServices.Polyline lw:
                    for (int i = 0; i < lw.NumberOfVertices; i++) pts.Add(lw.GetPoint3dAt(i));
                    hasZ = Math.Abs(lw.Elevation) > 1e-9;
                    break;
                case Autodesk.AutoCAD.DatabaseServices.Polyline2d p2:
                    foreach (ObjectId id in p2)
                        pts.Add(((Autodesk.AutoCAD.DatabaseServices.Vertex2d)tr.GetObject(id, OpenMode.ForRead)).Position);
                    hasZ = Math.Abs(p2.Elevation) > 1e-9;
                    break;
                case Autodesk.AutoCAD.DatabaseServices.Polyline3d p3:
                    foreach (ObjectId id in p3)
                        pts.Add(((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position);
                    hasZ = pts.Any(p => Math.Abs(p.Z) > 1e-9);
                    break;
                default: return null;
            }
            tr.Commit();
        }

        var axis = new List<AxisVertex>();
        // Drawing X maps to E and Y maps to N. A vertex is skipped when its N and E differences
        // from the previous kept vertex sum to 1e-6 or less, such as a repeated end vertex.
        foreach (var p in pts)
            if (axis.Count == 0 || Math.Abs(axis[^1].N - p.Y) + Math.Abs(axis[^1].E - p.X) > 1e-6)
                axis.Add(new AxisVertex { N = p.Y, E = p.X, H = hasZ ? p.Z : null });
        if (axis.Count < 2) throw new UserException("Polyline trục cần ít nhất 2 đỉnh khác nhau.");

        // Quy tắc thống nhất (3.2): trục đủ cao độ thì mọi đỉnh (kể cả đỉnh hai đầu) đều
        // theo cao độ trục; trục không cao độ (NEZ chỉ có N,E) thì giữ H nền đã biết.
        // Đầu vẽ gần ngưỡng lò hơn ⇒ lý trình tăng dần về phía mỗ.
        if ((axis[^1].Pos - d.Start).Length < (axis[0].Pos - d.Start).Length) axis.Reverse();
        // Reversal happens first, so this runs on the final orientation. When the new polyline has
        // no heights but every stored vertex has a floor height, each new vertex takes the floor
        // height interpolated at its projected chainage on the stored axis. Re-picking a flat
        // polyline therefore keeps the known floor levels.
        if (!hasZ && d.DesignAxis.Count >= 2 && d.DesignAxis.All(v => v.H.HasValue))
            axis = axis.Select(v => v with { H = TunnelDrive.FloorAt(d.DesignAxis, TunnelDrive.Project(d.DesignAxis, v.Pos).S) }).ToList();
        return axis;
    }

    #endregion

    #region Sheet

    /// <summary>
    /// The method wording depends on laser versus optical, and today's date is appended as
    /// day.month.year.
    /// </summary>
    public static string Title(Drift d, DirectionResult r) =>
        $"PHIẾU CHO HƯỚNG LÒ {d.Name.ToUpperInvariant()} — {(r.Method == DirectionMethod.Laser ? "MÁY CHIẾU LA-ZE" : "KINH VĨ + DÂY DỌI")} · NGÀY {DateTime.Today:dd.MM.yyyy}";

    public static readonly string[] DataHeader = ["Đại lượng", "Trị số", "Căn cứ"];
    public static readonly string[] PointHeader = ["Điểm", "Lý trình (m)", "X", "Y", "Nền TK", "Cao mốc / tia", "Cách L (m)"];
    public static readonly string[] CheckHeader = ["Chỉ tiêu", "Trị thực", "Giới hạn", "Kết luận", "Căn cứ"];

    public static List<string[]> DataRows(Drift d, DirectionResult r, string? station, string? back)
    {
        // A blank station or backsight name falls back to the labels A and B.
        var st = string.IsNullOrWhiteSpace(station) ? "A" : station.Trim();
        var bk = string.IsNullOrWhiteSpace(back) ? "B" : back.Trim();
        var rows = new List<string[]>
        {
            new[] { $"Trạm máy A ({st})", $"X {F(r.A.N)} · Y {F(r.A.E)}", "" },
            new[] { $"Điểm định hướng B ({bk})", $"X {F(r.B.N)} · Y {F(r.B.E)}", "" },
            new[] { "Phương vị α_AB", Angle.ToDms(r.AlphaAB), "Bài toán nghịch" },
            new[] { "Điểm L trên trục (chân vuông góc từ A)", $"X {F(r.L.N)} · Y {F(r.L.E)} · lý trình {F(r.ChainageL, 2)} m", "7.2.10.1" },
            new[] { "A lệch trục", $"{F(Math.Abs(r.OffsetA))} m {(r.OffsetA >= 0 ? "bên phải" : "bên trái")}", "" },
        };
        // The β_A, α_AL and S_AL rows appear only when the result has BetaA, and AlphaAL is read
        // only in that case.
        if (r.BetaA is { } bA)
        {
            rows.Add(["Góc đặt β_A (tại A ngắm B, quay phải)", Angle.ToDms(bA), "Công thức (21)"]);
            rows.Add(["Phương vị α_AL", Angle.ToDms(r.AlphaAL!.Value), "(21): α_AL = α_BA + β_A − 180°"]);
            rows.Add(["Khoảng cách S_AL", F(r.DistAL) + " m", ""]);
        }
        // The target named for β_L is the station name when BacksightAtL is "A", otherwise the
        // backsight name.
        rows.Add([$"Góc đặt β_L (tại L ngắm {(r.BacksightAtL == "A" ? st : bk)}, quay phải)",
                  Angle.ToDms(r.BetaL), "Công thức (22)"]);
        rows.Add(["Phương vị trục thiết kế α₀", Angle.ToDms(r.Alpha0), "(22): β_L = α₀ − α_AL + 180°"]);
        if (r.Grade is { } g)
        {
            // Grade is shown per mille with a sign and as a slope angle. For example, g = 0.005
            // prints "+5.0 ‰ (0.29°)".
            rows.Add(["Độ dốc thiết kế", $"{g * 1000:+0.0;-0.0} ‰ ({Angle.ToDeg(Math.Atan(g)):0.00}°)", "7.3.1"]);
            rows.Add(["Cao độ nền thiết kế tại L", F(r.FloorAtL), ""]);
            rows.Add(["Cho độ dốc bằng", r.GradeMethod, "7.3.1"]);
        }
        if (r.LaserVertical is { } lv) rows.Add(["Góc đứng tia la-ze", Angle.ToDms(lv, 0), "7.2.10.2"]);
        // NextCycle is printed as a range in metres, and the optical method adds a five-day note.
        rows.Add(["Cho hướng lại sau", $"{r.NextCycle.Item1:0} – {r.NextCycle.Item2:0} m{(r.Method == DirectionMethod.Optical ? " (≤ 5 ngày)" : "")}",
                  r.Method == DirectionMethod.Laser ? "7.2.10" : "7.2.9"]);
        rows.Add(["Lò", $"{d.Name}{(d.Seam.Length > 0 ? " · vỉa " + d.Seam : "")}{(d.Level.Length > 0 ? " · mức " + d.Level : "")} · rộng {F(d.Width, 2)} m · {(d.InRock ? "đá" : "than")}", ""]);
        foreach (var w in r.Warnings) rows.Add(["Lưu ý", w, ""]);
        return rows;
    }

    /// <summary>
    /// Direction points come first, then grade marks. X and Y are filled only for items found in
    /// r.Points, so grade-mark rows leave both coordinates blank.
    /// </summary>
    public static List<string[]> PointRows(DirectionResult r) =>
        r.Points.Concat(r.GradeMarks).Select(p => new[] { p.Name, F(p.S, 2),
            r.Points.Contains(p) ? F(p.Pos.N) : "", r.Points.Contains(p) ? F(p.Pos.E) : "",
            F(p.FloorH), F(p.MarkH), F(p.FromL, 2) }).ToList();

    public static List<string[]> CheckRows(DirectionResult r) =>
        r.Checks.Select(c => new[] { c.Item, c.Value, c.Limit, c.Verdict, c.Clause }).ToList();

    /// <summary>
    /// Stacks three tables downward from the picked top-left point. Each InsertTable return value
    /// is subtracted as that table's height, and the next table starts a further two text heights
    /// lower. The signer block sits three text heights below the last table.
    /// </summary>
    public static void InsertSheet(Document doc, Drift d, DirectionResult r, string? station, string? back,
        VolumeSigners s, Point3d at)
    {
        var th = SurveySettings.Load().TextHeight;
        double y = at.Y;
        double w = VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), Title(d, r), DataHeader,
            DataRows(d, r, station, back), th, SketchLayer);
        y -= w + th * 2;
        w = VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), "ĐIỂM HƯỚNG VÀ MỐC ĐỘ DỐC",
            PointHeader, PointRows(r), th, SketchLayer);
        y -= w + th * 2;
        w = VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), "KIỂM TRA THEO TCVN 10673:2015",
            CheckHeader, CheckRows(r), th, SketchLayer);
        y -= w + th * 3;
        VolumeCheckService.InsertSigners(doc, s, new Point3d(at.X, y, 0), th, "KL_KY");
    }

    /// <summary>Xuất Excel: số liệu + điểm + kiểm tra + chân ký.</summary>
    public static void WriteExcel(string path, Drift d, DirectionResult r, string? station, string? back, VolumeSigners s)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Cho hướng");
        // Rows 1–3 hold the heading lines. Blocks start at row 5, with one blank row between
        // blocks.
        ws.Cell(1, 1).Value = "CÔNG TY ............ · PHÒNG ............";
        ws.Cell(2, 1).Value = Title(d, r); ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
        ws.Cell(3, 1).Value = "Căn cứ: TCVN 10673:2015 Trắc địa mỏ, chương 7 (7.2.2 – 7.2.10, 7.3, 7.5)";
        int row = 5;
        row = Block(ws, row, "SỐ LIỆU CHO HƯỚNG", DataHeader, DataRows(d, r, station, back));
        row = Block(ws, row + 1, "ĐIỂM HƯỚNG VÀ MỐC ĐỘ DỐC", PointHeader, PointRows(r));
        row = Block(ws, row + 1, "KIỂM TRA", CheckHeader, CheckRows(r));
        row += 2;
        // Signer titles go in columns 1, 3 and 5. Each name sits five rows below its title,
        // leaving room for a signature.
        for (int i = 0; i < 3; i++)
        {
            int c = 1 + i * 2;
            ws.Cell(row, c).Value = VolumeSigners.Titles[i]; ws.Cell(row, c).Style.Font.Bold = true;
            ws.Cell(row + 5, c).Value = s.Names[i];
        }
        ws.Columns().AdjustToContents();
        // After auto-fit, column 1 is clamped to between 30 and 60 and column 2 is capped at 60,
        // so long warning texts do not widen the sheet without limit.
        ws.Column(1).Width = Math.Min(Math.Max(ws.Column(1).Width, 30), 60);
        ws.Column(2).Width = Math.Min(ws.Column(2).Width, 60);
        XlKit.Save(wb, path);
    }

    /// <summary>
    /// Writes a bold title row, a bold grey header row, then one row per item. The thin border
    /// spans the header through the last data row. It returns the row after the last written one:
    /// with a title at 5, a header at 6 and data rows 7–9, it returns 10.
    /// </summary>
    static int Block(ClosedXML.Excel.IXLWorksheet ws, int row, string title, string[] header, List<string[]> rows)
    {
        ws.Cell(row, 1).Value = title; ws.Cell(row, 1).Style.Font.Bold = true;
        row++;
        for (int i = 0; i < header.Length; i++) ws.Cell(row, i + 1).Value = header[i];
        ws.Range(row, 1, row, header.Length).Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray);
        int first = row;
        foreach (var cells in rows)
        {
            row++;
            for (int i = 0; i < cells.Length; i++) ws.Cell(row, i + 1).Value = cells[i];
        }
        ws.Range(first, 1, row, header.Length).Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
        return row + 1;
    }

    #endregion

    #region Sketch

    /// <summary>
    /// Removes every entity whose tag starts with the drift's prefix and returns DrawHelper.Clear's
    /// result.
    /// </summary>
    public static int Erase(Database db, string name) => DrawHelper.Clear(db, t => t.StartsWith(Prefix(name), StringComparison.Ordinal));

    /// <summary>Sơ đồ trên mặt bằng (xoá-và-vẽ): trục thiết kế; A–B; tia A–L; ghi β_A, β_L;
    /// điểm định hướng + mốc độ dốc; nối điểm định hướng cuối tới gương.</summary>
    public static int DrawSketch(Database db, Drift d, DirectionResult r, SurveySettings st)
    {
        // Erase runs before the axis check. A drift whose axis has fewer than two vertices ends
        // with its old sketch removed and nothing new drawn, and the method returns 0.
        Erase(db, d.Name);
        if (d.DesignAxis.Count < 2) return 0;
        // sym is half the symbol size. It serves as the cross arm length, the offset of point
        // labels and the length of grade-mark ticks.
        double th = st.DriftTextHeight, sym = st.SymbolSize * 0.5;
        // count includes only the axis polyline, the direction points and the grade marks, not the
        // helper lines and labels.
        int count = 0;
        // Every entity is tagged with the prefix plus "SODO", which the prefix match in Erase
        // covers.
        using var draw = new DrawHelper(db, Prefix(d.Name) + "SODO");
        draw.Layer(AxisLayer, 6, LineWeight.ByLineWeightDefault);
        draw.Layer(SketchLayer, 3, LineWeight.ByLineWeightDefault);

        // Trục thiết kế
        var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
        for (int i = 0; i < d.DesignAxis.Count; i++)
            pl.AddVertexAt(i, new Point2d(d.DesignAxis[i].E, d.DesignAxis[i].N), 0, 0, 0);
        draw.Add(pl, AxisLayer);
        count++;

        // A — B
        void Line(DrawHelper d, NE b, NE c, short? color = null) =>
            d.Add(new Line(new Point3d(b.E, b.N, 0), new Point3d(c.E, c.N, 0)), SketchLayer, color);
        Line(draw, r.A, r.B, (short)8);
        if (r.BetaA is not null) Line(draw, r.A, r.L); // tia α_AL

        // Mốc A, L + hướng tới B
        void Mark(DrawHelper d, NE p, double s, string name)
        {
            d.Add(new Line(new Point3d(p.E - s, p.N, 0), new Point3d(p.E + s, p.N, 0)), SketchLayer);
            d.Add(new Line(new Point3d(p.E, p.N - s, 0), new Point3d(p.E, p.N + s, 0)), SketchLayer);
            d.Text(name, p.E + s, p.N - s - th, th, SketchLayer);
        }
        Mark(draw, r.A, sym, "A");
        Mark(draw, r.L, sym, "L");
        var dir = r.B - r.A;
        // The "→ B" label sits on A→B at most twelve text heights from A. With AB = 50 m and th =
        // 2, it lands 24 m from A; on a shorter line it lands on B itself.
        var p2 = r.A + dir * (Math.Min(dir.Length, th * 12) / dir.Length);
        void Label(DrawHelper d, NE p, string t) => d.Text(t, p.E, p.N, th, SketchLayer);
        Label(draw, p2, "→ B");

        // Converts the azimuth, measured clockwise from north in degrees, to radians
        // counterclockwise from the X axis. For example, α₀ = 30° gives 60°, or π/3. The value is
        // passed as the last Text argument for point and grade-mark labels.
        double s0 = (90 - r.Alpha0) * Math.PI / 180;   // hướng trục (XY)
        if (r.BetaA is { } bA)
            Label(draw, r.A + new NE(-th * 1.5, th * 0.5), "β_A = " + Angle.ToDms(bA, 0));
        Label(draw, r.L + new NE(-th * 3, th * 0.5), $"β_L = {Angle.ToDms(r.BetaL, 0)}  α₀ = {Angle.ToDms(r.Alpha0, 0)}");

        // Điểm định hướng + mốc độ dốc
        foreach (var m in r.Points)
        {
            draw.Add(new Circle(new Point3d(m.Pos.E, m.Pos.N, 0), Vector3d.ZAxis, sym * 0.6), SketchLayer);
            // The DBPoint carries the design floor height as Z, or 0 when there is none, while the
            // circle and labels stay at Z = 0.
            draw.Add(new DBPoint(new Point3d(m.Pos.E, m.Pos.N, m.FloorH ?? 0)), SketchLayer);
            draw.Text(m.Name + (m.MarkH is { } h ? $" ({F(h)})" : ""), m.Pos.E + sym, m.Pos.N + sym, th, SketchLayer, 0, 0, s0);
            count++;
        }
        foreach (var m in r.GradeMarks)
        {
            // A grade mark is drawn as a tick on the side at azimuth minus 90°, the left side
            // facing along the axis. It starts at half the drift width from the axis point at the
            // mark's chainage and extends sym further out.
            double azd = TunnelDrive.AzimuthAt(d.DesignAxis, m.S);
            var perp = TunnelDrive.PointAt(d.DesignAxis, m.S);
            var u = SurveyMath.Forward(perp, azd - 90, d.Width / 2);
            var w = SurveyMath.Forward(perp, azd - 90, d.Width / 2 + sym);
            Line(draw, u, w);
            draw.Text(m.Name + (m.MarkH is { } h2 ? $" {F(h2)}" : ""), w.E, w.N, th * 0.8, SketchLayer, 0, 0, s0);
            count++;
        }
        // Nối điểm định hướng cuối tới gương
        if (r.Points.Count > 0 && d.Faces.Count > 0)
        {
            // The last face is projected onto the axis. The label gives the chainage gap from the
            // last direction point to the face: a face at S = 120.00 and a last point at 95.50
            // prints "24.50 m".
            double gs = TunnelDrive.Project(d.DesignAxis, d.Faces[^1].Pos).S; // gương ở S trên trục
            var last = r.Points[^1];
            var gp = TunnelDrive.PointAt(d.DesignAxis, gs);
            Line(draw, last.Pos, gp, (short)1);
            Label(draw, gp + new NE(th, th), last.Name + " → gương " + F(gs - last.S, 2) + " m");
        }
        draw.Commit();
        return count;
    }

    #endregion
}
