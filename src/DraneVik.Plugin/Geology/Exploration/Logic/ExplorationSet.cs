/*
 * Holds one site's trenches, pits, outcrops, portals and exploration lines as five lists that are
 * serialized with System.Text.Json, with the computed Count excluded. Merge folds another set into
 * this one. It matches items by trimmed, case-insensitive name, lets the incoming item win, and
 * then re-sorts each list in natural name order. Check only reads the data and returns Vietnamese
 * messages, with an empty list meaning nothing was found. It sends trench and pit intervals
 * through CheckLayers, and sends dip readings through CheckAttitudes and CheckDip. F formats every
 * number shown in a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.Logic {
    /// <summary>Gói đo hào · giếng · điểm lộ vỉa · cửa lò · tuyến thăm dò của một công trình.</summary>
    public sealed class ExplorationSet {
        public List<Trench> Trenches { get; set; } = new List<Trench>();
        public List<Pit> Pits { get; set; } = new List<Pit>();
        public List<Outcrop> Outcrops { get; set; } = new List<Outcrop>();
        /// <summary>Các cửa lò.</summary>
        public List<Portal> Portals { get; set; } = new List<Portal>();
        /// <summary>Các tuyến thăm dò.</summary>
        public List<ExpLine> Lines { get; set; } = new List<ExpLine>();

        /// <summary>Số đối tượng — hào + giếng + điểm lộ + cửa lò + tuyến.</summary>
        [JsonIgnore]
        public int Count => Trenches.Count + Pits.Count + Outcrops.Count + Portals.Count
                          + Lines.Count;

        /// <summary>
        /// Gộp <paramref name="incoming"/> vào bộ hiện tại — TRÙNG TÊN THÌ THAY (mới thắng),
        /// chưa có thì thêm. Trả <c>(thêm mới, thay thế)</c> cho thanh trạng thái.
        /// </summary>
        public (int added, int replaced) Merge(ExplorationSet incoming) {
            // The two counters pass by ref through all five list merges, so the result totals
            // every kind. For example, two incoming trenches, one named like an existing "H1" and
            // one new, give (1, 1).
            int added = 0, replaced = 0;
            Merge(Trenches, incoming.Trenches, t => t.Name, ref added, ref replaced);
            Merge(Pits, incoming.Pits, t => t.Name, ref added, ref replaced);
            Merge(Outcrops, incoming.Outcrops, t => t.Name, ref added, ref replaced);
            Merge(Portals, incoming.Portals, t => t.Name, ref added, ref replaced);
            Merge(Lines, incoming.Lines, t => t.Name, ref added, ref replaced);
            return (added, replaced);
        }

        /// <summary>
        /// Does a linear name search per incoming item, so two same-named items inside one incoming
        /// batch count as one add plus one replace. Every Name must be non-null, because Trim is
        /// called on both sides.
        /// </summary>
        static void Merge<T>(List<T> into, System.Collections.Generic.IEnumerable<T> items,
                             System.Func<T, string> name, ref int a, ref int r) {
            foreach (var it in items) {
                int idx = into.FindIndex(x => string.Equals(name(x).Trim(), name(it).Trim(),
                                                            System.StringComparison.OrdinalIgnoreCase));
                // A replaced item keeps the old item's slot until the sort below runs.
                if (idx >= 0) { into[idx] = it; r++; } else { into.Add(it); a++; }
            }
            // Sorting once after all inserts orders the list by the raw names, not the trimmed
            // ones, through NaturalComparer.
            into.Sort((d, b) => NaturalComparer.Instance.Compare(name(d), name(b)));
        }

        /// <summary>
        /// Kiểm dữ liệu trước khi vẽ. Trả về danh sách những gì chưa ổn; không vẽ gì hết.
        /// </summary>
        public List<string> Check(RockTable rocks, GeoProject project = null) {
            var res = new List<string>();

            // 0) TÊN: trống hoặc trùng — gộp cả lỗ khoan của dự án và đối tượng khai trường.
            var named = Trenches.Select(t => (loai: "Hào", tên: t.Name))
                .Concat(Pits.Select(p => (loai: "Giếng", tên: p.Name)))
                .Concat(Outcrops.Select(o => (loai: "Điểm lộ vỉa", tên: o.Name)))
                .Concat((project?.Holes ?? new List<Borehole>()).Select(h => (loai: "Lỗ khoan", tên: h.Name)))
                .ToList();
            // Boreholes take part only in the duplicate test. A blank-name message is given for
            // trenches, pits and outcrops, while portals and lines get their own name checks
            // further down.
            foreach (var n in named.Where(n => n.tên.Trim().Length == 0 && n.loai != "Lỗ khoan"))
                res.Add($"{n.loai} chưa có tên.");
            // Duplicates are found across kinds. A trench "A1" and a project borehole "a1" give
            // one message listing "Hào, Lỗ khoan", keyed by whichever spelling came first.
            foreach (var g in named.Where(n => n.tên.Trim().Length > 0)
                                   .GroupBy(n => n.tên.Trim(), StringComparer.OrdinalIgnoreCase)
                                   .Where(g => g.Count() > 1))
                res.Add($"Tên \"{g.Key}\" trùng {g.Count()} lần ({string.Join(", ", g.Select(x => x.loai))}).");

            // 1) HÀO — trục, chiều sâu, các lớp và thế nằm theo chiều dài trục.
            foreach (var t in Trenches) {
                string n = "Hào " + t.Name;
                // Without two axis points, the length has no meaning, so the remaining checks for
                // this trench are skipped. The cross-section check further down still runs.
                if (t.Axis.Count < 2) { res.Add($"{n}: trục hào cần ít nhất 2 điểm (đầu, cuối)."); continue; }
                // A point at exactly X = 0 and Y = 0 is treated as having no coordinates, here and
                // for pits, outcrops and portals.
                if (t.Axis.Any(p => p.X == 0 && p.Y == 0)) res.Add($"{n}: có điểm trục chưa có toạ độ (X = Y = 0).");
                double len = t.Length;
                if (len < 0.01) res.Add($"{n}: điểm đầu trùng điểm cuối (chiều dài trục 0).");
                if (t.Depth <= 0) res.Add($"{n}: chưa có chiều sâu hào.");
                // Layer intervals and attitude positions of a trench are measured along the axis,
                // so both are bounded by its length.
                CheckLayers(res, n, t.Layers, len, "chiều dài trục hào");
                CheckAttitudes(res, n, t.Attitudes, len, "chiều dài trục hào");
            }
            // 2) GIẾNG
            foreach (var p in Pits) {
                string n = "Giếng " + p.Name;
                if (p.X == 0 && p.Y == 0) res.Add($"{n}: chưa có toạ độ (X = Y = 0).");
                // Pit layers get no upper bound (null), while pit attitudes must lie within
                // Bottom.
                CheckLayers(res, n, p.Layers, null, "");
                CheckAttitudes(res, n, p.Attitudes, p.Bottom, "đáy giếng");
            }
            // 3) ĐIỂM LỘ VỈA
            foreach (var o in Outcrops) {
                string n = "Điểm lộ vỉa " + o.Name;
                if (o.X == 0 && o.Y == 0) res.Add($"{n}: chưa có toạ độ (X = Y = 0).");
                if (o.Seam.Trim().Length == 0) res.Add($"{n}: chưa ghi tên vỉa.");
                CheckDip(res, n, o.DipAzimuth, o.Dip);
                if (o.Thickness < 0) res.Add($"{n}: chiều dày âm.");
            }

            // ── CỬA LÒ: tên, toạ độ, phương vị trong 0 – 360°, tên trùng.
            foreach (var o in Portals) {
                string n = "Cửa lò " + o.Name;
                if (o.Name.Trim().Length == 0) res.Add("Có cửa lò chưa có tên.");
                if (o.X == 0 && o.Y == 0) res.Add($"{n}: chưa có toạ độ (X = Y = 0).");
                // Zero is allowed but 360 is not, matching the half-open range used by CheckDip.
                if (o.Azimuth < 0 || o.Azimuth >= 360) res.Add($"{n}: phương vị lò {F(o.Azimuth)}° ngoài 0 – 360°.");
            }
            foreach (var g in Portals.GroupBy(o => o.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Key.Length > 0 && g.Count() > 1))
                res.Add($"Cửa lò \"{g.Key}\" trùng {g.Count()} lần.");

            // ── TUYẾN THĂM DÒ: cần tên và ít nhất 2 điểm khác nhau; tên không trùng.
            foreach (var o in Lines) {
                if (o.Name.Trim().Length == 0) res.Add("Có tuyến thăm dò chưa có tên.");
                // A length under 0.01 catches lines whose points all coincide, even when there are
                // two or more of them.
                if (o.Points.Count < 2 || o.Length < 0.01) res.Add($"Tuyến thăm dò {o.Name}: cần ít nhất 2 điểm khác nhau.");
            }
            foreach (var g in Lines.GroupBy(o => o.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                    .Where(g => g.Key.Length > 0 && g.Count() > 1))
                res.Add($"Tuyến thăm dò \"{g.Key}\" trùng {g.Count()} lần.");

            // ── TIẾT DIỆN ÂM
            foreach (var t in Trenches)
                if (t.Width < 0 || t.Slope < 0) res.Add($"Hào {t.Name}: bề rộng đáy / hệ số mái âm.");
            // Negative sizes are checked in separate loops, so they are reported even for trenches
            // skipped above for a short axis.
            foreach (var p in Pits)
                if (p.SizeA < 0 || p.SizeB < 0) res.Add($"Giếng {p.Name}: tiết diện âm.");

            // ── MÃ LỚP PHẢI CÓ TRONG BẢNG MÃ NHAM THẠCH
            var codes = Trenches.SelectMany(t => t.Layers.Select(l => (l.Code, $"hào {t.Name}")))
                .Concat(Pits.SelectMany(p => p.Layers.Select(l => (l.Code, $"giếng {p.Name}"))))
                .Where(x => rocks.Find(x.Code) == null).ToList();
            // Codes are grouped case-sensitively, unlike names. Each message counts the layers but
            // lists distinct places, showing at most five followed by "…".
            foreach (var g in codes.GroupBy(x => x.Code).OrderBy(g => g.Key)) {
                var lo = g.Select(x => x.Item2).Distinct().ToList();
                res.Add($"Mã {g.Key} không có trong bảng mã nham thạch: {g.Count()} lớp ở {string.Join(", ", lo.Take(5))}{(lo.Count > 5 ? "…" : "")}.");
            }

            // ── TRÙNG TOẠ ĐỘ giếng & điểm lộ (cách nhau dưới 0,5 m theo cả X và Y).
            var pts = Pits.Select(p => ("giếng " + p.Name, p.X, p.Y))
                .Concat(Outcrops.Select(o => ("điểm lộ " + o.Name, o.X, o.Y)))
                .Where(q => q.X != 0 || q.Y != 0).ToList();
            // Every pair is compared, and points without coordinates were dropped earlier so they
            // do not all match each other. The test is a 0.5 m square: (100, 200) and (100.4,
            // 200.3) match, while (100, 200) and (100.6, 200) do not.
            for (int a = 0; a < pts.Count; a++)
                for (int b = a + 1; b < pts.Count; b++)
                    if (Math.Abs(pts[a].X - pts[b].X) < .5 && Math.Abs(pts[a].Y - pts[b].Y) < .5)
                        res.Add($"{pts[a].Item1} và {pts[b].Item1} trùng toạ độ — kiểm lại số liệu.");
            return res;
        }

        /// <summary>
        /// Sorts the intervals by From and compares each one only with its immediate predecessor,
        /// using a 1e-6 tolerance. With 0–2 followed by 2.5–4, a gap from 2 to 2.5 is reported;
        /// with 0–2 followed by 1.5–3, an overlap is reported.
        /// </summary>
        static void CheckLayers(List<string> res, string n, List<ExpInterval> layers,
                                double? max, string maxName) {
            // Returning early on an empty list also keeps s.Max below from running on an empty
            // sequence.
            if (layers.Count == 0) { res.Add($"{n}: chưa có lớp / đoạn nào."); return; }
            var s = layers.OrderBy(l => l.From).ToList();
            for (int i = 0; i < s.Count; i++) {
                var l = s[i];
                if (l.To <= l.From) res.Add($"{n}: đoạn {F(l.From)} – {F(l.To)} m có \"đến\" không lớn hơn \"từ\".");
                if (l.From < 0)     res.Add($"{n}: đoạn bắt đầu ở {F(l.From)} m (âm).");
                if (i > 0 && l.From < s[i - 1].To - 1e-6)
                    res.Add($"{n}: đoạn {F(l.From)} – {F(l.To)} chồng lên đoạn trước ({F(s[i - 1].From)} – {F(s[i - 1].To)}).");
                else if (i > 0 && l.From > s[i - 1].To + 1e-6)
                    res.Add($"{n}: hở từ {F(s[i - 1].To)} đến {F(l.From)} m (chưa có số liệu).");
            }
            // A null max skips the bound. Otherwise 0.05 m of slack applies, so on a 10 m axis an
            // end at 10.04 passes and an end at 10.1 is reported.
            if (max is double m && s.Max(l => l.To) > m + .05)
                res.Add($"{n}: đoạn tới {F(s.Max(l => l.To))} m vượt {maxName} ({F(m)} m).");
        }
        /// <summary>
        /// Checks each reading's dip and azimuth, with its position added to the label. Each
        /// position At must lie within 0 to max + 0.05. An empty list adds nothing.
        /// </summary>
        static void CheckAttitudes(List<string> res, string n, List<Attitude> list,
                                   double max, string maxName) {
            foreach (var a in list) {
                CheckDip(res, n + $" (thế nằm ở {F(a.At)} m)", a.DipAzimuth, a.Dip);
                if (a.At < 0 || a.At > max + .05)
                    res.Add($"{n}: thế nằm đo ở {F(a.At)} m nằm ngoài công trình (0 – {F(max)} m, {maxName}).");
            }
        }
        /// <summary>
        /// Dip is inclusive from 0 to 90°, while azimuth is half-open, from 0 up to but not
        /// including 360°.
        /// </summary>
        static void CheckDip(List<string> res, string n, double az, double dip) {
            if (dip < 0 || dip > 90) res.Add($"{n}: góc dốc {F(dip)}° ngoài 0 – 90°.");
            if (az < 0 || az >= 360) res.Add($"{n}: phương vị hướng dốc {F(az)}° ngoài 0 – 360°.");
        }
        static string F(double v) => BoreholeFile.Fmt(v);
    }
}
