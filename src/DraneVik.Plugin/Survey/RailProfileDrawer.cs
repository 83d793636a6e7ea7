/*
 * Draws one project's rail-top and drain profile as a tagged group of CAD entities and returns how
 * many entities it made. Draw clears the group from any earlier run, sets up three layers and
 * hands a single DrawHelper to Profile. Profile lays out a data table whose bottom edge is the
 * insertion point. The profile is drawn above that table, with chainage mapped one to one onto X
 * and elevation stretched vertically by the style's exaggeration. Local helpers share the helper,
 * the coordinate origin and the running entity count n, which each helper increments for every
 * entity it adds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Vẽ TRẮC DỌC ĐỈNH RAY + TRẮC DỌC MẶT CỐNG trên AutoCAD.
/// </summary>
public static class RailProfileDrawer
{
    public const string RailLayer = "MC-TRACDOC_RAY";
    public const string DrainLayer = "MC-TRACDOC_CONG";
    public const string BadLayer = "MC-TRACDOC_LOI";

    /// <summary>
    /// Invariant culture keeps a point as the decimal separator in every printed number, whatever
    /// the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public enum RowKind
    {
        Rail,
        Drain,
        Floor,
        Design,
        Shift,
        RailGrade,
        DrainGrade,
        Step,
        Chain,
        Name,
        Note
    }

    /// <summary>Các dòng dữ liệu được vẽ, theo thứ tự từ trên xuống.</summary>
    public static List<(RowKind kind, string label)> Rows(RailStyle st, RailResult res)
    {
        // Optional rows appear only when the style asks for them and at least one station has data
        // for them. Rail, rail grade, spacing, chainage and name rows depend on the style flag
        // alone. The order of the Add calls is the top-to-bottom order of the table.
        var hasDrain = res.Stations.Any(s => s.Peg.Drain != null);
        var hasFloor = res.Stations.Any(s => s.Peg.Floor != null);
        var hasDesign = res.HasDesign;
        var hasNote = res.Stations.Any(s => s.Peg.Note.Trim().Length > 0);
        var all = new List<(RowKind, string)>();
        if (st.RowRail) all.Add((RowKind.Rail, "Cao độ đỉnh ray (m)"));
        if (st.RowDrain && hasDrain) all.Add((RowKind.Drain, "Cao độ mặt cống (m)"));
        if (st.RowFloor && hasFloor) all.Add((RowKind.Floor, "Cao độ nền (m)"));
        if (st.RowDesign && hasDesign) all.Add((RowKind.Design, "Cao độ ray thiết kế (m)"));
        if (st.RowShift && hasDesign) all.Add((RowKind.Shift, "Nâng (+) / hạ (−) ray (mm)"));
        if (st.RowRailGrade) all.Add((RowKind.RailGrade, "Độ dốc đỉnh ray (‰)"));
        if (st.RowDrainGrade && hasDrain) all.Add((RowKind.DrainGrade, "Độ dốc mặt cống (‰)"));
        if (st.RowStep) all.Add((RowKind.Step, "Khoảng cách lẻ (m)"));
        if (st.RowChain) all.Add((RowKind.Chain, "Lý trình (m)"));
        if (st.RowName) all.Add((RowKind.Name, "Tên cọc"));
        if (st.RowNote && hasNote) all.Add((RowKind.Note, "Ghi chú"));
        return all;
    }

    /// <returns>Số phần tử đã vẽ.</returns>
    public static int Draw(Database db, RailProfileProject p, RailResult res)
    {
        // The old group is cleared before the early return, so a project with fewer than two
        // stations or no insertion point ends up with nothing drawn instead of a stale profile.
        DrawHelper.Clear(db, "DINHRAY:" + p.Name);
        if (res.Stations.Count < 2 || p.Insert == null) return 0;

        int n;
        using (var h = new DrawHelper(db, "DINHRAY:" + p.Name))
        {
            h.Layer(RailLayer, 5, LineWeight.LineWeight040);
            h.Layer(DrainLayer, 4, LineWeight.LineWeight030);
            h.Layer(BadLayer, 1, LineWeight.LineWeight050);
            n = Profile(h, p, res);
            h.Commit();
        }
        return n;
    }

    // ------------------------------------------------------------------ trắc dọc

    private static int Profile(DrawHelper h, RailProfileProject p, RailResult res)
    {
        var n = 0;
        var st = p.Settings.Style;
        double k = st.K, ex = st.Exag;
        // The style gives sizes in paper millimetres, and multiplying by k converts them to
        // drawing units.
        double rowA = st.RowMm * k, wLabel = st.LabelMm * k, th = st.TextMm * k, tv = st.ValueMm * k;
        double mm = k; // 1 mm trên giấy

        double x0 = p.Insert[0], y0 = p.Insert[1];
        var rows = Rows(st, res);
        // The table runs from y0 up to yT, one row height per row, and elevation zero of the grid
        // (gy0) sits on yT.
        double yT = y0 + rows.Count * rowA;             // mép trên của vùng dữ liệu
        double xL = x0 + wLabel;                        // mép phải cột tên dòng
        double xD = x0 + wLabel + 5 * mm;               // gốc thước chiều dài
        var sts = res.Stations;
        double c0 = sts[0].Chain, length = res.Length;
        double xEnd = xD + length + 5 * mm;             // thước kết thúc có chừa lề
        var numStyle = NumberFont.Style(h.Db, h.Tr, st.NumberFont);

        // Thước dọc lấy từ mọi cao trình đã nhập trong hạng mục.
        var vals = sts.SelectMany(s => new double?[] { s.Peg.Rail, s.Peg.Drain, s.Peg.Floor, s.Design })
                      .Where(v => v != null).Select(v => v!.Value).ToList();
        // A lone zero keeps Min and Max from throwing when no station has any elevation.
        if (vals.Count == 0) vals.Add(0);
        // Despite its name, vMin holds the spread of elevations, max minus min, and this spread
        // drives the automatic grid step.
        double vMin = vals.Max() - vals.Min();
        double gridStep = st.GridStep > 0 ? st.GridStep : RailProfile.AutoGridStep(vMin, 5 * k / ex);
        // Worked example: values 101.3 to 104.8 with a step of 1 give gy0 = 101 − 1 = 100 and gy1
        // = 105. Since 105 − 104.8 = 0.2 is below 0.3, gy1 becomes 106.
        double gy0 = Math.Floor(vals.Min() / gridStep) * gridStep - gridStep; // mép ngoài nền, phủ đường gãy
        double gy1 = Math.Ceiling(vals.Max() / gridStep) * gridStep;
        if (gy1 - vals.Max() < gridStep * 0.3) gy1 += gridStep;                // đỉnh không nằm sát vạch cuối
        string gfmt = gridStep >= 1 ? "0" : gridStep >= 0.1 ? "0.0" : "0.00";
        // With a step of 0.25 the one-decimal format would round labels such as 100.25, so two
        // decimals are forced.
        if (gridStep == 0.25 || gridStep == 0.05) gfmt = "0.00";
        // The 1e-6 tolerance keeps repeated addition of a fractional step from skipping the last
        // line through rounding drift.
        for (double g = gy0; g <= gy1 + gridStep * 1e-6; g += gridStep) // cao độ tự viết rõ toạ độ Z (m)
        {
            Line(xL, E(g), xEnd, E(g), "MC-TRACDOC_LUOI");
            string s = g.ToString(gfmt, Inv);
            Text(s, xL - mm, E(g), tv, TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid, 0, true);
            Text(s, xEnd + mm, E(g), tv, TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, true);
        }
        Line(xL, yT, xL, E(gy1), "MC-TRACDOC_LUOI");
        Line(xEnd, yT, xEnd, E(gy1), "MC-TRACDOC_LUOI");

        // Thước lý trình theo đúng tỉ lệ ngang.
        double tickStep = Math.Max(st.TickStep, 1);
        // Ticks start at the first multiple of tickStep at or after the first chainage. For
        // example, c0 = 12.4 and a step of 10 give ticks at 20, 30 and so on, up to the last
        // chainage.
        for (double c = Math.Ceiling(c0 / tickStep) * tickStep; c <= c0 + length + 1e-6; c += tickStep)
        {
            Line(X(c), yT, X(c), yT + mm, "MC-TRACDOC_LUOI");
            Text(c.ToString("0", Inv), X(c), yT + 1.3 * mm, tv * 0.8,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        }
        // Gióng mỗi cọc – vẽ tới cao độ cao nhất của cọc đó để khỏi cắt chữ.
        foreach (var s in sts)
        {
            double top = new[] { s.Peg.Rail, s.Peg.Drain, s.Peg.Floor, s.Design }
                .Where(v => v != null).Select(v => E(v!.Value)).DefaultIfEmpty(yT).Max();
            Line(X(s.Chain), y0, X(s.Chain), top, "MC-TRACDOC_LUOI");
        }

        // ---- Nền, mặt cống, ray thiết kế, ray: vẽ TRƯỚC ĐƯỜNG GÃY LỖI ----
        // để đoạn vi phạm đè lên đường ray MÀU ĐỎ chứ không lẫn ở dưới.
        DrawLine(s => s.Peg.Floor, "MC-TRACDOC_NEN", 0, false);
        DrawLine(s => s.Peg.Drain, DrainLayer, 0, false);
        DrawLine(s => s.Design, "MC-TRACDOC_TK", 0, true);
        // Rail is drawn last and widest, 0.35 mm, so it sits over the floor, drain and design
        // lines.
        DrawLine(s => s.Peg.Rail, RailLayer, 0.35 * mm, false);

        // -------------------------------------------------- đoạn vi phạm 6.3.4
        foreach (var seg in res.Segments.Where(x => x.Bad))
        {
            var a = sts[seg.From]; var b = sts[seg.To];
            // The plotted value comes from whichever line, rail or drain, the segment belongs to,
            // read at both end stations.
            double ya = RailProfile.Value(a.Peg, seg.Line)!.Value;
            double yb = RailProfile.Value(b.Peg, seg.Line)!.Value;
            // Chỉ đoạn giữa hai cọc kề nhau, KHÔNG tô cả miền – phóng to không tô đen.
            h.Poly(new[] { (X(a.Chain), E(ya)), (X(b.Chain), E(yb)) },
                BadLayer, false, 1, 0.7 * mm);
            // Each flagged segment is one red polyline, 0.7 mm wide, and counts once.
            n++;
        }

        // ---------------------------------------------------- các dòng ngang
        for (int i = 0; i <= rows.Count; i++)
            Line(x0, y0 + i * rowA, xEnd, y0 + i * rowA, "MC-TRACDOC_LUOI");
        Line(x0, y0, x0, yT, "MC-TRACDOC_LUOI");
        Line(x0 + wLabel, y0, x0 + wLabel, yT, "MC-TRACDOC_LUOI");
        Line(xEnd, y0, xEnd, yT, "MC-TRACDOC_LUOI");

        for (int r = 0; r < rows.Count; r++)
        {
            // Rows count down from yT. For r = 0 the row spans yT − rowA to yT, and its text is
            // centred at yT − rowA/2.
            double my = yT - (r + 0.5) * rowA;
            double ylo = yT - (r + 1) * rowA, yhi = yT - r * rowA;
            var (kind, label) = rows[r];
            Text(label, x0 + 1.5 * mm, my, th,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, false);

            if (kind is RowKind.RailGrade or RowKind.DrainGrade)
            {
                var line = kind == RowKind.RailGrade ? RailLine.Rail : RailLine.Drain;
                foreach (var sg in res.Of(line))
                {
                    // Mũi tên nằm trong đúng khoảng của hai cọc đầu cuối đoạn.
                    double xa = X(sts[sg.From].Chain), xb = X(sts[sg.To].Chain);
                    // Out-of-limit grade segments get colour 1 for both the label and the arrow,
                    // and a closed box on BadLayer framing their cell.
                    short? gc = sg.Bad ? (short)1 : (short?)null;
                    DrawGradeRow(xa, xb, ylo, yhi, sg.Grade, gc);
                    if (sg.Bad)
                    {
                        h.Poly(new[] { (xa, ylo), (xb, ylo), (xb, yhi), (xa, yhi) },
                            BadLayer, true, 1, 0.4 * mm);
                        n++;
                    }
                }
                // Grade rows are drawn per segment, so they skip the per-station loop below.
                continue;
            }

            for (int j = 0; j < sts.Count; j++)
            {
                var s = sts[j];
                double cx = X(s.Chain);
                // Chữ thẳng đứng (quay 90°), trừ tên cọc.
                double xTop = cx - 0.8 * tv;
                // Spacing belongs between stations, so it is centred midway between the previous
                // station and this one. The first station has no previous one and gets no spacing.
                double gap = j > 0 ? (X(sts[j - 1].Chain) + cx) / 2 : cx; // khoảng giữa hai cọc
                switch (kind)
                {
                    case RowKind.Rail:
                        Text(F3(s.Peg.Rail), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Drain:
                        Text(F3(s.Peg.Drain), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Floor:
                        Text(F3(s.Peg.Floor), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Design:
                        Text(F3(s.Design), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Shift:
                        // Stations without a computed shift leave their cell blank.
                        if (s.Shift == null) break;
                        Text(RailProfile.ShiftText(s.Shift.Value), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Chain:
                        Text(s.Chain.ToString("0.00", Inv), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, true); break;
                    case RowKind.Name:
                        Text(s.Name, cx, my, th, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, true); break;
                    case RowKind.Note:
                        // Notes are not given the number font.
                        Text(s.Peg.Note.Trim(), xTop, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, false); break;
                    case RowKind.Step:
                        if (j == 0) break;
                        Text(s.Step.ToString("0.00", Inv), gap, my, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, true); break;
                }
            }
        }

        // ------------------------------ tiêu đề + chú dẫn ký hiệu
        // Tiêu đề hạng mục; bỏ trống ngày thì thôi.
        string head = ("TRẮC DỌC ĐỈNH RAY – MẶT CỐNG " + p.Title.Trim().ToUpperInvariant()).Trim()
            + (p.Date.Trim().Length > 0 ? " (Ngày " + p.Date.Trim() + ")" : "");
        // The title sits 9 mm above the top grid line, the scale line hangs 1.5 mm below it, and
        // the legend row between them sits at 2.5 mm.
        double titleY = E(gy1) + 9 * mm;
        Text(head, (xL + xEnd) / 2, titleY, st.TitleMm * k,
            TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, 0, false);
        Text($"Tỷ lệ ngang 1:{st.HScale:0} · đứng 1:{st.VScale:0}",
            (xL + xEnd) / 2, titleY - 1.5 * mm, th,
            TextHorizontalMode.TextCenter, TextVerticalMode.TextTop, 0, false);

        double lx = xL, ly = E(gy1) + 2.5 * mm;
        void Key(string text, string layer, double width, bool dashed, short? color = null)
        {
            var pl = h.Poly(new[] { (lx, ly), (lx + 8 * mm, ly) }, layer, false, color, width);
            if (dashed) pl.LinetypeScale = 0.2 * k;
            Text(text, lx + 9.5 * mm, ly, th * 0.85,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, false);
            n++;
            // The next key starts after an 8 mm sample, its label, and a text width estimated as
            // character count × height × 0.6.
            lx += 12 * mm + text.Length * th * 0.85 * 0.6;
        }
        Key("Đỉnh ray", RailLayer, 0.35 * mm, false);
        // Legend entries follow the same presence tests as the lines drawn above, so a line
        // missing from the drawing never gets a key.
        if (sts.Any(s => s.Peg.Drain != null)) Key("Mặt cống", DrainLayer, 0, false);
        if (sts.Any(s => s.Peg.Floor != null)) Key("Nền", "MC-TRACDOC_NEN", 0, false);
        if (res.HasDesign) Key("Ray thiết kế", "MC-TRACDOC_TK", 0, true);
        if (res.Segments.Any(s => s.Bad))
            Key("Đoạn vi phạm", BadLayer, 0.7 * mm, false, 1);

        // The basis text is placed 2 mm below the bottom of the table, top-aligned.
        Text(RailProfile.Basis(p.Settings, res.Flow), x0, y0 - 2 * mm,
            th * 0.85,
            TextHorizontalMode.TextLeft, TextVerticalMode.TextTop, 0, false);

        // The local functions below are declared after the return. They capture h, the layout
        // values and n, so every entity they add is included in the returned count.
        return n;

        // ------------------------------------------------------------ tiện ích nhỏ

        double X(double c) => xD + (c - c0);
        // Elevations are scaled by the exaggeration ex, measured from gy0, which lies on the
        // table's top edge yT.
        double E(double z) => yT + (z - gy0) * ex;

        void Line(double ax, double ay, double bx, double by, string layer, short? color = null)
        {
            h.Add(new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), layer, color);
            n++;
        }

        void Text(string s, double x, double y, double ht, TextHorizontalMode hm,
            TextVerticalMode vm, double rot = 0, bool num = true, short? color = null)
        {
            // Empty strings are neither drawn nor counted, so null values formatted by F3 leave
            // their cells blank.
            if (s.Length == 0) return;
            var t = h.Text(s, x, y, ht, "MC-TRACDOC_CHU", hm, vm, rot, color);
            // The number font is applied only when num is true.
            if (num) NumberFont.Apply(t, h.Db, numStyle, st.NumberWidth);
            n++;
        }

        // Một đường gãy theo cột cọc (chỉ những cọc có giá trị).
        void DrawLine(Func<RailStation, double?> f, string layer, double width, bool dashed)
        {
            // Stations without a value are skipped, so the polyline joins the neighbouring
            // stations that have one straight across any gap.
            var pts = sts.Where(s => f(s) != null)
                         .Select(s => (X(s.Chain), E(f(s)!.Value))).ToList();
            // A line needs at least two points, otherwise nothing is drawn or counted.
            if (pts.Count < 2) return;
            var pl = h.Poly(pts, layer, false, null, width);
            // Dashed lines get a linetype scale tied to k, so the dash length follows the paper
            // scale.
            if (dashed) pl.LinetypeScale = 0.2 * k;
            n++;
        }

        // Mũi tên dốc và nhãn độ dốc, tô màu khi có mã màu.
        void DrawGradeRow(double xa, double xb, double bot, double top, double g, short? color)
        {
            double xm = (xa + xb) / 2, rh = top - bot;
            Text(RailProfile.GradeText(g, !st.Arrows), xm, bot + rh * 0.55, tv,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, 0, true, color);
            if (!st.Arrows) return;
            // The arrow is at most 12 mm long and keeps 1 mm clear of each segment end. It is
            // dropped when the space is under 2 mm.
            double half = Math.Min((xb - xa) / 2 - mm, 6 * mm);
            if (half < mm) return;
            double y = bot + rh * 0.3;
            // Grades below 0.05 in magnitude give a flat line with no head. Otherwise the line
            // tilts by 12% of the row height, following the grade's sign.
            double dy = Math.Abs(g) < 0.05 ? 0 : rh * 0.12 * Math.Sign(g);
            var p1 = (xm - half, y - dy);
            var p2 = (xm + half, y + dy);
            Line(p1.Item1, p1.Item2, p2.Item1, p2.Item2, "MC-TRACDOC_CHU", color);
            if (dy == 0) return;
            // In both cases the head lands on the lower end of the tilted line: the left end for a
            // positive grade and the right end for a negative one.
            var tip = g > 0 ? p1 : p2;
            var tail = g > 0 ? p2 : p1;
            double dx = tail.Item1 - tip.Item1, dyy = tail.Item2 - tip.Item2;
            double len = Math.Sqrt(dx * dx + dyy * dyy);
            dx /= len; dyy /= len;
            // Each barb is the unit vector from tip to tail, rotated by ±0.4 rad and scaled to 1.2
            // mm.
            double headLen = 1.2 * mm, a = Math.Cos(0.4), s = Math.Sin(0.4);
            Line(tip.Item1, tip.Item2, tip.Item1 + headLen * (dx * a - dyy * s),
                tip.Item2 + headLen * (dx * s + dyy * a), "MC-TRACDOC_CHU", color);
            Line(tip.Item1, tip.Item2, tip.Item1 + headLen * (dx * a + dyy * s),
                tip.Item2 + headLen * (-dx * s + dyy * a), "MC-TRACDOC_CHU", color);
        }
    }

    /// <summary>
    /// Values print with three decimals, and null becomes an empty string, which Text skips.
    /// </summary>
    private static string F3(double? v) => v is double d ? d.ToString("0.000", Inv) : "";
}
