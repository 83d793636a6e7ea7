/*
 * Builds layer lists for one coal seam at each exploration working and reduces them to per-working
 * summaries and seam averages. FromProject gathers boreholes, pits and trenches that cut the seam.
 * Its local HitLayers weights sample ash and extra indicators over each interval, then merges
 * repeats with Normalize. ParseFormula and ParseTable build the same StructLayer lists from typed
 * text. Summarize turns one StructWork into a StructSummary, using Groups and Formula for the
 * structure string. Average, AverageExtra and ColumnTops then work over the list of summaries.
 * Everything is static; the only shared state is the constants Eps and Inv.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic
{
    public static class SeamStructure
    {
        /// <summary>
        /// Thicknesses and weight sums at or below this are treated as zero: such layers are
        /// skipped and such averages are not formed.
        /// </summary>
        private const double Eps = 1e-9;

        public static List<StructLayer> Ordered(IEnumerable<StructLayer> layers, bool fromFloor)
        {
            // Copies the input, so reversing never reorders the caller's sequence.
            var L = layers.ToList();
            if (fromFloor) L.Reverse(); // trên→dưới = lớp đáy trước
            return L;
        }

        /// <summary>
        /// Drops near-zero layers and merges each layer into the previous one when code and ash
        /// match and neither carries extra indicators. For example, coal 0.50 m Ak 10 followed by
        /// coal 0.30 m Ak 10 becomes one coal 0.80 m Ak 10 layer.
        /// </summary>
        public static List<StructLayer> Normalize(IEnumerable<StructLayer> layers)
        {
            var resolvedAsh = new List<StructLayer>();
            foreach (var l in layers)
            {
                if (l.Thickness <= Eps) continue;
                // Layers with extra indicators are never merged, because their per-layer values
                // would have to be re-weighted.
                if (resolvedAsh.Count > 0 && resolvedAsh[resolvedAsh.Count - 1].Code == l.Code
                    && SameAsh(resolvedAsh[resolvedAsh.Count - 1].Ash, l.Ash)
                    && l.Extra.Count == 0 && resolvedAsh[resolvedAsh.Count - 1].Extra.Count == 0)
                {
                    // Only the copy held in the result is changed; input layers are left untouched
                    // because every kept layer is a new StructLayer.
                    resolvedAsh[resolvedAsh.Count - 1].Thickness += l.Thickness;
                    // A note is appended only if the merged note does not already contain it, so
                    // repeated notes appear once.
                    if (l.Note.Trim().Length > 0 && !resolvedAsh[resolvedAsh.Count - 1].Note.Contains(l.Note.Trim()))
                        resolvedAsh[resolvedAsh.Count - 1].Note =
                            (resolvedAsh[resolvedAsh.Count - 1].Note + "; " + l.Note.Trim()).Trim(' ', ';');
                }
                else resolvedAsh.Add(new StructLayer { Code = l.Code, Thickness = l.Thickness, Ash = l.Ash, Note = l.Note.Trim(), Extra = new Dictionary<string, double>(l.Extra) });
            }
            return resolvedAsh;
        }

        /// <summary>
        /// Two missing ash values count as equal; a missing value never equals a present one.
        /// </summary>
        static bool SameAsh(double? a, double? b)
            => (!a.HasValue && !b.HasValue) || (a.HasValue && b.HasValue && Math.Abs(a.Value - b.Value) < Eps);

        /// <summary>
        /// Fixed number of decimals with a comma separator, e.g. Vn(2.37) gives "2,37" and Vn(2.37,
        /// 1) gives "2,4".
        /// </summary>
        public static string Vn(double v, int dec = 2)
            => v.ToString("0." + new string('0', dec), Inv).Replace('.', ',');

        /// <summary>Công thức cấu tạo đủ: "0,85(0,12)1,40 = 2,37 m" (than trần, lớp kẹp trong ngoặc).</summary>
        public static string Formula(IReadOnlyList<StructLayer> layers, Func<int, bool> isCoal, int dec = 2)
        {
            // Consecutive coal layers collapse into one figure and consecutive non-coal layers
            // into one bracketed figure, so coal 0.50 + coal 0.35 prints as 0,85.
            var groups = Groups(layers, isCoal);
            if (groups.Count == 0) return "";
            var b = new System.Text.StringBuilder();
            foreach (var (c, th) in groups) b.Append(c ? Vn(th, dec) : "(" + Vn(th, dec) + ")");
            // The total sums every layer passed in, including near-zero ones that Groups skipped;
            // those only add amounts at or below Eps.
            b.Append(" = ").Append(Vn(layers.Sum(l => l.Thickness), dec)).Append(" m");
            return b.ToString();
        }

        /// <summary>
        /// Runs of layers with the same coal/non-coal result are summed. For example, coal 0.50,
        /// coal 0.35, parting 0.12, coal 1.40 gives (true, 0.85), (false, 0.12), (true, 1.40).
        /// </summary>
        public static List<(bool IsCoal, double Thickness)> Groups(IEnumerable<StructLayer> layers, Func<int, bool> isCoal)
        {
            var g = new List<(bool, double)>();
            foreach (var l in layers)
            {
                if (l.Thickness <= Eps) continue;
                bool c = isCoal(l.Code);
                if (g.Count > 0 && g[g.Count - 1].Item1 == c) g[g.Count - 1] = (c, g[g.Count - 1].Item2 + l.Thickness);
                else g.Add((c, l.Thickness));
            }
            return g;
        }

        /// <summary>Đọc công thức cấu tạo thành danh sách lớp. Dạng: "0,85(0,12)1,40 = 2,37 m" — ngoặc = lớp kẹp.</summary>
        public static (List<StructLayer> Layers, List<string> Warnings)
            ParseFormula(string text, int coalCode, int partingCode)
        {
            var w = new List<StructLayer>();
            var warn = new List<string>();
            var s = text.Trim();
            double? total = null;
            // Only the first '=' splits the text; the right side is an optional stated total, with
            // a trailing "m" allowed.
            int eq = s.IndexOf('=');
            if (eq >= 0)
            {
                var rhs = s.Substring(eq + 1).Trim();
                if (rhs.EndsWith("m", StringComparison.OrdinalIgnoreCase))
                    rhs = rhs.Substring(0, rhs.Length - 1).Trim();
                if (AshSampleFile.Num(rhs, out double tt)) total = tt;
                else if (rhs.Length > 0) warn.Add("Không đọc được chiều dày chung \"" + s.Substring(eq + 1).Trim() + "\".");
                // From here on only the left side is scanned for layers.
                s = s.Substring(0, eq);
            }
            int pos = 0;
            while (pos < s.Length)
            {
                char ch = s[pos];
                // Whitespace, '+' and ';' act as separators between layers.
                if (char.IsWhiteSpace(ch) || ch == '+' || ch == ';') { pos++; continue; }
                // A layer opened by '(' or '[' is a parting and gets partingCode; a bare number is
                // coal and gets coalCode.
                bool kep = ch == '(' || ch == '[';
                if (kep) pos++;
                while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
                int st = pos;
                while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == ',' || s[pos] == '.')) pos++;
                var num = s.Substring(st, pos - st);
                // The first bad token stops parsing. Layers read so far are returned with a
                // warning quoting up to 10 characters from that point.
                if (num.Length == 0 || !AshSampleFile.Num(num, out double th) || th <= 0)
                {
                    warn.Add($"Công thức sai ở ký tự {st + 1} (\"{s.Substring(Math.Max(0, st), Math.Min(10, s.Length - st))}\") — dạng đúng: 0,85(0,12)1,40 = 2,37 m.");
                    return (w, warn);
                }
                if (kep)
                {
                    while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
                    // An unclosed bracket also stops parsing, keeping the layers already read.
                    if (pos >= s.Length || (s[pos] != ')' && s[pos] != ']'))
                    {
                        warn.Add("Thiếu dấu \")\" sau lớp kẹp " + num + ".");
                        return (w, warn);
                    }
                    pos++;
                }
                w.Add(new StructLayer { Code = kep ? partingCode : coalCode, Thickness = th });
            }
            // The 0.0051 m tolerance accepts totals that differ only by rounding to two decimals.
            // "0,85(0,12)1,40 = 2,37 m" sums to 2.37 and passes.
            if (w.Count == 0) warn.Add("Công thức trống.");
            else if (total.HasValue && Math.Abs(total.Value - w.Sum(l => l.Thickness)) > 0.0051)
                warn.Add("Tổng các lớp " + Vn(w.Sum(l => l.Thickness))
                         + " m khác chiều dày chung ghi trong công thức " + Vn(total.Value) + " m.");
            return (w, warn);
        }

        /// <summary>Đọc bảng lớp dán từ Excel: mỗi dòng "Mã lớp ⇥ Chiều dày ⇥ Ak ⇥ Ghi chú" (tab hoặc ;) — mã số,
        /// tên đá, hoặc than / kẹp; dòng tiêu đề đầu bảng được bỏ qua.</summary>
        public static (List<StructLayer> Layers, List<string> Warnings)
            ParseTable(string text, RockTable rocks, int coalCode, int partingCode)
        {
            var w = new List<StructLayer>();
            var warn = new List<string>();
            int lineNo = 0;
            // Lines are split on '\n' after CRLF is turned into LF; each line is numbered for
            // warnings, blank lines included.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // A line with brackets but neither tab nor ';' is read as a whole structure
                // formula. Its layers are appended and its warnings get the line prefix.
                if (line.IndexOf('\t') < 0 && line.IndexOf(';') < 0 && line.IndexOf('(') >= 0)
                {   // dạng công thức gõ thẳng vào bảng
                    var (fl, fw) = ParseFormula(line, coalCode, partingCode);
                    w.AddRange(fl);
                    warn.AddRange(fw.Select(x => $"dòng {lineNo}: {x}"));
                    continue;
                }
                // A tab anywhere in the line makes tab the only separator; otherwise ';' is used.
                var cells = line.Split(line.IndexOf('\t') >= 0 ? '\t' : ';').Select(x => x.Trim()).ToArray();
                string thCell = cells.Length > 1 ? cells[1] : "";
                if (!AshSampleFile.Num(thCell, out double thi))
                {
                    // A non-numeric thickness is skipped silently until the first layer or warning
                    // exists, which lets a header row pass. After that, the line is dropped with a
                    // warning.
                    if (w.Count > 0 || warn.Count > 0) warn.Add($"dòng {lineNo}: chiều dày \"{thCell}\" không phải số — bỏ dòng.");
                    continue;    // dòng tiêu đề (Mã lớp/Chiều dày/Ak/...) hoặc rác
                }
                if (thi <= 0) { warn.Add($"dòng {lineNo}: chiều dày phải > 0 — bỏ dòng."); continue; }
                int code;
                // Code resolution happens after the thickness check, so an unknown code only drops
                // a row that already has a valid thickness.
                var mc = CodeOf(cells[0], rocks, coalCode, partingCode);
                if (mc.HasValue) code = mc.Value;
                else { warn.Add($"dòng {lineNo}: không nhận ra mã / tên đá \"{cells[0]}\" — bỏ dòng."); continue; }
                double? ak = null;
                if (cells.Length > 2 && cells[2].Length > 0)
                {
                    // A trailing '%' is stripped. An Ak outside 0–100 or unreadable drops only the
                    // Ak; the layer is still added.
                    if (AshSampleFile.Num(cells[2].TrimEnd('%'), out double ao) && ao >= 0 && ao <= 100) ak = ao;
                    else warn.Add($"dòng {lineNo}: Ak \"{cells[2]}\" không hợp lệ (0–100) — bỏ Ak.");
                }
                w.Add(new StructLayer { Code = code, Thickness = thi, Ash = ak, Note = cells.Length > 3 ? cells[3] : "" });
            }
            return (w, warn);
        }

        public static int? CodeOf(string cell, RockTable rocks, int coalCode, int partingCode)
        {
            var c = cell.Trim();
            if (c.Length == 0) return null;
            // Any integer is taken directly as a code, without checking it against the rock table.
            if (int.TryParse(c, NumberStyles.Integer, Inv, out int n)) return n;
            var p = AshSampleFile.Plain(c);
            // Words are compared in their AshSampleFile.Plain form, first against coal and parting
            // aliases, then against rock names. The first matching rock wins, and null means
            // nothing matched.
            if (p == "than" || p == "t" || p == "c" || p == "coal") return coalCode;
            if (p == "kep" || p == "k" || p == "lop kep" || p == "da kep") return partingCode;
            return rocks.Codes.FirstOrDefault(r => AshSampleFile.Plain(r.Name) == p)?.Code;
        }

        // ---------- Tính toán ----------

        public static StructSummary Summarize(StructWork w, Func<int, bool> isCoal, bool fromFloor = false)
        {
            // Only layers thicker than Eps take part, so zero layers affect neither totals nor
            // parting counts.
            var live = w.Layers.Where(l => l.Thickness > Eps).ToList();
            double total = live.Sum(l => l.Thickness);
            double coal = live.Where(l => isCoal(l.Code)).Sum(l => l.Thickness);

            // dựng thân lỗ khoan giả từ các lớp để tách vỉa như lỗ khoan thật
            var boreholeSeams = new List<ExpInterval>();
            double acc = 0;
            foreach (var l in live)
            {
                // Layers are stacked from depth 0 in list order as intervals of one seam "S". This
                // lets the borehole seam logic count partings and coal length the same way it does
                // for real holes.
                boreholeSeams.Add(new ExpInterval { From = acc, To = acc + l.Thickness, Code = l.Code, Seam = "S" });
                acc += l.Thickness;
            }
            // số lớp kẹp và chiều dày than lấy theo vỉa đầu tiên tách được
            var hit = live.Count > 0
                ? ExpGeometry.ToBorehole(w.Name, 0, 0, 0, boreholeSeams, new Attitude[0], "").Seams(isCoal).FirstOrDefault()
                : null;

            // Ak gia quyền theo chiều dày các lớp có Ak
            var ashed = live.Where(l => l.Ash.HasValue).ToList();
            double ashLen = ashed.Sum(l => l.Thickness);
            // Weighted only over layers that have Ak. For example, 1.0 m Ak 10, 0.5 m Ak 40 and
            // 0.2 m without Ak gives (10 + 20) / 1.5 = 20.
            double? ashW = ashLen <= Eps ? (double?)null : ashed.Sum(l => l.Ash.Value * l.Thickness) / ashLen;

            // A stored floor elevation wins; otherwise the floor is derived as roof minus total
            // thickness, and it stays null when neither is known.
            double? z = w.FloorZ ?? (w.RoofZ.HasValue ? (double?)(w.RoofZ.Value - total) : null);
            var extra = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var code in live.SelectMany(l => l.Extra.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each indicator is averaged over only the layers that carry it, so its weight
                // length can differ from the ash length.
                var ls = live.Where(l => l.Extra.ContainsKey(code)).ToList();
                double len = ls.Sum(l => l.Thickness);
                if (len > Eps) extra[code] = ls.Sum(l => l.Extra[code] * l.Thickness) / len;
            }
            // Parting thickness is total minus coal. The formula string follows the requested
            // display order, while counts and sums come from the list order.
            return new StructSummary(w.Name, total, coal, total - coal,
                hit?.PartingCount ?? 0,
                Groups(live, isCoal).Count(g => g.IsCoal),     // lớp than liên tục = MỘT lớp
                hit?.CoalLength ?? 0,
                w.ThicknessOverride, ashW, ashLen, w.AshOverride, Formula(Ordered(live, fromFloor), isCoal), w.RoofZ,
                z)
            { Extra = extra };
        }

        /// <summary>Bình quân vỉa: K = Σ m_than / Σ m_cấu tạo; Ak gia quyền theo chiều dày tính trữ lượng của các công trình có Ak.</summary>
        public static (double Total, double Coal, double Parting, double Reserve, double K, double? Ak)? Average(IReadOnlyList<StructSummary> s)
        {
            // An empty list returns null rather than averages.
            if (s.Count == 0) return null;
            double tot = s.Sum(x => x.Total);
            // Only workings with both Ak and a reserve value above Eps weight the seam Ak.
            var ashed = s.Where(x => x.Ash.HasValue && x.Reserve > Eps).ToList();
            double rez = ashed.Sum(x => x.Reserve);
            // Total, coal, parting and reserve are plain means per working. K is a ratio of sums,
            // so totals 2 and 4 with coal 1.5 and 2 give 3.5 / 6 ≈ 0.583, not the mean of ratios
            // 0.625.
            return (tot / s.Count,                    // chiều dày trung bình cộng các công trình
                    s.Average(x => x.Coal),
                    s.Average(x => x.Parting),
                    s.Average(x => x.Reserve),
                    tot <= Eps ? 0 : s.Sum(x => x.Coal) / tot,
                    rez <= Eps ? (double?)null : ashed.Sum(x => x.Ash.Value * x.Reserve) / rez);
        }

        /// <summary>Độ lệch đỉnh từng cột theo mốc: trụ (chiều dày chung), vách (0) hoặc cao độ vách so với vách cao nhất.</summary>
        public static List<double> ColumnTops(IReadOnlyList<StructSummary> s, StructDatum datum, double k,
            List<string> warnings = null)
        {
            var list = new List<double>();
            // mốc = cao độ vách lớn nhất; không có vách thì 0
            double zMax = s.Where(x => x.RoofZ.HasValue).Select(x => x.RoofZ.Value).DefaultIfEmpty(0).Max();
            foreach (var x in s)
                switch (datum)
                {
                    // Floor datum offsets each column by its scaled total thickness. Roof datum
                    // puts every top at 0.
                    case StructDatum.Floor: list.Add(x.Total * k); break;
                    case StructDatum.Roof: list.Add(0); break;
                    default:
                        // Offsets relative to the highest roof are zero or negative. Roofs at 105
                        // and 100 give 0 and −5·k.
                        if (x.RoofZ.HasValue) list.Add((x.RoofZ.Value - zMax) * k);
                        else { list.Add(0); warnings?.Add(x.Name + ": chưa có cao độ vách — đặt vách ở đường chuẩn."); }
                        break;
                }
            return list;
        }

        /// <summary>Vị trí lớp kẹp theo chiều dày tính từ vách: (từ, đến).</summary>
        public static List<(double From, double To)> PartingSpans(IReadOnlyList<StructLayer> roofFirst, Func<int, bool> isCoal)
        {
            var spans = new List<(double, double)>();
            double acc = 0;
            foreach (var (c, th) in Groups(roofFirst, isCoal))
            {
                // Positions come from the grouped runs. For example, 0,85(0,12)1,40 gives one span
                // from 0.85 to 0.97.
                if (!c) spans.Add((acc, acc + th));
                acc += th;
            }
            return spans;
        }

        // ---------- Lấy dữ liệu từ dự án .thgdc (thu thập công trình thăm dò có vỉa đã chọn) ----------
        /// <summary>Mỗi lỗ khoan / giếng / hào gặp vỉa đã chọn → một công trình; lỗ khoan lấy thêm chiều dày
        /// và Ak của bảng chất lượng vỉa.</summary>
        public static (List<StructWork> Works, List<string> Notes) FromProject(GeoProject p, RockTable rocks, string seam)
        {
            var works = new List<StructWork>();
            var notes = new List<string>();
            // The quality table gives per-hole seam thickness and ash entered or computed
            // elsewhere; it is used only to fill borehole overrides.
            var qTable = SeamQuality.Compute(p, rocks).Item1;
            // Pit-type holes are excluded here because pits are taken from the exploration pit
            // list below. Holes not flagged Real are skipped.
            foreach (var h in p.Holes.Where(h => !ExpGeometry.IsPit(h) && h.Real))
            {
                var hit = FirstHit(h, "Lỗ khoan");
                if (hit == null) continue;
                // Trajectory follows the project's deviation setting, so roof and floor elevations
                // come from the hole's actual path when deviation is used.
                var pts = h.Trajectory(p.UseDeviation);
                // The quality row must match hole, seam and roof depth to within 1e-6, so a row
                // from another crossing of the same seam is not used.
                var qr = qTable.FirstOrDefault(r => SameName(r.Hole, h.Name) && SameName(r.Seam, hit.Seam) && Math.Abs(r.Roof - hit.Roof) < 1e-6);
                works.Add(new StructWork
                {
                    Name = h.Name, Kind = StructWorkKind.Borehole, Tag = "(K)",
                    Origin = "dự án .thgdc (lỗ khoan)",
                    RoofZ = Math.Round(Borehole.At(pts, hit.Roof).Z, 3), FloorZ = Math.Round(Borehole.At(pts, hit.Floor).Z, 3),
                    Layers = HitLayers(h.Name, hit),
                    ThicknessOverride = qr?.ThicknessManual,
                    AshOverride = qr?.Ash,
                });
            }
            foreach (var g in p.Exploration.Pits)
            {
                var hit = FirstHit(g.ToBorehole(), "Giếng");
                if (hit == null) continue;
                works.Add(new StructWork { Name = g.Name, Kind = StructWorkKind.Pit,
                    Origin = "dự án .thgdc (giếng thăm dò)",
                    RoofZ = Math.Round(g.Z - hit.Roof, 3), FloorZ = Math.Round(g.Z - hit.Floor, 3), Layers = HitLayers(g.Name, hit) });
            }
            foreach (var t in p.Exploration.Trenches)
            {
                var hit = FirstHit(t.AsBorehole(), "Hào");
                if (hit == null) continue;
                works.Add(new StructWork
                {
                    Name = t.Name, Kind = StructWorkKind.Trench, Origin = "dự án .thgdc (hào thăm dò, dày theo trục hào)",
                    RoofZ = Math.Round(t.PointAt(hit.Roof).Z - t.Depth, 3), FloorZ = Math.Round(t.PointAt(hit.Floor).Z - t.Depth, 3),
                    Layers = HitLayers(t.Name, hit)
                });
            }
            // Workings are ordered by kind in enum order, then by natural name order within each
            // kind.
            works.Sort((a, b) => a.Kind == b.Kind ? NaturalComparer.Instance.Compare(a.Name, b.Name) : a.Kind.CompareTo(b.Kind));
            if (works.Count == 0) notes.Add("Không có lỗ khoan / giếng / hào nào gặp vỉa " + seam + ".");
            return (works, notes);

            // Local function that captures p, rocks, seam and notes; it adds a note each time a
            // working crosses the seam more than once.
            SeamHit FirstHit(Borehole h, string what)            // vỉa đã chọn; gặp nhiều lần thì lấy lần nông nhất
            {
                var hs = p.SeamsOf(h, rocks).Where(x => SameName(x.Seam, seam)).OrderBy(x => x.Roof).ToList();
                if (hs.Count > 1) notes.Add(string.Format("{0} {1} gặp vỉa {2} {3} lần — lấy lần nông nhất ({4} m).",
                    what, h.Name, seam, hs.Count, BoreholeFile.Fmt(hs[0].Roof)));
                return hs.FirstOrDefault();
            }

            List<StructLayer> HitLayers(string name, SeamHit hit)  // các lớp của vỉa, Ak theo mẫu của công trình
            {
                // Samples must belong to this working, have positive length and Ak within 0–100. A
                // sample with a blank seam is accepted for any seam.
                var samples = p.Samples.Where(s => SameName(s.Hole, name) && s.To > s.From
                    && s.Ash >= 0 && s.Ash <= 100
                    && (s.Seam.Trim().Length == 0 || SameName(p.Canon(s.Seam), seam))).ToList();
                // Each interval becomes a layer whose ash and extras are weighted from overlapping
                // samples; Normalize then merges equal neighbours.
                return Normalize(hit.Intervals.Select(iv => new StructLayer
                {
                    Code = iv.Code, Thickness = iv.Length, Ash = LayerAsh(iv.From, iv.To, samples),
                    Extra = LayerExtra(iv.From, iv.To, samples),
                }));
            }
        }

        /// <summary>Ak của một lớp: bình quân gia quyền Ak các mẫu theo đoạn giao với lớp.</summary>
        public static double? LayerAsh(double from, double to, IEnumerable<AshSample> samples)
        {
            double sum = 0, len = 0;
            foreach (var s in samples)
            {
                // Overlap of the sample with the layer. For layer 10–12, samples 9–11 Ak 20 and
                // 11–12.5 Ak 30 each overlap 1 m, giving 25.
                double ov = Math.Min(to, s.To) - Math.Max(from, s.From);
                if (ov <= 1e-6) continue;
                sum += s.Ash * ov;
                len += ov;
            }
            // Null when no sample overlaps by more than 1e-6, so an unsampled layer has no ash
            // rather than zero.
            return len > 1e-6 ? sum / len : (double?)null;
        }

        /// <summary>Các chỉ tiêu thêm của một lớp: bình quân gia quyền theo đoạn giao với mẫu.</summary>
        public static Dictionary<string, double> LayerExtra(double from, double to, IEnumerable<AshSample> samples)
        {
            var acc = new Dictionary<string, (double Sum, double Len)>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in samples)
            {
                double ov = Math.Min(to, s.To) - Math.Max(from, s.From);
                if (ov <= 1e-6) continue;
                foreach (var kv in s.Extra)
                {
                    // Each key keeps its own sum and length, so a sample lacking a key does not
                    // dilute that key's average.
                    var cur = acc.TryGetValue(kv.Key, out var v) ? v : (0d, 0d);
                    acc[kv.Key] = (cur.Item1 + kv.Value * ov, cur.Item2 + ov);
                }
            }
            // Keys whose total overlap is negligible are dropped rather than divided by near zero.
            return acc.Where(kv => kv.Value.Len > 1e-6)
                      .ToDictionary(kv => kv.Key, kv => kv.Value.Sum / kv.Value.Len, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Bình quân vỉa các chỉ tiêu thêm, gia quyền theo chiều dày tính trữ lượng.</summary>
        public static Dictionary<string, double> AverageExtra(IReadOnlyList<StructSummary> s)
        {
            var res = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var code in s.SelectMany(x => x.Extra.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Per indicator, only workings that carry it and have a reserve value above Eps
                // contribute.
                var xs = s.Where(x => x.Extra.ContainsKey(code) && x.Reserve > Eps).ToList();
                double rez = xs.Sum(x => x.Reserve);
                if (rez > Eps) res[code] = xs.Sum(x => x.Extra[code] * x.Reserve) / rez;
            }
            return res;
        }

        public static string KindName(StructWorkKind k)
        {
            switch (k)
            {
                case StructWorkKind.Borehole: return "Lỗ khoan";
                case StructWorkKind.Pit: return "Giếng";
                case StructWorkKind.Trench: return "Hào";
                case StructWorkKind.Face: return "Gương lò";
                default: return "Khác";
            }
        }

        public static StructWorkKind KindOf(string name)
        {
            // Comparison uses the Plain form of both names. The found index is cast to
            // StructWorkKind, so KindNames order must match the enum order, and unknown names map
            // to Other.
            int i = Array.FindIndex(KindNames, k => AshSampleFile.Plain(k) == AshSampleFile.Plain(name));
            return i < 0 ? StructWorkKind.Other : (StructWorkKind)i;
        }

        /// <summary>
        /// Invariant culture keeps Vn and CodeOf independent of the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Indexed by StructWorkKind in KindOf, and holds the same strings that KindName returns.
        /// </summary>
        public static readonly string[] KindNames = { "Lỗ khoan", "Giếng", "Hào", "Gương lò", "Khác" };

        /// <summary>
        /// Fixed text lines describing the data sources, the structure formula and the thickness,
        /// K, Ak and averaging formulas applied above.
        /// </summary>
        public static readonly string[] Basis =
        {
            "Căn cứ: lớp than / lớp kẹp của vỉa tại công trình (dự án địa chất .thgdc hoặc nhập tay), mã nham thạch theo bảng mã ZALDELIA (mã tick THAN là than); kết quả phân tích mẫu than (kế hoạch 27). Chưa áp quy định tách vỉa / bỏ lớp mỏng / chỉ tiêu tính trữ lượng (chờ văn bản căn cứ của phòng).",
            "Công thức cấu tạo: chiều dày các lớp theo thứ tự (than ghi số, lớp kẹp ghi trong ngoặc) = chiều dày chung; vd 0,85(0,12)1,40(0,08)0,60 = 3,05 m.",
            "Chiều dày chung m_c = Σ chiều dày mọi lớp từ vách đến trụ vỉa; m_t = Σ chiều dày lớp than; m_k = m_c − m_t (lớp kẹp); n_k: số lớp kẹp (đoạn kẹp liền nhau).",
            "Chiều dày tính trữ lượng m = m_c − m_k = Σ m_than (cùng quy tắc kế hoạch 27, theo thân công trình, chưa quy về chiều dày thật theo góc dốc); ô nhập tay thay số tính.",
            "Hệ số chứa than K = m_t / m_c.",
            "Độ tro Ak = Σ (Ak_i · m_i) / Σ m_i — bình quân gia quyền theo chiều dày các lớp có Ak; lỗ khoan có mẫu phân tích thì dùng Ak vỉa của kế hoạch 27 (Σ Ak·m mẫu / Σ m mẫu, hoặc số nhập tay).",
            "Bình quân vỉa: chiều dày trung bình cộng các công trình; K = Σ m_t / Σ m_c; Ak = Σ (Ak_j · m_j) / Σ m_j theo chiều dày tính trữ lượng m_j của các công trình có Ak.",
            "Hào thăm dò: chiều dày đo theo trục hào ở đáy hào (biểu kiến). Cao độ vách / trụ: lỗ khoan theo quỹ đạo thật, giếng = cao độ miệng − chiều sâu, hào = mặt đất − chiều sâu hào.",
        };

        /// <summary>
        /// Trims both names and ignores case. Both arguments must be non-null because Trim is
        /// called on them.
        /// </summary>
        internal static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
