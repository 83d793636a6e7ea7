/*
 * Turns exploration data (trenches, pits, outcrops, portals and exploration lines) into AutoCAD
 * plan and section graphics, and moves it to and from Excel through ClosedXML. ReadExcel and
 * WriteExcel carry sheet rows, and PitsFromBoreholes turns already-read boreholes into vertical
 * pits. DrawPlan draws each work as its own group keyed by Tag, a kind letter and the work's name,
 * and clears that key first, so redrawing replaces a group instead of duplicating it; ClearPlan
 * removes every group by the Tag prefix. ForSection, DrawPitColumns, DrawOnSection and
 * ProjectOnExisting project the works near a section line onto a frame through
 * GeoSectionFrame.ToXy. The volume part turns an ExpVolumeResult into table rows or into a
 * workbook whose areas, volumes and totals are live formulas, and it keeps its settings inside the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Geology.Exploration;

/// <summary>
/// ĐCTD: nạp sổ → mặt bằng + mặt cắt + khối lượng đất đá.
/// Mỗi công trình là một nhóm riêng có thẻ DCTD| để vẽ lại/xóa độc lập; màu đá trên mặt cắt
/// theo bảng đá cố định; biên than trên hào tính bằng Seams() theo chiều dài dọc trục.
/// </summary>
public static class ExplorationService
{
    /// <summary>
    /// Prefix shared by every plan group key ("DCTD|H|name", "DCTD|G|name", …); ClearPlan matches
    /// on it, so any new kind of work must keep it to be cleared.
    /// </summary>
    public const string Tag = "DCTD|";
    public const string TrenchLayer = "DC-HAO_THAM_DO";
    public const string PitLayer = "DC-GIENG_THAM_DO";
    public const string OutcropLayer = "DC-DIEM_LO_VIA";
    public const string AttitudeLayer = "DC-THE_NAM";
    public const string LabelLayer = "DC-NHAN_THAM_DO";
    public const string SectionLayer = "DC-MC_THAM_DO";
    public const string PortalLayer = "DC-CUA_LO";
    public const string LineLayer = "DC-TUYEN_THAM_DO";

    /// <summary>
    /// Invariant culture for every number written to the drawing or to cells, so the decimal
    /// separator does not follow the user's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the parsed set plus a list of row-level problems; only file-level failures (locked
    /// or not .xlsx) are raised, as UserException.
    /// </summary>
    public static (ExplorationSet Exp, List<BoreProblem> Problems) ReadExcel(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var wb = new ClosedXML.Excel.XLWorkbook(fs);
            // ExplorationTable.Read asks for sheets by name through this callback; the callback
            // returns the used range as string rows, or null when the sheet is missing or empty.
            var (exp, problems) = ExplorationTable.Read(name =>
            {
                // Sheet names are trimmed and compared case-insensitively, so a sheet named " hào
                // " still matches a request for "Hào".
                var ws = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                var used = ws?.RangeUsed();
                if (used is null) return null;
                var last = used.LastRow().RowNumber();
                // At most 20 columns are read; anything to the right of column 20 is ignored.
                var cols = Math.Min(used.LastColumn().ColumnNumber(), 20);
                var rows = new List<string[]>();
                // Rows start at 1, so header rows are passed through too; ExplorationTable.Read
                // decides what to skip.
                for (int r = 1; r <= last; r++)
                {
                    var a = new string[cols];
                    for (int c = 1; c <= cols; c++)
                    {
                        var v = ws!.Cell(r, c).Value;
                        // Numbers use the "R" round-trip format so no digits are lost, for example
                        // 12.345678901 stays exactly that; every other cell value becomes trimmed
                        // text.
                        a[c - 1] = v.IsNumber ? v.GetNumber().ToString("R", Inv) : v.ToString(Inv).Trim();
                    }
                    rows.Add(a);
                }
                return rows;
            });
            // An empty result with no problems means no recognised sheet held data, so one problem
            // flagged true is added to tell the user to use the blank template.
            if (exp.Count == 0 && problems.Count == 0)
                problems.Add(new BoreProblem(Path.GetFileName(path), 0,
                    "không thấy sheet Hào / Giếng / Điểm lộ vỉa nào có số liệu (dùng \"Excel mẫu trống…\" để lấy đúng mẫu)", true));
            return (exp, problems);
        }
        catch (IOException ex) { throw new UserException("Không mở được tệp Excel (đang mở trong Excel?): " + ex.Message); }
        catch (InvalidDataException ex) { throw new UserException("Tệp không phải Excel .xlsx hợp lệ: " + ex.Message); }
    }

    /// <summary>
    /// Each ExpSheet becomes one worksheet named after it, with its rows written from A1; row 1 is
    /// treated as the header and made bold.
    /// </summary>
    public static void WriteExcel(string path, IEnumerable<ExpSheet> sheets)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        foreach (var s in sheets)
        {
            var ws = wb.AddWorksheet(s.Name);
            for (int r = 0; r < s.Rows.Count; r++)
                for (int c = 0; c < s.Rows[r].Length; c++)
                {
                    var cell = ws.Cell(r + 1, c + 1);
                    // Doubles and ints stay numeric cells, null becomes an empty string, and any
                    // other object is written as its ToString() text.
                    cell.Value = s.Rows[r][c] switch { double d => d, int i => i, null => "", _ => s.Rows[r][c].ToString() ?? "" };
                }
            ws.Row(1).Style.Font.Bold = true;
            ws.Columns().AdjustToContents();
            // After auto-fit, columns wider than 90 are capped at 90 and set to wrap, so long note
            // columns stay readable.
            foreach (var c in ws.ColumnsUsed().Where(c => c.Width > 90)) { c.Width = 90; c.Style.Alignment.WrapText = true; }
        }
        // Saving goes through XlKit.Save; an IOException, typically the file being open in Excel,
        // is turned into a UserException.
        try { XlKit.Save(wb, path); }
        catch (IOException ex) { throw new UserException("Không ghi được tệp Excel (đang mở trong Excel?): " + ex.Message); }
    }

    /// <summary>Lỗ khoan đã đọc → giếng thăm dò (coi thẳng đứng; góc dốc không có phương vị thì bỏ, kèm ghi chú).</summary>
    public static (List<Pit> Pits, List<string> Notes) PitsFromBoreholes(IEnumerable<Borehole> holes)
    {
        // One pit per hole, in input order; notes collect what the vertical model drops so the
        // caller can show it.
        var pits = new List<Pit>();
        var notes = new List<string>();
        foreach (var h in holes)
        {
            // Position and collar elevation are copied unchanged, and each interval keeps its
            // From/To depths, rock code and seam.
            pits.Add(new Pit
            {
                Name = h.Name, X = h.X, Y = h.Y, Z = h.Z,
                Layers = h.Intervals().Select(iv => new ExpInterval { From = iv.From, To = iv.To, Code = iv.Code, Seam = iv.Seam }).ToList(),
            });
            // A deviated hole is still stored as vertical; only this note records that the
            // deviation was dropped.
            if (h.Deviated) notes.Add($"Giếng {h.Name}: tệp có độ lệch — giếng coi thẳng đứng, bỏ độ lệch.");
            // Dips in the file carry no dip azimuth, so they are not turned into attitudes; the
            // note counts them and points the user to the attitude tab.
            if (h.Dips.Count > 0) notes.Add($"Giếng {h.Name}: {h.Dips.Count} góc dốc trong tệp không có phương vị hướng dốc — nhập thế nằm ở thẻ \"Thế nằm\".");
        }
        return (pits, notes);
    }

    // ═══════════════════════════════════════════════════════════════ mặt bằng

    /// <summary>Vẽ lại mặt bằng ĐCTD. Trả về số công trình vẽ.</summary>
    public static int DrawPlan(Document doc, GeoProject p, GeoPlanStyle s, RockTable rocks)
    {
        // The document lock covers every group written below; each group is committed on its own,
        // so earlier groups stay even if a later one throws.
        using var dl = doc.LockDocument();
        var r = s.Radius;
        var th = s.TextHeight;
        int n = 0;

        // Trenches with fewer than two axis points or an axis of 0.01 m or less are skipped and
        // not counted.
        foreach (var t in p.Exploration.Trenches.Where(t => t.Axis.Count >= 2 && t.Length > 0.01))
        {
            var key = $"{Tag}H|{t.Name}";
            // The old group with the same key is cleared before drawing, which makes DrawPlan a
            // redraw and not an append.
            DrawHelper.Clear(doc.Database, key);
            using var d = new DrawHelper(doc.Database, key);
            Layers(d);

            // trên bản vẽ x = Y, y = X.
            var axis = t.Axis.Select(v => (X: v.Y, Y: v.X)).ToList();
            // For example, radius 1 gives 0.5, while radius 0.4 would give 0.2 and is raised to
            // the 0.3 floor.
            double hw = Math.Max(r * 0.5, 0.3);                                   // nửa bề rộng hào
            // Left offset plus the reversed right offset gives one closed band of width 2·hw that
            // follows every bend of the axis.
            var poly = Offset(axis, hw).Concat(Enumerable.Reverse(Offset(axis, -hw))).ToList();
            d.Poly(poly, TrenchLayer, close: true);

            // đoạn than tô theo chiều dài dọc trục hào.
            foreach (var hit in t.AsBorehole().Seams(rocks.IsCoal, p.Canon))
            {
                // Seam roof and floor are lengths along the axis; SubAxis turns them into the
                // stretch of axis between them, with the cut points included.
                var sub = SubAxis(t, hit.Roof, hit.Floor);
                if (sub.Count < 2) continue;
                // Each coal stretch is filled as a solid band of the same width as the trench
                // outline.
                d.Hatch(Offset(sub, hw).Concat(Enumerable.Reverse(Offset(sub, -hw))).ToList(), TrenchLayer, "SOLID", 1);
            }

            // nhãn đặt ngoài mút đầu, ngược hướng đoạn trục đầu tiên.
            var a = axis[0];
            // o is the drawing angle of the first axis segment; the filter above guarantees index
            // 1 exists.
            var o = Math.Atan2(axis[Math.Min(1, axis.Count - 1)].Y - a.Y, axis[Math.Min(1, axis.Count - 1)].X - a.X);
            // The label starts 2.5 text heights behind the first end point, opposite to o, and is
            // raised 0.3 heights.
            TrenchLabel(d, t, a.X - Math.Cos(o) * th * 2.5, a.Y - Math.Sin(o) * th * 2.5 + th * 0.3, th, LabelLayer);
            // thế nằm: đường phương + vạch chỉ hướng dốc.
            foreach (var at in t.Attitudes)
            {
                // at.At is a length along the axis; PointAt gives the project point, which is
                // swapped to drawing x,y in the call below.
                var v = t.PointAt(at.At);
                DrawAttitude(d, v.Y, v.X, at.DipAzimuth, at.Dip, th);
            }
            d.Commit();
            n++;
        }

        // ── giếng: ô vuông + tên + cao độ miệng + cao độ trụ vỉa / đáy + dày than ──
        foreach (var x in p.Exploration.Pits)
        {
            var key = $"{Tag}G|{x.Name}";
            DrawHelper.Clear(doc.Database, key);
            using var d = new DrawHelper(doc.Database, key);
            Layers(d);
            // ex, ey are drawing x and y after the X/Y swap.
            double ex = x.Y, ey = x.X;
            // Square with half-side 0.9·radius around the collar; the DBPoint below keeps the
            // collar elevation as its Z.
            double sq = r * 0.9;
            d.Poly(new[] { (ex - sq, ey - sq), (ex + sq, ey - sq), (ex + sq, ey + sq), (ex - sq, ey + sq) }, PitLayer, close: true);
            d.Add(new DBPoint(new Point3d(ex, ey, x.Z)), PitLayer);
            double gap = th * 0.3;
            // Name goes right-aligned to the left of the square and the collar elevation
            // left-aligned to the right, both just above the pit's y.
            d.Text(x.Name, ex - sq - gap, ey + th * 0.15, th, LabelLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextBase);
            d.AsNumber(d.Text(GeologyService.Z(x.Z), ex + sq + th * 0.2, ey + th * 0.25, th, LabelLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase));
            // vỉa chọn trong kiểu vẽ; không chọn vỉa thì có thể ghi cao độ đáy giếng.
            var seam = s.Seam.Length > 0
                    ? p.SeamsOf(x.ToBorehole(), rocks).FirstOrDefault(h => string.Equals(h.Seam, s.Seam, StringComparison.OrdinalIgnoreCase))
                    : null;
            // With a chosen seam that the pit hits, the floor elevation is collar Z minus floor
            // depth, for example 120 − 8.5 = 111.5. With no seam chosen and ShowBottom set, the
            // pit bottom is used. A seam that is chosen but not hit gives null, so nothing is
            // drawn.
            double? coalZ = seam is not null ? x.Z - seam.Floor
                          : s.Seam.Length == 0 && s.ShowBottom && x.Layers.Count > 0 ? x.Z - x.Bottom
                          : null;
            if (coalZ is double cz)
            {
                // Leader from the square's right edge, 4 text heights long, with the lower
                // elevation written under it so the two elevations sit above and below the line.
                d.Add(new Line(new Point3d(ex + sq, ey, 0), new Point3d(ex + sq + th * 0.2 + th * 3.8, ey, 0)), LabelLayer);
                d.AsNumber(d.Text(GeologyService.Z(cz), ex + sq + th * 0.2, ey - th * 0.25, th, LabelLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop));
            }
            // chiều dày than dưới tên giếng + mọi "Thế nằm" của giếng.
            if (seam is not null)
                d.AsNumber(d.Text(seam.CoalLength.ToString("0.00", Inv), ex - sq - th * 0.3, ey - th * 0.35, th * 0.6, LabelLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextTop));
            // Each attitude is drawn at the pit centre, so several attitudes of one pit overlap at
            // one point.
            foreach (var at in x.Attitudes) DrawAttitude(d, ex, ey, at.DipAzimuth, at.Dip, th);
            d.Commit();
            n++;
        }

        // ── lộ vỉa: chấm tròn + tên + vỉa (chiều dày) + thế nằm ──
        foreach (var o in p.Exploration.Outcrops)
        {
            var key = $"{Tag}L|{o.Name}";
            DrawHelper.Clear(doc.Database, key);
            using var d = new DrawHelper(doc.Database, key);
            Layers(d);
            double ex = o.Y, ey = o.X;
            // Marker size is 0.35·radius with a 0.2 floor.
            double mk = Math.Max(r * 0.35, 0.2);
            var pl = new Polyline();
            // Two vertices with bulge 1 make two half-circle arcs; with start and end width equal
            // to mk, the closed polyline draws as a filled round dot.
            pl.AddVertexAt(0, new Point2d(ex - mk / 2, ey), 1, mk, mk);
            pl.AddVertexAt(1, new Point2d(ex + mk / 2, ey), 1, mk, mk);
            pl.Closed = true;
            d.Add(pl, OutcropLayer);
            d.Add(new DBPoint(new Point3d(ex, ey, o.Z)), OutcropLayer);
            d.Text(o.Name, ex - mk - th * 0.3, ey + th * 0.15, th * 0.8, LabelLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextBase);
            // Seam name is passed through the project's Canon mapping; an empty result skips the
            // seam label.
            string seam = p.Canon(o.Seam);
            // Thickness is appended in brackets only when it is positive, for example "V5 (1.20)".
            if (seam.Length > 0)
                d.Text(seam + (o.Thickness > 0 ? " (" + o.Thickness.ToString("0.00", Inv) + ")" : ""), ex - mk - th * 0.3, ey - th * 0.35, th * 0.6, LabelLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextTop);
            // An outcrop without a positive dip gets no attitude symbol.
            if (o.Dip > 0) DrawAttitude(d, ex, ey, o.DipAzimuth, o.Dip, th);
            d.Commit();
            n++;
        }

        // ── cửa lò: nửa vòng miệng + trục theo phương vị + tên + cao độ ──
        foreach (var o in p.Exploration.Portals)
        {
            var key = $"{Tag}C|{o.Name}";
            DrawHelper.Clear(doc.Database, key);
            using var d = new DrawHelper(doc.Database, key);
            Layers(d);
            double ex = o.Y, ey = o.X;
            // Azimuth là phương vị địa lý (tính từ Bắc theo chiều kim đồng hồ).
            var ra = o.Azimuth * Math.PI / 180;
            // Unit vector (sn, cs) in drawing x,y points along the azimuth: 0° gives +y, 90° gives
            // +x.
            double sn = Math.Sin(ra), cs = Math.Cos(ra);
            double hw = r * 1.2;                                          // bán kính miệng lò
            // nửa vòng tròn miệng lò, quay về phía trục lò.
            var arc = new List<(double X, double Y)> { (ex - cs * hw, ey + sn * hw) };
            // 12 segments: 11 interior points plus the two diameter ends; close:true shuts the
            // flat side.
            const int segs = 12;
            for (int i = 1; i < segs; i++)
            {
                double at = Math.PI * i / segs;
                double cc = Math.Cos(at), ss = Math.Sin(at);
                arc.Add((ex - cs * hw * cc + sn * hw * ss, ey + sn * hw * cc + cs * hw * ss));
            }
            arc.Add((ex + cs * hw, ey - sn * hw));
            d.Poly(arc, PortalLayer, close: true);
            d.Add(new Line(new Point3d(ex, ey, 0), new Point3d(ex + sn * hw * 3, ey + cs * hw * 3, 0)), PortalLayer);
            d.Add(new DBPoint(new Point3d(ex, ey, o.Z)), PortalLayer);
            // Name and elevation go 1.4 radii behind the mouth, opposite the axis, stacked
            // downward.
            d.Text(o.Name, ex - sn * hw * 1.4, ey - cs * hw * 1.4 - th * 0.3, th, LabelLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
            d.AsNumber(d.Text(GeologyService.Z(o.Z), ex - sn * hw * 1.4, ey - cs * hw * 1.4 - th * 1.6, th * 0.7, LabelLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop));
            d.Commit();
            n++;
        }

        // ── tuyến thăm dò: polyline qua mọi điểm + tên ở hai đầu (A … A') ──
        foreach (var l in p.Exploration.Lines.Where(l => l.Points.Count >= 2 && l.Length > 0.01))
        {
            var key = $"{Tag}T|{l.Name}";
            DrawHelper.Clear(doc.Database, key);
            using var d = new DrawHelper(doc.Database, key);
            // The line layer is declared here with its own colour before the shared layers,
            // because Layers() does not create it.
            d.Layer(LineLayer, 8, LineWeight.ByLineWeightDefault);          // lớp RIÊNG + màu riêng
            Layers(d);
            // trên bản vẽ x = Y, y = X — xếp TẤT CẢ đỉnh, không chỉ hai mút.
            var plan = l.Points.Select(v => (X: v.Y, Y: v.X)).ToList();
            d.Poly(plan, LineLayer, close: false);
            // Puts a label 1.5 text heights beyond the end point at, continuing the direction from
            // the neighbour vertex toward it; if the two points coincide, no label is drawn.
            void Txt(string? text, (double X, double Y) at, (double X, double Y) toward)
            {
                var dx = at.Item1 - toward.Item1;
                var dy = at.Item2 - toward.Item2;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) return;
                d.Text(text, at.Item1 + dx / len * th * 1.5, at.Item2 + dy / len * th * 1.5, th, LineLayer,
                       TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
            }
            // The start gets the plain name and the end the primed name, so a line named A reads A
            // … A'.
            Txt(l.Name, plan[0], plan[1]);
            Txt(l.Name + "'", plan[^1], plan[^2]);
            d.Commit();
            n++;
        }
        return n;
    }

    /// <summary>
    /// Removes every exploration plan group of every kind in one pass, because all keys begin with
    /// Tag; returns what DrawHelper.Clear reports.
    /// </summary>
    public static int ClearPlan(Document doc)
    {
        using var dl = doc.LockDocument();
        return DrawHelper.Clear(doc.Database, t => t.StartsWith(Tag, StringComparison.Ordinal));
    }

    /// <summary>
    /// Declares the plan layers on the helper; the exploration-line and portal layers are not in
    /// this list.
    /// </summary>
    static void Layers(DrawHelper d)
    {
        d.Layer(TrenchLayer, 1, LineWeight.ByLineWeightDefault);
        d.Layer(PitLayer, 1, LineWeight.ByLineWeightDefault);
        d.Layer(OutcropLayer, 1, LineWeight.ByLineWeightDefault);
        d.Layer(AttitudeLayer, 1, LineWeight.ByLineWeightDefault);
        d.Layer(LabelLayer, 7, LineWeight.ByLineWeightDefault);
    }

    /// <summary>Ký hiệu thế nằm: đường phương + vạch ngắn chỉ hướng dốc + số đo góc dốc.</summary>
    static void DrawAttitude(DrawHelper d, double e, double n, double dipAz, double dip, double th)
    {
        // dipAz là phương vị địa lý, KHÔNG phải góc Toán.
        var ra = dipAz * Math.PI / 180;
        var dN = Math.Sin(ra);
        var dE = Math.Cos(ra);
        double len = th * 1.25;
        double head = th * 0.8;
        d.Add(new Line(new Point3d(e - dE * len, n + dN * len, 0), new Point3d(e + dE * len, n - dN * len, 0)), AttitudeLayer);
        // Dip tick along (sin, cos), so an azimuth of 90° points to +x (east) and 0° to +y; the
        // dip value is written just past its tip.
        d.Add(new Line(new Point3d(e, n, 0), new Point3d(e + dN * head, n + dE * head, 0)), AttitudeLayer);
        d.AsNumber(d.Text(dip.ToString("0.#", Inv) + "°", e + dN * (head + th * 0.6), n + dE * (head + th * 0.6), th * 0.7, AttitudeLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid));
    }

    /// <summary>
    /// Shifts a polyline sideways by dist, positive to the left of the travel direction, and
    /// returns one point per input point.
    /// </summary>
    static List<(double X, double Y)> Offset(IReadOnlyList<(double X, double Y)> pts, double dist)
    {
        (double dx, double dy) Norm(int i)
        {
            // Left unit normal (−dy, dx) of segment i; a zero-length segment gives (0, 0), so its
            // end points are not moved by it.
            double dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            return len < 1e-12 ? (0, 0) : (-dy / len, dx / len);
        }

        var outPts = new List<(double X, double Y)>();
        for (int i = 0; i < pts.Count; i++)
        {
            (double dx, double dy) dir;
            // End points use the normal of their only segment, so the band ends square to the
            // axis.
            if (i == 0) dir = Norm(0);
            else if (i == pts.Count - 1) dir = Norm(i - 1);
            else
            {
                var a = Norm(i - 1); var b = Norm(i);
                // Inner vertices use the bisector of the two neighbouring normals; opposite
                // normals (a full reversal) cancel out, and the first normal is used instead.
                double bx = a.dx + b.dx, by = a.dy + b.dy;
                double bl = Math.Sqrt(bx * bx + by * by);
                if (bl < 1e-9) dir = a;
                else
                {
                    bx /= bl; by /= bl;
                    // Miter scale 1/cos(half turn) keeps the offset edges parallel to both
                    // segments; for a 90° bend it is 1/0.707 ≈ 1.41. The 0.25 floor caps sharp
                    // bends at 4× dist.
                    double k = 1.0 / Math.Max(0.25, bx * a.dx + by * a.dy);   // miter, chặn đỉnh gấp khúc nhọn
                    dir = (bx * k, by * k);
                }
            }
            outPts.Add((pts[i].X + dir.dx * dist, pts[i].Y + dir.dy * dist));
        }
        return outPts;
    }

    /// <summary>Đoạn trục giữa hai chiều dài (gồm cả điểm cắt đã nội suy) — than càng đi theo trục.</summary>
    static List<(double X, double Y)> SubAxis(Trench t, double m1, double m2)
    {
        var outPts = new List<(double X, double Y)>();
        var a = t.PointAt(m1);
        outPts.Add((a.Y, a.X));
        double len = 0;
        for (int i = 1; i < t.Axis.Count; i++)
        {
            len += Math.Sqrt(Math.Pow(t.Axis[i].X - t.Axis[i - 1].X, 2) + Math.Pow(t.Axis[i].Y - t.Axis[i - 1].Y, 2));
            // Only vertices lying strictly inside (m1, m2), with a 1e-6 tolerance, are kept
            // between the two interpolated end points; lengths are measured in plan X/Y only.
            if (len > m1 + 1e-6 && len < m2 - 1e-6) outPts.Add((t.Axis[i].Y, t.Axis[i].X));
        }
        var b = t.PointAt(m2);
        outPts.Add((b.Y, b.X));
        return outPts;
    }

    /// <summary>Trục hào từ đường đã chọn (đường vẽ phẳng Z=0 ⇒ cao độ nội suy theo hai mút của trục cũ).</summary>
    public static List<TrenchVertex>? AxisFromCurve(Database db, ObjectId id, Trench? old)
    {
        // An open/close transaction only reads the entity and its vertices; nothing is modified.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var pts = new List<Point3d>();
        // Lightweight, 3D and 2D polylines and lines are accepted; any other entity returns null,
        // as does a curve with fewer than two points.
        switch (tr.GetObject(id, OpenMode.ForRead))
        {
            case Polyline pl:
                for (int i = 0; i < pl.NumberOfVertices; i++)
                { var p = pl.GetPoint2dAt(i); pts.Add(new Point3d(p.X, p.Y, pl.Elevation)); }
                break;
            case Polyline3d pl:
                foreach (ObjectId v in pl) pts.Add(((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position);
                break;
            case Polyline2d pl:
                foreach (ObjectId v in pl) { var q = ((Vertex2d)tr.GetObject(v, OpenMode.ForRead)).Position; pts.Add(new Point3d(q.X, q.Y, pl.Elevation)); }
                break;
            case Line ln:
                pts.Add(ln.StartPoint); pts.Add(ln.EndPoint);
                break;
            default: return null;
        }
        tr.Commit();
        if (pts.Count < 2) return null;
        // Drawing x,y is swapped back into project X,Y here, the inverse of the plan drawing.
        var axis = pts.Select(q => new TrenchVertex { X = q.Y, Y = q.X, Z = q.Z }).ToList();
        // trục vẽ phẳng (mọi Z bằng 0): cao độ nội suy TUYẾN TÍNH theo chiều dài giữa hai mút của trục cũ.
        if (axis.All(v => Math.Abs(v.Z) < 1e-9) && old?.Axis is { Count: >= 2 })
        {
            var z0 = old.Axis[0].Z;
            var z1 = old.Axis[^1].Z;
            var total = 0d;
            var cum = new List<double> { 0 };
            // cum[i] is the plan length from the start to vertex i, and total is the whole length.
            for (int i = 1; i < axis.Count; i++) cum.Add(total += Math.Sqrt(Math.Pow(axis[i].X - axis[i - 1].X, 2) + Math.Pow(axis[i].Y - axis[i - 1].Y, 2)));
            for (int i = 0; i < axis.Count; i++)
                axis[i].Z = total > 0 ? z0 + (z1 - z0) * cum[i] / total : z0;
        }
        return axis;
    }

    // ═══════════════════════════════════════════════════ mặt cắt: chi tiết + phối cảnh

    /// <summary>
    /// Công trình thăm dò cách tuyến không quá maxOffset, chiếu lên mặt cắt: giếng, hào và các dấu
    /// lộ vỉa / thế nằm. Null khi chưa có số liệu thăm dò.
    /// </summary>
    public static ExplorationOnSection? ForSection(GeoProject p, RockTable rocks,
        IReadOnlyList<(double X, double Y)> line, double maxOffset)
    {
        // Returns null only when no exploration works exist at all; works that are all too far
        // from the line give an empty result instead.
        if (p.Exploration.Count == 0) return null;
        var pits = ExplorationSection.Pits(p, rocks, line, maxOffset);
        var marks = ExplorationSection.Outcrops(p, line, maxOffset);
        // Marks hold outcrops near the line plus the marks from the projected pits; trenches carry
        // their own marks.
        marks.AddRange(ExplorationSection.PitMarks(p, pits, line));
        return new ExplorationOnSection(pits, ExplorationSection.Trenches(p, rocks, line, maxOffset), marks);
    }

    /// <summary>
    /// Cột giếng trên mặt cắt: mỗi đoạn lớp là một dải trám theo đá; trên miệng có ký hiệu, cao độ,
    /// tên và khoảng cách tới tuyến; cạnh vỉa ghi chiều dày; dưới đáy ghi chiều sâu.
    /// </summary>
    public static void DrawPitColumns(DrawHelper d, GeoSectionFrame f, IEnumerable<SectionHole> pits, RockTable rocks,
        double mapScale, double cw, double h, ISet<string> substituted)
    {
        // Each strip is one interval between two projected points (S, Z); its trapezoid has width
        // cw in drawing units, centred on each end's S.
        d.Layer(SectionLayer, 7, LineWeight.ByLineWeightDefault);
        foreach (var sh in pits)
        {
            foreach (var st in sh.Strips)
            {
                var (tx, ty) = f.ToXy(st.Top.S, st.Top.Z);
                var (bx, by) = f.ToXy(st.Bottom.S, st.Bottom.Z);
                var poly = new List<(double X, double Y)>
                {
                    (tx - cw / 2, ty), (bx - cw / 2, by), (bx + cw / 2, by), (tx + cw / 2, ty),
                };
                // Hatching is drawn before the outline so the border stays on top; an unknown rock
                // code gives an outline only. Substituted hatch names are gathered into
                // substituted.
                if (rocks.Find(st.Interval.Code) is { } rock) GeologySectionService.HatchRing(d, poly, SectionLayer, rock, mapScale, substituted);
                d.Poly(poly, SectionLayer, close: true);
            }
            var (cx, cy) = f.ToXy(sh.Collar.S, sh.Collar.Z);
            // ký hiệu miệng giếng: hình chữ nhật đứng trên miệng.
            double pw = h * 0.6;
            d.Poly(new[] { (cx - pw, cy), (cx + pw, cy), (cx + pw, cy + pw * 2), (cx - pw, cy + pw * 2) },
                   SectionLayer, close: true);
            // Labels stack upward from 2.5·pw: collar elevation, then the underlined name (%%U)
            // 1.2·h higher, then the distance to the line, shown only above 0.5 m.
            d.AsNumber(d.Text(sh.Hole.Z.ToString("0.00", Inv), cx, cy + pw * 2.5, h * 0.8, SectionLayer,
                              TextHorizontalMode.TextCenter, TextVerticalMode.TextBase));
            d.Text("%%U" + sh.Hole.Name, cx, cy + pw * 2.5 + h * 1.2, h, SectionLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
            if (sh.MinOffset > 0.5)
                d.Text($"cách tuyến {sh.MinOffset:0.#} m", cx, cy + pw * 2.5 + h * 2.6, h * 0.55, SectionLayer,
                       TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
            // vỉa: chấm nóc/trụ + chiều dày (chiều dày than).
            foreach (var k in sh.Seams)
            {
                var (rx, ry) = f.ToXy(k.Roof.S, k.Roof.Z);
                var (ex, ey) = f.ToXy(k.Floor.S, k.Floor.Z);
                d.Add(new DBPoint(new Point3d(rx, ry, 0)), "DC-MC_VIA");
                d.Add(new DBPoint(new Point3d(ex, ey, 0)), "DC-MC_VIA");
                // Seam label reads "total length (coal length)", for example "2.40 (1.85)", placed
                // to the right of the column at mid-seam height.
                d.AsNumber(d.Text(k.Hit.Length.ToString("0.00", Inv) + " (" + k.Hit.CoalLength.ToString("0.00", Inv) + ")",
                    (rx + ex) / 2 + cw / 2 + h * 0.3, (ry + ey) / 2, h * 0.7, SectionLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid));
            }
            var (bx2, by2) = f.ToXy(sh.Bottom.S, sh.Bottom.Z);
            // The pit's total depth is written just under the projected bottom point.
            d.AsNumber(d.Text(sh.Hole.Bottom.ToString("0.00", Inv), bx2, by2 - h * 0.4, h * 0.7, SectionLayer,
                              TextHorizontalMode.TextCenter, TextVerticalMode.TextTop));
        }
    }

    /// <summary>Chiếu công trình thăm dò (cột giếng, hào, dấu) và đứt gãy lên mặt cắt đã vẽ.</summary>
    public static (int Holes, int Trenches, int OffLine, int Faults) ProjectOnExisting(Document doc,
        GeoSectionFrame f, GeoProject p, RockTable rocks, double maxOffset, double cw, bool exploration, bool faults, double h)
    {
        // The line is taken from the frame's plan polyline and reversed when the frame says it was
        // drawn backwards, so stations grow the same way as on the section.
        var line = f.PlanXy();
        if (line.Count < 2) throw new UserException("Mặt cắt " + f.Line + ": chưa có tuyến trên bình đồ.");
        if (f.PlanReversed) line.Reverse();                         // tuyến vẽ ngược chiều thì đảo lại
        // Same frame with the X origin moved by PlanOffset; every projected item is drawn in pf,
        // not in f.
        var pf = new GeoSectionFrame       // khung hiện tại, gốc Ox dời theo PlanOffset
        { Set = f.Set, Line = f.Line, Ox = f.Ox + f.PlanOffset, Oy = f.Oy, Bottom = f.Bottom, Top = f.Top, K = f.K, Length = f.Length, Scale = f.Scale };
        // Everything goes into one group keyed by the section's tag plus "|TD"; that key and any
        // sub-key below it are cleared first, so a rerun replaces the old projection.
        string tag = f.SectionTag + "|TD";
        var warnings = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int holes = 0, trenches = 0, marks = 0, faultN = 0;
        using var dl = doc.LockDocument();
        DrawHelper.Clear(doc.Database, t => t == tag || t.StartsWith(tag + "|", StringComparison.Ordinal));
        using var d = new DrawHelper(doc.Database, tag);
        if (exploration && ForSection(p, rocks, line, maxOffset) is { } exp)
        {
            // A non-positive frame scale falls back to 1000 for hatch scaling; the warnings set is
            // shared by both calls to collect substituted hatch names.
            DrawPitColumns(d, pf, exp.Pits, rocks, f.Scale > 0 ? f.Scale : 1000,
                cw, h, warnings);
            DrawOnSection(d, pf, exp, rocks, f.Scale > 0 ? f.Scale : 1000, cw, h, warnings);
            holes = exp.Pits.Count;
            trenches = exp.Trenches.Count;
            // The third returned value is the count of loose marks (outcrops and pit marks).
            marks = exp.Marks.Count;
        }
        // đứt gãy cắt qua tuyến.
        if (faults && p.Faults.Count > 0)
        {
            // Only faults that FaultGeometry.OnSection reports as crossing the line between the
            // frame's bottom and top are drawn and counted.
            var onLine = p.Faults.Where(x => FaultGeometry.OnSection(x, line, pf.Bottom, pf.Top, 1).Count > 0).ToList();
            GeologySectionService.DrawFaults(d, pf, onLine, line, h);
            faultN = onLine.Count;
        }
        // A single commit covers the columns, trenches, marks and faults together.
        d.Commit();
        return (holes, trenches, marks, faultN);
    }

    // ═══════════════════════════════════════════════════════ khối lượng đất đá

    /// <summary>Thông số tính khối lượng thăm dò lưu trong bản vẽ.</summary>
    public static ExpVolumeSettings LoadVolumeSettings(Database db)
        => DwgJsonStore.List<ExpVolumeSettings>(db, "ZALDELIA_DIACHAT_KLTD").FirstOrDefault() ?? new ExpVolumeSettings();

    /// <summary>
    /// Always saves under the entry "last", which LoadVolumeSettings then picks up.
    /// </summary>
    public static void SaveVolumeSettings(Database db, ExpVolumeSettings s) => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_KLTD", "last", s);

    /// <summary>Tiêu đề bảng khối lượng, khớp cột của VolumeRows.</summary>
    public static readonly string[] VolumeHeader = { "Loại", "Công trình", "Trạng thái / kích thước", "Chiều sâu h (m)", "Chiều dài L (m)", "Tiết diện F (m²)", "Khối lượng" };

    /// <summary>
    /// Each row has the same seven columns as VolumeHeader; lengths and areas use two decimals,
    /// volumes use VolumeService.F.
    /// </summary>
    public static List<string[]> VolumeRows(ExpVolumeResult r)
    {
        string F(double v) => v.ToString("0.00", Inv);
        var rows = new List<string[]>();
        foreach (var d in r.Drill)
            rows.Add(new[] { "Lỗ khoan", d.Name, HoleStatuses.Name(d.Status) + (d.Year is int y ? " " + y : "") + (d.Deviated ? ", cong" : ""),
                             F(d.Depth), "", "", F(d.Depth) + " m" });
        // One subtotal per status, in HoleStatuses.All order, and only for statuses that at least
        // one hole has.
        foreach (var st in HoleStatuses.All.Where(s => r.Drill.Any(d => d.Status == s)))
            rows.Add(new[] { "Cộng mét khoan — " + HoleStatuses.Name(st).ToLowerInvariant(), "", $"{r.Drill.Count(d => d.Status == st)} lỗ", "", "", "", F(r.DrillTotal(st)) + " m" });
        foreach (var t in r.Trenches)
            rows.Add(new[] { "Hào", t.Name, "b = " + F(t.Width) + " m, m = " + t.Slope.ToString("0.##", Inv) + (t.DefaultSize ? " (mặc định)" : ""),
                             F(t.Depth), F(t.Length), F(t.Area), VolumeService.F(t.Volume) + " m³" });
        if (r.Trenches.Count > 0)
            rows.Add(new[] { "Cộng hào", "", $"{r.Trenches.Count} hào", "", F(r.Trenches.Sum(t => t.Length)), "", VolumeService.F(r.TrenchTotal) + " m³" });
        foreach (var x in r.Pits)
            rows.Add(new[] { "Giếng", x.Name, F(x.A) + " × " + F(x.B) + " m" + (x.DefaultSize ? " (mặc định)" : ""),
                             F(x.Depth), "", F(x.A * x.B), VolumeService.F(x.Volume) + " m³" });
        if (r.Pits.Count > 0)
            rows.Add(new[] { "Cộng giếng", "", $"{r.Pits.Count} giếng", "", "", "", VolumeService.F(r.PitTotal) + " m³" });
        return rows;
    }

    /// <summary>Xuất khối lượng ra Excel; ô tiết diện, khối lượng và tổng là CÔNG THỨC, sửa số liệu thì số tự tính lại.</summary>
    public static void WriteVolumeExcel(string path, ExpVolumeResult r, string title)
    {
        // Builds four sheets: drilling metres, trenches, pits and the basis text; cells that
        // derive from others are written as formulas.
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var s = wb.AddWorksheet("Mét khoan");
        s.Cell(1, 1).Value = title; s.Cell(1, 1).Style.Font.Bold = true;
        var head = new[] { "STT", "Lỗ khoan", "Trạng thái", "Năm", "Chiều sâu (m)", "Lỗ cong" };
        for (int i = 0; i < head.Length; i++) s.Cell(3, i + 1).Value = head[i];
        s.Row(3).Style.Font.Bold = true;
        // Title in row 1, header in row 3, data from row 4; STT is therefore row − 3.
        int row = 4;
        foreach (var d in r.Drill)
        {
            s.Cell(row, 1).Value = row - 3;
            s.Cell(row, 2).Value = d.Name;
            s.Cell(row, 3).Value = HoleStatuses.Name(d.Status);            // năm ghi cột riêng để SUMIF theo trạng thái khớp
            if (d.Year is int yr) s.Cell(row, 4).Value = yr;
            s.Cell(row, 5).Value = Math.Round(d.Depth, 2);
            s.Cell(row, 6).Value = d.Deviated ? "có" : "";
            ++row;
        }
        // With no holes, dataEnd stays 4, so the formulas point at an empty row 4 and evaluate to
        // 0.
        int dataEnd = Math.Max(4, row - 1);
        row++;
        // One SUMIF row for every known status, even those with no hole, after one blank row; it
        // matches column C text exactly, which is why the year sits in column D.
        foreach (var st in HoleStatuses.All)
        {
            s.Cell(row, 2).Value = "Cộng " + HoleStatuses.Name(st).ToLowerInvariant();
            s.Cell(row, 5).FormulaA1 = $"SUMIF($C$4:$C${dataEnd},\"{HoleStatuses.Name(st)}\",$E$4:$E${dataEnd})";
            row++;
        }
        s.Cell(row, 2).Value = "Tổng mét khoan";
        s.Cell(row, 5).FormulaA1 = $"SUM($E$4:$E${dataEnd})";
        s.Row(row).Style.Font.Bold = true;
        s.Columns().AdjustToContents();
        // hào
        var sh = wb.AddWorksheet("Hào");
        var headH = new[] { "STT", "Hào", "Chiều dài L (m)", "Chiều sâu h (m)", "Rộng đáy b (m)", "Hệ số mái m",
                            "F = (b + m·h)·h (m²)", "V = F · L (m³)", "Kích thước" };
        for (int i = 0; i < headH.Length; i++) sh.Cell(1, i + 1).Value = headH[i];
        sh.Row(1).Style.Font.Bold = true;
        row = 2;
        foreach (var t in r.Trenches)
        {
            sh.Cell(row, 1).Value = row - 1;
            sh.Cell(row, 2).Value = t.Name;
            // Inputs are rounded before they are written, so the formulas work from the rounded
            // values shown in the sheet.
            sh.Cell(row, 3).Value = Math.Round(t.Length, 2);
            sh.Cell(row, 4).Value = Math.Round(t.Depth, 2);
            sh.Cell(row, 5).Value = Math.Round(t.Width, 3);
            sh.Cell(row, 6).Value = Math.Round(t.Slope, 3);
            // F = (b + m·h)·h: b 0.8, m 0.5 and h 1.2 give (0.8 + 0.6)·1.2 = 1.68 m²; with L 10 m,
            // the next column gives 16.8 m³.
            sh.Cell(row, 7).FormulaA1 = $"(E{row}+F{row}*D{row})*D{row}";
            sh.Cell(row, 8).FormulaA1 = $"G{row}*C{row}";
            sh.Cell(row, 9).Value = t.DefaultSize ? "mặc định của bảng tính" : "theo số liệu hào";
            row++;
        }
        sh.Cell(row, 2).Value = "Tổng";
        // The total formula is written only when there are rows; an empty sheet gets just the
        // "Tổng" label.
        if (r.Trenches.Count > 0) sh.Cell(row, 8).FormulaA1 = $"SUM(H2:H{row - 1})";
        sh.Row(row).Style.Font.Bold = true;
        sh.Columns().AdjustToContents();
        // giếng
        var sg = wb.AddWorksheet("Giếng");
        var headG = new[] { "STT", "Giếng", "Chiều sâu h (m)", "a (m)", "b (m)", "V = a · b · h (m³)", "Kích thước" };
        for (int i = 0; i < headG.Length; i++) sg.Cell(1, i + 1).Value = headG[i];
        sg.Row(1).Style.Font.Bold = true;
        row = 2;
        foreach (var x in r.Pits)
        {
            sg.Cell(row, 1).Value = row - 1;
            sg.Cell(row, 2).Value = x.Name;
            sg.Cell(row, 3).Value = Math.Round(x.Depth, 2);
            sg.Cell(row, 4).Value = Math.Round(x.A, 3);
            sg.Cell(row, 5).Value = Math.Round(x.B, 3);
            // V = a·b·h, for example 1.2 × 1.0 × 3 = 3.6 m³.
            sg.Cell(row, 6).FormulaA1 = $"D{row}*E{row}*C{row}";
            sg.Cell(row, 7).Value = x.DefaultSize ? "mặc định của bảng tính" : "theo số liệu giếng";
            row++;
        }
        sg.Cell(row, 2).Value = "Tổng";
        if (r.Pits.Count > 0) sg.Cell(row, 6).FormulaA1 = $"SUM(F2:F{row - 1})";
        sg.Row(row).Style.Font.Bold = true;
        sg.Columns().AdjustToContents();
        var basis = wb.AddWorksheet("Căn cứ");
        // One basis line per row in column A, which is widened to 150 for reading.
        for (int i = 0; i < ExplorationVolume.Basis.Length; i++) basis.Cell(i + 1, 1).Value = ExplorationVolume.Basis[i];
        basis.Column(1).Width = 150;
        try { XlKit.Save(wb, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new UserException($"Không ghi được {path} (tệp đang mở trong Excel?): {ex.Message}"); }
    }

    // ═══════════════════════════════════════════ chiếu công trình lên mặt cắt GEO

    public static void DrawOnSection(DrawHelper d, GeoSectionFrame f, ExplorationOnSection exp,
                                     RockTable rocks, double mapScale, double columnWidth,
                                     double h, ISet<string> substituted)
    {
        d.Layer(SectionLayer, 7, LineWeight.ByLineWeightDefault);
        // Thickness of the rock band drawn under a trench floor: a quarter of the column width, at
        // least 0.25.
        double band = Math.Max(columnWidth / 4, 0.25);          // bề dày dải đá dưới đáy hào

        (double x, double y) S(double s, double z) => f.ToXy(s, z);

        // dải đá dưới một đường đáy: trám theo mã đá + viền khép kín.
        void HatchBand(List<(double X, double Y)> bottom, int code)
        {
            if (bottom.Count < 2 || rocks.Find(code) is not { } rock) return;
            var ring = bottom.Concat(Enumerable.Reverse(bottom).Select(p => (p.X, p.Y - band))).ToList();
            GeologySectionService.HatchRing(d, ring, SectionLayer, rock, mapScale, substituted);
            d.Poly(ring, SectionLayer, close: true);
        }

        foreach (var st in exp.Trenches)
        {
            var t = st.Trench;
            double hw = Math.Max(columnWidth / 4, 0.25);
            // hào cắt gần vuông góc tuyến (trải ngắn) vẽ như một cột hẹp tại điểm cắt.
            bool narrow = st.Spread < columnWidth / 2;
            double bs, bz;
            if (narrow)
            {
                // The column's station is the mean of the strips' mean top stations, and 0 when
                // there are no strips.
                var medianS = st.Strips.Count > 0 ? st.Strips.Average(x => x.Top.Average(p => p.S)) : 0;
                var v = t.PointAt(st.CrossM);
                // dải đá dưới đáy theo lớp chứa điểm cắt.
                var containing = t.Layers.FirstOrDefault(l => st.CrossM >= l.From - 1e-6 && st.CrossM <= l.To + 1e-6);
                if (containing is not null)
                    HatchBand(new List<(double X, double Y)> { S(medianS - hw, v.Z - t.Depth), S(medianS + hw, v.Z - t.Depth) }, containing.Code);
                // Open U: both walls go from the surface at the crossing down t.Depth, joined by
                // the floor.
                d.Poly(new[] { S(medianS - hw, v.Z), S(medianS - hw, v.Z - t.Depth), S(medianS + hw, v.Z - t.Depth), S(medianS + hw, v.Z) },
                       SectionLayer, close: false);
                bs = medianS;
                bz = v.Z;
            }
            else
            {
                // dải đá dưới đáy từng đoạn + một polyline HỞ: miệng đầu → dọc đáy → miệng cuối.
                foreach (var w in st.Strips)
                    HatchBand(w.Bottom.Select(p => S(p.X, p.Y)).ToList(), w.Layer.Code);
                // Floor points carry station in X and elevation in Y, while top points use S and
                // Z.
                var bot = st.Strips.SelectMany(x => x.Bottom).ToList();
                var top = st.Strips.SelectMany(x => x.Top).ToList();
                if (bot.Count >= 2)
                    d.Poly(new[] { S(top[0].S, top[0].Z) }.Concat(bot.Select(p => S(p.X, p.Y)))
                            .Concat(new[] { S(top[^1].S, top[^1].Z) }).ToList(), SectionLayer, close: false);
                // The label sits at the middle of the top station range, at the highest top
                // elevation.
                bs = (top.Min(p => p.S) + top.Max(p => p.S)) / 2;
                bz = top.Max(p => p.Z);
            }
            var (tx, ty) = S(bs, bz);
            TrenchLabel(d, t, tx, ty + h * 0.6, h * 0.9, SectionLayer);
            if (st.MinOffset > 0.5)
                d.Text($"cách tuyến {st.MinOffset:0.#} m", tx, ty + h * 1.9, h * 0.55, "DC-MC_GHI_CHU",
                       TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
            // lộ vỉa / thế nằm trên hào; hào hẹp thì dồn về cột hào.
            foreach (var m in st.Marks)
                DrawMark(d, f, m, h, narrow ? (st.Strips.Count > 0 ? st.Strips.Average(x => x.Top.Average(p => p.S)) : m.S) : (double?)null);
        }
        foreach (var m in exp.Marks)                          // giếng / lộ vỉa ngoài hào
            DrawMark(d, f, m, h, null);
    }

    /// <summary>
    /// Writes the trench name with its first attitude as "name-azimuth°" then the dip, joined by a
    /// slash and underlined, centred on x; without an attitude only the name is written, centred.
    /// </summary>
    static void TrenchLabel(DrawHelper d, Trench t, double x, double y, double th, string layer)
    {
        var att = t.Attitudes.FirstOrDefault();
        if (att is null) { d.Text(t.Name, x, y, th, layer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBase); return; }
        // "%%D" is the AutoCAD degree-sign code; both texts are made at (x, y) first and moved
        // once their widths are known.
        var tx = d.Text(t.Name + "-" + att.DipAzimuth.ToString("0.#", Inv) + "%%D", x, y, th, layer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
        var tb = d.Text(att.Dip.ToString("0.#", Inv) + "%%D", x, y, th, layer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
        static double Width(DBText t, double fallback)
        {
            // Width is read from the text's extents; if AutoCAD cannot give them, the estimate
            // passed in is used (4·th for the name part, 1.5·th for the dip).
            try { var ext = t.GeometricExtents; return ext.MaxPoint.X - ext.MinPoint.X; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return fallback; }
        }
        var wTop = Width(tx, th * 4);
        var wDip = Width(tb, th * 1.5);
        double gap = th * 0.55;
        double total = wTop + gap + wDip;
        // căn giữa cả cụm quanh x.
        double hx = x - total / 2;
        tx.Position = new Point3d(hx, y, 0);
        tb.Position = new Point3d(hx + wTop + gap, y, 0);
        // gạch chéo phân cách + gạch chân dưới góc dốc.
        double ux = hx + wTop + th * 0.05;
        double uy = y - th * 0.08;
        // The slash rises from just past the name text to the start of the dip text over 1.25 text
        // heights; the underline runs from there to 0.2·th past the group's end.
        d.Add(new Line(new Point3d(ux, uy, 0), new Point3d(ux + gap, uy + th * 1.25, 0)), layer);
        d.Add(new Line(new Point3d(ux, uy, 0), new Point3d(hx + total + th * 0.2, uy, 0)), layer);
    }

    static void DrawMark(DrawHelper d, GeoSectionFrame f, SectionMark m, double h, double? forceS)
    {
        // forceS lets DrawOnSection pin a mark to a narrow trench's column; otherwise the mark's
        // own station is used.
        var (x, y) = f.ToXy(forceS ?? m.S, m.Z);
        if (m.Kind != "Thế nằm")                              // thế nằm chỉ vẽ vạch dốc, không chấm
            d.Add(new DBPoint(new Point3d(x, y, 0)), "DC-MC_VIA");
        if (m.Kind == "Lộ vỉa")
        {
            // Outcrop: circle of radius 0.3·h with "work · seam" above it and, past 0.5 m, its
            // distance from the line.
            d.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, h * 0.3), SectionLayer);
            d.Text(m.Work + (m.Seam.Length > 0 ? " · " + m.Seam : ""), x, y + h * 0.6, h * 0.6, SectionLayer,
                   TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
            // lộ vỉa lệch tuyến ghi khoảng cách tới tuyến.
            if (Math.Abs(m.Offset) > 0.5)
                d.Text($"cách tuyến {Math.Abs(m.Offset):0.#} m", x, y + h * 1.4, h * 0.5, "DC-MC_GHI_CHU",
                       TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
        }
        if (!m.HasDip) return;
        // Beta is the apparent dip on the section in degrees; Dir gives the side (+S or −S) and 0
        // means horizontal.
        double b = m.Apparent.Beta * Math.PI / 180;
        double dx = m.Apparent.Dir == 0 ? 1 : m.Apparent.Dir * Math.Cos(b);     // hướng dương = về phía +S
        // Vertical part is multiplied by the frame's exaggeration K, then the tick is scaled to
        // 4·h: Beta 30°, Dir 1 and K 2 give (0.866, −1.0), length 1.323, and a tick of (2.62h,
        // −3.02h).
        double dz = -Math.Sin(b) * f.K;                                         // nhân hệ số phóng đứng K
        double len = Math.Sqrt(dx * dx + dz * dz), l = h * 4;
        dx = dx / len * l; dz = dz / len * l;
        // When Dir is 0 only dx is used; it equals the full 4·h only when Beta is 0.
        if (m.Apparent.Dir == 0)        // nằm ngang: vạch ngang cân hai bên
            d.Add(new Line(new Point3d(x - dx / 2, y, 0), new Point3d(x + dx / 2, y, 0)), SectionLayer);
        else d.Add(new Line(new Point3d(x, y, 0), new Point3d(x + dx, y + dz, 0)), SectionLayer);
        // góc dốc thật (góc dốc biểu kiến) ghi cạnh vạch, về phía vạch hướng tới.
        d.AsNumber(d.Text($"{m.Dip:0.#}° ({m.Apparent.Beta:0.#}°)", x + dx * 0.6 + (dx >= 0 ? h * 0.3 : -h * 0.3), y + dz * 0.6, h * 0.55, SectionLayer,
                          dx >= 0 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid));
    }
}
