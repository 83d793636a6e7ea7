/*
 * Draws a tunnel profile into the drawing. ProfileStyle sizes are in paper millimetres, and each
 * is multiplied by K to get drawing units. Draw first erases the objects left by an earlier run
 * under two tags made from the project name. Profile then draws the elevation grid, the chainage
 * axis, the station lines, the floor, roof and design polylines, the survey marks, the value table
 * and the title. Plan can then label stations and points on the plan. Every object goes through
 * one DrawHelper, which commits once at the end, and each stage returns how many objects it added.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>Kiểu vẽ trắc dọc: tỷ lệ, cỡ chữ, bước lưới và các hàng chỉ tiêu.</summary>
    public sealed class ProfileStyle
    {
        /// <summary>Hệ số quy đổi = tỷ lệ/1000 (1:1000 → K = 1.0).</summary>
        public double K => Scale / 1000.0;

        /// <summary>Tỷ lệ bản vẽ 1:Scale.</summary>
        public double Scale { get; set; } = 1000;

        /// <summary>
        /// Each mm value is multiplied by K. For example, at Scale 500, K is 0.5, so a TextMm of
        /// 2.0 gives text 1.0 drawing unit high.
        /// </summary>
        public double TextMm { get; set; } = 2.0;   // chữ nhãn (mm giấy)
        public double ValueMm { get; set; } = 1.5;   // số trong bảng
        public double TitleMm { get; set; } = 4.0;   // tựa
        public double RowMm { get; set; } = 10.0;    // CAO 1 hàng chỉ tiêu
        public double LabelMm { get; set; } = 40.0;    // RỘNG cột nhãn
        /// <summary>
        /// Profile clamps GridStep to at least 0.1 and TickStep to at least 1.0, so a zero or
        /// negative step cannot make the grid or tick loops run forever.
        /// </summary>
        public double GridStep { get; set; } = 10;     // bước lưới CAO ĐỘ (m)
        public string NumberFont { get; set; } = "isocp.shx"; // font chữ số
        public double NumberWidth { get; set; } = 1.0; // hệ số rộng chữ số
        public double TickStep { get; set; } = 10;     // bước TRỤC KHOẢNG (m)

        // Các hàng chỉ tiêu được vẽ
        public bool RowFloor { get; set; } = true;
        public bool RowRoof { get; set; } = true;
        public bool RowHeight { get; set; }
        public bool RowWidth { get; set; }
        public bool RowDesign { get; set; }
        public bool RowDeviation { get; set; }
        public bool RowGrade { get; set; } = true;
        public bool RowStep { get; set; } = true;
        public bool RowChain { get; set; } = true;
        public bool RowName { get; set; } = true;
        public bool RowNote { get; set; }
        public bool GradeSigned { get; set; } = false;
        /// <summary>
        /// Degrees reads this value. 2 always gives degrees, 1 always gives per mille, and 0 gives
        /// degrees only when the mean slope is over 8°.
        /// </summary>
        public int GradeUnit { get; set; } = 0;         // 0 = tự động, 1 = ‰, 2 = độ
        public bool PlanLabels { get; set; } = true;    // nhãn trạm trên bình đồ
        public bool PlanPoints { get; set; } = false;   // điểm đo trên bình đồ
    }

    public static class LongProfileDrawer
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lớp: lưới/nền/nóc/thiết kế/chữ/bình đồ.</summary>
        public const string GridLayer = "MC-TRACDOC_LUOI";
        public const string FloorLayer = "MC-TRACDOC_NEN";
        public const string RoofLayer = "MC-TRACDOC_NOC";
        public const string DesignLayer = "MC-TRACDOC_TK";
        public const string TextLayer = "MC-TRACDOC_CHU";
        public const string PlanLayer = "TD-TRAM_LO";

        /// <summary>
        /// The table order comes from Rows, not from this enum. Only the Grade and Step kinds are
        /// written between stations; all others are written at the station itself.
        /// </summary>
        public enum RowKind { 
            Floor, Roof, Height, Width, Design, Deviation, Grade, Step, Chain, Name, Note }

        /// <summary>Danh sách hàng chỉ tiêu theo cờ của kiểu vẽ.</summary>
        public static List<(RowKind Kind, string Label)> Rows(ProfileStyle st, bool degrees)
        {
            // The order of the Add calls is the table order from top to bottom. Row 0 is drawn
            // just under the grid, and the last row sits at the insertion point.
            var l = new List<(RowKind, string)>();
            if (st.RowFloor) l.Add((RowKind.Floor, "Độ cao mặt đường xe"));
            if (st.RowRoof) l.Add((RowKind.Roof, "Độ cao nóc lò"));
            if (st.RowHeight) l.Add((RowKind.Height, "Chiều cao lò (m)"));
            if (st.RowWidth) l.Add((RowKind.Width, "Độ rộng lò (m)"));
            if (st.RowDesign) l.Add((RowKind.Design, "Độ cao thiết kế"));
            if (st.RowDeviation) l.Add((RowKind.Deviation, "Chênh so thiết kế (m)"));
            if (st.RowGrade) l.Add((RowKind.Grade, degrees ? "Độ dốc mặt đường xe (độ)" : "Độ dốc mặt đường xe (‰)"));
            if (st.RowStep) l.Add((RowKind.Step, "Khoảng cách lẻ (m)"));
            if (st.RowChain) l.Add((RowKind.Chain, "Khoảng cách cộng dồn (m)"));
            if (st.RowName) l.Add((RowKind.Name, "Tên điểm"));
            if (st.RowNote) l.Add((RowKind.Note, "Ghi chú"));
            return l;
        }

        /// <summary>
        /// For example, with GradeUnit 0 and MeanSlopeDeg 10 this returns true, so the Grade row
        /// and its label switch to degrees.
        /// </summary>
        public static bool Degrees(ProfileStyle st, ProfileResult res) =>
            st.GradeUnit == 2 || (st.GradeUnit == 0 && res.MeanSlopeDeg > 8);

        /// <summary>Vẽ (xoá bản cũ theo tên rồi vẽ mới). Trả số đối tượng.</summary>
        public static int Draw(Database db, LongProfileProject p, ProfileResult res)
        {
            // Both tags are cleared before the guard below. So a run with fewer than two stations,
            // or no insertion point, still removes the old drawing and returns 0.
            DrawHelper.Clear(db, "TRACDOC:" + p.Name);
            DrawHelper.Clear(db, "TRACDOCBD:" + p.Name);
            if (res.Stations.Count < 2 || p.Insert == null) return 0;

            int count = 0;
            using (var h = new DrawHelper(db, "TRACDOC:" + p.Name))
            {
                count += Profile(h, p, res);
                if (p.Style.PlanLabels || p.Style.PlanPoints)
                { h.Tag = "TRACDOCBD:" + p.Name; count += Plan(h, p, res); }
                h.Commit();
            }
            return count;
        }

        private static int Profile(DrawHelper h, LongProfileProject p, ProfileResult res)
        {

            int count = 0;
            var st = p.Style;
            double k = st.K;
            // s is one paper millimetre in drawing units. Offsets such as 1.0 * s therefore stay
            // the same size on paper at every scale.
            double rowH = st.RowMm * k, lblW = st.LabelMm * k, textH = st.TextMm * k, valH = st.ValueMm * k, s = k;
            double x0 = p.Insert[0], y0 = p.Insert[1];
            bool deg = Degrees(st, res);
            var rows = Rows(st, deg);
            // The table fills the band from y0 to yT. The grid's lowest elevation, hb, is drawn at
            // yT, so the profile sits directly on the table.
            double yT = y0 + rows.Count * rowH; // ĐỈNH bảng chỉ tiêu = đáy vùng trắc dọc
            double colW = 5.0 * s;              // lề cột cao độ
            double xL = x0 + lblW;              // mép trái lưới (sau cột nhãn)
            // Chainage and elevation both map one metre to one drawing unit. This is shown by GX
            // and Y, so the profile has no vertical exaggeration.
            double xD = xL + colW;              // trục khoảng cách x=0
            var sts = res.Stations;
            double track = res.Length;
            // The grid's right edge leaves the same colW margin after the last chainage as the
            // left margin before zero.
            double x1 = xD + track + colW;      // biên phải lưới

            var numStyle = NumberFont.Style(h.Db, h.Tr, st.NumberFont);
            var heights = sts.SelectMany(ps => new double?[] { ps.Floor, ps.Roof, ps.Design })
                             .Where(v => v.HasValue).Select(v => v.Value)
                             .Concat(res.Marks.Select(m => m.H)).ToList();
            double step = Math.Max(st.GridStep, 0.1); // chống bước 0
            // Worked example: heights from 102.3 to 117.5 with a step of 10. hb is floor(10.23) ×
            // 10 − 10, which is 90. ht2 starts at ceil(11.75) × 10, which is 120. The gap 120 −
            // 117.5 = 2.5 is less than 3, so ht2 rises to 130.
            double hb = Math.Floor(heights.Min() / step) * step - step;   // 1 bước dưới điểm thấp nhất
            double ht2 = Math.Ceiling(heights.Max() / step) * step;
            if (ht2 - heights.Max() < step * 0.3) ht2 += step;

            double GX(double c) => xD + c;         // khoảng cách → x CAD
            double Y(double z) => yT + (z - hb);   // cao độ → y CAD
            void line(double ax, double ay, double bx, double by)
            { h.Add(new Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), GridLayer); count++; }
            void txt(string text, double x, double y, double ht, TextHorizontalMode hm,
                TextVerticalMode vm, double rot = 0, bool num = true)
            {
                if (text.Length == 0) return;
                var t = h.Text(text, x, y, ht, TextLayer, hm, vm, rot);
                if (num) NumberFont.Apply(t, h.Db, numStyle, st.NumberWidth);
                count++;
            }

            // The 1e-6 tolerance keeps the top line at ht2 from being dropped through
            // floating-point error as z grows by repeated adding.
            for (double z = hb; z <= ht2 + 1e-6; z += step)
            {
                line(xL, Y(z), x1, Y(z)); // ngang xuyên lưới
                // Whole elevations print without decimals and the rest with one decimal. For
                // example, 90 prints as "90" and 92.5 as "92.5".
                string ztxt = z.ToString(Math.Abs(z - Math.Round(z)) < 1e-6 ? "0" : "0.0", Inv);
                txt(ztxt, xL - 1.0 * s, Y(z), valH, TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid); // trái
                txt(ztxt, x1 + 1.0 * s, Y(z), valH, TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);  // phải
            }
            line(xL, yT, xL, Y(ht2)); line(x1, yT, x1, Y(ht2));

            double tickWorld = Math.Max(st.TickStep, 1.0);
            // Ticks start at chainage 0 and repeat every tickWorld. The last tick is not forced
            // onto the track end, so a 47 m track with 10 m steps ends at 40.
            for (double c = 0; c <= track + 1e-6; c += tickWorld)         // vạch + số trên trục khoảng cách
            {
                line(GX(c), yT, GX(c), yT + s);
                txt(c.ToString("0", Inv), GX(c), yT + 1.3 * s, valH * 0.8, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
            }
            foreach (var ps in sts) // đường dóng tại mỗi trạm, từ đáy bảng lên điểm cao nhất của trạm
            {
                // DefaultIfEmpty(yT) gives a station with no floor, roof or design value a line
                // that ends at the grid base.
                double peak = new double?[] { ps.Floor, ps.Roof, ps.Design }
                    .Where(v => v.HasValue).Select(v => Y(v.Value)).DefaultIfEmpty(yT).Max();
                // The line starts at y0, so it also divides the table into columns for each
                // station.
                line(GX(ps.Chain), y0, GX(ps.Chain), peak);
            }

            // Các tuyến từ dữ liệu thật; ít hơn 2 điểm → không vẽ Polyline
            void Layer(Func<ProfileStation, double?> f, string layer, bool dashed, Func<ProfileStation, double> at = null)
            {
                // Points are sorted by x so the polyline never doubles back. The roof uses
                // RoofChain where one is given, so roof points can sit at a chainage apart from
                // the station's own.
                var pts = sts.Where(ps => f(ps).HasValue)
                    .Select(ps => (x: GX(at?.Invoke(ps) ?? ps.Chain), y: Y(f(ps).Value)))
                    .OrderBy(q => q.x).ToList();
                // A line with fewer than two points is skipped, so that layer simply stays empty.
                if (pts.Count < 2) return;
                var pl = h.Poly(pts, layer, false);
                if (dashed) pl.LinetypeScale = 0.2 * k; // nét đứt thiết kế.
                count++;
            }
            Layer(ps => ps.Floor, FloorLayer, false);
            Layer(ps => ps.Roof, RoofLayer, false, ps => ps.RoofChain ?? ps.Chain);
            Layer(ps => ps.Design, DesignLayer, true);

            // Điểm mốc đo
            foreach (var m in res.Marks)
            {
                // Each mark is a circle 0.4 mm on paper. Its name and elevation are written
                // vertically beside it.
                h.Add(new Circle(new Point3d(GX(m.Chain), Y(m.H), 0), Vector3d.ZAxis, 0.4 * s),
                      TextLayer); count++;
                txt(m.Name + " " + m.H.ToString("0.00", Inv), GX(m.Chain) + 0.6 * s,
                    Y(m.H) + 0.6 * s, valH * 0.8,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom, Math.PI / 2);
            }

            // ===== BẢNG CHỈ TIÊU =====
            for (int i = 0; i <= rows.Count; i++) // kẻ ngang suốt (kể cả cột nhãn)
                line(x0, y0 + i * rowH, x1, y0 + i * rowH);
         
            // Three vertical borders are drawn: the outer left edge, the right edge of the label
            // column, and the right edge of the grid.
            line(x0, y0, x0, yT); line(xL, y0, xL, yT); line(x1, y0, x1, yT);
            for (int ri = 0; ri < rows.Count; ri++)
            {
                // Row 0 is centred half a row below yT, and each later row lies one rowH lower.
                double mid = yT - (ri + 0.5) * rowH;
                var kind = rows[ri].Kind;
                string label = rows[ri].Label;
                txt(label, x0 + 1.5 * s, mid, textH, TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, false);
                for (int si = 0; si < sts.Count; si++)
                {
                    // The value is moved left of the station line by 0.8 text heights. Since it is
                    // rotated 90°, it then sits beside the line rather than across it.
                    var sst = sts[si]; double cx = GX(sst.Chain); double sepX = cx - 0.8 * valH;
                    // segMid is the midpoint between this station and the previous one. The first
                    // station falls back to its own x, but Grade and Step skip si = 0 anyway.
                    double segMid = si > 0 ? (GX(sts[si - 1].Chain) + cx) / 2.0 : cx; // giữa hai trạm liền kề
                    switch (kind)
                    {
                        // F2 returns an empty string for a missing value, and txt skips empty
                        // strings, so the cell stays blank.
                        case RowKind.Floor: txt(F2(sst.Floor), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        case RowKind.Roof: txt(F2(sst.Roof), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        case RowKind.Height: txt(F2(sst.Height), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        case RowKind.Width: txt(F2(sst.Width), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        case RowKind.Design: txt(F2(sst.Design), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        // The deviation is Floor minus Design, shown with an explicit sign. For
                        // example, 101.234 − 101.000 prints as "+0.23", and an exact match prints
                        // as "0.00".
                        case RowKind.Deviation:
                            if (sst.Floor.HasValue && sst.Design.HasValue)
                                txt((sst.Floor.Value - sst.Design.Value).ToString("+0.00;-0.00;0.00", Inv),
                                    sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2);
                            break;
                        case RowKind.Chain: txt(sst.Chain.ToString("0.000", Inv), sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2); break;
                        // The name is upright and centred on the station line, using label height
                        // rather than value height.
                        case RowKind.Name: txt(sst.Name, cx, mid, textH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0); break;
                        // With num false, the note keeps the default text style instead of the
                        // number font.
                        case RowKind.Note: txt(sst.Note, sepX, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, Math.PI / 2, false); break; // lời trần
                        // The grade belongs to the segment that ends at station si, so it is
                        // written at that segment's midpoint.
                        case RowKind.Grade:
                            if (si > 0 && sst.Grade.HasValue) // độ dốc ghi giữa hai trạm
                                txt(LongProfile.GradeText(sst.Grade.Value, st.GradeSigned, deg),
                                    segMid, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0);
                            break;
                        case RowKind.Step:
                            if (si > 0) txt(sst.Step.ToString("0.000", Inv),
                                segMid, mid, valH, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0);
                            break;
                    }
                }
            }

            // The title is centred over the grid, 3 mm on paper above the top grid line. The date
            // in brackets is added only when it is not blank.
            txt("TRẮC DỌC " + p.Title.Trim().ToUpperInvariant()
                    + (p.Date.Trim().Length > 0 ? " (Ngày " + p.Date.Trim() + ")" : ""),
                (xL + x1) / 2.0, Y(ht2) + 3.0 * s, st.TitleMm * k,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, 0, false);
            return count;
        }

        /// <summary>Nhãn trạm và điểm đo trên bình đồ.</summary>
        private static int Plan(DrawHelper h, LongProfileProject p, ProfileResult res)
        {
            int n = 0;
            double k = p.Style.K, ht = p.Style.TextMm * k, vh = p.Style.ValueMm * k;
            var numStyle = NumberFont.Style(h.Db, h.Tr, p.Style.NumberFont);
            double wf = p.Style.NumberWidth;
            if (p.Style.PlanLabels)
            {
                var sts = res.Stations;
                for (int i = 0; i < sts.Count; i++)
                {
                    var s = sts[i];
                    // The station is projected onto the axis. Turning the direction (xh, yh) by
                    // 90° counterclockwise gives (−yh, xh), the normal used for the tick and label
                    // offsets.
                    var pr = LongProfile.Project(res.Axis, s.E, s.N);
                    double nx = -pr.Ty, ny = pr.Tx; // pháp tuyến của trục
                    h.Add(new Line(
                            new Point3d(pr.E - nx * 1.5 * k, pr.N - ny * 1.5 * k, 0),
                            new Point3d(pr.E + nx * 1.5 * k, pr.N + ny * 1.5 * k, 0)), PlanLayer);
                    // The name goes on the negative-normal side, 3.5·k from the projected point,
                    // beyond the tick's end at 1.5·k.
                    NumberFont.Apply(h.Text(s.Name, pr.E - nx * 3.5 * k, pr.N - ny * 3.5 * k, ht,
                        PlanLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid), h.Db, numStyle, wf); // tên trạm
                    n += 2;
                    // The first station has no preceding segment, so it gets no step label. That
                    // is why the count adds 2 here and 1 more for later stations.
                    if (i == 0) continue;
                    var pv = sts[i - 1];
                    // The step label is placed at the projection of the midpoint between the two
                    // stations' plan coordinates.
                    var pp = LongProfile.Project(res.Axis, (pv.E + s.E) / 2, (pv.N + s.N) / 2);
                    // khoảng cách lẻ ghi giữa hai trạm, xoay theo trục
                    double rot = Readable(Math.Atan2(pp.Ty, pp.Tx));
                    NumberFont.Apply(h.Text(s.Step.ToString("0.000", Inv),
                        pp.E + (-pp.Ty) * 1.5 * k, pp.N + pp.Tx * 1.5 * k, vh,
                        PlanLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, rot), h.Db, numStyle, wf);
                    n += 1;
                }
            }
            if (p.Style.PlanPoints)
            {
                // Points with the Skip role are left out. Roof points are labelled above the
                // point; all others are labelled below it, lowered by one more value height.
                foreach (var pt in p.Points.Where(x => x.Role != PointRole.Skip))
                {
                    // The point keeps its elevation as Z. These objects go on literal layer names
                    // instead of PlanLayer.
                    h.Add(new DBPoint(new Point3d(pt.E, pt.N, pt.H)), "TD-DIEM_LO");
                    NumberFont.Apply(h.Text(pt.Name + " " + pt.H.ToString("0.00", Inv),
                        pt.E + 0.5 * k, pt.N + (pt.Role == PointRole.Roof ? 0.5 * k : -0.5 * k - vh), vh * 0.8,
                        "TD-NHAN_LO", TextHorizontalMode.TextLeft, TextVerticalMode.TextBase), h.Db, numStyle, wf);
                    n += 2;
                }
            }
            return n;
        }

        /// <summary>Đưa góc về (-π/2, π/2] để chữ không bị lộn ngược.</summary>
        private static double Readable(double a)
        {
            while (a > Math.PI / 2) a -= Math.PI;
            while (a < -Math.PI / 2) a += Math.PI;
            // For example, 3π/4 becomes −π/4 and −3π/4 becomes π/4. Inputs of exactly ±π/2 are
            // returned unchanged.
            return a;
        }

        /// <summary>
        /// A null value gives "", which txt treats as "draw nothing".
        /// </summary>
        private static string F2(double? v) => v.HasValue ? v.Value.ToString("0.00", Inv) : "";
    }
}
