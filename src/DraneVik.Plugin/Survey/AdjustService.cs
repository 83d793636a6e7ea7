/*
 * What the network adjustment does with a project and its result outside the dialog: the grid
 * factor of a point (projection scale times R/(R+H)), observation names, the Excel report and the
 * Excel input template and its reader (one sheet per kind of data, rows in the same columns as the
 * block text files), the network drawn in the drawing (points, measured sides, 95 % error
 * ellipses) and the adjusted points written into the control-point catalogue.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ClosedXML.Excel;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Bình sai lưới: hệ số lưới, báo cáo / mẫu Excel, vẽ sơ đồ lưới, ghi danh mục mốc.</summary>
public static class AdjustService
{
    public const string NetLayer = "TD-LUOI_BS";
    public const string EllipseLayer = "TD-ELIP_BS";
    /// <summary>Bán kính trung bình Trái Đất (m).</summary>
    private const double EarthRadius = 6371000;

    /// <summary>The sheets of the Excel input, with their header and the block-file parser they use.</summary>
    private static readonly (string Sheet, string[] Head, Func<string, List<string>> Check)[] Sheets =
    {
        ("Diem", new[] { "Tên", "X (Bắc)", "Y (Đông)", "H" }, t => AdjustFile.ParsePoints(t).Item2),
        ("Goc", new[] { "Sau", "Đứng", "Trước", "Góc (° ' \")" }, t => AdjustFile.ParseAngles(t).Item2),
        ("Canh", new[] { "Từ", "Đến", "Cạnh (m)" }, t => AdjustFile.ParseDistances(t).Item2),
        ("PhuongVi", new[] { "Từ", "Đến", "Phương vị", "Loại" }, t => AdjustFile.ParseAzimuths(t).Item2),
        ("Huong", new[] { "Trạm", "Nhóm", "Điểm ngắm", "Số đọc" }, t => AdjustFile.ParseDirections(t).Item2),
        ("DoCao", new[] { "Từ", "Đến", "Δh (m)", "L (km / số trạm)" }, t => AdjustFile.ParseHeights(t).Item2),
    };

    /// <summary>Tag (XData) của sơ đồ lưới vẽ cho hồ sơ <paramref name="name"/>.</summary>
    public static string Tag(string name) => "TD:BINHSAI|" + name;

    /// <summary>Hệ số chiếu lên mặt lưới tại điểm: tỷ lệ phép chiếu × R / (R + H).</summary>
    public static double GridFactor(CoordSystem cs, NE p, double h) =>
        cs.Projection.ScaleFactor(p) * EarthRadius / (EarthRadius + h);

    public static string KindName(ObsKind k) => k switch
    {
        ObsKind.Angle => "Góc",
        ObsKind.Distance => "Cạnh",
        ObsKind.Azimuth => "Phương vị",
        ObsKind.Direction => "Hướng",
        ObsKind.Zenith => "Góc thiên đỉnh",
        ObsKind.SlopeDistance => "Cạnh nghiêng",
        _ => "Chênh cao",
    };

    /// <summary>Báo cáo bình sai: tọa độ sau bình sai, trị đo và số hiệu chỉnh, kiểm tra hạn sai.</summary>
    public static void WriteExcel(string path, AdjProject p, AdjustOutcome o)
    {
        using var wb = new XLWorkbook();
        var pts = wb.Worksheets.Add("Toa do");
        pts.HeaderRow(1, new[] { "Tên", "X (Bắc)", "Y (Đông)", "H", "mX (mm)", "mY (mm)", "mP (mm)", "Elip a (mm)", "Elip b (mm)", "Phương vị a (°)" });
        int r = 2;
        var heights = (o.Height?.Points ?? new()).ToDictionary(h => h.Name, h => h, StringComparer.OrdinalIgnoreCase);
        foreach (var q in o.Plan?.Points ?? new())
        {
            pts.Cell(r, 1).Value = q.Name; pts.Cell(r, 2).Value = q.Pos.N; pts.Cell(r, 3).Value = q.Pos.E;
            if (heights.TryGetValue(q.Name, out var hq)) pts.Cell(r, 4).Value = hq.H;
            if (!q.Fixed)
            {
                pts.Cell(r, 5).Value = q.MN; pts.Cell(r, 6).Value = q.ME; pts.Cell(r, 7).Value = q.MP;
                pts.Cell(r, 8).Value = q.EllA95; pts.Cell(r, 9).Value = q.EllB95; pts.Cell(r, 10).Value = q.EllAz;
            }
            r++;
        }
        foreach (var h in heights.Values.Where(h => o.Plan?.Points.All(q => !q.Name.Equals(h.Name, StringComparison.OrdinalIgnoreCase)) ?? true))
        {
            pts.Cell(r, 1).Value = h.Name; pts.Cell(r, 4).Value = h.H; r++;
        }
        pts.Grid(1, Math.Max(1, r - 1), 10);

        var obs = wb.Worksheets.Add("Tri do");
        obs.HeaderRow(1, new[] { "Loại", "Trị đo", "Đo", "Số hiệu chỉnh", "Sau bình sai", "Nghi sai" });
        r = 2;
        foreach (var x in (o.Plan?.Obs ?? new()).Concat(o.Height?.Obs ?? new()))
        {
            obs.Cell(r, 1).Value = KindName(x.Kind); obs.Cell(r, 2).Value = x.Label; obs.Cell(r, 3).Value = x.Measured;
            obs.Cell(r, 4).Value = x.V; obs.Cell(r, 5).Value = x.Adjusted; obs.Cell(r, 6).Value = x.Suspect ? "có" : "";
            r++;
        }
        obs.Grid(1, Math.Max(1, r - 1), 6);

        var chk = wb.Worksheets.Add("Han sai");
        chk.HeaderRow(1, new[] { "Chỉ tiêu", "Giá trị", "Hạn sai", "Kết luận", "Viện dẫn" });
        r = 2;
        foreach (var c in o.PlanChecks.Concat(o.UseApprox ? o.TraverseChecks : new List<ToleranceCheck>()).Concat(o.HeightChecks))
        {
            chk.Cell(r, 1).Value = c.Item; chk.Cell(r, 2).Value = c.Value; chk.Cell(r, 3).Value = c.Limit;
            chk.Cell(r, 4).Value = c.Verdict; chk.Cell(r, 5).Value = c.Clause; r++;
        }
        foreach (string w in o.Warnings) { chk.Cell(r, 1).Value = "⚠ " + w; r++; }
        chk.Grid(1, Math.Max(1, r - 1), 5);
        wb.Worksheet(1).Cell(1, 12).Value = p.Name;
        wb.Save(path);
    }

    /// <summary>Mẫu Excel nhập số liệu bình sai: mỗi loại số liệu một sheet, dòng tiêu đề sẵn.</summary>
    public static void WriteTemplate(string path)
    {
        using var wb = new XLWorkbook();
        foreach (var (sheet, head, _) in Sheets)
        {
            var ws = wb.Worksheets.Add(sheet);
            ws.HeaderRow(1, head);
        }
        wb.Save(path);
    }

    /// <summary>Hồ sơ đọc từ Excel theo mẫu, kèm các dòng không đọc được.</summary>
    public static (AdjProject Project, List<string> Errors) ReadExcel(string path)
    {
        using var wb = new XLWorkbook(path);
        var text = new Dictionary<string, string>();
        var errors = new List<string>();
        foreach (var (sheet, _, check) in Sheets)
        {
            if (!wb.TryGetWorksheet(sheet, out IXLWorksheet ws)) { text[sheet] = ""; continue; }
            text[sheet] = string.Join("\n", ws.RowsUsed().Select(row =>
                string.Join("\t", row.Cells(1, Math.Max(1, row.LastCellUsed().Address.ColumnNumber)).Select(c => c.GetFormattedString()))));
            errors.AddRange(check(text[sheet]).Select(e => sheet + ": " + e));
        }
        var p = new AdjProject
        {
            Name = System.IO.Path.GetFileNameWithoutExtension(path),
            Points = AdjustFile.ParsePoints(text["Diem"]).Item1,
            Angles = AdjustFile.ParseAngles(text["Goc"]).Item1,
            Distances = AdjustFile.ParseDistances(text["Canh"]).Item1,
            Azimuths = AdjustFile.ParseAzimuths(text["PhuongVi"]).Item1,
            Directions = AdjustFile.ParseDirections(text["Huong"]).Item1,
            Heights = AdjustFile.ParseHeights(text["DoCao"]).Item1,
        };
        return (p, errors);
    }

    /// <summary>
    /// Sơ đồ lưới sau bình sai: điểm, các cạnh có trị đo, elip sai số 95 % phóng
    /// <paramref name="ellipseScale"/> lần (0 = không vẽ elip). Trả số điểm đã vẽ.
    /// </summary>
    public static int DrawNetwork(Database db, AdjProject p, AdjustOutcome o, SurveySettings st, double ellipseScale)
    {
        var pos = new Dictionary<string, NE>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in o.Plan?.Points ?? new()) pos[q.Name] = q.Pos;
        if (o.UseApprox && o.Traverse != null) foreach (var row in o.Traverse.Rows) pos[row.Name] = row.Pos;
        if (pos.Count == 0) throw new UserException("Chưa có kết quả mặt bằng để vẽ sơ đồ lưới.");
        string tag = Tag(p.Name);
        DrawHelper.Clear(db, tag);
        using var d = new DrawHelper(db, tag);
        d.Layer(NetLayer, 3);
        d.Layer(EllipseLayer, 1);
        double h = Math.Max(0.5, st.TextHeight);
        var sides = new HashSet<(string, string)>();
        void Side(string a, string b)
        {
            if (!pos.ContainsKey(a) || !pos.ContainsKey(b) || a.Equals(b, StringComparison.OrdinalIgnoreCase)) return;
            var key = string.Compare(a, b, StringComparison.OrdinalIgnoreCase) < 0 ? (a, b) : (b, a);
            if (sides.Add(key)) d.Poly(new[] { (pos[a].E, pos[a].N), (pos[b].E, pos[b].N) }, NetLayer);
        }
        foreach (var x in p.Distances.Where(x => !x.Off)) Side(x.From, x.To);
        foreach (var x in p.Angles.Where(x => !x.Off)) { Side(x.At, x.Back); Side(x.At, x.Fore); }
        foreach (var (name, ne) in pos)
        {
            d.Add(new Autodesk.AutoCAD.DatabaseServices.Circle(new Autodesk.AutoCAD.Geometry.Point3d(ne.E, ne.N, 0), Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, h * 0.3), NetLayer);
            d.Text(name, ne.E + h * 0.5, ne.N + h * 0.5, h, NetLayer);
        }
        if (ellipseScale > 0)
            foreach (var q in (o.Plan?.Points ?? new()).Where(q => !q.Fixed && q.EllA95 > 0))
            {
                // Semi-axes in mm, drawn in metres times the scale; the azimuth is from north, clockwise.
                double a = q.EllA95 / 1000 * ellipseScale, b = Math.Max(q.EllB95, 1e-6) / 1000 * ellipseScale;
                double az = q.EllAz * Math.PI / 180;
                var major = new Autodesk.AutoCAD.Geometry.Vector3d(Math.Sin(az) * a, Math.Cos(az) * a, 0);
                d.Add(new Autodesk.AutoCAD.DatabaseServices.Ellipse(new Autodesk.AutoCAD.Geometry.Point3d(q.Pos.E, q.Pos.N, 0),
                    Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, major, b / a, 0, 2 * Math.PI), EllipseLayer);
            }
        d.Commit();
        return pos.Count;
    }

    /// <summary>
    /// Ghi điểm mới sau bình sai vào danh mục mốc: thêm điểm chưa có, cập nhật điểm đã có; điểm chỉ
    /// có độ cao mà chưa có trong danh mục thì bỏ qua. Trả (thêm, cập nhật, bỏ qua, các điểm cần vẽ).
    /// </summary>
    public static (int Added, int Updated, int Skipped, List<ControlPoint> ToDraw) SaveToCatalog(Database db, AdjProject p, AdjustOutcome? o)
    {
        if (o == null) return (0, 0, 0, new List<ControlPoint>());
        var catalog = SurveyStore.ListPoints(db).ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0, skipped = 0;
        var draw = new List<ControlPoint>();
        foreach (ControlPoint q in o.NewPoints())
        {
            bool plan = !double.IsNaN(q.N) && !double.IsNaN(q.E);
            if (catalog.TryGetValue(q.Name, out ControlPoint? old))
            {
                ControlPoint now = plan ? old with { N = q.N, E = q.E, H = q.H ?? old.H } : old with { H = q.H };
                SurveyStore.SavePoint(db, now, old.Name);
                ControlPointDrawer.Erase(db, old.Name);
                draw.Add(now);
                updated++;
            }
            else if (plan)
            {
                ControlPoint now = q with { Note = "Bình sai: " + p.Name };
                SurveyStore.SavePoint(db, now);
                draw.Add(now);
                added++;
            }
            else skipped++;
        }
        return (added, updated, skipped, draw);
    }
}
