/*
 * Draws a drift strata column into the current drawing and keeps its data as JSON in a named
 * dictionary of that same drawing. Draw first collects the entities carrying the column's current
 * or previous tag. It then draws the new set through a DrawHelper bound to the new tag and commits
 * it. Only after that does it erase the old set and save the column with its origin and drawn
 * name, so a redraw replaces the earlier drawing instead of duplicating it. The column log and the
 * calculation table are both built from StrataColumn.Rows, with hatches and rock names looked up
 * in the RockTable by interval code. Layout values are paper millimetres; ground metres are
 * converted through the scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Drift.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Geology.Drift
{
    /// <summary>
    /// Drawing and JSON storage of the drift strata column (DCCDT): hatched column log with
    /// seam, true thickness, interval and description, followed by the true-thickness calculation table.
    /// </summary>
    public static class StrataColumnService
    {
        /// <summary>
        /// Prefix of every entity tag; TagOf appends the column name after
        /// GeologySectionService.SafeName so each column's entities can be found again on redraw.
        /// </summary>
        public const string Tag = "DCCDT|";
        /// <summary>
        /// Name of the drawing dictionary under which DwgJsonStore keeps the columns.
        /// </summary>
        const string Dict = "ZALDELIA_DIACHAT_CDT";
        public const double MinRowMm = 5; // min drawn height of a very thin layer (mm on paper)

        /// <summary>
        /// All storage is in the current drawing — opening, editing and printing several drawings
        /// each keep the strata columns of their own file.
        /// </summary>
        public static List<StrataColumn> List(Database db) => DwgJsonStore.List<StrataColumn>(db, Dict);

        public static void Save(Database db, StrataColumn c, string oldName = null) => DwgJsonStore.Save(db, Dict, c.Name, c, oldName);

        public static string TagOf(string name) => Tag + GeologySectionService.SafeName(name);

        /// <summary>
        /// Two wordings depending on UseAzimuths. The slope gets an explicit "+" only when
        /// positive, so zero shows no sign and a negative slope keeps the minus from formatting.
        /// </summary>
        public static string AttitudeText(StrataColumn c) => (c.UseAzimuths
            ? $"Thế nằm vỉa {FaceLogService.N(c.DipAzimuth, "0.#")}°∠{FaceLogService.N(c.Dip, "0.#")}° · phương vị lò {FaceLogService.N(c.DriftAzimuth, "0.#")}°"
            : $"Góc dốc vỉa α = {FaceLogService.N(c.Dip, "0.#")}° · góc giữa trục lò và đường phương θ = {FaceLogService.N(c.StrikeAngle, "0.#")}°, lò đi {(c.TowardDip ? "về phía" : "ngược")} hướng dốc") +
              $" · độ dốc lò γ = {(c.Slope > 0 ? "+" : "")}{FaceLogService.N(c.Slope, "0.##")}°";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Draws the column: title and attitude note, column log (hatch symbols, seam, true
        /// thickness, interval, description), then the true-thickness calculation table with its
        /// formulas, all inside an outer frame. Replaces the previous drawing of the same column.
        /// Returns the count of hatches drawn with a substitute pattern and a message per missing pattern.
        /// </summary>
        public static (int missed, List<string> missingPats) Draw(Document doc, StrataColumn c, RockTable rocks, Point3d origin, string oldName = null)
        {
            using var _lock = doc.LockDocument();
            var db = doc.Database;
            string tag = TagOf(c.Name);
            // Prefers DrawnName (the name used at the last draw), then oldName, then the current
            // name, so a column renamed since it was drawn still finds its old entities; without a
            // rename oldTag equals tag.
            string oldTag = TagOf(c.DrawnName ?? oldName ?? c.Name);
            bool H(string t) => t == tag || t == oldTag;
            // Collected before anything new is added, so the list holds only the previous drawing
            // even though the new entities share the same tag.
            var old = DrawHelper.Collect(db, H);
            // Case-insensitive set, so a pattern missing in several rows is reported once.
            var missingPats = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int missed = 0;

            string frameL = "DC-TL_KHUNG", rockL = "DC-TL_NHAM_THACH", ranhL = "DC-TL_RANH_GIOI", textL = "DC-TL_CHU";
            var rows = c.Rows();
            bool stationUp = c.StationUp;

            using (var d = new DrawHelper(db, tag))
            {
                void T(string s, double x, double yy, double h, TextHorizontalMode hm = TextHorizontalMode.TextLeft, TextVerticalMode vm = TextVerticalMode.TextVerticalMid)
                    => d.Text(s, x, yy, h, textL, hm, vm);
                void Val(string s, double x, double yy, double h)
                    => d.AsNumber(d.Text(s, x, yy, h, textL, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid));
                void Horiz(double yy, double x1, double xe)
                    => d.Add(new Line(new Point3d(x1, yy, 0), new Point3d(xe, yy, 0)), frameL);

                // Frame, boundary and text layers use colour 7, the rock hatch layer colour 8.
                foreach (var (l, col) in new (string, short)[] { (frameL, 7), (rockL, 8), (ranhL, 7), (textL, 7) })
                    d.Layer(l, col, LineWeight.ByLineWeightDefault);

                // Paper millimetres per ground metre: at 1:200, k = 5, so a 1 m layer draws 5 mm
                // high.
                double k = 1000.0 / c.Scale;
                double x0 = origin.X, y0 = origin.Y;

                double[] cw = { 20, 22, 18, 28, 72 }; // upper frame: seam | strata | true thickness | log interval | note
                string[] ch = { "Vỉa / tuổi", "Cột địa tầng", "Dày thật (m)", "Lý trình (m)", "Mô tả đá – than" };
                double total = cw.Sum();
                var wx = new double[cw.Length + 1];
                wx[0] = x0;
                // Cumulative column edges: from x0 they step 0, 20, 42, 60, 88, 160, so wx has one
                // more entry than cw.
                for (int i = 0; i < cw.Length; i++) wx[i + 1] = wx[i] + cw[i];
                // Title block.
                double tw = 150;
                // The title area is at least 150 mm wide even when the log is narrower.
                double w = Math.Max(total, tw);
                T("CỘT ĐỊA TẦNG LÒ XUYÊN VỈA", x0 + w / 2, y0 - 5, 4.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                T(c.Name.ToUpperInvariant(), x0 + w / 2, y0 - 11, 3.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                T($"Tỷ lệ 1:{FaceLogService.N(c.Scale, "0")}", x0 + w / 2, y0 - 16.5, 2.8, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                FaceLogService.AngleText(d, AttitudeText(c), x0 + w / 2, y0 - 22, 2.3, textL, AttachmentPoint.MiddleCenter);

                // Column log (upper frame), drawn from the top downward.
                double y = y0 - 26;
                double yTop = y;
                Horiz(y, x0, x0 + total);
                for (int i = 0; i < ch.Length; i++) T(ch[i], (wx[i] + wx[i + 1]) / 2, y - 5, 2.5, TextHorizontalMode.TextCenter);
                y -= 10;
                Horiz(y, x0, x0 + total);
                // With stationUp the rows are walked in reverse, so the first interval by station
                // ends up at the bottom of the log.
                foreach (var row in stationUp ? rows.AsEnumerable().Reverse() : rows)
                {
                    // A thin layer is drawn at least MinRowMm high: 0.5 m at 1:200 gives 2.5 mm,
                    // raised to 5 mm, while the label still reads 0.50.
                    double hrow = Math.Max(row.Thickness * k, MinRowMm);
                    double yc = y - hrow / 2;
                    // Rectangle of the strata cell between wx[1] and wx[2], from the row's top y
                    // down to y − hrow.
                    var cell = new List<(double x, double y)> { (wx[1], y - hrow), (wx[2], y - hrow), (wx[2], y), (wx[1], y) };
                    var rock = rocks.Find(row.Interval.Code);
                    // A code missing from the rock table gets no hatch; each true result from
                    // HatchRing counts one hatch drawn with a substitute pattern.
                    if (rock != null && GeologySectionService.HatchRing(d, cell, rockL, rock, 1000, missingPats)) missed++;
                    // Height is 70 % of the row clamped to 1.2–2.5 mm; since hrow is at least 5
                    // mm, 0.7·hrow is at least 3.5 and the height settles at 2.5.
                    double rh = Math.Min(2.5, Math.Max(1.2, hrow * 0.7));
                    if (row.Interval.Seam.Trim().Length > 0)
                        T(row.Interval.Seam.Trim(), (wx[0] + wx[1]) / 2, yc, rh, TextHorizontalMode.TextCenter);
                    Val(FaceLogService.N(row.Thickness, "0.00"), (wx[2] + wx[3]) / 2, yc, rh);
                    Val($"{FaceLogService.N(row.Interval.From, "0.0")} - {FaceLogService.N(row.Interval.To, "0.0")}", (wx[3] + wx[4]) / 2, yc, rh);
                    string note = rocks.NameOf(row.Interval.Code) + (row.Interval.Note.Trim().Length > 0 ? ": " + row.Interval.Note.Trim() : "");
                    // The note starts just below the row top and wraps to the description column
                    // width less 2 mm of margin.
                    FaceLogService.Note(d, note, wx[4] + 1, y - Math.Min(1, hrow * 0.1), Math.Min(2, Math.Max(1.2, hrow * 0.6)), cw[4] - 2, textL);
                    y -= hrow;
                    // Boundary line across all five columns at the bottom of the row just drawn.
                    d.Add(new Line(new Point3d(x0, y, 0), new Point3d(x0 + total, y, 0)), ranhL);
                }
                // Vertical rules run from the header top to the bottom of the last row.
                foreach (double xx in wx) d.Add(new Line(new Point3d(xx, yTop, 0), new Point3d(xx, y, 0)), frameL);
                // Strata column frame, weight 0.35.
                d.Poly(new[] { (wx[1], y), (wx[2], y), (wx[2], yTop - 10), (wx[1], yTop - 10) }, frameL, true, weight: 0.35);
                y -= 4;
                // Sum of drift lengths along the axis, printed next to the summed true thickness
                // c.Total.
                double calcLen = rows.Sum(r => r.Length);
                T($"Tổng chiều dày thật: {FaceLogService.N(c.Total, "0.00")} m (chiều dài lò {FaceLogService.N(calcLen, "0.0")} m)", x0, y, 2.5, hm: TextHorizontalMode.TextLeft);
                y -= 4.5;
                T(stationUp ? "Thứ tự cột: lò đi từ trụ sang vách — lớp đầu theo lý trình ở dưới cùng." : "Thứ tự cột: lò đi từ vách sang trụ — lớp đầu theo lý trình ở trên cùng.", x0, y, 2.2, hm: TextHorizontalMode.TextLeft);
                // Shown only when some row was enlarged. MinRowMm / k is the threshold in metres:
                // 5 / 5 = 1 m at 1:200.
                if (rows.Any(r => r.Thickness * k < MinRowMm))
                {
                    y -= 4;
                    T($"Lớp mỏng hơn {FaceLogService.N(MinRowMm / k, "0.##")} m vẽ cao {FaceLogService.N(MinRowMm, "0.#")} mm để nhìn thấy (số ghi là chiều dày thật).", x0, y, 2.2, hm: TextHorizontalMode.TextLeft);
                }
                y -= 8;

                // Calculation table.
                T("BẢNG TÍNH CHIỀU DÀY THẬT", x0 + tw / 2, y, 3.0, hm: TextHorizontalMode.TextCenter, vm: TextVerticalMode.TextTop);
                y -= 5;
                double[] dw = { 8, 26, 14, 10, 14, 16, 14, 16, 16, 16 }; // stt | interval | L | code | α | A_dốc | φ | true | vertical | seam
                string[] dh = { "STT", "Lý trình (m)", "L (m)", "Mã", "α (°)", "A_dốc (°)", "φ (°)", "m (m)", "m đứng (m)", "Vỉa" };
                var dx = new double[dw.Length + 1];
                dx[0] = x0;
                for (int i = 0; i < dw.Length; i++) dx[i + 1] = dx[i] + dw[i];
                double ytop = y, x2 = dx[dx.Length - 1];
                Horiz(y, x0, x2);
                for (int i = 0; i < dh.Length; i++) T(dh[i], (dx[i] + dx[i + 1]) / 2, y - 3.5, 2.2, hm: TextHorizontalMode.TextCenter);
                y -= 7;
                Horiz(y, x0, x2);
                // The table keeps the original station order, unlike the log, which may be
                // reversed.
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    double yy = y - 3;
                    var vals = new[]
                    {
                        (i + 1).ToString(Inv),
                        $"{FaceLogService.N(r.Interval.From, "0.0")} - {FaceLogService.N(r.Interval.To, "0.0")}",
                        FaceLogService.N(r.Length, "0.00"), r.Interval.Code.ToString(Inv), FaceLogService.N(r.Dip, "0.#"),
                        double.IsNaN(r.DipAzimuth) ? "-" : FaceLogService.N(r.DipAzimuth, "0.#"), FaceLogService.N(r.Phi, "0.0"), FaceLogService.N(r.Thickness, "0.00"),
                        r.Vertical is double v ? FaceLogService.N(v, "0.00") : "-", r.Interval.Seam.Trim()
                    };
                    // Empty cells such as a missing seam are skipped. The seam column is plain
                    // text; all other cells are marked as numbers through Val.
                    for (int j = 0; j < vals.Length; j++)
                        if (vals[j].Length > 0)
                        {
                            if (j == vals.Length - 1) T(vals[j], (dx[j] + dx[j + 1]) / 2, yy, 2.2, hm: TextHorizontalMode.TextCenter);
                            else Val(vals[j], (dx[j] + dx[j + 1]) / 2, yy, 2.2);
                        }
                    y -= 6;
                    Horiz(y, x0, x2);
                }
                foreach (double xx in dx) d.Add(new Line(new Point3d(xx, ytop, 0), new Point3d(xx, y, 0)), frameL);
                // Formulas under the calculation table.
                y -= 3;
                // Worked through this formula with the sample column: L = 14.5, α = 35°, γ = 0.3°,
                // A_lò − A_dốc = 8° gives 0.5736·1.0·0.9903 + 0.8192·0.0052 ≈ 0.572, so m ≈ 8.30
                // m.
                string formulaNote = "Căn cứ: chiều dày thật m = L · |sin α · cos γ · cos(A_lò − A_dốc) + cos α · sin γ| = L · sin φ (vectơ trục lò nhân pháp tuyến mặt lớp).\n" +
                    "L: chiều dài đoạn lò dọc trục giữa hai ranh giới; α: góc dốc vỉa; A_dốc: phương vị hướng dốc; A_lò: phương vị lò theo chiều lý trình tăng; γ: độ dốc lò (+ lên theo chiều lý trình tăng); φ: góc gặp giữa trục lò và mặt lớp; m đứng = m / cos α." +
                    (c.UseAzimuths ? "" : "\nNhập theo góc θ giữa trục lò và đường phương: cos(A_lò − A_dốc) = ± sin θ (+ khi lò đi về phía hướng dốc).") +
                    "\nTrường hợp riêng: lò nằm ngang vuông góc đường phương m = L · sin α; lò theo hướng dốc, dốc γ: m = L · sin(α ± γ) (+ lò dốc lên về phía hướng dốc); lò song song đường phương m = L · cos α · |sin γ|." +
                    (c.Source.Trim().Length > 0 ? $"\nSố liệu lấy từ {c.Source.Trim()}." : "");
                // Wrapped to the wider of the table and title, so the note never runs narrower
                // than the title block.
                FaceLogService.Note(d, formulaNote, x0, y, 2.1, Math.Max(x2 - x0, w), textL);
                // RowHeight estimates the wrapped note's height so the outer frame closes 2 mm
                // below it.
                y -= FaceLogService.RowHeight(formulaNote, Math.Max(x2 - x0, w), 2.1, 10) + 2;

                // Outer frame around the whole column (weight 0).
                double xRight = Math.Max(Math.Max(x0 + total, x2), x0 + w);
                // Outer frame with 6 mm side margins and 4 mm above the title and below the note.
                d.Poly(new[] { (x0 - 6, y - 4), (xRight + 6, y - 4), (xRight + 6, y0 + 4), (x0 - 6, y0 + 4) }, frameL, true);
                // Committed before the old entities are erased, so if drawing throws before this
                // point the previous drawing stays in place.
                d.Commit();
            }

            DrawHelper.Erase(db, old);
            c.X = origin.X;
            c.Y = origin.Y;
            // Storing the origin and the name used for this draw lets the next redraw locate these
            // entities even after a rename.
            c.DrawnName = c.Name;
            Save(db, c, oldName);
            // One message per distinct missing pattern, each naming the .pat file expected for it.
            var missing = missingPats.Select(x => "Máy chưa có mẫu tô " + x + " (tệp " + x + ".pat) — đã dùng mẫu AutoCAD thay; lấy mẫu của phòng bằng ZALDELIA_DC_LAYMAUTO.").ToList();
            return (missed, missing);
        }

        /// <summary>
        /// Sample column for a crosscut at level -50, entered by azimuths, scale 1:200.
        /// </summary>
        public static StrataColumn Example() => new()
        {
            Name = "Lò xuyên vỉa mức -50 (mẫu)",
            Scale = 200,
            UseAzimuths = true,
            DriftAzimuth = 160,
            DipAzimuth = 152,
            Dip = 35,
            Slope = 0.3,
            Intervals = new List<StrataInterval>
            {
                new() { From = 0,    To = 14.5, Code = 4,  Note = "Cát kết hạt mịn màu xám sáng, phân lớp dày, f = 6÷8" },
                new() { From = 14.5, To = 22,   Code = 5,  Note = "Bột kết xám đen, phân lớp mỏng, f = 3÷4" },
                new() { From = 22,   To = 26.2, Code = 10, Seam = "V10", Note = "Than cám, ánh mờ, kẹp 1 lớp sét than 0,15 m" },
                new() { From = 26.2, To = 41,   Code = 6,  Note = "Sét kết xám, mềm, dễ trương nở" },
                new() { From = 41,   To = 48.5, Code = 10, Seam = "V11", Dip = 38, Note = "Than cục, ánh bán kim" },
                new() { From = 48.5, To = 70,   Code = 4,  Note = "Cát kết hạt trung, cứng chắc, f = 8÷10" },
            },
        };
    }
}
