/*
 * Turns a surveying area and a print scale into frame shapes and text labels in drawing units, and
 * also snaps areas to the grid, picks a paper size and suggests a scale. Sizes are written in
 * paper millimetres and multiplied by scale / 1000, so the printed frame looks the same at any
 * scale. Build draws a fixed sheet layout with a 3×3 neighbour diagram, while BuildArea follows a
 * FrameStyle for grid, labels, corners, arrow and scale bar. SuggestScale measures BuildArea's
 * output against the Papers table, and PaperArea works the other way from a paper to an area.
 * PickPaper relies on Papers being ordered from smallest to largest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Khung bản đồ kỹ thuật: tọa độ + lưới km + khung + nhãn + tên mảnh.
/// Chỉ dựng hình biểu diễn (đường + chữ) trên các lớp riêng.
/// </summary>
public static class MapFrame
{
    /// <summary>
    /// The inner frame lies exactly on the area's coordinates; the outer frame is the inner frame
    /// grown by the band width on every side.
    /// </summary>
    public const string FrameLayer = "TD-KHUNG_MANH";       // khung trong, tỷ lệ thật
    public const string OuterLayer = "TD-KHUNG_MANH_NGOAI"; // khung viền khi in (cỡ thường)
    public const string GridLayer = "TD-LUOI_KM";
    public const string NoteLayer = "TD-KHUNG_GHICHU";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in km labels, scale-bar labels and
    /// custom paper names, whatever the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Giấy tiêu chuẩn kiểu VN: (tên, dài, ngang) theo mm; xếp theo diện tích.</summary>
    public static readonly (string Name, double W, double H)[] Papers =
    {
        ("A4", 297, 210), ("A3", 420, 297), ("A2", 594, 420),
        ("A1", 841, 594), ("A0", 1189, 841), ("2A0", 1682, 1189), ("4A0", 2378, 1682),
    };

    /// <summary>
    /// ChoosePaper returns null when either rounded custom side, margins included, is larger than
    /// this.
    /// </summary>
    public const double MaxCustomMm = 5080; // 200 inch — kích thước tùy ý tối đa

    /// <summary>
    /// Sizes print as whole millimetres; ChoosePaper has already rounded them up before calling
    /// this.
    /// </summary>
    public static string CustomName(double w, double h)
        => "tùy ý " + w.ToString("0", Inv) + " × " + h.ToString("0", Inv) + " mm";

    /// <summary>
    /// Khung cho một mảnh: khung trong + khung ngoài, dấu thập lưới, vạch và nhãn km
    /// quanh khung, tên, tỷ lệ, hệ tọa độ và sơ đồ 9 mảnh kề.
    /// </summary>
    public static FrameDrawing Build(FrameSpec s)
    {
        var d = new FrameDrawing();
        // f turns paper millimetres into drawing units: at 1:2000 f = 2, so the 12 mm band becomes
        // 24, the text 5 and each cross arm 10.
        double f = s.Scale / 1000.0;
        double band = 12 * f;
        double textH = 2.5 * f;
        double arm = 5 * f;
        double step = s.GridStep;

        d.Shapes.Add(new FrameShape(FrameLayer,
            new[] { (s.E0, s.N0), (s.E1, s.N0), (s.E1, s.N1), (s.E0, s.N1) }, true,
            null, FramePart.Both));
        d.Shapes.Add(new FrameShape(OuterLayer,
            new[] { (s.E0 - band, s.N0 - band), (s.E1 + band, s.N0 - band),
                    (s.E1 + band, s.N1 + band), (s.E0 - band, s.N1 + band) }, true,
            null, FramePart.Both));

        if (s.Grid)
        {
            // Row and column values come from MapSheets.GridLines between the frame bounds, so
            // they may include the frame edges themselves.
            var rows = MapSheets.GridLines(s.N0, s.N1, step);
            var cols = MapSheets.GridLines(s.E0, s.E1, step);

            // Dấu thập tại giao điểm lưới bên trong khung
            foreach (double n in rows)
                foreach (double e in cols)
                {
                    // Intersections on the inner frame edge get no cross; the 1e-6 tolerance is
                    // the same one OnEdge uses.
                    bool onRow = Math.Abs(n - s.N0) < 1e-6 || Math.Abs(n - s.N1) < 1e-6;
                    bool onCol = Math.Abs(e - s.E0) < 1e-6 || Math.Abs(e - s.E1) < 1e-6;
                    if (onRow || onCol) continue;
                    // Arms are clipped to the frame, so an intersection close to an edge gets a
                    // shortened cross that never passes the border.
                    Line(Math.Max(e - arm, s.E0), n, Math.Min(e + arm, s.E1), n, GridLayer, true);
                    Line(e, Math.Max(n - arm, s.N0), e, Math.Min(n + arm, s.N1), GridLayer, true);
                }

            // Labels show kilometres with as many decimals as the step needs, e.g. step 500 turns
            // 1500 into "1.5".
            string fmt = KmFormat(step);
            string KmText(double v) => (v / 1000).ToString(fmt, Inv);

            foreach (double n in rows)
            {
                // Ticks run outward 0.4 band from the inner frame and labels start at 0.45 band,
                // leaving a gap; left-side labels are right-aligned and right-side labels
                // left-aligned, so both grow away from the frame.
                Line(s.E0, n, s.E0 - band * 0.4, n, GridLayer);
                Line(s.E1, n, s.E1 + band * 0.4, n, GridLayer);
                Label(KmText(n), s.E0 - band * 0.45, n + textH * 0.2, textH, NoteLayer, FrameAlign.Right);
                Label(KmText(n), s.E1 + band * 0.45, n + textH * 0.2, textH, NoteLayer, FrameAlign.Left);
            }
            foreach (double e in cols)
            {
                Line(e, s.N0, e, s.N0 - band * 0.4, GridLayer);
                Line(e, s.N1, e, s.N1 + band * 0.4, GridLayer);
                Label(KmText(e), e, s.N0 - band * 0.85, textH, NoteLayer, FrameAlign.Center);
                Label(KmText(e), e, s.N1 + band * 0.5, textH, NoteLayer, FrameAlign.Center);
            }
        }

        double midX = (s.E0 + s.E1) / 2;
        Label(s.Title, midX, s.N1 + band + textH * 2, textH * 2.4, NoteLayer, FrameAlign.Center);
        Label($"TỶ LỆ 1:{s.Scale}", midX, s.N0 - band - textH * 3, textH * 1.6, NoteLayer, FrameAlign.Center);
        // The coordinate-system text is skipped when empty and otherwise starts at the outer
        // frame's left edge, on the same line as the scale note.
        if (s.System.Length > 0)
            Label(s.System, s.E0 - band, s.N0 - band - textH * 3, textH, NoteLayer);

        if (s.Index is not null)
        {
            // Sơ đồ 3×3 mảnh kề, mảnh hiện tại ở giữa
            double cell = 15 * f;
            // gx puts the diagram's right edge (gx + 3 cells) on the outer frame's right edge; gy
            // starts two text heights below the outer frame.
            double gx = s.E1 + band - 3 * cell;
            double gy = s.N0 - band - textH * 2;
            MapSheet[,] around = MapSheets.Neighbors(s.Index);
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    double cx = gx + col * cell;
                    // Rows grow downward: row 0 spans gy − cell to gy, so around[0, *] is the top
                    // row of the diagram.
                    double cy = gy - (row + 1) * cell;
                    // Only the centre cell, the current sheet, passes 1 in this slot; the other
                    // eight pass null.
                    d.Shapes.Add(new FrameShape(NoteLayer,
                        new[] { (cx, cy), (cx + cell, cy), (cx + cell, cy + cell), (cx, cy + cell) }, true,
                        row == 1 && col == 1 ? (short)1 : (short?)null, FramePart.Both));
                    Label(around[row, col].Name, cx + cell / 2, cy + cell / 2, textH * 0.55,
                        NoteLayer, FrameAlign.Center, true);
                }
        }
        return d;

        // Crosses pass inside = true and are tagged FramePart.Model; ticks use the default and are
        // tagged FramePart.Paper.
        void Line(double x0, double y0, double x1, double y1, string layer, bool inside = false) =>
            d.Shapes.Add(new FrameShape(layer, new[] { (x0, y0), (x1, y1) }, false,
                null, inside ? FramePart.Model : FramePart.Paper));

        // Every label from Build is tagged FramePart.Both and has no rotation.
        void Label(string t, double x, double y, double h, string layer,
            FrameAlign a = FrameAlign.Left, bool mid = false) =>
            d.Labels.Add(new FrameLabel(t, x, y, h, layer, a, mid, FramePart.Both, 0));
    }

    /// <summary>Định dạng số km theo bước lưới (đủ chữ số lẻ để phân biệt các đường).</summary>
    public static string KmFormat(double step)
    {
        // The checks go from coarse to fine because every multiple of 1000 is also a multiple of
        // 100 and 10: step 1000 gives "0", 500 gives "0.0", 250 gives "0.00", 5 gives "0.000".
        if (step % 1000 == 0) return "0";
        if (step % 100 == 0) return "0.0";
        if (step % 10 == 0) return "0.00";
        return "0.000";
    }

    /// <summary>Vùng (n0, e0, n1, e1) từ hai góc bất kỳ (x = Đông, y = Bắc).</summary>
    public static (double n0, double e0, double n1, double e1) Area(double x1, double y1, double x2, double y2)
        => (Math.Min(y1, y2), Math.Min(x1, x2), Math.Max(y1, y2), Math.Max(x1, x2));

    /// <summary>Nới vùng ra bội số của bước lưới; mỗi chiều ít nhất một bước.</summary>
    public static (double n0, double e0, double n1, double e1) SnapArea(
        (double n0, double e0, double n1, double e1) a, double step, double tol = 0)
    {
        // Lower bounds snap down and upper bounds snap up, so the area only ever grows.
        double n0 = SnapDown(a.n0, step, tol);
        double e0 = SnapDown(a.e0, step, tol);
        // Max keeps at least one step per side: with step 100, n0 = n1 = 1200 gives n1 = 1300 and
        // never an empty area.
        double n1 = Math.Max(n0 + step, SnapUp(a.n1, step, tol));
        double e1 = Math.Max(e0 + step, SnapUp(a.e1, step, tol));
        return (n0, e0, n1, e1);
    }

    /// <summary>
    /// tol lets a value just below a grid line count as on it: v = 1199.5, tol = 1, step 100 gives
    /// 1200, not 1100. The 1e-9 absorbs division error, and rounding to 6 places drops floating
    /// noise from the product.
    /// </summary>
    public static double SnapDown(double v, double step, double tol = 0)
        => Math.Round(Math.Floor((v + tol) / step + 1e-9) * step, 6);

    /// <summary>
    /// Mirror of SnapDown: v = 1300.5, tol = 1, step 100 gives 1300 instead of 1400.
    /// </summary>
    public static double SnapUp(double v, double step, double tol = 0)
        => Math.Round(Math.Ceiling((v - tol) / step - 1e-9) * step, 6);

    /// <summary>Đưa vùng về bội số gần nhất của bước lưới; mỗi chiều ít nhất một bước.</summary>
    public static (double n0, double e0, double n1, double e1) SnapNearest(
        (double n0, double e0, double n1, double e1) a, double step)
    {
        // Math.Round uses banker's rounding, so a bound exactly halfway between lines goes to the
        // even multiple: 250 with step 100 gives 200.
        double R(double v) => Math.Round(Math.Round(v / step) * step, 6);
        double n0 = R(a.n0);
        double e0 = R(a.e0);
        return (n0, e0, Math.Max(n0 + step, R(a.n1)), Math.Max(e0 + step, R(a.e1)));
    }

    /// <summary>
    /// The northing is labelled X and the easting Y, each in full metres from FullMeters.
    /// </summary>
    public static string CornerText(double n, double e)
        => "X " + FullMeters(n) + ", Y " + FullMeters(e);

    /// <summary>
    /// Khung kỹ thuật CHO VÙNG TÙY CHỌN: lưới chia đều theo bước của kiểu khung,
    /// phần giao giữa khung và lưới để trống (vẽ kiểu dấu thập). <paramref name="style"/>
    /// quyết phong cách lưới/góc/khung/nhãn/dòng thông tin.
    /// </summary>
    public static FrameDrawing BuildArea(double n0, double e0, double n1, double e1, int scale,
        FrameStyle? style = null)
    {
        // Text width is only estimated, at 0.6 text height per character; it decides when a label
        // flips to the other side of its line.
        static double Width(string t, double h) => 0.6 * h * t.Length;

        var d = new FrameDrawing();
        // With no style given, this default style is used.
        var s = style ?? new FrameStyle(0, 10, 3, 10, FrameLabelStyle.TwoLines);
        double f = scale / 1000.0;
        double band = s.BandMm * f;
        // Half of CrossMm is one arm; the same length is used for the ticks that reach into the
        // inner frame.
        double crossArm = s.CrossMm / 2 * f;   // nửa nhánh dấu thập khung trong
        double outerTick = crossArm;           // vạch lưới thò vào trong khung
        double tick = 1 * f;                   // mép nhãn ↔ đường lưới
        double textH = s.TextMm * f;
        // Secondary text (km lines, corner values) is 5/6 of the main height: 3 mm text gives 2.5
        // mm.
        double smallT = s.TextMm * 5.0 / 6.0 * f;
        double step = s.GridStep(scale);
        bool two = s.Labels == FrameLabelStyle.TwoLines;
        bool full = s.Labels == FrameLabelStyle.Full;
        bool none = s.Labels == FrameLabelStyle.None;

        // Khung trong (biên vùng in) + viền khi in.
        d.Shapes.Add(new FrameShape(FrameLayer,
            new[] { (e0, n0), (e1, n0), (e1, n1), (e0, n1) }, true, null, FramePart.Both));
        // The outer border is paper-only and takes its line width from OuterWidthMm, scaled by f.
        d.Shapes.Add(new FrameShape(OuterLayer,
            new[] { (e0 - band, n0 - band), (e1 + band, n0 - band),
                    (e1 + band, n1 + band), (e0 - band, n1 + band) }, true,
            null, FramePart.Paper, s.OuterWidthMm * f));

        // Cạnh khung trong kéo dài tới khung ngoài (chỉ khi in).
        Line(e0 - band, n0, e1 + band, n0, FrameLayer, FramePart.Paper);
        Line(e0 - band, n1, e1 + band, n1, FrameLayer, FramePart.Paper);
        Line(e0, n0 - band, e0, n1 + band, FrameLayer, FramePart.Paper);
        Line(e1, n0 - band, e1, n1 + band, FrameLayer, FramePart.Paper);

        // d.Nodes gets every interior intersection whenever any grid kind other than None is
        // drawn, Full included.
        var rows = MapSheets.GridLines(n0, n1, step);
        var cols = MapSheets.GridLines(e0, e1, step);

        // Giao điểm lưới bên trong khung
        if (s.Grid != GridKind.None)
            foreach (double n in rows.Where(n => !OnEdge(n, n0) && !OnEdge(n, n1)))
                foreach (double e in cols.Where(e => !OnEdge(e, e0) && !OnEdge(e, e1)))
                    d.Nodes.Add((e, n));

        // Lưới kẻ liền
        if (s.Grid is GridKind.Full or GridKind.CrossLines)
        {
            // Full and CrossLines pass different values in this slot; solid lines are drawn only
            // between the frame edges and never on them.
            short gc = s.Grid == GridKind.CrossLines ? (short)8 : (short)7;
            foreach (double n in rows.Where(n => !OnEdge(n, n0) && !OnEdge(n, n1)))
                d.Shapes.Add(new FrameShape(GridLayer, new[] { (e0, n), (e1, n) },
                    false, gc, FramePart.Model));
            foreach (double e in cols.Where(e => !OnEdge(e, e0) && !OnEdge(e, e1)))
                d.Shapes.Add(new FrameShape(GridLayer, new[] { (e, n0), (e, n1) },
                    false, gc, FramePart.Model));
        }

        // Cross and CrossLines add model-only crosses clipped to the frame, as in Build;
        // CrossLines therefore gives both lines and crosses.
        if (s.Grid is GridKind.Cross or GridKind.CrossLines)
            foreach (double n in rows)
                foreach (double e in cols)
                {
                    if (OnEdge(n, n0) || OnEdge(n, n1) || OnEdge(e, e0) || OnEdge(e, e1)) continue;
                    Line(Math.Max(e - crossArm, e0), n, Math.Min(e + crossArm, e1), n, GridLayer, FramePart.Model);
                    Line(e, Math.Max(n - crossArm, n0), e, Math.Min(n + crossArm, n1), GridLayer, FramePart.Model);
                }

        // Vạch lưới qua dải khung + nhãn tọa độ Đông (cạnh dưới/trên)
        foreach (double e in cols)
        {
            bool atEnd = OnEdge(e, e1);
            // Ticks are drawn only for interior columns, from the outer frame to outerTick inside
            // the inner frame; edge columns already meet the extended frame edges.
            if (!OnEdge(e, e0) && !atEnd)
            {
                Line(e, n1 + band, e, n1 - outerTick, GridLayer, FramePart.Paper);
                Line(e, n0 - band, e, n0 + outerTick, GridLayer, FramePart.Paper);
            }

            if (none) continue;
            // Without the two-line style, the right-edge label passes maxEdge, so a whole
            // kilometre there reads "1000" rather than "000".
            string m = Value(e, atEnd && !two);
            string km = Km(e);
            // Quá gần mép phải khung thì chuyển sang bên trái của đường lưới
            bool flip = e + tick + Math.Max(Width(m, textH), two ? Width(km, smallT) : 0) > e1 + 1e-9;
            double tx = flip ? e - tick : e + tick;
            FrameAlign align = flip ? FrameAlign.Right : FrameAlign.Left;
            if (two)
            {
                // In both bands the km line sits above the metre line: at the top it is outermost,
                // at the bottom it is nearest the frame.
                if (s.AllSides)
                {
                    Lbl(km, tx, n1 + band * 0.72, smallT, align, mid: true);
                    Lbl(m, tx, n1 + band * 0.30, textH, align, mid: true);
                }
                Lbl(km, tx, n0 - band * 0.28, smallT, align, mid: true);
                Lbl(m, tx, n0 - band * 0.70, textH, align, mid: true);
            }
            else
            {
                if (s.AllSides)
                    Lbl(m, tx, n1 + band / 2, textH, align, mid: true);
                Lbl(m, tx, n0 - band / 2, textH, align, mid: true);
            }
        }

        // Vạch lưới qua dải khung + nhãn tọa độ Bắc (cạnh trái/phải)
        foreach (double n in rows)
        {
            bool atEnd = OnEdge(n, n1);
            // Row ticks follow the same rule as column ticks: interior rows only, from the outer
            // frame to outerTick inside.
            if (!OnEdge(n, n0) && !atEnd)
            {
                Line(e0 - band, n, e0 + outerTick, n, GridLayer, FramePart.Paper);
                Line(e1 + band, n, e1 - outerTick, n, GridLayer, FramePart.Paper);
            }

            if (none) continue;
            string m = Value(n, atEnd && !two);
            string km = Km(n);
            if (s.RotateVertical)
            {
                // Rotated labels join km and metres into one string, set a quarter turn and
                // centred in the band.
                string rot = two ? km + " " + m : m;
                double rw = Width(rot, textH);
                // The label's centre is half its width above the line, unless its upper end would
                // pass n1 − tick; then it moves below the line.
                double ry = n + tick + rw > n1 - tick ? n - tick - rw / 2 : n + tick + rw / 2;
                Lbl(rot, e0 - band / 2, ry, textH, FrameAlign.Center, true, Math.PI / 2);
                if (s.AllSides)
                    Lbl(rot, e1 + band / 2, ry, textH, FrameAlign.Center, true, Math.PI / 2);
            }
            else
            {
                // outer is the height of the label stack above the line: the metre text plus, in
                // two-line style, a gap and the km text.
                double outer = tick + textH + (two ? tick * 0.8 + smallT : 0);
                // If the stack would rise past n1 it goes below the line instead. Either way the
                // km text stays above the metre text.
                bool flip = n + outer > n1 + 1e-9;
                double smallY, mY;
                if (!flip)
                {
                    mY = n + tick;
                    smallY = mY + textH + tick * 0.8;
                }
                else
                {
                    smallY = n - tick - smallT;
                    mY = smallY - tick * 0.8 - textH;
                }
                Lbl(m, e0 - tick, mY, textH, FrameAlign.Right);
                if (s.AllSides)
                    Lbl(m, e1 + tick, mY, textH, FrameAlign.Left);
                if (two)
                {
                    Lbl(km, e0 - tick, smallY, smallT, FrameAlign.Right);
                    if (s.AllSides)
                        Lbl(km, e1 + tick, smallY, smallT, FrameAlign.Left);
                }
            }
        }

        double midX = (e0 + e1) / 2;
        if (s.Corners)
        {
            // Top corners put the easting above the northing and bottom corners the reverse, so
            // the northing always sits on the frame side.
            Corner(e0 - band / 2, n1 + band / 2, Km(e0), Km(n1));
            Corner(e1 + band / 2, n1 + band / 2, Km(e1), Km(n1));
            Corner(e0 - band / 2, n0 - band / 2, Km(n0), Km(e0));
            Corner(e1 + band / 2, n0 - band / 2, Km(n0), Km(e1));
        }

        // Title and note are trimmed, and skipped when only whitespace.
        if (s.Title.Trim().Length > 0)
            Lbl(s.Title.Trim(), midX, n1 + band + textH * 1.6, textH * 1.6, FrameAlign.Center, mid: true);

        if (s.NorthArrow)
        {
            // The arrow sits 3 mm in from the outer frame's right edge, starting 2 mm above the
            // outer frame.
            double ax = e1 + band - 3 * f, ay = n1 + band + 2 * f;
            double aw = 2 * f, ah = 8 * f;
            // Closed four-point outline: left base, tip 8 mm up, right base, then a notch 2 mm
            // above the base.
            d.Shapes.Add(new FrameShape(NoteLayer,
                new[] { (ax - aw, ay), (ax, ay + ah), (ax + aw, ay), (ax, ay + 2 * f) }, true,
                null, FramePart.Paper));
            // The letter is centred one tick above the arrow tip.
            Lbl("B", ax, ay + ah + tick + textH / 2, textH, FrameAlign.Center, mid: true);
        }

        // Dòng thông tin dưới khung: tỷ lệ ở giữa, ghi chú bên trái, thước bên phải.
        double noteY = n0 - band - textH * 1.6;
        if (s.ScaleNote)
            Lbl($"TỶ LỆ 1:{scale}", midX, noteY, textH * 1.3, FrameAlign.Center, mid: true);
        if (s.Note.Trim().Length > 0)
            Lbl(s.Note.Trim(), e0 - band, noteY, textH, FrameAlign.Left, mid: true);

        if (s.ScaleBar)
        {
            // Thước tỷ lệ: 5 ô, mỗi ô 10 mm giấy; ô chẵn kẻ nét đậm giữa ô.
            double cell = 10 * f;
            // The bar's right end lines up with the outer frame's right edge.
            double bx = e1 + band - 5 * cell;
            // Cells are 2 mm tall, centred on the note line.
            double yT = noteY + f, yB = noteY - f;
            for (int i = 0; i < 5; i++)
            {
                double x = bx + i * cell;
                d.Shapes.Add(new FrameShape(NoteLayer,
                    new[] { (x, yB), (x + cell, yB), (x + cell, yT), (x, yT) }, true,
                    null, FramePart.Paper));
                // Even cells (0, 2, 4) get a 2 mm-wide polyline along their middle, which fills
                // them and gives alternating bars.
                if (i % 2 == 0)
                    d.Shapes.Add(new FrameShape(NoteLayer,
                        new[] { (x, noteY), (x + cell / 2, noteY), (x + cell, noteY) },
                        false, null, FramePart.Paper, 2 * f));
            }
            // The six boundary labels are in drawing units, so at 1:2000 they read 0, 20, 40, 60,
            // 80 and "100 m".
            for (int i = 0; i <= 5; i++)
                Lbl((i * cell).ToString("0.##", Inv) + (i == 5 ? " m" : ""),
                    bx + i * cell, yB - tick - textH * 0.4, textH * 0.8,
                    FrameAlign.Center, mid: true);
        }
        return d;

        // Grid-layer lines get the value 7 in this slot; all others pass null.
        void Line(double x0, double y0, double x1, double y1, string layer, FramePart part) =>
            d.Shapes.Add(new FrameShape(layer, new[] { (x0, y0), (x1, y1) }, false,
                layer == GridLayer ? (short)7 : (short?)null, part));

        // Every BuildArea label goes on NoteLayer and is tagged paper-only.
        void Lbl(string t, double x, double y, double h,
            FrameAlign a = FrameAlign.Left, bool mid = false, double rot = 0) =>
            d.Labels.Add(new FrameLabel(t, x, y, h, NoteLayer, a, mid, FramePart.Paper, rot));

        // Full style writes the whole coordinate; the others write only the metres within the
        // kilometre.
        string Value(double v, bool maxEdge) => full ? FullMeters(v) : Meters(v, maxEdge);

        void Corner(double cx, double cy, string top, string bottom)
        {
            Lbl(top, cx, cy + band * 0.22, smallT, FrameAlign.Center, true);
            Lbl(bottom, cx, cy - band * 0.22, smallT, FrameAlign.Center, true);
        }
    }

    /// <summary>Khổ giấy tiêu chuẩn nhỏ nhất chứa vừa bản vẽ (kèm lề); null nếu không khổ nào vừa.</summary>
    public static PaperChoice PickPaper(double wMm, double hMm, double marginMm = 10)
    {
        // The margin is added on both sides: a 250 × 150 mm drawing with a 10 mm margin needs 270
        // × 170.
        double w = wMm + 2 * marginMm;
        double h = hMm + 2 * marginMm;
        foreach (var p in Papers)
        {
            // Each sheet is tested both ways, with the same 1e-6 tolerance on both axes.
            bool landscape = w <= p.W + 1e-6 && h <= p.H + 1e-6;
            bool portrait = w <= p.H + 1e-6 && h <= p.W + 1e-6;
            // Landscape wins when portrait does not fit or the drawing is at least as wide as
            // tall: 270 × 170 fits A4 landscape but not A4 portrait.
            if (landscape && (!portrait || wMm >= hMm))
                return new PaperChoice(p.Name, p.W, p.H, false, false);
            // A portrait result swaps width and height and sets the fourth argument to true: 170 ×
            // 270 gives A4 as 210 × 297.
            if (portrait)
                return new PaperChoice(p.Name, p.H, p.W, true, false);
        }
        // Reached only when even the largest sheet in Papers is too small.
        return null;
    }

    /// <summary>Khổ tiêu chuẩn nếu vừa, không thì khổ tùy ý (tối đa <see cref="MaxCustomMm"/>).</summary>
    public static PaperChoice ChoosePaper(double wMm, double hMm, double marginMm = 10)
    {
        var pick = PickPaper(wMm, hMm, marginMm);
        if (pick is not null)
            return pick;
        // The custom size is rounded up to whole millimetres; −1e-6 stops 300.0000001 from turning
        // into 301.
        double w = Math.Ceiling(wMm + 2 * marginMm - 1e-6);
        double h = Math.Ceiling(hMm + 2 * marginMm - 1e-6);
        if (Math.Max(w, h) > MaxCustomMm + 1e-6)
            return null;
        // The fifth argument is true for custom sizes, and the fourth is true when the sheet is
        // taller than wide.
        return new PaperChoice(CustomName(w, h), w, h, h > w, true);
    }

    /// <summary>
    /// Tỷ lệ nhỏ nhất (trong <paramref name="scales"/>) để khung của vùng vừa khổ giấy;
    /// khổ không có trong danh sách thì chỉ cần vừa một khổ tùy ý.
    /// </summary>
    public static int? SuggestScale((double n0, double e0, double n1, double e1) a, FrameStyle style,
        string paper, bool portrait, IEnumerable<int> scales, double marginMm = 10)
    {
        // An unknown paper name leaves p as the default tuple, whose Name is null; that is then
        // read as "any custom size".
        var p = Papers.FirstOrDefault(x => x.Name == paper);
        // Scales are tried from smallest number up, so the first that fits gives the largest
        // printed map.
        foreach (int scale in scales.OrderBy(x => x))
        {
            FrameDrawing drawing;
            try
            {
                drawing = BuildArea(a.n0, a.e0, a.n1, a.e1, scale, style);
            }
            catch (ArgumentException)
            {
                // A scale whose frame build throws ArgumentException is skipped rather than ending
                // the search.
                continue;
            }
            var (minX, minY, maxX, maxY) = drawing.Extents();
            // Extents are in drawing units; multiplying by 1000 / scale gives paper millimetres,
            // e.g. 600 units at 1:2000 is 300 mm.
            double k = 1000.0 / scale;
            double w = (maxX - minX) * k + 2 * marginMm;
            double h = (maxY - minY) * k + 2 * marginMm;
            // For a custom paper the margins are taken off again, because ChoosePaper adds them
            // itself.
            bool fits = p.Name == null
                ? ChoosePaper(w - 2 * marginMm, h - 2 * marginMm, marginMm) != null
                : w <= (portrait ? p.H : p.W) + 1e-6 && h <= (portrait ? p.W : p.H) + 1e-6;
            if (fits)
                return scale;
        }
        return null;
    }

    /// <summary>
    /// Vùng vẽ (đơn vị bản vẽ) vừa khổ giấy ở tỷ lệ cho trước: trừ lề, dải khung hai bên
    /// và phần chữ thêm trên/dưới. <paramref name="round"/> = true thì làm tròn xuống
    /// theo bước lưới. null nếu giấy không đủ chỗ.
    /// </summary>
    public static (double w, double h)? PaperArea(string paper, bool portrait,
        int scale, FrameStyle style, double marginMm = 10, bool round = true)
    {
        var p = Papers.FirstOrDefault(x => x.Name == paper);
        if (p.Name == null) return null;
        // Portrait swaps the sheet's long and short sides.
        double pw = portrait ? p.H : p.W, ph = portrait ? p.W : p.H;
        var (extraTop, extraBottom) = style.ExtraMm();
        // Width loses both margins, both bands and 2 mm of slack; height also loses the style's
        // extra text space above and below.
        double availW = pw - 2 * marginMm - 2 * style.BandMm - 2;
        double availH = ph - 2 * marginMm - 2 * style.BandMm - extraTop - extraBottom - 2;
        // Less than 20 mm of usable paper on either side means no area.
        if (availW < 20 || availH < 20) return null;
        double f = scale / 1000.0;
        double w = availW * f, h = availH * f;
        double step = style.GridStep(scale);
        if (round)
        {
            // Rounding down keeps the area a whole number of grid steps. For A3 landscape with a
            // 10 mm margin and 10 mm band, availW = 378, which at 1:1000 with a 100 step becomes
            // 300.
            w = Math.Floor(w / step + 1e-9) * step;
            h = Math.Floor(h / step + 1e-9) * step;
            // If rounding leaves less than one step on a side, the paper is too small.
            if (w < step || h < step) return null;
        }
        return (w, h);
    }

    /// <summary>
    /// Mọi giao điểm lưới tọa độ trong vùng (1 dấu <b>+</b> mỗi giao điểm).
    /// Vùng quá nhiều điểm (hơn <paramref name="max"/>) bị từ chối —
    /// chọn vùng nhỏ hơn hoặc bước lưới lớn hơn.
    /// </summary>
    public static List<(double x, double y)> GridNodes(double n0, double e0, double n1,
        double e1, double step, int max = 20000)
    {
        if (step <= 0) throw new ArgumentException("Bước lưới phải dương.");
        // NaN, infinities and values of 1e9 or more fail this check, because Math.Abs(v) < 1e9 is
        // false for them.
        static bool sane(double v) => Math.Abs(v) < 1e9;
        if (!sane(n0) || !sane(n1) || !sane(e0) || !sane(e1))
            throw new ArgumentException("Vùng chọn không hợp lệ (bản vẽ trống?) — chọn vùng bằng 2 góc.");
        // Counts grid lines without building them: n0 = 1050, n1 = 1420, step 100 gives
        // floor(14.2) − ceil(10.5) + 1 = 4 lines (1100 to 1400).
        double rows = Math.Floor(n1 / step + 1e-9) - Math.Ceiling(n0 / step - 1e-9) + 1;
        double cols = Math.Floor(e1 / step + 1e-9) - Math.Ceiling(e0 / step - 1e-9) + 1;
        // The count is checked before any list is built, so an oversized area fails without
        // allocating its nodes.
        if (rows * cols > max)
            throw new ArgumentException($"Vùng cần {rows * cols:0} dấu + — quá nhiều (tối đa {max}), "
                + "chọn vùng nhỏ hơn hoặc bước lưới lớn hơn.");
        var nodes = new List<(double x, double y)>();
        foreach (double n in MapSheets.GridLines(n0, n1, step))
            foreach (double e in MapSheets.GridLines(e0, e1, step))
                nodes.Add((e, n));
        return nodes;
    }

    /// <summary>
    /// The shared 1e-6 tolerance used for every "lies on the frame edge" test in BuildArea.
    /// </summary>
    internal static bool OnEdge(double v, double edge) => Math.Abs(v - edge) < 1e-6;

    /// <summary>Tọa độ đầy đủ tới mm, nhóm 3 chữ số bằng dấu cách.</summary>
    public static string FullMeters(double v)
        => Math.Round(v, 3).ToString("#,##0.###", Grouped);

    /// <summary>
    /// A space as group separator and a dot as decimal, so FullMeters turns 1234567.8912 into "1
    /// 234 567.891".
    /// </summary>
    private static readonly System.Globalization.NumberFormatInfo Grouped =
        new() { NumberGroupSeparator = " ", NumberDecimalSeparator = ".",
            NumberGroupSizes = new[] { 3 } };

    /// <summary>Số km nguyên (làm tròn xuống).</summary>
    public static string Km(double v) => Math.Floor(v / 1000 + 1e-9).ToString("0", Inv);

    /// <summary>
    /// Phần mét trong km, ba chữ số (giữ phần lẻ nếu có);
    /// <paramref name="maxEdge"/> = true thì giá trị 0 ghi là 1000.
    /// </summary>
    public static string Meters(double v, bool maxEdge)
    {
        // r is the metres within the kilometre, rounded to the millimetre; the 1e-9 keeps 5000
        // from falling into kilometre 4.
        double r = Math.Round(v - Math.Floor(v / 1000 + 1e-9) * 1000, 3);
        // A remainder that rounds up to a full 1000, e.g. v = 1999.9996, is folded back to 0.
        if (r >= 999.999999) r = 0;
        if (r < 1e-6 && maxEdge) return "1000";
        // Whole metres are padded to three digits (45 gives "045"); fractions keep up to two
        // decimals (45.5 gives "045.5").
        return r % 1 == 0 ? ((int)r).ToString("000", Inv) : r.ToString("000.##", Inv);
    }
}
