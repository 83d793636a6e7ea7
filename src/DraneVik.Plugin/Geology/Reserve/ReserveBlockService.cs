/*
 * Keeps coal reserve blocks in step with the drawing: closed polylines on a layer are matched by
 * handle against a block list that is stored as JSON inside the DWG. Sync and AddPicked add and
 * remove list entries, and RingByHandle re-reads each outline whenever it is needed, so the list
 * never holds geometry of its own. Compute turns every block into a ReserveRow: it builds each
 * seam's TIN once, takes the dip from that TIN and passes the rest to ReserveCalc.Compute. The
 * same rows then feed DrawLabels, TableRows/InsertTable and WriteExcel. DrawLabels and InsertTable
 * first erase what they drew last time, found by tag prefix, and then redraw.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Globalization;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Mapping;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DraneVik.Plugin.Core.Excel;

namespace DraneVik.Plugin.Features.Geology.Reserve
{
    /// <summary>
    /// Quản lý khối trữ lượng, lưu trong DWG:
    ///   - polyline khép kín trên lớp khối (mặc định <see cref="BlockLayer"/>) = ranh khối;
    ///   - nhãn văn bản trên <see cref="LabelLayer"/>, tag <c>DCTL|</c>;
    ///   - bảng trữ lượng trên <see cref="LabelLayer"/>, tag <c>DCTL_BANG|</c>.
    /// </summary>
    public static class ReserveBlockService
    {
        /// <summary>
        /// Each label group is tagged Tag plus the block handle, so clearing by this prefix removes
        /// every label. TableTag differs at its fifth character ('_' against '|'), so clearing
        /// labels leaves the table alone.
        /// </summary>
        public const string Tag = "DCTL|";
        public const string TableTag = "DCTL_BANG|";
        public const string BlockLayer = "DC-KHOI_TRU_LUONG";
        public const string LabelLayer = "DC-KHOI_TRU_LUONG_CHU";
        /// <summary>
        /// Settings are stored under this key. Save always writes the item named "last", and Load
        /// takes the first stored item.
        /// </summary>
        private const string Key = "ZALDELIA_DIACHAT_TRULUONG";
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in label and table text whatever
        /// the Windows locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Twelve columns. TableRows must build every row, block rows and total rows alike, with
        /// exactly this count and order.
        /// </summary>
        public static readonly string[] TableHeader = new[]
        {
            "Khối", "Vỉa", "Cấp", "S bằng (m²)", "α (°)", "S thật (m²)",
            "m (m)", "V (m³)", "d (t/m³)", "Q (t)", "Ak (%)", "Lỗ khoan"
        };

        /// <summary>Đọc cấu hình lưu trong bản vẽ; bản vẽ mới thì lấy mẫu mặc định.</summary>
        public static ReserveSettings Load(Database db)
        {
            var s = DwgJsonStore.List<ReserveSettings>(db, Key).FirstOrDefault() ?? new ReserveSettings();
            // An empty category list is replaced by the defaults, so new blocks can always take
            // the first category as their default.
            if (s.Categories.Count == 0) s.Categories = ReserveCalc.DefaultCategories();
            return s;
        }

        public static void Save(Database db, ReserveSettings s) => DwgJsonStore.Save(db, Key, "last", s);

        /// <summary>Mọi polyline (khép kín được) trong bản vẽ trên <paramref name="layer"/>: handle → đỉnh.</summary>
        public static Dictionary<string, List<(double x, double y)>> ClosedCurves(Database db, string layer)
        {
            // Keys are handles as hex strings compared without case, the same comparison that Sync
            // and AddPicked use when they look for duplicates.
            var d = new Dictionary<string, List<(double, double)>>(System.StringComparer.OrdinalIgnoreCase);
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only curves on the given layer count; the layer name is compared without case.
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve c) continue;
                if (!string.Equals(c.Layer, layer, System.StringComparison.OrdinalIgnoreCase)) continue;
                var ring = Ring(c, tr);
                // Open or degenerate curves are left out silently, so they never become blocks.
                if (ring != null) d[c.Handle.ToString()] = ring;
            }
            tr.Commit();
            return d;
        }

        /// <summary>Lấy đỉnh (x, y) của một polyline nếu nó khép kín; bỏ đỉnh cuối trùng đỉnh đầu, cần ít nhất 3 đỉnh.</summary>
        public static List<(double x, double y)> Ring(Curve c, Transaction tr)
        {
            // Only the three polyline types are accepted; a circle or a closed spline returns
            // null.
            if (c is not (Polyline or Polyline2d or Polyline3d)) return null;
            bool closed;
            // A polyline counts as closed if its flag is set or its ends lie within 1e-6 of each
            // other. If AutoCAD throws while reading the points, the curve is treated as unusable.
            try { closed = c.Closed || c.StartPoint.DistanceTo(c.EndPoint) < 1e-6; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
            if (!closed || DrawHelper.Xy(c, tr) is not { } ring) return null;
            // The repeated closing vertex is dropped: a square drawn with 5 points whose last
            // equals its first becomes 4 vertices, so area code never sees a zero-length edge.
            if (ring.Count > 1 && System.Math.Abs(ring[0].X - ring[ring.Count - 1].X) < 1e-9 && System.Math.Abs(ring[0].Y - ring[ring.Count - 1].Y) < 1e-9)
                ring.RemoveAt(ring.Count - 1);
            // Fewer than 3 distinct vertices cannot enclose an area, so the result is null.
            return ring.Count >= 3 ? ring : null;
        }

        /// <summary>Đỉnh của polyline theo handle; null nếu không còn tồn tại.</summary>
        public static List<(double x, double y)> RingByHandle(Database db, string handle)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            List<(double x, double y)> ring = null;
            try
            {
                // The handle string is read as hex ("2A3" gives 675). A malformed string or an
                // unknown handle throws, and the catch below turns that into a null result.
                var id = db.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
                if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Curve c) ring = Ring(c, tr);
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or System.FormatException) { }
            // Commit is reached even after a caught exception, because the catch is empty and does
            // not return.
            tr.Commit();
            return ring;
        }

        /// <summary>
        /// Giữ danh sách khối khớp với bản vẽ: bỏ khối có polyline đã xoá, nạp
        /// thêm polyline mới vẽ. Trả về thông báo việc đã bỏ (để nói cho người dùng).
        /// </summary>
        public static List<string> Sync(Database db, ReserveSettings s, string defaultSeam)
        {
            var notes = new List<string>();
            // Every closed curve on s.Layer whose handle is not yet listed is added with the next
            // free name, the given seam and the first category.
            foreach (var kv in ClosedCurves(db, s.Layer).Where(kv => s.Blocks.All(b => !string.Equals(b.Handle, kv.Key, System.StringComparison.OrdinalIgnoreCase))))
                s.Blocks.Add(new ReserveBlock { Handle = kv.Key, Name = ReserveCalc.NextName(s.Blocks.Select(b => b.Name)), Seam = defaultSeam, Category = s.Categories.FirstOrDefault() ?? "" });
            // ToList takes a snapshot, because removing from s.Blocks while the query enumerates
            // it would throw. New blocks are added first and all have valid rings, so this pass
            // only removes blocks whose polyline was erased or is no longer closed. Each check
            // opens its own transaction.
            foreach (var b in s.Blocks.Where(b => RingByHandle(db, b.Handle) == null).ToList())
            {
                s.Blocks.Remove(b);
                notes.Add($"Khối {b.Name}: polyline #{b.Handle} không còn (hoặc không kín) trong bản vẽ — bỏ khỏi danh sách.");
            }
            return notes;
        }

        /// <summary>Thêm polyline người dùng vừa chọn trên bản vẽ vào danh sách khối.</summary>
        public static (int added, int skipped) AddPicked(Database db, ReserveSettings s, IEnumerable<ObjectId> ids, string defaultSeam)
        {
            // Anything that is not a curve, is not closed with at least 3 vertices, or is already
            // listed counts as skipped. The layer is not checked, so picked polylines on any layer
            // are accepted.
            int a = 0, skip = 0;
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve c || Ring(c, tr) == null) { skip++; continue; }
                var h = c.Handle.ToString();
                // A block is added to s.Blocks straight away, so an id picked twice is counted as
                // added once and skipped once.
                if (s.Blocks.Any(b => string.Equals(b.Handle, h, System.StringComparison.OrdinalIgnoreCase))) { skip++; continue; }
                s.Blocks.Add(new ReserveBlock { Handle = h, Name = ReserveCalc.NextName(s.Blocks.Select(b => b.Name)), Seam = defaultSeam, Category = s.Categories.FirstOrDefault() ?? "" });
                a++;
            }
            tr.Commit();
            return (a, skip);
        }

        /// <summary>Khối lượng riêng của than lấy từ bảng đá (mã đầu tiên được đánh dấu là than, có d > 0).</summary>
        public static double CoalDensity(RockTable rocks) =>
            rocks.Codes.Where(c => c.Coal && c.Density > 0).Select(c => c.Density).FirstOrDefault();

        /// <summary>Tính trữ lượng mọi khối (xem <see cref="ReserveCalc.Compute"/>).</summary>
        public static List<ReserveRow> Compute(Document doc, GeoProject p, RockTable rocks, ReserveSettings s)
        {
            var db = doc.Database;
            // Only the first item of SeamQuality.Compute's result is used here.
            var quality = SeamQuality.Compute(p, rocks).Item1;
            // ring3 is left empty unless the project uses deviation; then it holds the names of
            // deviated holes. It is passed unchanged to ReserveCalc.Compute.
            var ring3 = p.Holes.Where(h => h.Deviated && p.UseDeviation)
                .Select(h => h.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // This is 0 when no coal rock code has a positive density, and it is passed on as is.
            var coalDensity = CoalDensity(rocks);
            // Cache keyed by surface name and shared with the local SurfaceDip function, so blocks
            // on the same seam reuse one TIN within a single Compute call.
            var tins = new Dictionary<string, (TinModel tin, string note)>(System.StringComparer.OrdinalIgnoreCase);
            var rows = new List<ReserveRow>();
            foreach (var b in s.Blocks)
            {
                // A block whose polyline is gone still gets a row; it is given an empty ring
                // instead of being skipped, and ReserveCalc decides how to report it.
                var ring = RingByHandle(db, b.Handle) ?? new List<(double, double)>();
                TinModel tin = null;
                string note = "";
                if (ring.Count >= 3) (tin, note) = SurfaceDip(b.Seam);
                // The dip stays null when no TIN is available, either because the dip source is
                // not surface-based or because the build returned no TIN.
                double? dip = tin == null ? null : ReserveCalc.SurfaceDip(tin, ring);
                // The TIN note is passed on only when that TIN actually produced a dip.
                rows.Add(ReserveCalc.Compute(b, ring, quality, s, dip, ring3, coalDensity, dip.HasValue ? note : ""));
            }
            return rows;

            // TIN mặt vỉa cho mỗi vỉa (dựng 1 lần, dùng lại cho các khối cùng vỉa);
            // nếu TIN phải dựng tạm từ lỗ khoan thì ghi chú số lỗ đã dùng.
            (TinModel tin, string note) SurfaceDip(string seam)
            {
                // Other dip sources need no surface, so no TIN is built.
                if (s.DipSource is not (ReserveDipSource.SeamSurface or ReserveDipSource.Smooth)) return (null, "");
                // SeamSurface takes the top surface of the seam; Smooth takes the bottom surface.
                var side = s.DipSource == ReserveDipSource.SeamSurface ? SeamSide.Top : SeamSide.Bottom;
                string key = SeamSurface.SurfaceName(seam, side);
                if (tins.TryGetValue(key, out var hit)) return hit;
                var (seamTin, _, fromHoles) = MappingService.SeamTinEx(doc, p, rocks, seam, side);
                // The result is cached even when seamTin is null, so a failed build is not retried
                // for the other blocks of that seam. The note records how many holes were used
                // when the TIN had to be built from holes.
                return tins[key] = (seamTin, fromHoles > 0 ? $"TIN tạm qua {fromHoles} lỗ khoan" : "");
            }
        }

        /// <summary>Vẽ nhãn từng khối vào bản vẽ (xoá nhãn cũ, kể cả nhãn các khối đã xoá).</summary>
        public static int DrawLabels(Document doc, IReadOnlyList<ReserveRow> rows, ReserveSettings s)
        {
            int drawn = 0;
            double ht = s.TextHeight;
            // The document lock covers both the clearing and all label drawing.
            using (doc.LockDocument())
            {
                // Clearing by prefix also removes labels of blocks that are no longer in rows.
                DrawHelper.Clear(doc.Database, t => t.StartsWith(Tag, System.StringComparison.Ordinal));
                foreach (var row in rows)
                {
                    var ring = RingByHandle(doc.Database, row.Block.Handle);
                    // Rows whose polyline has disappeared get no label and are not counted in the
                    // returned total.
                    if (ring == null) continue;
                    var (cx, cy) = ReserveCalc.LabelPoint(ring);
                    using var dh = new DrawHelper(doc.Database, $"{Tag}{row.Block.Handle}");
                    // Colour index 6.
                    dh.Layer(LabelLayer, 6);
                    string name = row.Block.Name + (row.Block.Category.Trim().Length > 0 ? "-" + row.Block.Category.Trim() : "");
                    dh.Text(name, cx, cy + ht * 0.4, ht * 1.2, LabelLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
                    // Gạch ngang dưới tên khối, dài theo độ dài tên.
                    dh.Add(new Line(new Point3d(cx - ht * 0.6 * (System.Math.Max(name.Length, 6) / 2.0), cy, 0),
                                    new Point3d(cx + ht * 0.6 * (System.Math.Max(name.Length, 6) / 2.0), cy, 0)), LabelLayer);
                    // When tonnage is missing, the label shows the first problem or a generic
                    // missing-data text, so it is never left blank.
                    string qs = row.Tonnes is double q ? $"Q = {VolumeService.N(q)} t" : $"Q = ? ({row.Problems.FirstOrDefault() ?? "thiếu số liệu"})";
                    dh.Text(qs, cx, cy - ht * 0.4, ht, LabelLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                    // The smaller detail line is drawn only when the option is on and both
                    // thickness and dip are known. It sits 1.9·ht below the label point.
                    if (s.LabelDetail && row.ThicknessUsed is double m && row.DipUsed is double dp)
                        dh.Text($"{row.Block.Seam}  m = {m.ToString("0.00", Inv)} m  α = {dp.ToString("0", Inv)}°",
                            cx, cy - ht * 1.9, ht * 0.7, LabelLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
                    // Each block's labels are committed separately under its own tag.
                    dh.Commit();
                    drawn++;
                }
                return drawn;
            }
        }

        /// <summary>Bảng trữ lượng dạng chữ: từng dòng theo từng khối, sau đó các dòng cộng.</summary>
        public static List<string[]> TableRows(IReadOnlyList<ReserveRow> rows)
        {
            // One 12-cell row per block in TableHeader order. When no holes were used, the last
            // cell shows ThicknessFrom instead.
            var tr = new List<string[]>();
            foreach (var r in rows)
                tr.Add(new[]
                {
                    r.Block.Name, r.Block.Seam, r.Block.Category,
                    VolumeService.F(r.PlanArea), r.DipUsed is double d ? d.ToString("0.0", Inv) : "?",
                    r.TrueArea is double ta ? VolumeService.F(ta) : "?",
                    r.ThicknessUsed is double m ? m.ToString("0.00", Inv) : "?",
                    r.Volume is double v ? VolumeService.N(v) : "?",
                    r.DensityUsed is double dn ? dn.ToString("0.00", Inv) : "?",
                    r.Tonnes is double q ? VolumeService.N(q) : "?",
                    r.AshUsed is double ak ? ak.ToString("0.0", Inv) : "",
                    r.Holes.Count > 0 ? string.Join(", ", r.Holes.Select(h => h.Hole)) : r.ThicknessFrom,
                });
            // Total rows from ReserveCalc.Totals are told apart by marker values: Seam "Tổng" is
            // the grand total, Category "Cộng" is a seam subtotal, and Seam "Mọi vỉa" is a
            // category total across seams. The checks run in that order, and the last cell holds
            // the block count.
            foreach (var t in ReserveCalc.Totals(rows))
                tr.Add(new[]
                {
                    t.Seam == "Tổng" ? "TỔNG CỘNG" : t.Category == "Cộng" ? $"Cộng vỉa {t.Seam}" : t.Seam == "Mọi vỉa" ? $"Cộng cấp {t.Category}" : $"Vỉa {t.Seam} · cấp {t.Category}",
                    "", "", VolumeService.F(t.PlanArea), "", VolumeService.F(t.TrueArea), "", VolumeService.N(t.Volume), "", VolumeService.N(t.Tonnes), "", $"{t.Blocks} khối",
                });
            return tr;
        }

        /// <summary>Vẽ bảng trữ lượng tại <paramref name="at"/> (bảng cũ do công cụ vẽ bị xoá đi).</summary>
        public static void InsertTable(Document doc, Point3d at, IReadOnlyList<ReserveRow> rows, ReserveSettings s, string title)
        {
            // Only the removal of the old table runs under the lock taken here.
            using (doc.LockDocument())
                DrawHelper.Clear(doc.Database, TableTag);
            // The basis lines are joined with the MText paragraph code \P so they appear as
            // separate lines in the table note.
            VolumeService.InsertTable(doc, at, title, TableHeader, TableRows(rows), s.TextHeight, LabelLayer,
                string.Join("\\P  ", ReserveCalc.Basis), TableTag);
        }

        /// <summary>
        /// Xuất Excel: sheet "Trữ lượng" (từng khối + dòng tổng), sheet "Lỗ khoan
        /// dùng" (bằng chứng từng lỗ), sheet "Căn cứ" (công thức, ký hiệu, chỉ tiêu).
        /// </summary>
        public static void WriteExcel(string path, IReadOnlyList<ReserveRow> rows, IReadOnlyList<QualityIndicator> indicators, string title)
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Trữ lượng");
            // Row 1 holds the title and row 2 the first basis line. The header goes in row 4 and
            // data starts in row 5.
            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Cell(2, 1).Value = ReserveCalc.Basis[0];
            ws.Cell(2, 1).Style.Font.Italic = true;
            // Indicator columns are added only for indicators at least one row has a value for, so
            // no column is left empty.
            var indHeads = indicators.Where(q => rows.Any(r => r.Extra.ContainsKey(q.Code))).ToList();
            var heads = new List<string>
            {
                "STT", "Khối", "Vỉa", "Cấp trữ lượng", "S bằng (m²)", "α (°)", "S thật = S bằng / cos α (m²)",
                "m (m)", "V = S thật · m (m³)", "d (t/m³)", "Q = V · d (t)", "Ak (%)",
            };
            heads.AddRange(indHeads.Select(q => q.Header));
            heads.Add("Lỗ khoan dùng");
            heads.Add("Nguồn m");
            heads.Add("Nguồn α");
            heads.Add("Nguồn d");
            heads.Add("Kiểm tra");
            heads.Add("Ghi chú");
            var head = heads.ToArray();
            for (int c = 0; c < head.Length; c++) ws.Cell(4, c + 1).Value = head[c];
            var hr = ws.Range(4, 1, 4, head.Length);
            hr.Style.Font.Bold = true;
            hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0");
            hr.Style.Alignment.WrapText = true;
            // Missing values are written as empty strings, and the formulas test for "" to stay
            // blank instead of showing an error.
            void Num(IXLCell cell, double? v, string fmt) { if (v.HasValue) { cell.Value = v.Value; cell.Style.NumberFormat.Format = fmt; } else cell.Value = ""; }
            // r0 is the first data row. Rng builds the ranges used by the summary formulas from
            // it.
            int r0 = 5, r = r0;
            foreach (var row in rows)
            {
                int c = 1;
                ws.Cell(r, c++).Value = r - r0 + 1;
                ws.Cell(r, c++).Value = row.Block.Name;
                ws.Cell(r, c++).Value = row.Block.Seam.Trim();
                ws.Cell(r, c++).Value = row.Block.Category.Trim();
                Num(ws.Cell(r, c++), row.PlanArea, "#,##0.00");
                Num(ws.Cell(r, c++), row.DipUsed, "0.00");
                // Worked example: E = 1000 and F = 60 give 1000 / cos 60° = 2000 m².
                ws.Cell(r, c++).FormulaA1 = $"IF(F{r}=\"\",\"\",E{r}/COS(RADIANS(F{r})))";
                Num(ws.Cell(r, c++), row.ThicknessUsed, "0.000");
                // Volume is true area times thickness, and stays blank if either is blank.
                ws.Cell(r, c++).FormulaA1 = $"IF(OR(G{r}=\"\",H{r}=\"\"),\"\",G{r}*H{r})";
                Num(ws.Cell(r, c++), row.DensityUsed, "0.000");
                // Tonnes is volume times density, with the same blank rule.
                ws.Cell(r, c++).FormulaA1 = $"IF(OR(I{r}=\"\",J{r}=\"\"),\"\",I{r}*J{r})";
                Num(ws.Cell(r, c++), row.AshUsed, "0.00");
                foreach (var q in indHeads)
                    Num(ws.Cell(r, c++), row.Extra.TryGetValue(q.Code, out var v) ? (double?)v : null, "0.###");
                // Holes outside the outline show their distance, for example "H1 (sát 35.5 m)".
                ws.Cell(r, c++).Value = string.Join(", ", row.Holes.Select(h => h.Hole + (h.Inside ? "" : $" (sát {h.Distance:0.#} m)")));
                ws.Cell(r, c++).Value = row.ThicknessFrom;
                ws.Cell(r, c++).Value = row.DipFrom;
                ws.Cell(r, c++).Value = row.DensityFrom;
                ws.Cell(r, c++).Value = string.Join("; ", row.Problems);
                ws.Cell(r, c).Value = row.Block.Note;
                r++;
            }
            // With no rows, last is r0 − 1, so Max(r0, last) keeps each range valid as the single
            // row 5.
            int last = r - 1;
            foreach (var col in new[] { "G", "I" })
                ws.Range($"{col}{r0}:{col}{System.Math.Max(r0, last)}").Style.NumberFormat.Format = "#,##0.00";
            ws.Range($"K{r0}:K{System.Math.Max(r0, last)}").Style.NumberFormat.Format = "#,##0";

            r++;
            ws.Cell(r, 2).Value = "TỔNG HỢP THEO VỈA / CẤP";
            ws.Cell(r, 2).Style.Font.Bold = true;
            r++;
            var th = new[] { "Vỉa", "Cấp", "S bằng (m²)", "S thật (m²)", "V (m³)", "Q (t)" };
            for (int c = 0; c < th.Length; c++) ws.Cell(r, c + 2).Value = th[c];
            ws.Range(r, 2, r, 7).Style.Font.Bold = true;
            r++;
            int firstData = r;
            // Seams are grouped by trimmed name without case and sorted naturally. Within each
            // seam, categories are sorted by ordinal order.
            foreach (var seam in rows.GroupBy(x => x.Block.Seam.Trim(), System.StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, NaturalComparer.Instance))
            {
                foreach (var cat in rows.Where(x => x.Block.Seam.Trim().Equals(seam.Key, System.StringComparison.OrdinalIgnoreCase)).Select(x => x.Block.Category.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.Ordinal))
                {
                    ws.Cell(r, 2).Value = seam.Key; ws.Cell(r, 3).Value = cat;
                    int c = 4;
                    foreach (var col in new[] { "E", "G", "I", "K" })
                        ws.Cell(r, c++).FormulaA1 = $"SUMIFS({Rng(col)},{Rng("C")},B{r},{Rng("D")},C{r})";
                    r++;
                }
                // The seam subtotal uses the seam as its only criterion.
                ws.Cell(r, 2).Value = seam.Key; ws.Cell(r, 3).Value = "Cộng vỉa";
                {
                    int c = 4;
                    foreach (var col in new[] { "E", "G", "I", "K" })
                        ws.Cell(r, c++).FormulaA1 = $"SUMIFS({Rng(col)},{Rng("C")},B{r})";
                    ws.Range(r, 2, r, 7).Style.Font.Bold = true;
                    r++;
                }
            }
            ws.Cell(r, 2).Value = "TỔNG CỘNG";
            {
                int c = 4;
                foreach (var col in new[] { "E", "G", "I", "K" })
                    ws.Cell(r, c++).FormulaA1 = "SUM(" + Rng(col) + ")";
                ws.Range(r, 2, r, 7).Style.Font.Bold = true;
                ws.Range(firstData, 4, r, 7).Style.NumberFormat.Format = "#,##0.00";
                // Order matters here: D–G first get two decimals, then tonnes in G is changed to
                // whole numbers.
                ws.Range(firstData, 7, r, 7).Style.NumberFormat.Format = "#,##0";
            }

            r += 2;
            foreach (var line in ReserveCalc.Basis)
                ws.Cell(r++, 1).Value = line;
            // Columns are fitted to their content and then capped at 40. Column A holds only the
            // row number and is set to 6 last.
            ws.Columns(1, head.Length).AdjustToContents();
            foreach (var col in ws.ColumnsUsed().Where(c => c.Width > 40)) col.Width = 40;
            ws.Column(1).Width = 6;

            var wh = wb.AddWorksheet("Lỗ khoan dùng");
            var hh = new[] { "Khối", "Vỉa", "Lỗ khoan", "Vị trí", "Khoảng cách tới ranh (m)", "m theo lỗ (m)", "m thật (m)", "Ak (%)", "Góc dốc đo (°)", "Lỗ cong" };
            for (int c = 0; c < hh.Length; c++) wh.Cell(1, c + 1).Value = hh[c];
            wh.Row(1).Style.Font.Bold = true;
            int lr = 2;
            // One row per hole per block; blocks without holes add no rows.
            foreach (var row in rows)
                foreach (var h in row.Holes)
                {
                    wh.Cell(lr, 1).Value = row.Block.Name; wh.Cell(lr, 2).Value = row.Block.Seam;
                    wh.Cell(lr, 3).Value = h.Hole; wh.Cell(lr, 4).Value = h.Inside ? "trong khối" : "sát khối";
                    wh.Cell(lr, 5).Value = System.Math.Round(h.Distance, 2);
                    wh.Cell(lr, 6).Value = System.Math.Round(h.HoleThickness, 3);
                    wh.Cell(lr, 7).Value = System.Math.Round(h.TrueThickness, 3);
                    Num(wh.Cell(lr, 8), h.Ash, "0.00");
                    Num(wh.Cell(lr, 9), h.CoreDip, "0.#");
                    wh.Cell(lr, 10).Value = h.Deviated ? "có" : "";
                    lr++;
                }
            wh.Columns().AdjustToContents();

            var wcs = wb.AddWorksheet("Căn cứ");
            wcs.Cell(1, 1).Value = "CĂN CỨ, CÔNG THỨC, KÝ HIỆU";
            wcs.Cell(1, 1).Style.Font.Bold = true;
            for (int i = 0; i < ReserveCalc.Basis.Length; i++) wcs.Cell(i + 2, 1).Value = ReserveCalc.Basis[i];
            wcs.Column(1).Width = 160;
            wcs.Column(1).Style.Alignment.WrapText = true;
            // File access errors become a UserException suggesting the file may be open in Excel.
            // Other exceptions pass through unchanged.
            try { XlKit.Save(wb, path); }
            catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
            { throw new UserException($"Không ghi được {path} (tệp đang mở trong Excel?): {ex.Message}"); }

            // Absolute range over one data column; for example "E" with r0 = 5 and last = 12 gives
            // $E$5:$E$12. It reads last, which is set before any call.
            string Rng(string col) => $"${col}${r0}:${col}${System.Math.Max(r0, last)}";
        }
    }
}
