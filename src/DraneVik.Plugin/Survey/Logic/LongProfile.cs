/*
 * Turns surveyed tunnel points into ordered profile stations plus a list of issues. Classify
 * stores a floor, roof, other or skip role on each ProfilePoint, and Compute reads those roles.
 * Compute projects points onto a given or auto-built axis, merges floors into stations and
 * attaches roofs. It then derives chain, step, grade, height, width and design level. Widths and
 * DesignAt run before the check methods, because those checks read widths, design levels and floor
 * grades.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>Mặt cắt dọc từ chuỗi điểm trắc địa.
    /// Khoảng cách giữa các trạm ≤ 10 m, hoặc ≤ 20 m khi độ dốc trung bình > 8°.
    /// Độ dốc đáy: ‰ = (H2-H1)*1000/L, dốc lên dương; lệch so với dốc thiết kế tối đa 2 ‰ (0,2 %).</summary>
    public static class LongProfile
    {
        /// <summary>Phân loại điểm theo ký hiệu tên. Điểm trạm máy → bỏ qua; khớp mẫu nền/nóc/loại khác → gán theo mẫu;
        /// nếu bật cặp số lẻ/chẵn và dữ liệu có dạng đó: số lẻ là nền, số chẵn là nóc, tên không phải số là loại khác;
        /// điểm còn lại: cao hơn nền cục bộ trong bán kính RoofSearch từ RoofGap trở lên → nóc, không thì nền.</summary>
        public static void Classify(IList<ProfilePoint> pts, RoleRules rules, ISet<string> stations = null)
        {
            // Odd/even numbering is used only when the option is on and OddEvenPairs finds the
            // data really looks like paired floor/roof numbers.
            bool pair = rules.PairNumbers && OddEvenPairs(pts);
            var pending = new List<ProfilePoint>();
            foreach (var p in pts)
            {
                // Points whose role was already set are left untouched, so an earlier assignment
                // survives.
                if (p.RoleSet) continue;
                // Rules apply in a fixed priority: station set, then floor, roof and other
                // patterns, then odd/even numbers; with pairing on, "75" becomes floor, "76" roof
                // and "A3" other.
                if (stations != null && stations.Contains(p.Name)) p.Role = PointRole.Skip;
                else if (RoleRules.Match(rules.FloorPattern, p.Name)) p.Role = PointRole.Floor;
                else if (RoleRules.Match(rules.RoofPattern, p.Name)) p.Role = PointRole.Roof;
                else if (RoleRules.Match(rules.OtherPattern, p.Name)) p.Role = PointRole.Other;
                else if (pair)
                    p.Role = int.TryParse(p.Name.Trim(), out int k)
                        ? (k % 2 == 1 ? PointRole.Floor : PointRole.Roof)
                        : PointRole.Other;
                else pending.Add(p);
            }
            // Height candidates are every non-skipped point plus the pending ones, so a pending
            // point is among its own neighbours.
            var cand = pts.Where(p => p.Role != PointRole.Skip || pending.Contains(p)).ToList();
            // The radius is squared once, so neighbour tests compare squared plan distances
            // without square roots.
            double r2 = rules.RoofSearch * rules.RoofSearch;
            foreach (var p in pending)
            {
                var nb = cand.Where(q => Sq(q.E - p.E) + Sq(q.N - p.N) <= r2).ToList();
                // A point at least RoofGap above the detrended local floor is roof; with RoofGap
                // 1.5, a point 2.1 m above becomes roof and one 0.4 m above becomes floor.
                p.Role = AboveLocalFloor(p, nb) >= rules.RoofGap ? PointRole.Roof : PointRole.Floor;
            }
        }

        /// <summary>Độ cao điểm so với nền cục bộ, đã trừ độ dốc dọc hướng chính của các điểm lân cận (nền dốc không bị lẫn thành nóc).</summary>
        static double AboveLocalFloor(ProfilePoint p, List<ProfilePoint> nb)
        {
            // With fewer than four neighbours no slope is fitted: the result is height above the
            // lowest neighbour, and an empty list gives 0.
            if (nb.Count < 4)
                return p.H - (nb.Select(q => q.H).DefaultIfEmpty(p.H).Min());
            double me = nb.Average(q => q.E), mn = nb.Average(q => q.N);
            double sxx = nb.Sum(q => Sq(q.E - me)), syy = nb.Sum(q => Sq(q.N - mn)),
                   sxy = nb.Sum(q => (q.E - me) * (q.N - mn));
            // The principal-axis angle of the neighbour cloud comes from its covariance terms, so
            // slopes are measured along the main direction of the drift.
            double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double ue = Math.Cos(th), un = Math.Sin(th);
            var slopes = new List<double>();
            for (int i = 0; i < nb.Count; i++)
                for (int j = i + 1; j < nb.Count; j++)
                {
                    double dx = ((nb[j].E - me) * ue + (nb[j].N - mn) * un)
                              - ((nb[i].E - me) * ue + (nb[i].N - mn) * un);
                    // Only pairs at least 3 m apart along that direction give a slope, which keeps
                    // near-vertical floor/roof pairs from producing huge slopes.
                    if (Math.Abs(dx) >= 3) slopes.Add((nb[j].H - nb[i].H) / dx);
                }
            double span = nb.Max(q => (q.E - me) * ue + (q.N - mn) * un) - nb.Min(q => (q.E - me) * ue + (q.N - mn) * un);
            // The median pair slope (upper middle for an even count) is clamped to ±1; it is zero
            // when there are no usable pairs or the cloud spans under 3 m along the axis.
            double b = slopes.Count == 0 || span < 3 ? 0
                     : Polyfills.Polyfill.Clamp(slopes.OrderBy(x => x).ElementAt(slopes.Count / 2), -1, 1);
            double sp(ProfilePoint q) => (q.E - me) * ue + (q.N - mn) * un;
            // The point and its neighbours are each detrended by b times their along-axis offset
            // before comparing; with b = 0.1, a floor point 10 m further along and 1 m higher
            // gives 0, not 1.
            return (p.H - b * sp(p)) - nb.Min(q => q.H - b * sp(q));
        }

        /// <summary>Cặp số lẻ/chẵn liền kề: với số lẻ k có điểm k+1, cặp gần nhất cách tối đa 3 m
        /// và k+1 cao hơn 0,3-5 m. Cần ≥5 số lẻ có cặp và ≥70 % trong đó đạt.</summary>
        public static bool OddEvenPairs(IEnumerable<ProfilePoint> pts)
        {
            // Only names that parse as integers take part, grouped by number so repeated names
            // pool their points.
            var byNum = pts.Where(p => int.TryParse(p.Name.Trim(), out _))
                .GroupBy(p => int.Parse(p.Name.Trim(), Inv)).ToDictionary(g => g.Key, g => g.ToList());
            int odd = 0, ok = 0;
            // Keys with k % 2 == 1 are positive odd numbers, since C# gives -1 for negative odd
            // keys.
            foreach (var k in byNum.Keys.Where(k => k % 2 == 1 && byNum.ContainsKey(k + 1)))
            {
                odd++;
                // Among all points named k and k+1, the pair closest in plan is the one judged.
                var (a, b) = Polyfills.Polyfill.MinBy(byNum[k].SelectMany(u => byNum[k + 1].Select(v => (a: u, b: v))),
                    x => Sq(x.a.E - x.b.E) + Sq(x.a.N - x.b.N));
                double d = Math.Sqrt(Sq(a.E - b.E) + Sq(a.N - b.N));
                double dh = b.H - a.H;
                if (d <= 3 && dh >= 0.3 && dh <= 5) ok++;
            }
            // With 7 odd numbers that have partners and 5 passing, 5 ≥ 4.9, so pairing is
            // accepted; 4 passing would fail.
            return odd >= 5 && ok >= 0.7 * odd;
        }

        /// <summary>Cặp nền–nóc cùng trạm: cùng mã gốc có hậu tố N/L (7203N/7203L, 100N/100L),
        /// hoặc số lẻ k với số chẵn k+1 (75/76).</summary>
        public static bool SamePair(string floor, string roof)
        {
            string f = floor.Trim(), r = roof.Trim();
            // Equal bases count only when the roof name actually carried an N/L suffix, so "74"
            // with "74" is not a pair here, while "7203N" with "7203L" is.
            if (BaseName(f) == BaseName(r) && BaseName(r) != r) return true; // 7203N-7203L
            // The numeric rule needs an odd floor number with the next integer as roof: 75/76
            // passes, 76/77 does not.
            return int.TryParse(f, out int fn) && int.TryParse(r, out int rn)
                && fn % 2 == 1 && rn == fn + 1; // 75 -> 76
        }

        /// <summary>Phần mã gốc, bỏ hậu tố phân biệt nền/nóc (7203N → 7203; 100L → 100; 74 giữ nguyên).</summary>
        public static string BaseName(string name)
        {
            // The pattern needs digits followed by exactly one N or L in either case, so "7203n"
            // gives "7203", while "A12N" or "12NL" come back trimmed but otherwise unchanged.
            var m = System.Text.RegularExpressions.Regex.Match(name.Trim(), @"^(\d+)[NL]$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : name.Trim();
        }

        /// <summary>Trục tự dựng từ điểm nền: gộp điểm gần nhau dưới mergeTol, bỏ điểm lẻ có khoảng tới điểm gần nhất
        /// vượt max(50 m, 10 × trung vị), bắt đầu từ đầu PCA gần điểm đầu tiên rồi nối lần lượt điểm gần nhất.</summary>
        public static List<(double E, double N)> AutoAxis(IEnumerable<ProfilePoint> floors, double mergeTol = 0.3)
        {
            // Merging keeps the first point seen and drops later ones within mergeTol of any kept
            // point.
            var pts = new List<(double E, double N)>();
            foreach (var p in floors)
                if (!pts.Any(q => Sq(q.E - p.E) + Sq(q.N - p.N) < mergeTol * mergeTol))
                    pts.Add((p.E, p.N));
            if (pts.Count < 2) return pts;
            // Outlier removal runs only for five or more points, where a median nearest-neighbour
            // distance is meaningful.
            if (pts.Count >= 5) {
                var nn = pts.Select(p => pts.Where(q => q != p).Min(q => Math.Sqrt(Sq(q.E - p.E) + Sq(q.N - p.N)))).ToList();
                // A median nearest-neighbour gap of 4 m gives a limit of max(50, 40) = 50 m, so a
                // point whose nearest neighbour is 80 m away is dropped.
                double lim = Math.Max(50, 10 * nn.OrderBy(x => x).ElementAt(nn.Count / 2));
                // nn was built from the list before filtering, so index i lines up with that list.
                pts = pts.Where((_, i) => nn[i] <= lim).ToList();
                if (pts.Count < 2) return pts;
            }
            double me = pts.Average(p => p.E), mn = pts.Average(p => p.N);
            double sxx = pts.Sum(p => Sq(p.E - me)), syy = pts.Sum(p => Sq(p.N - mn)),
                   sxy = pts.Sum(p => (p.E - me) * (p.N - mn));
            // This is the principal direction of the remaining points; its extreme projections f
            // and g are the two candidate ends of the tunnel.
            double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double ue = Math.Cos(th), un = Math.Sin(th);
            var f = Polyfills.Polyfill.MinBy(pts, p => (p.E - me) * ue + (p.N - mn) * un);
            var g = Polyfills.Polyfill.MaxBy(pts, p => (p.E - me) * ue + (p.N - mn) * un);
            // The end nearer the first surviving point in input order becomes the start, so the
            // axis runs in the survey's direction.
            var start = Sq(f.E - pts[0].E) + Sq(f.N - pts[0].N) <= Sq(g.E - pts[0].E) + Sq(g.N - pts[0].N) ? f : g;
            var ordered = new List<(double E, double N)> { start };
            var rest = pts.Where(p => p != start).ToList();
            // Greedy nearest-neighbour chaining; a skipped point is picked up later, which can
            // produce long jumps that CheckAutoAxis reports.
            while (rest.Count > 0)
            {
                var last = ordered[ordered.Count - 1];
                var next = Polyfills.Polyfill.MinBy(rest, p => Sq(p.E - last.E) + Sq(p.N - last.N));
                ordered.Add(next);
                rest.Remove(next);
            }
            return ordered;
        }

        /// <summary>(S-chain, d-lệch dấu trái+, E,N chân vuông góc, tx,ty hướng trục).</summary>
        public static (double S, double D, double E, double N, double Tx, double Ty) Project(
            IReadOnlyList<(double E, double N)> axis, double e, double n)
        {
            // An axis with fewer than two vertices returns these defaults: chain 0, offset 0, foot
            // at the point itself and direction along +E.
            double best = double.MaxValue, S = 0, D = 0, fe = e, fn = n, tx = 1, ty = 0;
            double acc = 0;
            for (int i = 0; i + 1 < axis.Count; i++)
            {
                double dx = axis[i + 1].E - axis[i].E, dy = axis[i + 1].N - axis[i].N;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length segments are skipped without adding to the running chain.
                if (len < 1e-9) continue;
                // t is the fractional position of the foot along this segment, 0 at its start and
                // 1 at its end.
                double t = ((e - axis[i].E) * dx + (n - axis[i].N) * dy) / (len * len);
                // điểm đo ngoài hai đầu trục vẫn chiếu tiếp lên cạnh đầu/cuối (ngoại suy chain)
                double tc = i == 0 && axis.Count == 2 ? t : i == 0 ? Math.Min(t, 1) : i + 2 == axis.Count ? Math.Max(t, 0) : Polyfills.Polyfill.Clamp(t, 0, 1);
                // A single segment is never clamped; the first segment is open backwards and the
                // last forwards. Chain can therefore be negative or exceed the axis length: axis
                // (0,0)-(10,0) and point (-3,1) give S = -3.
                double cx = axis[i].E + tc * dx, cy = axis[i].N + tc * dy;
                double d = Sq(e - cx) + Sq(n - cy);
                // The nearest segment wins; the 1e-12 margin keeps the earlier segment on ties,
                // such as at a shared vertex.
                if (d < best - 1e-12)
                {
                    best = d;
                    S = acc + tc * len;
                    // The offset sign comes from the 2D cross product and is positive left of the
                    // segment direction; segment (0,0)-(10,0) and point (5,2) give S = 5, D = +2.
                    D = Math.Sign(dx * (n - axis[i].N) - dy * (e - axis[i].E)) * Math.Sqrt(d);
                    (fe, fn) = (cx, cy); tx = dx / len; ty = dy / len;
                }
                acc += len;
            }
            return (S, D, fe, fn, tx, ty);
        }

        /// <summary>
        /// Sums the segment lengths; the result is 0 for fewer than two vertices.
        /// </summary>
        public static double AxisLength(IReadOnlyList<(double E, double N)> axis)
        {
            double L = 0;
            for (int i = 0; i + 1 < axis.Count; i++)
                L += Math.Sqrt(Sq(axis[i + 1].E - axis[i].E) + Sq(axis[i + 1].N - axis[i].N));
            return L;
        }

        /// <summary>Dựng trạm từ các điểm đã phân loại: chiếu lên trục (tự nối từ điểm nền nếu không có trục),
        /// bỏ điểm ngoài hành lang, gộp điểm nền gần nhau, ghép nóc vào nền gần nhất, tính độ dốc, chiều cao,
        /// chiều rộng (nếu có vách), cao độ thiết kế rồi kiểm tra.</summary>
        public static ProfileResult Compute(IReadOnlyList<ProfilePoint> pts, IReadOnlyList<(double E, double N)> axis, ProfileOptions opt,
            IReadOnlyList<((double, double) A, (double, double) B)> walls = null)
        {
            var res = new ProfileResult();
            var floorsRaw = pts.Where(p => p.Role == PointRole.Floor).ToList();
            // A caller axis is used only with at least two vertices; otherwise one is chained from
            // floor points, and with fewer than two usable floors the result stays empty.
            res.Axis = axis != null && axis.Count >= 2 ? axis.ToList() : AutoAxis(floorsRaw, opt.MergeTol);
            if (res.Axis.Count < 2) return res;
            var kept = new List<(ProfilePoint P, (double S, double D, double E, double N, double Tx, double Ty) pr)>();
            foreach (var p in pts)
            {
                if (p.Role == PointRole.Skip) continue;
                kept.Add((p, Project(res.Axis, p.E, p.N)));
            }
            // Points farther than Corridor from the axis on either side are counted, then excluded
            // from every later step.
            res.OutOfCorridor = kept.Count(x => Math.Abs(x.pr.D) > opt.Corridor);
            kept = kept.Where(x => Math.Abs(x.pr.D) <= opt.Corridor).ToList();
            double Dist(ProfilePoint a, ProfilePoint b) => Math.Sqrt(Sq(a.E - b.E) + Sq(a.N - b.N));
            var stations = new List<(double S, ProfilePoint F, ProfilePoint R, double E, double N)>();
            // prevS holds the offset D of the floor now kept as the last station.
            double prevS = 0;
            foreach (var f in kept.Where(x => x.P.Role == PointRole.Floor).OrderBy(x => x.pr.S))
            {
                // Floors are visited in chain order; one within MergeTol of the last station
                // replaces it only with a smaller |D|, so with tol 0.3, floors at S 10.0 (D 0.4)
                // and 10.2 (D 0.1) keep the second.
                if (stations.Count > 0 && f.pr.S - stations[stations.Count - 1].S < opt.MergeTol)
                {
                    // near-duplicate floor points: keep the cleaner projection (smaller |d|)
                    if (Math.Abs(f.pr.D) < Math.Abs(prevS) - 1e-9) { stations[stations.Count - 1] = (f.pr.S, f.P, null, f.pr.E, f.pr.N); prevS = f.pr.D; }
                }
                else { stations.Add((f.pr.S, f.P, null, f.pr.E, f.pr.N)); prevS = f.pr.D; }
            }
            var roofs = new Dictionary<ProfilePoint, double>();
            var dropped = new List<(ProfilePoint P, ProfilePoint Paired)>();
            foreach (var r in kept.Where(x => x.P.Role == PointRole.Roof).OrderBy(x => x.pr.S))
            {
                // Each roof's own chain is remembered so its height can later be measured against
                // the floor at the roof's position.
                roofs[r.P] = r.pr.S;
                // idx stays -1 until a floor qualifies; a counterpart match ends the search at
                // once, even if a closer non-counterpart floor was found first.
                int idx = -1;
                for (int i = 0; i < stations.Count; i++)
                {
                    var sf = stations[i];
                    // Roof-only stations added earlier have no floor and cannot receive another
                    // roof.
                    if (sf.F == null) continue;
                    double dd = Dist(sf.F, r.P);
                    // counterpart nearby pair: prioritised (up to 2*tol); other floors: strict pairTol
                    if (SamePair(sf.F.Name, r.P.Name) && dd <= 2 * opt.PairTol) { idx = i; break; }
                    if (dd <= opt.PairTol) { if (idx < 0 || dd < Dist(stations[idx].F, r.P)) idx = i; }
                }
                // roof without a floor nearby becomes its own station
                if (idx < 0) { stations.Add((r.pr.S, null, r.P, r.pr.E, r.pr.N)); continue; }
                var chosen = stations[idx];
                // A station without a roof simply takes this one.
                if (chosen.R == null) stations[idx] = (chosen.S, chosen.F, r.P, chosen.E, chosen.N);
                else
                {
                    // keep the roof closest to its own floor station; drop the other and report it
                    if (Dist(chosen.F, r.P) < Dist(chosen.F, chosen.R)) { dropped.Add((chosen.R, chosen.F)); stations[idx] = (chosen.S, chosen.F, r.P, chosen.E, chosen.N); }
                    else dropped.Add((r.P, chosen.F));
                }
            }
            // Roof-only stations were appended at the end, so sorting restores chain order before
            // steps and chains are derived.
            stations.Sort((a, b) => a.S.CompareTo(b.S));
            if (stations.Count == 0) return res;
            // Chain is measured from the first station, so it starts at 0 even when the axis was
            // extrapolated backwards.
            double top = stations[0].S;
            for (int i = 0; i < stations.Count; i++)
            {
                var (S, F, R, E, N) = stations[i];
                var st = new ProfileStation { S = S, Chain = S - top };
                st.Step = i == 0 ? 0 : S - stations[i - 1].S;
                st.E = E; st.N = N;
                st.Floor = F?.H; st.Roof = R?.H;
                st.FloorName = F?.Name ?? ""; st.RoofName = R?.Name ?? "";
                // RoofChain uses the roof's own projected chain, which can differ from the station
                // chain when the roof was paired to a floor a little along the axis.
                st.RoofChain = R != null && roofs.TryGetValue(R, out double rs) ? rs - top : (double?)null;
                string baseNm = F != null ? BaseName(F.Name) : R != null ? BaseName(R.Name) : "";
                // Renumbering pads to two digits, or three from 100 stations on, so 120 stations
                // give "001" to "120"; otherwise the name is the floor's base name, or the roof's
                // for a roof-only station.
                st.Name = opt.Renumber ? (i + 1).ToString(stations.Count >= 100 ? "000" : "00", Inv) : baseNm;
                res.Stations.Add(st);
            }
            for (int i = 1; i < res.Stations.Count; i++)
            {
                var a = res.Stations[i - 1]; var b = res.Stations[i];
                if (a.Floor == null || b.Floor == null) continue;
                // Grade in ‰ exists only between consecutive stations that both have floors;
                // 100.00 to 100.05 m over 10 m gives 5 ‰, and a roof-only station leaves the next
                // grade unset.
                if (b.Step > 1e-6) b.Grade = (b.Floor.Value - a.Floor.Value) / b.Step * 1000;
            }
            // Height compares the roof with the floor interpolated at the roof's own chain,
            // falling back to the station chain.
            foreach (var s in res.Stations) if (s.Roof != null) { var f = FloorAt(res.Stations, s.RoofChain ?? s.Chain); if (f != null) s.Height = s.Roof.Value - f.Value; }

            // điểm loại khác lên mặt cắt dưới dạng nhãn theo chain
            foreach (var (P, pr) in kept.Where(x => x.P.Role == PointRole.Other).OrderBy(x => x.pr.S))
                res.Marks.Add(new ProfileMark(P.Name, pr.S - top, P.H));

            // auto reflects the caller's axis, not res.Axis, so the jump check runs only on axes
            // built here.
            bool auto = axis == null || axis.Count < 2;
            // Widths and design levels are set before Check, which reads both.
            if (walls != null && walls.Count > 0) Widths(res, walls, opt.MaxHalfWidth);
            if (opt.DesignStart is double h0)
                foreach (var st in res.Stations) st.Design = DesignAt(h0, opt.DesignGrades, st.Chain);
            Check(res);
            CheckPoints(res, kept.Select(x => x.P).ToList(), dropped);
            if (auto) CheckAutoAxis(res);
            return res;
        }

        /// <summary>Cao độ thiết kế tại chain: h0 + Σ ℓ·g/1000, đoạn trước điểm dốc đầu tiên lấy theo dốc đầu tiên.</summary>
        public static double DesignAt(double h0, IReadOnlyList<(double Start, double G)> grades, double chain)
        {
            // Breakpoints with a negative start are discarded and the rest sorted, so input order
            // does not matter.
            var gr = grades.Where(x => x.Start >= 0).OrderBy(x => x.Start).ToList();
            if (gr.Count == 0) return h0;
            // If the first breakpoint starts after chain 0, its grade is extended back to 0.
            if (gr[0].Start > 0) gr.Insert(0, (0, gr[0].G));
            double h = h0;
            for (int i = 0; i < gr.Count; i++)
            {
                double from = gr[i].Start, to = i + 1 < gr.Count ? gr[i + 1].Start : double.MaxValue;
                // Chains at or before 0 return h0 unchanged; the last grade runs on without end.
                if (chain <= from) break;
                // With h0 100, grades 0:5 and 120:-3, and chain 200: 100 + 120·5/1000 +
                // 80·(-3)/1000 = 100.36.
                h += (Math.Min(chain, to) - from) * gr[i].G / 1000;
            }
            return h;
        }

        /// <summary>"0:5; 120:-3" hoặc "5" → [(khoảng chain, dốc ‰)]</summary>
        public static List<(double Start, double G)> ParseGrades(string text, List<string> err)
        {
            var list = new List<(double, double)>();
            // Blank text yields an empty list and adds no error.
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var seg in TextSplit.SplitTrim(text, new[] { ';', '\n' }, true))
            {
                var kv = TextSplit.SplitTrim(seg, ':');
                // A comma is read as a decimal point, so "1,5" means 1.5; a lone number is a grade
                // starting at chain 0.
                if (kv.Length == 1 && double.TryParse(kv[0].Replace(',', '.'), NumberStyles.Float, Inv, out double g))
                    list.Add((0, g));
                else if (kv.Length == 2 && double.TryParse(kv[0].Replace(',', '.'), NumberStyles.Float, Inv, out double s)
                    && double.TryParse(kv[1].Replace(',', '.'), NumberStyles.Float, Inv, out double g2))
                    list.Add((s, g2));
                else err.Add($"Đoạn thiết kế \"{seg}\" phải dạng khoảng cách:độ dốc ‰ (vd 0:5; 120:-3).");
            }
            // Invalid segments were reported in err and skipped; the list keeps the valid ones in
            // input order.
            return list;
        }

        /// <summary>Chiều rộng từng trạm = khoảng từ chân trục tới vách trái + vách phải theo pháp tuyến trục.</summary>
        public static void Widths(ProfileResult res, IReadOnlyList<((double, double) A, (double, double) B)> walls, double maxHalf)
        {
            foreach (var s in res.Stations)
            {
                // Each station is re-projected to get its foot point and the local axis direction.
                var pr = Project(res.Axis, s.E, s.N);
                // The left normal is (-Ty, Tx), the same side that Project reports as positive
                // offset.
                double nx = -pr.Ty, ny = pr.Tx;
                s.WidthLeft = Hit(walls, pr.E, pr.N, nx, ny, maxHalf);
                s.WidthRight = Hit(walls, pr.E, pr.N, -nx, -ny, maxHalf);
                // Width needs a hit on both sides; a missing wall leaves it null while the
                // half-width that was found stays.
                s.Width = s.WidthLeft != null && s.WidthRight != null ? s.WidthLeft + s.WidthRight : (double?)null;
            }
        }

        static double? Hit(IReadOnlyList<((double, double) A, (double, double) B)> walls, double oe, double on,
            double de, double dn, double max)
        {
            double? best = null;
            foreach (var (a, b) in walls)
            {
                double wx = b.Item1 - a.Item1, wy = b.Item2 - a.Item2;
                // den is the cross product of the ray and wall directions; a near-zero value means
                // they are parallel, and that wall is ignored.
                double den = de * wy - dn * wx;
                if (Math.Abs(den) < 1e-12) continue;
                // t is the distance along the unit-length ray and u the position along the wall, 0
                // at A and 1 at B; origin (0,0), ray (0,1) and wall (-5,3)-(5,3) give t = 3, u =
                // 0.5.
                double t = ((a.Item1 - oe) * wy - (a.Item2 - on) * wx) / den;
                double u = ((a.Item1 - oe) * dn - (a.Item2 - on) * de) / den;
                // Hits off the segment ends, nearer than 0.05 m or beyond the allowed half-width
                // are ignored; the nearest remaining wall wins.
                if (u < -1e-9 || u > 1 + 1e-9 || t < 0.05 || t > max) continue;
                if (best == null || t < best) best = t;
            }
            return best;
        }

        public static void Check(ProfileResult res)
        {
            // The spacing limit is 20 m when the mean slope exceeds 8°, else 10 m, with a 0.5 m
            // allowance, so a 10.4 m step passes at 10 m.
            double gate = res.MeanSlopeDeg > 8 ? 20 : 10;
            string gref = res.MeanSlopeDeg > 8 ? "8.4.4" : "8.4.2";
            foreach (var s in res.Stations.Skip(1))
                if (s.Step > gate + 0.5)
                    res.Issues.Add(new ProfileIssue(s.Name, $"khoảng cách tới trạm trước {s.Step:0.0} m > {gate:0} m", gref));
            // Roofs under 0.5 m above their floor and stations without a floor are flagged.
            foreach (var s in res.Stations)
            {
                if (s.Height is double h && h < 0.5)
                    res.Issues.Add(new ProfileIssue(s.Name, $"nóc chỉ cao hơn nền {h:0.00} m — kiểm tra nền / nóc", ""));
                if (s.Floor == null)
                    res.Issues.Add(new ProfileIssue(s.Name, "trạm không có điểm nền", ""));
            }
            var st = res.Stations;
            for (int i = 1; i < st.Count; i++)
                if (st[i].Grade is double g && st[i].Design is double h2 && st[i - 1].Design is double h1 && st[i].Step >= 1e-6)
                {
                    // The design grade between neighbouring stations comes from their design
                    // levels, in the same ‰ units as Grade.
                    double gd = (h2 - h1) / st[i].Step * 1000;
                    // A station is flagged when measured and design grades differ by more than 2
                    // ‰, such as 6.5 ‰ against 4.0 ‰.
                    if (Math.Abs(g - gd) > 2.0 + 1e-9)
                        res.Issues.Add(new ProfileIssue(st[i].Name,
                            $"độ dốc {g:0.0} ‰ lệch thiết kế {gd:0.0} ‰ quá 2 ‰ (0,2 %)", "7.5.1"));
                }
            var ws = st.Where(s => s.Width != null).Select(s => s.Width.Value).OrderBy(x => x).ToList();
            // At least three widths are needed before a median is used.
            if (ws.Count >= 3)
            {
                // This is the upper median width; a station deviating by over 30 % is flagged, so
                // a 4.0 m median flags widths under 2.8 m or over 5.2 m.
                double med = ws[ws.Count / 2];
                foreach (var s in st.Where(s => s.Width is double w && Math.Abs(w - med) > 0.3 * med))
                    res.Issues.Add(new ProfileIssue(s.Name, $"rộng {s.Width:0.00} m khác hẳn trung bình {med:0.00} m (ngã ba, hốc lò?) — xem lại", ""));
            }
        }

        public static double? FloorAt(IReadOnlyList<ProfileStation> sts, double chain)
        {
            // Only stations with floors are interpolated, and they are taken in chain order as
            // Compute produces them.
            var f = sts.Where(s => s.Floor != null).ToList();
            if (f.Count == 0) return null;
            if (f.Count == 1) return f[0].Floor;
            // j stops at the last pair, so chains outside the floor range extrapolate from the
            // first or last two floors.
            int j = 1; while (j < f.Count - 1 && f[j].Chain < chain) j++;
            var a = f[j - 1]; var b = f[j];
            // Floors of 100.0 at chain 0 and 101.0 at chain 10 give 100.4 at chain 4; coincident
            // chains return the first floor.
            double w = b.Chain - a.Chain < 1e-9 ? 0 : (chain - a.Chain) / (b.Chain - a.Chain);
            return a.Floor.Value + w * (b.Floor.Value - a.Floor.Value);
        }

        /// <summary>Kiểm tra chéo điểm: nền lệch hẳn so với hai trạm bên cạnh, nóc bị bỏ,
        /// tên điểm trùng mà toạ độ khác, nóc đo lệch dọc trục so với nền.</summary>
        public static void CheckPoints(ProfileResult res, List<ProfilePoint> used, List<(ProfilePoint P, ProfilePoint Paired)> dropped)
        {
            var st = res.Stations;
            // Issues for a point go under the station that uses it as floor, or else under the
            // point name.
            string StationOf(ProfilePoint p) => st.FirstOrDefault(s => s.FloorName == p.Name)?.Name ?? p.Name;
            // nền lệch so với đường nối hai trạm bên cạnh
            var local = new double[st.Count];
            for (int i = 1; i + 1 < st.Count; i++)
                if (st[i].Floor is double f && st[i - 1].Floor is double fa && st[i + 1].Floor is double fb
                    && st[i + 1].Chain - st[i - 1].Chain >= 1e-6)
                    local[i] = f - (fa + (fb - fa) * (st[i].Chain - st[i - 1].Chain) / (st[i + 1].Chain - st[i - 1].Chain));
            for (int i = 1; i + 1 < st.Count; i++)
                if (Math.Abs(local[i]) > 0.5 && Math.Abs(local[i]) >= Math.Abs(local[i - 1]) && Math.Abs(local[i]) >= Math.Abs(local[i + 1]))
                    res.Issues.Add(new ProfileIssue(st[i].Name, $"nền {st[i].FloorName} lệch {local[i]:+0.00;-0.00} m so với đường nối 2 trạm bên cạnh — đo nhầm điểm / sai cao gương?", ""));
            // nóc bị bỏ vì nền đã có nóc gần hơn
            foreach (var (P, Paired) in dropped)
                res.Issues.Add(new ProfileIssue(StationOf(Paired), $"điểm nóc {P.Name} (H {P.H:0.00}) bị bỏ: nền {Paired.Name} đã có nóc gần hơn — đo nhầm vị trí hoặc đo lặp?", ""));
            // tên điểm trùng nhưng toạ độ khác nhau
            foreach (var g in used.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                // Names are compared trimmed and case-insensitively, and only points that survived
                // the corridor filter are checked.
                var f = g.ToList();
                // Spread is the largest 3D distance between any two points sharing the name;
                // anything over 5 cm is reported.
                double spread = f.Max(p => f.Select(q => Math.Sqrt(Sq(p.E - q.E) + Sq(p.N - q.N) + Sq(p.H - q.H))).Max());
                if (spread > 0.05) res.Issues.Add(new ProfileIssue(g.Key, $"tên điểm {g.Key} trùng {f.Count} lần, toạ độ khác nhau tới {spread:0.00} m — kiểm tra sổ đo", ""));
            }
            // nóc đo lệch dọc trục quá 2 m so với nền của trạm
            foreach (var s in st.Where(s => s.RoofChain is double rc && Math.Abs(rc - s.Chain) > 2))
                res.Issues.Add(new ProfileIssue(s.Name, $"nóc {s.RoofName} đo lệch {s.RoofChain.Value - s.Chain:+0.0;-0.0} m dọc trục so với nền {s.FloorName} (đã vẽ nóc đúng vị trí đo)", ""));
        }

        public static void CheckAutoAxis(ProfileResult res)
        {
            var gaps = new List<double>();
            for (int i = 1; i < res.Axis.Count; i++)
                gaps.Add(Math.Sqrt(Sq(res.Axis[i].E - res.Axis[i - 1].E) + Sq(res.Axis[i].N - res.Axis[i - 1].N)));
            // With fewer than three axis steps no median is meaningful, so nothing is checked.
            if (gaps.Count < 3) return;
            double med = gaps.OrderBy(x => x).ElementAt(gaps.Count / 2);
            // A median step of 5 m gives a limit of max(30, 20) = 30 m.
            double lim = Math.Max(30, 4 * med);
            int n = gaps.Count(x => x > lim);
            // The warning is inserted at the front so it is listed first.
            if (n > 0) res.Issues.Insert(0, new ProfileIssue("—", $"trục tự nối điểm nền có {n} bước nhảy > {lim:0} m (nhánh lò / điểm lẻ?) — nên chọn polyline trục hoặc gióng thẳng", ""));
        }

        public static string GradeText(double grade, bool signed, bool degrees)
        {
            if (degrees)
            {
                // Degrees come from the ‰ grade, so 50 ‰ gives 2.9°; only a minus sign is ever
                // added.
                var d = Math.Atan(Math.Abs(grade) / 1000) * 180 / Math.PI;
                var s = d.ToString("0.0", Inv) + "°";
                return signed && grade < 0 ? "-" + s : s;
            }
            // ‰ text rounds half away from zero, and a sign appears only beyond ±0.5, so 2.5 gives
            // "+3" and -0.4 gives "0".
            var v = Math.Round(Math.Abs(grade), MidpointRounding.AwayFromZero);
            var t = v.ToString("0", Inv);
            return signed && grade < -0.5 ? "-" + t : (signed && grade > 0.5) ? "+" + t : t;
        }

        static double Sq(double x) => x * x;
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in parsing and labels, whatever the
        /// machine settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
