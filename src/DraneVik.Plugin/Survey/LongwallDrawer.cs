/*
 * Draws one longwall profile into the database from a computed survey result, after removing any
 * entities left under the same face-and-survey tag. Horizontal position comes straight from
 * horizontal chainage measured from the first station. Vertical position is elevation times the
 * exaggeration, with the grid's lowest level placed on the top edge of the data table. The grid,
 * coal hatch, floor and roof lines, gates, notes, seam layers, table and title are all added
 * through one DrawHelper and committed together. The returned number counts what was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DB = Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Vẽ trắc dọc lò chợ: bảng số liệu theo điểm, lưới cao độ, dải vỉa than tô mẫu, đường nền/nóc,
/// lò đầu/cuối chợ, ghi chú điểm và tiêu đề.
/// Trang trí (lưới/chữ) lớp MC-TRACDOC_*; hình kỹ thuật lớp MC-LOCHO_* và DC-DUT_GAY.
/// </summary>
public static class LongwallDrawer
{
    public const string CoalLayer = "MC-LOCHO_THAN";
    public const string GateLayer = "MC-LOCHO_LO";
    public const string FaultLayer = "DC-DUT_GAY";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in every printed number, whatever the
    /// machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Hatch pattern names accepted for the coal band; any other style value falls back to SOLID in
    /// Draw.
    /// </summary>
    public static readonly HashSet<string> Patterns = new(StringComparer.OrdinalIgnoreCase)
    {
        "SOLID", "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI35", "ANSI36", "ANSI37", "ANSI38",
        "AR-CONC", "AR-SAND", "DOTS", "EARTH", "GRAVEL", "DASH", "LINE", "NET", "CROSS",
    };

    public enum RowKind { Floor, Height, Roof, Angle, Step, Chain, ChainH, Name }

    /// <summary>
    /// The list order is the top-to-bottom order of table rows, and its length sets the table
    /// height in Draw; the roof and horizontal-chainage rows appear only when the style flags ask
    /// for them, so a table has six to eight rows.
    /// </summary>
    public static List<(RowKind Kind, string Label)> Rows(LongwallStyle st)
    {
        var res = new List<(RowKind, string)>
        {
            (RowKind.Floor, "Cao độ nền (m)"),
            (RowKind.Height, "Chiều cao khấu (m)"),
        };
        if (st.RowRoof)
            res.Add((RowKind.Roof, "Cao độ nóc (m)"));
        res.Add((RowKind.Angle, "Góc dốc đoạn"));
        res.Add((RowKind.Step, "Khoảng cách lẻ (m)"));
        res.Add((RowKind.Chain, "Khoảng cách cộng dồn (m)"));
        if (st.RowHorizontal)
            res.Add((RowKind.ChainH, "Cộng dồn bằng (m)"));
        res.Add((RowKind.Name, "Tên điểm"));
        return res;
    }

    /// <summary>
    /// Reads stations[0] and the last station, so a successful result needs at least one station.
    /// With a failed result or no insert point, the old drawing is still cleared and 0 is returned.
    /// </summary>
    public static int Draw(DB.Database db, LongwallFace f, LongwallSurvey s, LongwallResult res)
    {
        // Xóa bản vẽ cũ cùng tag rồi vẽ lại
        var tag = LongwallService.Tag(f, s);
        OpenPit.DrawHelper.Clear(db, tag);
        if (!res.Ok || s.Insert == null) return 0;
        var n = 0;
        var st = f.Style;
        var stations = res.Stations;
        // Style sizes are in paper millimetres and K turns them into drawing units: with K = 2 and
        // an 8 mm row height, each table row is 16 units tall; mm below is simply that factor.
        var SC = st.K;
        var Z = st.Exaggeration;
        var rowH = st.RowMm * SC;
        var labelW = st.LabelMm * SC;
        var textH = st.TextMm * SC;
        var valH = st.ValueMm * SC;
        var mm = SC;
        var gw = Math.Max(0, st.GateWidth);
        var gh = Math.Max(0, st.GateHeight);
        var x0 = s.Insert[0];
        var y0 = s.Insert[1];
        var rows = Rows(st);
        // Seam layers are prepared before the helper opens and drawn later only when the first
        // list holds entries.
        var seam = LongwallSeamDrawer.Prepare(db, s);
        var top = y0 + rows.Count * rowH;
        // Vy reads hb through its closure, so hb must hold the grid's base level before anything
        // is drawn; it is assigned once the elevation range is known.
        var hb = 0.0;
        // Each side of the plot leaves 6 mm plus one gate width, so the head gate left of the
        // first station and the tail gate right of the last stay inside the frame.
        var padL = 6 * mm + gw;
        var xD = x0 + labelW;
        var xE = xD + padL;
        // One chainage metre is one drawing unit horizontally, and the first station lands at xE.
        double c0 = stations[0].ChainH;
        double Vx(double c) => xE + (c - c0);
        // Trục đứng: cao độ nhân hệ số phóng đứng, gốc tại đỉnh bảng số liệu
        double Vy(double z) => top + (z - hb) * Z;
        // Right edge shared by the table and the grid.
        var x1 = Vx(stations[stations.Count - 1].ChainH) + padL;
        using var h = new DrawHelper(db, tag);
        // Returns the count before the increment, but every call still adds one to n.
        int Add(DB.Entity e, string layer) { h.Add(e, layer); return n++; }
        void Ln(double ax, double ay, double bx, double by, string layer) =>
            Add(new DB.Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), layer);
        // Chữ chỉ gồm ký tự ASCII được in bằng kiểu chữ số
        var numStyle = NumberFont.Style(h.Db, h.Tr, st.NumberFont);
        void Txt(string text, double x, double y, double ht, DB.TextHorizontalMode hm, DB.TextVerticalMode vm, double rot = 0, string layer = "MC-TRACDOC_CHU")
        {
            if (text.Length == 0) return;
            var t = h.Text(text, x, y, ht, layer, hm, vm, rot);
            // Only all-ASCII text such as numbers gets the number font; labels with Vietnamese
            // letters keep the default style.
            if (text.All(ch => ch < 128)) NumberFont.Apply(t, h.Db, numStyle, st.NumberWidth);
            n++;
        }
        void Gate(double xa, double floor, string name)
        {
            // A zero width or height (negatives were clamped to zero above) turns gates off
            // entirely, labels included.
            if (gw <= 0 || gh <= 0) return;
            h.Poly(new[] { (xa, Vy(floor)), (xa + gw, Vy(floor)), (xa + gw, Vy(floor + gh)), (xa, Vy(floor + gh)) }, GateLayer, true);
            n++;
            Txt(name, xa + gw / 2, Vy(floor + gh) + 1.5 * mm, textH,
                DB.TextHorizontalMode.TextLeft, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2, GateLayer);
        }

        // Lưới cao độ: bao cả nền, nóc và nóc lò đầu/cuối chợ
        var levels = stations.Select(x => x.Floor)
            .Concat(stations.Where(x => x.Roof.HasValue).Select(x => x.Roof!.Value))
            .Append(stations[0].Floor + gh)
            .Append(stations[stations.Count - 1].Floor + gh)
            .ToList();
        var zMin = levels.Min();
        var zMax = levels.Max();
        // A non-positive GridStep asks Longwall.AutoGridStep for a step based on the elevation
        // span.
        var sp = st.GridStep > 0 ? st.GridStep : Longwall.AutoGridStep(zMax - zMin);
        // Example with levels from -123.4 to -110.2 and a 5 m step: hb = floor(-24.68)·5 − 5 =
        // -130, hhi = ceil(-22.04)·5 = -110, and since that is only 0.2 above the top level (under
        // 1.5), hhi becomes -105; this leaves one spare step below and at least 0.3 step above.
        hb = Math.Floor(zMin / sp) * sp - sp;
        var hhi = Math.Ceiling(zMax / sp) * sp;
        if (hhi - zMax < sp * 0.3) hhi += sp;
        // The 1e-6 tolerance keeps the last level from being skipped through drift in the repeated
        // additions.
        for (var a = hb; a <= hhi + 1e-6; a += sp)
        {
            Ln(xD, Vy(a), x1, Vy(a), "MC-TRACDOC_LUOI");                // lưới cao độ
            // Whole levels print without decimals, others with one.
            var lv = a.ToString(Math.Abs(a - Math.Round(a)) < 1e-6 ? "0" : "0.0", Inv);
            Txt(lv, xD - mm, Vy(a), valH,
                DB.TextHorizontalMode.TextRight, DB.TextVerticalMode.TextVerticalMid);   // số bên TRÁI
            Txt(lv, x1 + mm, Vy(a), valH,
                DB.TextHorizontalMode.TextLeft, DB.TextVerticalMode.TextVerticalMid);    // số bên PHẢI
        }
        Ln(xD, top, xD, Vy(hhi), "MC-TRACDOC_LUOI");
        Ln(x1, top, x1, Vy(hhi), "MC-TRACDOC_LUOI");

        // Các đoạn liên tục có cao độ nóc (ít nhất 2 điểm)
        var segs = new List<List<LongwallStation>> { new List<LongwallStation>() };
        // A station without roof closes the current run; a new list opens only after a non-empty
        // one, so consecutive missing roofs do not pile up empty lists.
        foreach (var station in stations)
        {
            if (station.Roof.HasValue)
                segs[segs.Count - 1].Add(station);
            else if (segs[segs.Count - 1].Count > 0)
                segs.Add(new List<LongwallStation>());
        }
        // A single station cannot form a band, so such runs are dropped along with a trailing
        // empty list; with roofs at stations 0–2 and 4 only [0,1,2] survives.
        segs = segs.Where(r => r.Count >= 2).ToList();

        // Tô vỉa than giữa nền và nóc theo từng đoạn
        var pat = (st.CoalPattern ?? "").Trim().ToUpperInvariant();
        if (!Patterns.Contains(pat)) pat = "SOLID";
        foreach (var seg in segs)
        {
            // Floor points left to right, then roof points right to left, give one closed outline
            // that does not cross itself.
            var pts = seg.Select(x => (Vx(x.ChainH), Vy(x.Floor)))
                .Concat(seg.AsEnumerable().Reverse().Select(x => (Vx(x.ChainH), Vy(x.Roof!.Value))))
                .ToList();
            // The pattern scale follows paper size and never drops below 0.01; the count rises
            // only when a hatch was actually made.
            if (h.Hatch(pts, LongwallDrawer.CoalLayer, pat, Math.Max(0.01, st.CoalScale * SC)) is not null) n++;
        }
        // Đường gióng từ đáy bảng lên nền tại mỗi điểm
        foreach (var station in stations)
            Ln(Vx(station.ChainH), y0, Vx(station.ChainH), Vy(station.Floor), "MC-TRACDOC_LUOI");
        // Đường nền và đường nóc
        h.Poly(stations.Select(x => (Vx(x.ChainH), Vy(x.Floor))), "MC-TRACDOC_NEN", false);
        // Polylines are counted here by hand, one per call.
        n++;
        foreach (var seg in segs)
        {
            h.Poly(seg.Select(x => (Vx(x.ChainH), Vy(x.Roof!.Value))), "MC-TRACDOC_NOC", false);
            n++;
        }
        // Lò đầu chợ / lò cuối chợ tại hai điểm mút
        Gate(Vx(stations[0].ChainH) - gw, stations[0].Floor, string.IsNullOrWhiteSpace(f.HeadGate) ? "Lò đầu chợ" : f.HeadGate.Trim());
        // The head gate sits one gate width left of the first station and the tail gate starts at
        // the last station, each standing on its station's floor.
        Gate(Vx(stations[stations.Count - 1].ChainH), stations[stations.Count - 1].Floor, string.IsNullOrWhiteSpace(f.TailGate) ? "Lò cuối chợ" : f.TailGate.Trim());
        // Ghi chú điểm: vạch đánh dấu trên nóc kèm chữ, đứt gãy vẽ nét xiên 70°
        foreach (var xst in stations.Where(x => x.Note.Length > 0))
        {
            var x = Vx(xst.ChainH);
            var yfloor = Vy(xst.Floor);
            // Stations without a roof use their floor, so the marker starts just above the floor.
            var yroof = Vy(xst.Roof ?? xst.Floor);
            if (xst.Fault)
            {
                // Half the horizontal run of a 70° line spanning from 3 mm below floor to 3 mm
                // above roof: with mm = 1 and a 10-unit gap, (10 + 6) / tan 70° / 2 ≈ 2.91, so it
                // runs from x − 2.91 to x + 2.91.
                var half = (yroof - yfloor + 6 * mm) / Math.Tan(70 * Math.PI / 180.0) / 2;
                Ln(x - half, yfloor - 3 * mm, x + half, yroof + 3 * mm, FaultLayer);
            }
            // Short tick from 3.5 to 6 mm above the roof, with the note rotated upright just above
            // it.
            Ln(x, yroof + 3.5 * mm, x, yroof + 6 * mm, GateLayer);
            Txt(xst.Note, x, yroof + 6.5 * mm, valH, DB.TextHorizontalMode.TextLeft, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2, GateLayer);
        }
        // Các lớp đất đá/vỉa
        if (seam.Item1.Count > 0)
            n += LongwallSeamDrawer.Draw(h, seam.Item1, seam.Item2, stations, Vx, Vy, Z, SC, valH, st.HScale);

        // Khung bảng
        for (var i = 0; i <= rows.Count; i++) Ln(x0, y0 + i * rowH, x1, y0 + i * rowH, "MC-TRACDOC_LUOI");
        // Vertical frame lines at the outer left, between labels and data, and at the right edge;
        // the lines at xD and x1 continue upward as the grid borders.
        Ln(x0, y0, x0, top, "MC-TRACDOC_LUOI");
        Ln(xD, y0, xD, top, "MC-TRACDOC_LUOI");
        Ln(x1, y0, x1, top, "MC-TRACDOC_LUOI");
        // Tên hàng và số liệu
        for (var r = 0; r < rows.Count; r++)
        {
            // Row r = 0 is the top row, right under the grid, so Rows order reads downward.
            var yv = top - (r + 0.5) * rowH;
            var (kind, label) = rows[r];
            Txt(label, x0 + 1.5 * mm, yv, textH, DB.TextHorizontalMode.TextLeft, DB.TextVerticalMode.TextVerticalMid);
            for (var j = 0; j < stations.Count; j++)
            {
                var s0 = stations[j];
                var xp = Vx(s0.ChainH);
                // Station values are rotated 90° and shifted left of the station's guide line so
                // they do not sit on it.
                var col = xp - 0.8 * valH;   // số xoay đứng, lệch trái điểm
                // Angle and step belong to the stretch ending at station j, so they are centred
                // between stations j−1 and j; the first station has no stretch and gets none.
                var seg = j > 0 ? (Vx(stations[j - 1].ChainH) + xp) / 2 : xp;
                switch (kind)
                {
                    case RowKind.Floor:
                        Txt(s0.Floor.ToString("0.00", Inv), col, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2);
                        break;
                    case RowKind.Height:
                        // A missing height or roof leaves its cell empty.
                        if (s0.Height is not { } height) break;
                        Txt(height.ToString("0.00", Inv), col, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2);
                        break;
                    case RowKind.Roof:
                        if (s0.Roof is not { } roof) break;
                        Txt(roof.ToString("0.00", Inv), col, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2);
                        break;
                    case RowKind.Chain:
                        Txt(s0.ChainSlope.ToString("0.00", Inv), col, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2);
                        break;
                    case RowKind.ChainH:
                        Txt(s0.ChainH.ToString("0.00", Inv), col, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid, Math.PI / 2);
                        break;
                    case RowKind.Name:
                        Txt(s0.Name, xp, yv, textH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid);
                        break;
                    case RowKind.Angle:
                        if (j <= 0 || s0.AngleDeg is not { } a) break;
                        Txt(Longwall.AngleText(a, "%%d"), seg, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid);
                        break;
                    case RowKind.Step:
                        if (j > 0)
                            Txt(s0.StepSlope.ToString("0.00", Inv), seg, yv, valH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextVerticalMid);
                        break;
                }
            }
        }

        // Tiêu đề
        var mid = (xD + x1) / 2;
        // Chú thích chiều dài, chiều cao, góc dốc và tỉ lệ
        var note = "Chiều dài chợ thực L = " + res.LengthSlope.ToString("0.00", Inv) + " m" +
                   (res.DesignLength is { } Ld ? " (thiết kế " + Ld.ToString("0.00", Inv) + " m, chênh " + res.DesignDiff!.Value.ToString("+0.00;-0.00;0.00", Inv) + " m)" : "") +
                   (res.MeanHeight is { } hmt ? "  ·  chiều cao khấu TB " + hmt.ToString("0.00", Inv) + " m" : "") +
                   "  ·  góc dốc TB " + Longwall.AngleText(res.MeanAngleDeg, "°") + "  ·  tỷ lệ 1:" + st.HScale.ToString("0", Inv) +
                   (Math.Abs(Z - 1) > 1e-9 ? ", đứng 1:" + st.VScale.ToString("0", Inv) : "");
        // The summary sits 2.5 mm above the top grid level; design length and difference appear
        // only when a design length exists, and the vertical scale only when exaggeration differs
        // from 1.
        Txt(note, mid, Vy(hhi) + 2.5 * mm, textH, DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextBottom);
        // Seam and date parts are added only when non-blank; name and seam are upper-cased.
        var title = "TRẮC DỌC LÒ CHỢ " + f.Name.Trim().ToUpperInvariant() +
                    (string.IsNullOrWhiteSpace(f.Seam) ? "" : " - VỈA " + f.Seam.Trim().ToUpperInvariant()) +
                    (string.IsNullOrWhiteSpace(s.Date) ? "" : " (Ngày " + s.Date.Trim() + ")");
        // The title sits one text height plus 2.5 mm above the summary line.
        Txt(title, mid, Vy(hhi) + 2.5 * mm + textH + 2.5 * mm, st.TitleMm * SC,
            DB.TextHorizontalMode.TextCenter, DB.TextVerticalMode.TextBottom);
        // Everything is committed once, after the last entity; n counts entities, non-empty texts
        // and what the seam drawer reported.
        h.Commit();
        return n;
    }
}
