/*
 * Persists face logs in the drawing under one named store and redraws a log as a group of entities
 * that all carry one tag. Draw locks the document and collects the entities drawn earlier under
 * the new or the previous tag. It builds the whole sheet inside a DrawHelper scope and commits it,
 * and only then erases the old entities, records the origin and DrawnName on the log and saves it.
 * The layout runs top to bottom with a running y cursor that each block lowers: title, the scaled
 * face section, a right-hand column of attitude notes, then the layer table, the fault notes, the
 * legend and the remarks. The result is the number of hatches that were filled with a pattern and
 * one message per missing pattern file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Drift.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using MathFace = DraneVik.Plugin.Features.Geology.Drift.Logic.FaceMath;
using PointD = (double X, double Y);

namespace DraneVik.Plugin.Features.Geology.Drift
{
    /// <summary>Sổ "Gương lò" theo TCNB 5:2022 — lưu trong bản vẽ và vẽ ra bản vẽ.</summary>
    public static class FaceLogService
    {
        /// <summary>
        /// TagOf prefixes this to the sanitized name, so a given name always gives the same tag,
        /// and Draw uses that tag to find its own earlier entities.
        /// </summary>
        public const string Tag = "DCGL|";
        public const string FaultLayer = "DC-DUT_GAY";
        public const string AttitudeLayer = "DC-THE_NAM";
        /// <summary>
        /// Dictionary key under which every face log of the drawing is listed and saved.
        /// </summary>
        private const string Dict = "ZALDELIA_DIACHAT_GL";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<FaceLog> List(Database db) => DwgJsonStore.List<FaceLog>(db, Dict);

        /// <summary>
        /// The record is keyed by f.Name, and oldName is handed to the store together with the new
        /// name.
        /// </summary>
        public static void Save(Database db, FaceLog f, string? oldName = null)
            => DwgJsonStore.Save(db, Dict, f.Name, f, oldName);

        public static string TagOf(string name) => Tag + GeologySectionService.SafeName(name);

        #region Vẽ ra bản vẽ
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator on every machine, and "0.##"
        /// drops trailing zeros, so 2.50 becomes "2.5" and 3 becomes "3".
        /// </summary>
        internal static string N(double v, string fmt = "0.##") => v.ToString(fmt, Inv);

        /// <summary>
        /// Braces are escaped before the ∠ replacement because MText reads them as grouping, and
        /// escaping afterwards would break the font-switch group that the replacement inserts.
        /// </summary>
        internal static void AngleText(DrawHelper d, string text, double x, double y, double h, string layer, AttachmentPoint at = AttachmentPoint.MiddleLeft)
        {
            // ∠ không có nét riêng trong phông STSong → \ffont|b|i|c|p của MText để Windows tự thay glyph
            var m = new MText { Location = new Point3d(x, y, 0), TextHeight = h, Attachment = at, TextStyleId = d.TextStyle,
                Contents = text.Replace("{", "\\{").Replace("}", "\\}").Replace("∠", "{\\fSegoe UI Symbol|b0|i0|c0|p0;\\U+2220}") };
            d.Add(m, layer);
        }

        internal static MText Note(DrawHelper d, string text, double x, double y, double h, double width, string layer)
        {
            // "\r\n" is replaced before "\n" so a CRLF ends up as a single \P paragraph break and
            // no stray \r is left behind.
            var m = new MText { Location = new Point3d(x, y, 0), Contents = text.Trim().Replace("{", "\\{").Replace("}", "\\}").Replace("\r\n", "\\P").Replace("\n", "\\P"),
                TextHeight = h, Width = width, Attachment = AttachmentPoint.TopLeft, TextStyleId = d.TextStyle };
            return d.Add(m, layer);
        }
        // số hàng thực tế của một ô ghi chú — để lùi dòng kế tiếp cho khớp
        internal static double RowHeight(string text, double width, double h, double min)
        {
            // Estimates about 0.62·h per character, with at least 8 per line. For width 84 and h
            // 2.2 that gives 61 per line, so a 130-character note wraps to 3 lines: 3·2.2·1.6+2 =
            // 12.56, which is above a minimum of 7. An empty paragraph still counts as one line.
            int perLine = Math.Max(8, (int)(width / (h * 0.62)));
            int lines = 0;
            foreach (var para in text.Trim().Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(para.Length / (double)perLine));
            return Math.Max(min, lines * h * 1.6 + 2);
        }

        /// <summary>Vẽ sổ gương lên bản vẽ: mặt cắt gương (mỗi lớp tô mẫu theo mã đá), bảng mô tả các lớp
        /// (mã · đá · dày · ghi chú), góc dốc biểu kiến, phương vị lò. Vẽ theo tỷ lệ 1:Scale, gốc ở mép trên
        /// bên trái khung.</summary>
        public static (int patterned, List<string> missingPatterns) Draw(Document doc, FaceLog f, RockTable rocks, Point3d origin, string? oldName = null)
        {
            // The lock is held for the whole method, covering drawing, erasing and saving.
            using var acLock = doc.LockDocument();
            var db = doc.Database;
            // oldTag falls back from DrawnName to oldName to the current name, so a renamed log
            // still finds the entities drawn under its earlier name.
            string tag = TagOf(f.Name), oldTag = TagOf(f.DrawnName ?? oldName ?? f.Name);
            // Collected before any new entity exists, so only the previous drawing is gathered; it
            // is erased after the new one has been committed.
            var old = DrawHelper.Collect(db, t => t == tag || t == oldTag);
            // A case-insensitive sorted set, so each missing pattern is reported once and in
            // alphabetical order.
            var missingPat = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int patterned = 0;
            const string textL = "DC-TL_CHU", frameL = "DC-TL_KHUNG", hatchL = "DC-TL_NHAM_THACH", boundL = "DC-TL_RANH_GIOI";
            using (var d = new DrawHelper(db, tag))
            {
                void Text(string s, double x, double y, double h, TextHorizontalMode hm = TextHorizontalMode.TextLeft, TextVerticalMode vm = TextVerticalMode.TextVCenter, double rot = 0)
                    => d.Text(s, x, y, h, textL, hm, vm, rot);

                foreach (var (name, color) in new (string, short)[] { (frameL, 7), (hatchL, 8), (boundL, 7), (textL, 7), (FaultLayer, 1), (AttitudeLayer, 1) })
                    d.Layer(name, color, LineWeight.ByLineWeightDefault);
                // At Scale 50, k = 20, so a 4.5 m face is 90 drawing units wide.
                double k = 1000 / f.Scale;                       // m ngoài đời → mm trên bản vẽ in tỷ lệ 1/Scale
                var ring = f.Ring();
                double xmin = ring.Min(p => p.x), xmax = ring.Max(p => p.x);
                double ybot = ring.Min(p => p.y), ytop = ring.Max(p => p.y);
                double faceW = (xmax - xmin) * k;
                double x0 = origin.X, y0top = origin.Y;          // gốc = mép trên bên trái khung mặt cắt
                const double colW = 170; // bề ngang bảng mô tả
                // Left margin 14, the face, a 16 gap and a 78 column, but never narrower than the
                // 170-wide table. For a 4.5 m face at 1:50: 14+90+16+78 = 198.
                double sheetW = Math.Max(170, 14 + faceW + 16 + 78); // bề ngang khung = lề + gương + cột bên phải

                // Tiêu đề + lý trình, ngày đo, tỷ lệ
                Text($"GƯƠNG LÒ {f.Name.ToUpperInvariant()}", x0 + sheetW / 2, y0top - 6, 5, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                // The date part is left out when FaceDate is blank.
                string sub = "Lý trình " + N(f.Station, "0.0#") + " m" + (f.FaceDate.Trim().Length > 0 ? " · ngày đo " + f.FaceDate.Trim() : "") + " · Tỷ lệ 1:" + N(f.Scale, "0");
                Text(sub, x0 + sheetW / 2, y0top - 13, 3, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                if (f.DriftName.Trim().Length > 0)
                    Text("Đường lò Trắc địa: " + f.DriftName.Trim() + (f.FaceIndex is int i ? $" — lần đo gương {i + 1}" : ""), x0 + sheetW / 2, y0top - 18, 2.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);

                double ftop = y0top - 26; // mép trên gương
                // fx and fy are chosen so that the face point (xmin, ytop) lands at (x0+14, ftop).
                // To maps face metres onto the sheet through them.
                double fx = x0 + 14 - xmin * k;                   // mép trái gương, cách khung 14 mm
                double fy = ftop - ytop * k;
                PointD To(PointD q) => new(fx + q.X * k, fy + q.Y * k);

                // Hatch từng band đổi màu theo code đá
                foreach (var (_, code, band) in f.Bands())
                {
                    // Bands whose code is not in the rock table stay unhatched, and patterned only
                    // counts hatches for which HatchRing returns true.
                    var rock = rocks.Find(code);
                    if (rock != null && GeologySectionService.HatchRing(d, band.Select(To).ToList(), hatchL, rock, 1000, missingPat))
                        patterned++;
                }
                // Ranh giới lớp
                foreach (var (a, b) in f.Boundaries())
                {
                    var pa = To(a); var pb = To(b);
                    d.Add(new Line(new Point3d(pa.X, pa.Y, 0), new Point3d(pb.X, pb.Y, 0)), boundL);
                }
                // Vết đứt gãy
                foreach (var (ft, p, q) in f.FaultTraces())
                {
                    var pa = To(p); var pb = To(q);
                    d.Add(new Line(new Point3d(pa.X, pa.Y, 0), new Point3d(pb.X, pb.Y, 0)), FaultLayer).LineWeight = LineWeight.LineWeight035;
                    // The label goes at the higher end of the trace, measured in face coordinates.
                    double tx2 = p.y > q.y ? p.x : q.x, ty2 = p.y > q.y ? p.y : q.y; // ghi nhãn phía trên
                    Text(ft.Name, tx2 * k + 1 + fx, ty2 * k + 2 + fy, 2.5, TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom);
                    // Mũi tên dọc vết đứt gãy ở giữa vết, lệch sang phía cánh hạ.
                    double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
                    double tlen = Math.Sqrt(dx * dx + dy * dy);
                    // Zero-length traces and faults without a throw get no arrow, and the length
                    // check also keeps the division below away from zero.
                    if (tlen >= 1e-9 && ft.Throw > 0)
                    {
                        dx /= tlen; dy /= tlen;
                        // The unit direction is flipped when needed so the arrow always points
                        // downward (dy ≤ 0).
                        if (dy > 0) { dx = -dx; dy = -dy; }            // mũi tên chỉ xuống
                        var (bx, by, _) = MathFace.FaultLine(ft);
                        // The first two components from FaultLine set the sideways offset,
                        // reversed when the downthrown side is not on the right; the shaft centre
                        // sits 2 units that way from the trace midpoint.
                        if (!ft.DownRight) { bx = -bx; by = -by; }
                        double mx = (pa.X + pb.X) / 2 + bx * 2, my = (pa.Y + pb.Y) / 2 + by * 2;
                        d.Poly(new[] { (mx - dx * 2.5, my - dy * 2.5), (mx + dx * 2.5, my + dy * 2.5) }, FaultLayer);
                        // The arrowhead's two barbs start 1.2 back from the tip along the shaft
                        // and sit ±0.6 along (bx, by).
                        d.Poly(new[] { (mx + dx * 2.5 - dx * 1.2 + bx * 0.6, my + dy * 2.5 - dy * 1.2 + by * 0.6),
                                       (mx + dx * 2.5, my + dy * 2.5),
                                       (mx + dx * 2.5 - dx * 1.2 - bx * 0.6, my + dy * 2.5 - dy * 1.2 - by * 0.6) }, FaultLayer);
                    }
                }
                // Khung gương
                d.Poly(ring.Select(To), frameL, true, null, 0.35);
                // Kích thước gương
                Text($"B = {N(xmax - xmin, "0.00")} m", fx + (xmin + xmax) / 2 * k, fy + ybot * k - 3, 2.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                // Rotated by π/2 and placed 3 units left of the face's left edge.
                Text($"H = {N(ytop - ybot, "0.00")} m", fx + xmin * k - 3, fy + (ybot + ytop) / 2 * k, 2.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, Math.PI / 2);

                // ---- Cột phải: góc dốc biểu kiến + phương vị ----
                double cx = fx + xmax * k + 16, cy = ftop;
                var ap = f.ApparentDip();
                // Only the sign of Dir picks the wording, and zero reads as level.
                string reason = ap.Dir > 0 ? "hạ về phải" : ap.Dir < 0 ? "hạ về trái" : "nằm ngang";
                var info = new List<string>();
                // With a manually entered apparent dip only the measured β is printed, because the
                // azimuth, attitude and formula lines depend on computed values.
                if (!f.ManualApparent)
                {
                    info.Add("Phương vị lò: " + N(f.DriftAzimuth, "0.#") + "°");
                    info.Add("Thế nằm vỉa: " + N(f.DipAzimuth, "0.#") + "°∠" + N(f.Dip, "0.#") + "°");
                    info.Add("Góc dốc biểu kiến trên gương: β = " + N(ap.Beta, "0.0") + "° (" + reason + ")");
                    info.Add("tan β = tan α · |sin(A_dốc − A_lò)|");
                }
                else info.Add("Góc dốc biểu kiến trên gương (đo): β = " + N(ap.Beta, "0.0") + "° (" + reason + ")");
                info.Add(f.Mode == FaceThickness.Vertical ? "Chiều dày lớp: theo phương đứng tại giữa gương" : "Chiều dày lớp: chiều dày thật (vuông góc mặt lớp)");
                info.Add("Nhìn từ trong lò vào gương");
                double cyText = cy - 2;
                foreach (var line in info)
                {
                    // Lines that contain ∠ go through AngleText so the glyph is replaced by a font
                    // switch.
                    if (line.IndexOf('∠') >= 0) AngleText(d, line, cx, cyText, 2.5, textL);
                    else Text(line, cx, cyText, 2.5);
                    cyText -= 5;
                }
                double stackBottom = cyText; // đáy khối chữ — dưới nó mới được vẽ tiếp
                // Ký hiệu mặt lớp: đường phương vuông góc với hướng dốc, có vạch chỉ hướng dốc
                if (!f.ManualApparent && f.Dip > 0)
                {
                    double arrX = cx + 10, arrY = cyText - 9;
                    // Coordinates use sin for x and cos for y, so azimuths are clockwise from +Y.
                    // With DipAzimuth 152 the 12-unit strike line lies along 62°/242° and the
                    // 3-unit tick points toward 152°.
                    double a = (f.DipAzimuth - 90) * Math.PI / 180, b = f.DipAzimuth * Math.PI / 180;
                    d.Add(new Line(new Point3d(arrX - 6 * Math.Sin(a), arrY - 6 * Math.Cos(a), 0), new Point3d(arrX + 6 * Math.Sin(a), arrY + 6 * Math.Cos(a), 0)), AttitudeLayer);
                    d.Add(new Line(new Point3d(arrX, arrY, 0), new Point3d(arrX + 3 * Math.Sin(b), arrY + 3 * Math.Cos(b), 0)), AttitudeLayer);
                    AngleText(d, N(f.DipAzimuth, "0") + "°∠" + N(f.Dip, "0") + "°", arrX + 8, arrY, 2.5, AttitudeLayer);
                    // North arrow 40 units right of the column start, labelled above its tip.
                    d.Add(new Line(new Point3d(cx + 40, arrY - 5, 0), new Point3d(cx + 40, arrY + 5, 0)), textL);
                    d.Poly(new[] { (cx + 39.0, arrY + 3), (cx + 40.0, arrY + 5), (cx + 41.0, arrY + 3) }, textL);
                    Text("B", cx + 40, arrY + 6, 2.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
                    stackBottom = arrY - 8;
                }

                // ---- Bảng mô tả các lớp (dưới gương, từ nền lên) ----
                // Bảng bắt đầu dưới cả khung gương lẫn khối chữ cột phải, lấy mức nào thấp hơn.
                double ty = Math.Min(fy + ybot * k - 10, stackBottom - 4);
                Text("BẢNG MÔ TẢ CÁC LỚP (từ nền lên)", x0 + 85, ty, 3, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                ty -= 6;
                // The widths sum to 170 = colW, so the horizontal grid lines span exactly the
                // columns.
                double[] cols = { 10, 16, 10, 30, 18, 86 }; // STT · Ký hiệu · Mã · Tên đá · Dày · Mô tả
                string[] heads = { "STT", "Ký hiệu", "Mã", "Tên đá", "Dày (m)", "Mô tả" };
                var cx2 = new double[cols.Length + 1];
                cx2[0] = x0;
                // Cumulative column edges: x0, x0+10, +26, +36, +66, +84, +170.
                for (int i = 0; i < cols.Length; i++) cx2[i + 1] = cx2[i] + cols[i];
                double tableTop = ty;
                void Grid(double yy) => d.Add(new Line(new Point3d(x0, yy, 0), new Point3d(x0 + colW, yy, 0)), frameL);
                Grid(ty);
                for (int i = 0; i < heads.Length; i++)
                    Text(heads[i], (cx2[i] + cx2[i + 1]) / 2, ty - 4, 2.5, TextHorizontalMode.TextCenter, TextVerticalMode.TextVCenter);
                ty -= 8;
                Grid(ty);
                for (int i = 0; i < f.Layers.Count; i++)
                {
                    var l = f.Layers[i];
                    var rock = rocks.Find(l.Code);
                    // Row height comes from the note wrapped to the description column (84 wide,
                    // text 2.2), with a minimum of 7.
                    double h = RowHeight(l.Note, cols[5] - 2, 2.2, 7); // dòng cao theo số dòng ghi chú
                    double cyRow = ty - h / 2;
                    Text((i + 1).ToString(Inv), (cx2[0] + cx2[1]) / 2, cyRow, 2.5, TextHorizontalMode.TextCenter);
                    // Ký hiệu thu nhỏ vào ô
                    if (rock != null)
                    {
                        // The symbol rectangle is inset 2 inside the symbol column and is 4 high
                        // around the row centre. Its outline is drawn only when the hatch
                        // succeeded.
                        var sym = new List<PointD> { (cx2[1] + 2, cyRow - 2), (cx2[2] - 2, cyRow - 2), (cx2[2] - 2, cyRow + 2), (cx2[1] + 2, cyRow + 2) };
                        if (GeologySectionService.HatchRing(d, sym, hatchL, rock, 1000, missingPat))
                        {
                            patterned++;
                            d.Poly(new[] { (cx2[1] + 2, cyRow - 2), (cx2[2] - 2, cyRow - 2), (cx2[2] - 2, cyRow + 2), (cx2[1] + 2, cyRow + 2) }, frameL, true);
                        }
                    }
                    d.AsNumber(d.Text(l.Code.ToString(Inv), (cx2[2] + cx2[3]) / 2, cyRow, 2.5, textL, TextHorizontalMode.TextCenter, TextVerticalMode.TextVCenter));
                    Text(rocks.NameOf(l.Code) + (l.Seam.Trim().Length > 0 ? " – " + l.Seam.Trim() : ""), cx2[3] + 1, cyRow, 2.2, TextHorizontalMode.TextLeft);
                    // A thickness of 0 or less prints the "tới nóc" text instead of a number.
                    if (l.Thickness > 0) d.AsNumber(d.Text(N(l.Thickness, "0.00"), (cx2[4] + cx2[5]) / 2, cyRow, 2.5, textL, TextHorizontalMode.TextCenter, TextVerticalMode.TextVCenter));
                    else Text("tới nóc", (cx2[4] + cx2[5]) / 2, cyRow, 2.2, TextHorizontalMode.TextCenter);
                    if (l.Note.Trim().Length > 0)
                        Note(d, l.Note, cx2[5] + 1, ty - 1, 2.2, cols[5] - 2, textL);
                    ty -= h;
                    Grid(ty);
                }
                // Vertical lines are drawn after the loop because the table bottom is only known
                // then.
                foreach (var xv in cx2)
                    d.Add(new Line(new Point3d(xv, tableTop, 0), new Point3d(xv, ty, 0)), frameL);

                // ---- Đứt gãy + ghi chú ----
                ty -= 4;
                foreach (var ft in f.Faults)
                {
                    string dip = N(ft.Angle, "0.#") + "° hạ về " + (ft.DipRight ? "phải" : "trái");
                    // The throw clause appears only when Throw > 0, and the note is appended after
                    // a dash when present. Each fault line then lowers ty by its wrapped height,
                    // at least 4.5.
                    string fline = $"Đứt gãy {ft.Name}: cắt nền cách giữa gương {N(ft.X, "0.00")} m, nghiêng {dip}"
                        + (ft.Throw > 0 ? $", biên độ {N(ft.Throw, "0.00")} m, cánh hạ bên {(ft.DownRight ? "phải" : "trái")}" : "")
                        + (ft.Note.Trim().Length > 0 ? " — " + ft.Note.Trim() : "");
                    Note(d, fline, x0, ty, 2.2, colW, textL);
                    ty -= RowHeight(fline, colW, 2.2, 4.5);
                }
                ty -= 2;
                // Legend: a boundary line sample, then a fault sample only when the log has
                // faults.
                d.Add(new Line(new Point3d(x0, ty, 0), new Point3d(x0 + 10, ty, 0)), boundL);
                Text("Ranh giới lớp", x0 + 12, ty, 2.2, TextHorizontalMode.TextLeft);
                if (f.Faults.Count > 0)
                {
                    d.Add(new Line(new Point3d(x0 + 50, ty, 0), new Point3d(x0 + 60, ty, 0)), FaultLayer).LineWeight = LineWeight.LineWeight035;
                    Text("Đứt gãy", x0 + 62, ty, 2.2, TextHorizontalMode.TextLeft);
                }
                ty -= 5;
                if (f.Note.Trim().Length > 0) { Note(d, "Ghi chú: " + f.Note, x0, ty, 2.2, colW, textL); ty -= RowHeight("Ghi chú: " + f.Note, colW, 2.2, 4.5); }
                // The outer frame reaches 6 beyond the sheet sides, 4 above the origin and 4 below
                // the last content.
                d.Poly(new[] { (x0 - 6, ty - 4), (x0 + sheetW + 6, ty - 4), (x0 + sheetW + 6, y0top + 4), (x0 - 6, y0top + 4) }, frameL, true);
                // Committed before the old entities are erased, so the earlier drawing is removed
                // only once the new one is in place.
                d.Commit();
            }
            DrawHelper.Erase(db, old);
            // The origin and DrawnName are stored so the next redraw, even after a rename, finds
            // these entities through oldTag.
            f.X = origin.X;
            f.Y = origin.Y;
            f.DrawnName = f.Name;
            Save(db, f, oldName);
            // One message per missing pattern name, in the set's sorted order.
            var missing = missingPat.Select(p => $"Máy chưa có mẫu tô {p} (tệp {p}.pat) — đã dùng mẫu AutoCAD thay; lấy mẫu của phòng bằng ZALDELIA_DC_LAYMAUTO.").ToList();
            return (patterned, missing);
        }
        #endregion

        /// <summary>Mẫu để xem thử: một gương với bốn lớp và một đứt gãy.</summary>
        public static FaceLog Example() => new()
        {
            Name = "DV -50 V11 - Km 125 (mẫu)", Station = 125.4,
            FaceDate = DateTime.Today.ToString("dd/MM/yyyy", Inv),
            Scale = 50, Shape = FaceShape.Arch, Width = 4.5, Height = 3.4,
            DriftAzimuth = 62, DipAzimuth = 152, Dip = 35, Mode = FaceThickness.Vertical,
            Layers = new()
            {
                new() { Code = 5, Thickness = 0.6, Note = "Bột kết màu xám, phân lớp mỏng, f = 3÷4" },
                new() { Code = 10, Thickness = 1.9, Seam = "V11", Note = "Than cám, ánh mờ, xen kẹp sét than 0,1 m ở giữa" },
                new() { Code = 7, Thickness = 0.3, Note = "Sét than đen, mềm, dễ lở" },
                new() { Code = 4, Thickness = 0, Note = "Cát kết hạt mịn màu xám sáng, cứng chắc, f = 6÷8" },
            },
            Faults = new() { new FaceFault { Name = "F1", X = 1.2, Angle = 70, DipRight = true, Throw = 0.4, DownRight = true, Note = "đới vụn 0,2 m" } },
            Note = "Gương khô, vách tương đối ổn định.",
        };
    }
}
