/*
 * Draws one vertical column per working that has at least one layer of positive thickness. Each
 * column is scaled so that 1 m equals 1000/Scale drawing units and its layers are stacked downward
 * from a top set by the datum, with coal labelled on the right and partings on the left. Draw
 * summarizes each working through SeamStructure, sizes and places the columns, and builds every
 * entity inside one DrawHelper, adding the summary table when asked. After the commit it erases
 * the previous entities with the same tag and stores the set as JSON in the drawing dictionary.
 * Warnings gather in one list that goes back in the result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.OpenPit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Reserve
{
    /// <summary>
    /// Vẽ "cột cấu tạo vỉa": mỗi công trình một cột cao bằng chiều dày chung m_c; bên phải cột ghi chiều dày
    /// lớp than và độ tro Ak, bên trái ghi chiều dày lớp kẹp; dưới cột ghi công thức cấu tạo và các chỉ số
    /// m_c, m_t, m_k, n_k, dày tính trữ lượng, K, Ak.
    ///
    /// Hai cột kề nhau được nối đỉnh với đỉnh, đáy với đáy; nếu bật nối lớp kẹp và hai cột có cùng số lớp kẹp
    /// thì nối lần lượt từng lớp kẹp tương ứng.
    /// Đường chuẩn xếp cột: trụ vỉa, vách vỉa hoặc cao độ thật.
    /// </summary>
    public static class SeamStructureDrawer
    {
        /// <summary>Tiền tố tag đối tượng: DCCTV|&lt;vỉa&gt; — vẽ lại thì xóa các đối tượng cùng tag.</summary>
        public const string Tag = "DCCTV|";

        /// <summary>Lớp khung cột và lớp tô mẫu nham thạch.</summary>
        public const string FrameLayer = "DC-CTV_KHUNG";
        public const string RockLayer = "DC-CTV_NHAM_THACH";

        /// <summary>Lớp chữ và lớp đường nối giữa các cột.</summary>
        public const string TextLayer = "DC-CTV_CHU";
        public const string LinkLayer = "DC-CTV_NOI";

        /// <summary>Tên từ điển lưu các bộ cột cấu tạo trong bản vẽ.</summary>
        public const string Dict = "ZALDELIA_DIACHAT_CTV";

        /// <summary>Định dạng số không phụ thuộc thiết lập vùng.</summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The seam name is trimmed before SafeName, so names that differ only by surrounding
        /// spaces share a tag and replace each other's drawing.
        /// </summary>
        public static string TagOf(string seam) { return Tag + GeologySectionService.SafeName(seam.Trim()); }

        public static List<StructSet> List(Database db) { return DwgJsonStore.List<StructSet>(db, Dict); }
        /// <summary>
        /// The key is the trimmed seam name; a blank name falls back to one fixed placeholder key,
        /// so every unnamed set overwrites the same entry.
        /// </summary>
        public static void Save(Database db, StructSet s) { DwgJsonStore.Save(db, Dict, s.Seam.Trim().Length > 0 ? s.Seam.Trim() : "(chưa đặt tên)", s); }

        /// <summary>Ước lượng bề rộng chữ: mỗi ký tự 0.62·cao.</summary>
        private static double Width(string s, double h) { return s.Length * h * 0.62; }

        /// <summary>
        /// Always two decimals in invariant culture, e.g. 1.5 becomes "1.50" whatever the machine's
        /// regional settings.
        /// </summary>
        public static string N2(double v) { return v.ToString("0.00", Inv); }

        /// <summary>Bốn dòng chỉ số ghi dưới cột.</summary>
        public static List<string> Indicators(StructSummary s)
        {
            // Always exactly four lines, with a placeholder when ash is missing; Draw reserves
            // space for four lines below each column when it places the legend.
            return new List<string>
            {
                "m_c = " + N2(s.Total) + " m · m_t = " + N2(s.Coal) + " m",
                "m_k = " + N2(s.Parting) + " m (" + s.PartingCount + " lớp kẹp)",
                "Dày tính TL = " + N2(s.Reserve) + " m · K = " + s.Ratio.ToString("0.00", Inv),
                s.Ash.HasValue ? "Ak = " + s.Ash.Value.ToString("0.0", Inv) + " %" : "Ak: chưa có",
            };
        }

        /// <summary>
        /// Vẽ các cột cấu tạo của một vỉa tại điểm gốc, xóa bản vẽ cũ cùng tag và lưu lại bộ số liệu vào bản vẽ.
        /// </summary>
        public static StructDrawResult Draw(Document doc, StructSet set, RockTable rocks, Point3d origin)
        {
            var warns = new List<string>();
            // Only workings with a positive-thickness layer are drawn; zero or negative layers are
            // skipped again inside the layer loop.
            var works = set.Works.Where(w => w.Layers.Any(l => l.Thickness > 0)).ToList();
            if (works.Count == 0) throw new UserException("Chưa có công trình nào có lớp (than / kẹp) để vẽ.");
            foreach (var w in set.Works.Except(works)) warns.Add(w.Name + ": chưa có lớp — không vẽ.");
            // Distinct on (work, code) pairs means a code repeated within one working warns once;
            // such layers are still drawn and labelled, just left unhatched.
            foreach (var (name, code) in works.SelectMany(w => w.Layers.Where(l => rocks.Find(l.Code) == null).Select(l => (w.Name, l.Code))).Distinct())
                warns.Add(name + ": mã " + code + " không có trong bảng mã nham thạch — lớp để trắng.");
            // Summaries keep the order of works, so index i in works, sums and tops always refers
            // to the same working.
            var sums = works.Select(w => SeamStructure.Summarize(w, rocks.IsCoal, set.FromFloor)).ToList();
            // 1 m chiều dày = 1000 / tỉ lệ đơn vị bản vẽ.
            double k = 1000.0 / Math.Max(1, set.Scale), h = set.TextHeight > 0 ? set.TextHeight : 2.0;

            // xếp cột: đỉnh cột theo đường chuẩn (trụ / vách / cao độ)
            const double colWidth = 10.0;
            // Tops come back already in drawing units (k is passed in), one per summary, relative
            // to the chosen datum; ColumnTops may add its own warnings.
            var tops = SeamStructure.ColumnTops(sums, set.Datum, k, warns);
            // zBase is the lowest column bottom. Example: tops {0, -2}, totals 3 m and 1 m, Scale
            // 500 so k = 2: bottoms are -6 and -4, zBase = -6.
            double zTop = tops.Max(), zBase = tops.Zip(sums, (t, s) => t - s.Total * k).Min();
            // Pitch is at least 44 units (column plus room for labels) and widens to the widest
            // formula or indicator line plus 6. Example: a 50-character formula at h = 2 gives
            // 50·1.8·0.62 = 55.8, pitch 61.8.
            double colPitch = Math.Max(colWidth + 34, sums.Max(s => Math.Max(Width(s.Formula, h * 0.9), Indicators(s).Max(x => Width(x, h * 0.8)))) + 6);
            double x0 = origin.X + colPitch / 2 - colWidth / 2 + 8;   // chừa chỗ bên trái ghi chiều dày lớp kẹp
            // Shifting by zTop puts the highest column top a fixed distance below the title and
            // the name rows, whatever the datum values are.
            double yAxis = origin.Y - h * 2.5 - h * 6 - zTop;

            var db = doc.Database;
            var tag = TagOf(set.Seam);
            // The lock lasts until the method returns, so it also covers the erase of old entities
            // and the save.
            using var docLock = doc.LockDocument();
            // Old entities are collected before anything new is added, so the erase after the
            // commit cannot remove the fresh drawing.
            var old = OpenPit.DrawHelper.Collect(db, t => t == tag);
            // Hatch patterns missing on this machine are gathered here, case-insensitively, so
            // each one is reported once at the end.
            var hatchFont = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int drawn = 0, hatched = 0, links = 0;
            // The datum line runs from the origin to half a pitch beyond the right edge of the
            // last column.
            double xBar = x0 + (works.Count - 1) * colPitch + colWidth + colPitch / 2;
            using (var d = new DrawHelper(db, tag))
            {
                d.Layer(FrameLayer, 7, LineWeight.ByLineWeightDefault); d.Layer(RockLayer, 8, LineWeight.ByLineWeightDefault);
                d.Layer(TextLayer, 7, LineWeight.ByLineWeightDefault); d.Layer(LinkLayer, 1, LineWeight.ByLineWeightDefault);
                d.Text(("CỘT CẤU TẠO VỈA " + set.Seam.Trim().ToUpperInvariant()).Trim(), origin.X, origin.Y - h * 1.6, h * 1.6, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
                d.Text($"Tỷ lệ 1:{set.Scale} · đường chuẩn: {DatumName(set.Datum)}", origin.X, origin.Y - h * 3.3, h * 0.9, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
                // Shared label rows above the highest top and below the lowest bottom keep names
                // and formulas aligned across columns of different heights.
                double yTopAll = yAxis + zTop + h * 3.2, yBotAll = yAxis + zBase - h * 2.8;
                for (int i = 0; i < works.Count; i++)
                {
                    var w = works[i]; var s = sums[i];
                    double cx = x0 + i * colPitch, cxm = cx + colWidth / 2, yTop = yAxis + tops[i], yBot = yTop - s.Total * k;
                    // Name plus optional tag; if both are blank the label becomes a 1-based
                    // fallback such as "Công trình 3".
                    d.Text(((w.Name.Trim() + (w.Tag.Trim().Length > 0 ? " " + w.Tag.Trim() : "")).Trim().Length > 0 ? (w.Name.Trim() + (w.Tag.Trim().Length > 0 ? " " + w.Tag.Trim() : "")).Trim() : $"Công trình {i + 1}"), cxm, yTopAll, h * 1.1, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
                    d.Text(SeamStructure.KindName(w.Kind), cxm, yTopAll - h * 0.4, h * 0.75, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                    if (s.RoofZ.HasValue) d.AsNumber(d.Text(GeologyService.Z(s.RoofZ.Value, true), cxm, yTop + h * 0.5, h * 0.85, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom));
                    if (s.FloorZ.HasValue) d.AsNumber(d.Text(GeologyService.Z(s.FloorZ.Value, true), cxm, yBot - h * 0.5, h * 0.85, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop));
                    // các lớp xếp từ đỉnh cột xuống
                    double acc = 0;
                    // Layers go down in list order; acc holds the metres already drawn above the
                    // current layer.
                    foreach (var layer in w.Layers.Where(l => l.Thickness > 0))
                    {
                        // Example: yTop 100, k 2, first layer 1.5 m gives a = 100, b = 97, mid =
                        // 98.5.
                        double a = yTop - acc * k, b = a - layer.Thickness * k, mid = (a + b) / 2;
                        var rock = rocks.Find(layer.Code);
                        // HatchRing returns true only when it actually hatched, and only those
                        // layers are counted.
                        if (rock != null && GeologySectionService.HatchRing(d,
                            new List<(double, double)> { (cx, b), (cx + colWidth, b), (cx + colWidth, a), (cx, a) }, RockLayer, rock, 1000.0, hatchFont)) hatched++;
                        // No divider above the first layer because the frame polyline drawn later
                        // closes the top edge.
                        if (acc > 0) d.Add(new Line(new Point3d(cx, a, 0), new Point3d(cx + colWidth, a, 0)), FrameLayer);
                        if (rocks.IsCoal(layer.Code))
                        {
                            // A layer at least 2.6 text heights tall stacks thickness over Ak;
                            // otherwise both sit on the mid line with Ak shifted 3.2h right.
                            // Example: h = 2, k = 2, a 3 m layer spans 6 ≥ 5.2, so the labels are
                            // stacked.
                            bool tight = layer.Thickness * k >= h * 2.6;
                            d.AsNumber(d.Text(N2(layer.Thickness), cx + colWidth + 1, tight ? mid + h * 0.15 : mid, h * 0.85, TextLayer, TextHorizontalMode.TextLeft, tight ? TextVerticalMode.TextBottom : TextVerticalMode.TextVerticalMid));
                            if (layer.Ash.HasValue) d.Text("Ak " + layer.Ash.Value.ToString("0.0", Inv) + "%", tight ? cx + colWidth + 1 : cx + colWidth + 1 + h * 3.2, tight ? mid - h * 0.15 : mid, h * 0.7, TextLayer, TextHorizontalMode.TextLeft, tight ? TextVerticalMode.TextTop : TextVerticalMode.TextVerticalMid);
                        }
                        else
                        {
                            // Every non-coal layer is treated as a parting and right-aligned one
                            // unit left of the column.
                            d.AsNumber(d.Text(N2(layer.Thickness), cx - 1, mid, h * 0.85, TextLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid));
                        }
                        acc += layer.Thickness;
                    }
                    // The frame is added after the hatches and given a heavier lineweight so it
                    // outlines the whole column.
                    d.Poly(new[] { (cx, yBot), (cx + colWidth, yBot), (cx + colWidth, yTop), (cx, yTop) }, FrameLayer, true).LineWeight = LineWeight.LineWeight030;
                    d.Text(s.Formula, cxm, yBotAll, h * 0.9, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                    drawn++;
                    double yy = yBotAll - h * 1.6;
                    // Indicator lines step down 1.3h each, starting 1.6h below the formula row.
                    foreach (var line in Indicators(s)) { d.Text(line, cxm, yy, h * 0.8, TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop); yy -= h * 1.3; }
                    // Links only ever join a column to the next one, so the last column draws
                    // none.
                    if (i + 1 < works.Count)
                    {
                        double cx2 = x0 + (i + 1) * colPitch;
                        double yTop2 = yAxis + tops[i + 1], yBot2 = yTop2 - sums[i + 1].Total * k;
                        d.Add(new Line(new Point3d(cx + colWidth, yTop, 0), new Point3d(cx2, yTop2, 0)), LinkLayer);
                        d.Add(new Line(new Point3d(cx + colWidth, yBot, 0), new Point3d(cx2, yBot2, 0)), LinkLayer);
                        links += 2;
                        if (set.LinkPartings)
                        {
                            var pa = SeamStructure.PartingSpans(w.Layers, rocks.IsCoal);
                            var pb = SeamStructure.PartingSpans(works[i + 1].Layers, rocks.IsCoal);
                            // Partings are paired purely by index, so only equal counts are
                            // linked; unequal counts warn unless both are zero.
                            if (pa.Count == pb.Count)
                                for (int p = 0; p < pa.Count; p++)
                                {
                                    // PartingSpans values are metres below the column top,
                                    // converted with k like the layers; these links pass 8 as the
                                    // extra argument.
                                    d.Add(new Line(new Point3d(cx + colWidth, yTop - pa[p].Item1 * k, 0), new Point3d(cx2, yTop2 - pb[p].Item1 * k, 0)), LinkLayer, 8);
                                    d.Add(new Line(new Point3d(cx + colWidth, yTop - pa[p].Item2 * k, 0), new Point3d(cx2, yTop2 - pb[p].Item2 * k, 0)), LinkLayer, 8);
                                    links += 2;
                                }
                            else if (pa.Count + pb.Count > 0) warns.Add($"{w.Name} có {pa.Count} lớp kẹp, {works[i + 1].Name} có {pb.Count} — không nối lớp kẹp giữa hai cột này.");
                        }
                    }
                }
                // đường chuẩn
                d.Add(new Line(new Point3d(origin.X, yAxis, 0), new Point3d(xBar, yAxis, 0)), LinkLayer, 8);
                var rz = sums.Where(s => s.RoofZ.HasValue).Select(s => s.RoofZ.Value).ToList();
                // With the elevation datum the line is labelled with the highest roof elevation;
                // without any roof elevation it falls to the floor word.
                if (set.Datum == StructDatum.Elevation && rz.Count > 0)
                    d.AsNumber(d.Text(GeologyService.Z(rz.Max(), true), origin.X, yAxis + h * 0.3, h * 0.75, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase));
                else d.Text(set.Datum == StructDatum.Roof ? "vách" : "trụ", origin.X, yAxis + h * 0.3, h * 0.75, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);

                // Skips the indicator block: a 1.6h gap, four lines of 1.3h and a 1.5h margin,
                // which matches the four lines from Indicators.
                double yCur = yBotAll - h * 1.6 - h * 1.3 * 4 - h * 1.5;   // dưới 4 dòng chỉ số
                d.Text("Số trên / dưới cột: cao độ vách / trụ vỉa (m). Bên phải: chiều dày lớp than (m), Ak độ tro (%). Bên trái: chiều dày lớp kẹp (m). Công thức: than(kẹp)than… = chiều dày chung.", origin.X, yCur, h * 0.75, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
                yCur -= h * 2.5;
                if (set.DrawTable) DrawTable(d, origin.X, yCur, h, set.Seam, sums, works);
                // Commit comes before erasing the old entities and saving, so a failure while
                // drawing leaves the previous drawing in place.
                d.Commit();
            }
            // The origin is written into the set before saving, so the stored record keeps where
            // it was placed.
            OpenPit.DrawHelper.Erase(db, old); set.X = origin.X; set.Y = origin.Y; Save(db, set);

            warns.AddRange(hatchFont.Select(x => "Máy chưa có mẫu tô " + x + " (tệp " + x + ".pat) — đã dùng mẫu AutoCAD thay; lấy mẫu của phòng bằng ZALDELIA_DC_LAYMAUTO."));
            return new StructDrawResult(works.Count, hatched, links, drawn, warns);
        }

        /// <summary>
        /// Any value other than Floor or Roof is named as the true-elevation datum.
        /// </summary>
        public static string DatumName(StructDatum d) { return d == StructDatum.Floor ? "trụ vỉa thẳng hàng" : d == StructDatum.Roof ? "vách vỉa thẳng hàng" : "cao độ thật"; }

        /// <summary>Bảng tổng hợp: hàng tiêu đề, mỗi công trình một hàng, thêm hàng Bình quân nếu tính được.</summary>
        private static void DrawTable(DrawHelper d, double x0, double y0, double h, string seam, IReadOnlyList<StructSummary> sums, IReadOnlyList<StructWork> works)
        {
            // Nine headings; the widths array below uses the same index order.
            string[] head = { "Công trình", "m_c (m)", "m_t (m)", "m_k (m)", "n_k", "Dày TL (m)", "K", "Ak (%)", "Cấu tạo vỉa" };
            var foot = Math.Max(55, sums.Max(s => Width(s.Formula, h * 0.8)) + 4);
            // The first column fits the longest working name at 0.62·h·0.8 per character, with a
            // minimum of 28.
            var widths = new double[] { Math.Max(28, works.Max(w => Width(w.Name, h * 0.8)) + 4), 16, 16, 16, 10, 18, 12, 14, foot };
            double rowH = h * 2;
            d.Text(("BẢNG TỔNG HỢP CẤU TẠO VỈA " + seam.Trim().ToUpperInvariant()).Trim(), x0, y0, h * 1.1, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
            double yTop = y0 - h * 0.8, yy = yTop;
            // The header row is flagged like the average row so its cells are never marked as
            // numbers.
            var rows = new List<(string[] cells, bool avg)> { (head, true) };
            for (int i = 0; i < sums.Count; i++)
            {
                var s = sums[i];
                rows.Add((new[] { works[i].Name, N2(s.Total), N2(s.Coal), N2(s.Parting), s.PartingCount.ToString(Inv), N2(s.Reserve), s.Ratio.ToString("0.00", Inv), s.Ash.HasValue ? s.Ash.Value.ToString("0.0", Inv) : "", s.Formula }, false));
            }
            // Average may give no value, in which case the row is omitted; its fields line up with
            // m_c, m_t, m_k, reserve thickness, K and Ak, and n_k is left blank.
            var av = SeamStructure.Average(sums);
            if (av.HasValue)
            {
                var a = av.Value;
                rows.Add((new[] { "Bình quân", N2(a.Item1), N2(a.Item2), N2(a.Item3), "", N2(a.Item4), a.Item5.ToString("0.00", Inv), a.Item6.HasValue ? a.Item6.Value.ToString("0.0", Inv) : "", $"{sums.Count} công trình" }, true));
            }
            double total = widths.Sum();
            foreach (var (cells, avg) in rows)
            {
                double x = x0;
                for (int c = 0; c < cells.Length; c++)
                {
                    // Empty cells draw no text but still advance x, so columns stay aligned.
                    if (cells[c].Length > 0)
                    {
                        // Only columns 1–7 of working rows are marked as numbers.
                        bool digit = c >= 1 && c <= 7 && !avg;
                        // The name and formula columns are left-aligned one unit in; all others
                        // are centred in their cell.
                        var t = d.Text(cells[c], c == 0 || c == 8 ? x + 1 : x + widths[c] / 2, yy - rowH / 2, h * 0.8, TextLayer, c == 0 || c == 8 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                        if (digit) d.AsNumber(t);
                    }
                    x += widths[c];
                }
                // Each row draws its top rule; the single line after the loop closes the bottom of
                // the last row.
                d.Add(new Line(new Point3d(x0, yy, 0), new Point3d(x0 + total, yy, 0)), FrameLayer);
                yy -= rowH;
            }
            d.Add(new Line(new Point3d(x0, yy, 0), new Point3d(x0 + total, yy, 0)), FrameLayer);
            double X = x0;
            // Prepending 0 draws the left border at x0 first, then each column's right edge: nine
            // widths give ten vertical lines.
            foreach (var w in new[] { 0.0 }.Concat(widths))
            {
                X += w;
                d.Add(new Line(new Point3d(X, yTop, 0), new Point3d(X, yy, 0)), FrameLayer);
            }
            // The legend sits 1.5h below the table's bottom rule.
            d.Text("m_c = Σ mọi lớp; m_t = Σ lớp than; m_k = m_c − m_t; n_k: số lớp kẹp; Dày TL = m_c − m_k; K = m_t / m_c; Ak = Σ Ak·m / Σ m (bình quân gia quyền theo chiều dày).", x0, yy - h * 1.5, h * 0.75, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
        }
    }
}
