/*
 * Adjusts a levelling network by indirect least squares and also computes trigonometric height
 * differences. Run puts point names into trimmed upper-case keys and spreads approximate heights
 * outward from the fixed points across the observations. It then builds weighted normal equations
 * in millimetres, solves them through a Cholesky factor, and derives residuals, the unit-weight
 * error, point precisions and an outlier statistic for each observation. Route misclosures are
 * checked on the user's routes, or, if there are none, on routes that AutoRoutes derives from the
 * observation graph. All problems are collected as warnings on the returned HeightResult.
 */
using System.Collections.Generic;
using System.Linq;
using Polyfills;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Bình sai lưới độ cao theo phương pháp gián tiếp: khởi trị lan từ các điểm gốc độ cao, trọng số 1/L,
/// đánh giá độ chính xác, kiểm định sai số thô từng chênh cao và kiểm tra sai số khép tuyến theo hạn sai.
/// Chênh cao tuyến treo vẫn tính được nhưng không có kiểm tra — báo.
/// </summary>
public static class LevelAdjust
{
    /// <summary>Bán kính Trái Đất dùng cho hiệu chỉnh độ cong.</summary>
    public const double EarthRadius = 6_371_000.0;

    /// <summary>Chênh cao lượng giác: Δ = D·cos z + i − v + (1 − k)·(D·sin z)² / (2·R), k là hệ số chiết quang.</summary>
    public static double TrigDh(double slope, double zenithDeg, double instrument, double target, double k = 0.13)
    {
        // sh is the horizontal distance D·sin z. For example, D = 100 m at z = 90° makes the
        // cosine term vanish, so Δ = i − v + 0.87·100²/(2·6 371 000) ≈ i − v + 0.00068 m.
        double z = Angle.ToRad(zenithDeg);
        double sh = slope * System.Math.Sin(z);
        return slope * System.Math.Cos(z) + instrument - target + (1 - k) * sh * sh / (2.0 * EarthRadius);
    }

    /// <summary>Bình sai độ cao cho <see cref="AdjProject"/>; <paramref name="grade"/> cho hạn sai khép tuyến.</summary>
    public static HeightResult Run(AdjProject proj, ToleranceGrade grade = null)
    {
        var names = new Dictionary<string, string>();
        // Trimming and upper-casing make "a1 " and "A1" the same point, and the first spelling
        // seen is kept in names for display.
        string Key(string n) { string k = n.Trim().ToUpperInvariant(); names.TryAdd(k, n.Trim()); return k; }
        (string, string, double, double, string) ToObs(HeightObs h) => (Key(h.From), Key(h.To), h.Dh, h.Length,
            h.From.Trim() + " → " + h.To.Trim());
        var fixedH = new Dictionary<string, double>();
        // Only named points with H become fixed, and if a name repeats, the later height
        // overwrites the earlier one.
        foreach (var p in proj.Points.Where(p => p.H.HasValue && p.Name.Trim().Length > 0))
            fixedH[Key(p.Name)] = p.H.Value;
        // Observations marked Off are dropped; each tuple holds the from key, the to key, dh in
        // metres, the length and a display label.
        var obs = proj.Heights.Where(h => !h.Off).Select(ToObs).ToList();
        if (obs.Count == 0) throw new System.ArgumentException("Chưa có chênh cao đo.");
        foreach (var o in obs.Where(o => o.Item1.Length == 0 || o.Item2.Length == 0 || o.Item1 == o.Item2))
            throw new System.ArgumentException($"Chênh cao \"{o.Item5}\" thiếu tên điểm hoặc hai đầu trùng nhau.");
        if (fixedH.Count == 0) throw new System.ArgumentException("Chưa có điểm gốc độ cao (điểm có H).");

        // Điểm khống chế và các điểm mới — thứ tự tên (tự nhiên) cho ổn định
        var all = obs.SelectMany(o => new[] { o.Item1, o.Item2 }).Distinct().ToList();
        // Fixed points that no observation touches are removed, so they appear neither in the
        // results nor in the routes.
        foreach (var f in fixedH.Keys.Where(f => !all.Contains(f)).ToList()) fixedH.Remove(f);
        if (fixedH.Count == 0) throw new System.ArgumentException("Không điểm gốc độ cao nào nối với các chênh cao đo.");
        // Unknowns are ordered naturally by display name, and col maps each key to its column in
        // the normal equations.
        var newPts = all.Where(n => !fixedH.ContainsKey(n)).OrderBy(n => names[n], NaturalComparer.Instance).ToList();
        var col = newPts.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);

        // Khởi trị: lan độ cao từ điểm gốc qua các chênh cao đo, lặp đến khi không thêm được điểm.
        var h0 = new Dictionary<string, double>(fixedH);
        // Each pass fills in a point whose other end is known, using To = From + dh or From = To −
        // dh, and the loop stops once a pass adds nothing. For example, fixed A = 10.000 and A→B =
        // 1.250 give B₀ = 11.250. The first observation that reaches a point sets its value.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var o in obs)
            {
                if (h0.TryGetValue(o.Item1, out double ha) && !h0.ContainsKey(o.Item2)) { h0[o.Item2] = ha + o.Item3; grew = true; }
                else if (h0.TryGetValue(o.Item2, out double hb) && !h0.ContainsKey(o.Item1)) { h0[o.Item1] = hb - o.Item3; grew = true; }
            }
        }
        // A new point left without a value lies in a part of the network that has no fixed point.
        var orphan = newPts.FirstOrDefault(n => !h0.ContainsKey(n));
        if (orphan != null) throw new System.ArgumentException($"Điểm {names[orphan]} không nối được tới điểm gốc độ cao nào.");

        var res = new HeightResult { Unknowns = newPts.Count, ObservationCount = obs.Count, Weight = proj.HeightWeight };
        int NU = newPts.Count;
        var N = new SymMatrix(NU);
        var t = new double[NU];
        var eqs = new List<(List<(int, double)>, double, double)>();
        foreach (var o in obs)
        {
            var eq = new List<(int, double)>();
            // Each row is v = dH_to − dH_from − l; a fixed end has no column and so adds no term.
            if (col.TryGetValue(o.Item2, out int j)) eq.Add((j, 1));  // + dHj
            if (col.TryGetValue(o.Item1, out int i)) eq.Add((i, -1)); // − dHi
            // l is the observed dh minus the approximate difference, in mm, so it is zero for the
            // observations that seeded h0.
            double l = (o.Item3 - (h0[o.Item2] - h0[o.Item1])) * 1000.0;  // mm
            // Weight is 1/L, so L = 2 gives 0.5; a zero or negative length falls back to weight 1.
            double w = o.Item4 > 0 ? 1.0 / o.Item4 : 1.0;
            eqs.Add((eq, l, w));
            // N accumulates w·aᵀa and t accumulates w·a·l, which form the normal equations N·x =
            // t.
            N.AddOuter(eq, w);
            foreach (var (idx, a) in eq) t[idx] += w * a * l;
        }
        var x = new double[NU];                       // mm
        var Q = new double[NU, NU];
        if (NU > 0)
        {
            var R = N.Cholesky(out int bad);
            // When the factorisation fails, bad is used as the column index of the point that
            // cannot be determined.
            if (R == null) throw new System.ArgumentException($"Không xác định được độ cao điểm {names[newPts[bad]]}.");
            x = SymMatrix.Solve(R, t);
            // x holds the corrections in mm, and Q, the inverse of N, is the cofactor matrix used
            // for the precisions.
            Q = SymMatrix.Inverse(R);
        }
        int r = res.Redundancy;
        var vs = eqs.Select(e_ => e_.Item1.Sum(tt => tt.Item2 * x[tt.Item1]) - e_.Item2).ToList(); // mm
        double pvv = eqs.Select((row, i) => row.Item3 * vs[i] * vs[i]).Sum();
        // μ = √(Σpvv / r) is the unit-weight error in mm; with no redundancy it stays unset and a
        // warning explains why.
        if (r > 0) res.Mu = System.Math.Sqrt(pvv / r);
        else res.Warnings.Add("Không có trị đo thừa (tuyến treo) — độ cao tính được nhưng không có kiểm tra.");
        double mu = r > 0 ? res.Mu : double.NaN;
        // Fixed points are listed first, with zero precision.
        foreach (var (n, hk) in fixedH.OrderBy(kv => names[kv.Key], NaturalComparer.Instance))
            res.Points.Add(new HeightPointResult(names[n], hk, true, 0));
        // The adjusted height is h₀ plus x/1000 m, and its precision is μ·√Q_kk in mm, which is
        // NaN when r = 0.
        for (int k = 0; k < NU; k++)
            res.Points.Add(new HeightPointResult(names[newPts[k]], h0[newPts[k]] + x[k] / 1000.0, false,
                r > 0 ? mu * System.Math.Sqrt(Q[k, k]) : double.NaN));
        // Kiểm định sai số thô từng chênh cao: w = v / (μ·√q_vv), q_vv = 1/p − a·Q·aᵀ
        for (int c = 0; c < obs.Count; c++)
        {
            var (eq, _, _) = eqs[c];
            double sD = 0;
            // sD is a·Q·aᵀ, summed only over the nonzero coefficients of the row.
            foreach (var (a, aa) in eq) foreach (var (b, bb) in eq) sD += aa * Q[a, b] * bb;
            double cc = 1.0 / eqs[c].Item3 - sD;             // hệ số cofactor của v
            // ψ = q_vv·p is the redundancy number of this observation. When it is at most 1e-4,
            // the observation is treated as uncontrolled: w is set to 0 and it is never flagged.
            double psi = cc * eqs[c].Item3;                  // số dư riêng
            bool ok = r > 0 && psi > 1e-4;
            double w = ok && mu > 0 ? vs[c] / (mu * System.Math.Sqrt(cc)) : 0;
            // The adjusted dh is the observed dh plus v/1000, and an observation is flagged when
            // |w| exceeds 3.29.
            res.Obs.Add(new AdjObsResult(ObsKind.Height, obs[c].Item5, obs[c].Item3, obs[c].Item3 + vs[c] / 1000.0,
                vs[c], w, ok && System.Math.Abs(w) > 3.29, ok, System.Math.Max(psi, 0), double.NaN, double.NaN, double.NaN, ""));
        }
        // Sai số khép tuyến: tuyến nhập sẵn, nếu không có thì tự suy từ đồ thị chênh cao
        var mapSegs = obs.Select(o => (a: o.Item1, b: o.Item2, dpp: o.Item3, sec: o.Item4)).ToList();
        // User routes with at least two points are taken in key form, and only when none exist are
        // routes derived automatically.
        var routes = proj.Routes.Where(rt => rt.Count >= 2).Select(rt => rt.Select(Key).ToList()).ToList();
        if (routes.Count == 0) routes = LevelAdjust.AutoRoutes(mapSegs, fixedH.Keys.ToHashSet());
        foreach (var rt in routes)
        {
            double fhSum = 0, L = 0; int sta = 0;
            bool closed = true;
            // Each leg averages every observation between the two points, reversing the sign of
            // those measured the other way. For example, A→B 1.250 and B→A −1.246 give 1.248. The
            // lengths are averaged the same way.
            for (int i = 0; i + 1 < rt.Count && closed; i++)   // cộng chênh cao (trung bình các lần đo) từng đoạn
            {
                var fwd = mapSegs.Where(s => s.a == rt[i] && s.b == rt[i + 1]).Select(s => (s.dpp, s.sec))
                    .Concat(mapSegs.Where(s => s.b == rt[i] && s.a == rt[i + 1]).Select(s => (dpp: -s.dpp, s.sec))).ToList();
                // A leg with no observation stops the walk, and the route is reported and skipped.
                if (fwd.Count == 0) { closed = false; break; }
                fhSum += fwd.Average(s => s.dpp);
                L += fwd.Average(s => s.sec);
                sta++;
            }
            if (!closed) { res.Warnings.Add($"Tuyến {string.Join(", ", rt.Select(n => names.GetValueOrDefault(n, n)))}: thiếu chênh cao giữa hai điểm liên tiếp."); continue; }
            string a0 = rt[0], b0 = rt[^1];
            // A closed loop must sum to zero and a route between two fixed points to hb − ha. Any
            // other route is skipped without a warning.
            double? dhEnds = a0 == b0 ? 0.0
                : fixedH.TryGetValue(a0, out double ha0) && fixedH.TryGetValue(b0, out double hb0) ? hb0 - ha0 : (double?)null;
            if (!dhEnds.HasValue)
                continue; // điểm đầu/cuối không phải gốc độ cao → tuyến treo, không khép
            // For example, fhSum = 2.503 m against ends that differ by 2.500 m gives f_h = 3.0 mm.
            double etot = (fhSum - dhEnds.Value) * 1000.0;     // mm
            double ac = proj.HeightWeight == HeightWeight.Distance ? L : double.NaN;
            // Under Stations weighting, the summed lengths are rounded and used as the station
            // count; otherwise the number of legs is used.
            int fs = proj.HeightWeight == HeightWeight.Stations ? (int)System.Math.Round(L) : sta;
            // Without a grade the limit is null.
            double? limit = grade?.FhLimitMm(double.IsNaN(ac) ? 0 : ac, fs, proj.HeightWeight, sta);
            res.Routes.Add(new RouteClosure(string.Join(" – ", rt.Select(n => names.GetValueOrDefault(n, n))),
                etot, ac, fs, limit));
        }
        // Routes whose Pass is null are not warned about.
        foreach (var c in res.Routes.Where(c => c.Pass == false))
            res.Warnings.Add($"Tuyến {c.Route}: f_h = {c.Fh:0.0} mm vượt hạn sai {c.Limit:0.0} mm.");
        int susp = res.Obs.Count(o => o.Suspect);
        if (susp > 0) res.Warnings.Add($"Có {susp} chênh cao nghi sai số thô: {string.Join("; ", res.Obs.Where(o => o.Suspect).Select(o => o.Label))}.");
        return res;
    }

    // ================= Tuyến tự suy từ đồ thị mạng =================
    /// <summary>
    /// Tách đồ thị chênh cao thành các chuỗi giữa các nút (điểm gốc hoặc điểm có bậc khác 2); giữ chuỗi nối hai điểm gốc
    /// hoặc khép vòng. Nếu không có chuỗi nào, nối các điểm gốc về điểm gốc đầu tiên theo đường ngắn nhất.
    /// </summary>
    private static List<List<string>> AutoRoutes(List<(string, string, double, double)> segs, HashSet<string> fixedSet)
    {
        // The key is the same for A–B and B–A, so each edge is identified regardless of direction.
        string ek(string v, string w) => string.CompareOrdinal(v, w) < 0 ? v + "\n" + w : w + "\n" + v;
        var adj = new Dictionary<string, List<string>>();
        foreach (var s in segs)
        {
            // Neighbours are stored once each, so repeated observations between two points do not
            // raise the degree.
            if (!adj.TryGetValue(s.Item1, out var l)) adj[s.Item1] = l = new List<string>();
            if (!adj.TryGetValue(s.Item2, out var m)) adj[s.Item2] = m = new List<string>();
            if (!l.Contains(s.Item2)) l.Add(s.Item2);
            if (!m.Contains(s.Item1)) m.Add(s.Item1);
        }
        // Chains start and end at fixed points and at points whose degree is not 2.
        bool nail(string n) => fixedSet.Contains(n) || adj[n].Count != 2;
        var chains = new List<List<string>>();
        var used = new HashSet<string>();
        // Every unused edge leaving a node is walked through degree-2 points until the next node.
        // Marking edges in used stops the same chain from being walked again from its other end. A
        // loop whose points are all unfixed and of degree 2 has no node, so it is never walked.
        foreach (var start in adj.Keys.Where(nail))
            foreach (var first in adj[start])
            {
                if (used.Contains(ek(start, first))) continue;
                var path = new List<string> { start };
                var prev = start; var cur = first;
                used.Add(ek(start, first));
                while (true)
                {
                    path.Add(cur);
                    if (nail(cur)) break;
                    // At a degree-2 point, the walk continues to the neighbour it did not come
                    // from.
                    var next = adj[cur].First(x => x != prev);
                    used.Add(ek(cur, next));
                    prev = cur; cur = next;
                }
                // Only chains joining two fixed points, or returning to their start, can be
                // checked, so only those are kept.
                if ((fixedSet.Contains(path[0]) && fixedSet.Contains(path[^1])) || path[0] == path[^1])
                    chains.Add(path);
            }
        // The fallback runs only when no chain was kept and there are at least two fixed points to
        // join.
        if (chains.Count > 0 || fixedSet.Count < 2) return chains;
        // Không tách được chuỗi: cây đường ngắn nhất (Dijkstra, trọng số chiều dài đoạn) từ điểm gốc đầu tiên,
        // mỗi tuyến đi từ gốc đầu tiên tới một điểm gốc khác.
        var segLen = new Dictionary<string, double>();
        foreach (var s in segs)
        {
            string k = ek(s.Item1, s.Item2);
            double len = s.Item4 > 0 ? s.Item4 : 1.0;
            // A repeated edge keeps its shortest length, and a zero or negative length counts as
            // 1.
            segLen[k] = segLen.TryGetValue(k, out double old) ? System.Math.Min(old, len) : len;
        }
        var fix = fixedSet.Where(adj.ContainsKey).OrderBy(x => x, System.StringComparer.Ordinal).ToList();
        // The root is the first fixed point in ordinal order.
        string root = fix[0];
        var dist = new Dictionary<string, double> { [root] = 0 };
        var prevNode = new Dictionary<string, string>();
        var remain = new HashSet<string>(adj.Keys);
        while (remain.Count > 0)
        {
            // Dijkstra picks the nearest reached point by a linear scan, and u is null once the
            // remaining points are unreachable.
            var u = remain.Where(dist.ContainsKey).MinBy(x => dist[x]);
            if (u == null) break;
            remain.Remove(u);
            foreach (var w in adj[u].Where(remain.Contains))
            {
                double d = dist[u] + segLen[ek(u, w)];
                if (!dist.TryGetValue(w, out double old) || d < old) { dist[w] = d; prevNode[w] = u; }
            }
        }
        // Each other reachable fixed point is traced back to the root and then reversed, so every
        // route runs from the root to that point.
        foreach (var g in fix.Skip(1).Where(prevNode.ContainsKey))
        {
            var path = new List<string> { g };
            while (path[^1] != root) path.Add(prevNode[path[^1]]);
            path.Reverse();
            chains.Add(path);
        }
        return chains;
    }
}
