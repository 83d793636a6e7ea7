/*
 * Sorts lines into bench crests and toes from their layer names, then pairs each crest with a toe.
 * Pair fills a crest-by-toe table of mean station distances and derives a distance limit from it.
 * It marks pairs that are close enough and lie on one side of the crest, then solves a one-to-one
 * assignment with Hungarian over a cost table padded with one fallback column per crest. Crests
 * the assignment leaves out take their nearest valid toe, even one already taken, and the result
 * lists pairs, leftovers and the limit used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Features.Layers.Logic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Ghép mép · chân hàng loạt (FR-3.9.9 — thuần, không Acad).</summary>
public static class TaluyBatch
{
    /// <summary>
    /// The optional underscore lets both the joined and the underscored spelling match after Norm
    /// has turned spaces into underscores.
    /// </summary>
    private static readonly Regex CrestToken = new("MEP_?TANG", RegexOptions.CultureInvariant);
    private static readonly Regex ToeToken = new("CHAN_?TANG", RegexOptions.CultureInvariant);

    private static string Norm(string layer)
        => LayerStandard.Normalize(layer ?? "").Replace(' ', '_');

    public static TaluyRole RoleOf(string layer)
    {
        string key = Norm(layer);
        // A layer holding both tokens or neither gets Unknown; only exactly one token decides the
        // role.
        bool c = CrestToken.IsMatch(key), t = ToeToken.IsMatch(key);
        return c == t ? TaluyRole.Unknown : (c ? TaluyRole.Crest : TaluyRole.Toe);
    }

    /// <summary>Khoá cột tầng: lớp chuẩn hoá, token → *.</summary>
    public static string LayerKey(string layer)
        => ToeToken.Replace(CrestToken.Replace(Norm(layer), "*"), "*");

    /// <summary>Khoảng cách trung bình từ các trạm trên mép tới đường chân.</summary>
    public static double AverageDistance(TaluyBatchLine crest, TaluyBatchLine toe)
    {
        var path = Path(toe);
        var stations = BenchEdge.Stations(crest.Xy, crest.Closed,
            StationCount(crest));
        // With no crest stations or a toe under two points the distance is double.MaxValue, which
        // Pair's nearest-distance step never counts as a best.
        if (stations.Count == 0 || path.Count < 2) return double.MaxValue;
        return stations.Average(s => Dist(s.Item1, Taluy.Closest(path, s.Item1)));
    }

    /// <summary>Tỷ lệ lớn nhất các trạm trên chân (trong ngưỡng
    /// <paramref name="within"/> tới mép) nằm về cùng một phía của mép —
    /// trạm nằm trên chính đường mép không tính.</summary>
    public static double OneSideFraction(
        TaluyBatchLine crest, TaluyBatchLine toe, double within)
    {
        // Distances here run from toe stations to the crest's path, so `within` ignores toe
        // stations far from the crest.
        var toePath = Path(crest);
        int pos = 0, neg = 0;
        foreach (var s in BenchEdge.Stations(toe.Xy, toe.Closed,
            StationCount(toe)))
        {
            if (Dist(s.Item1, Taluy.Closest(toePath, s.Item1)) > within) continue;
            int side = BenchEdge.SideOf(crest.Xy, crest.Closed, s.Item1);
            // Stations with side 0 count for neither side, so they do not dilute the fraction.
            if (side > 0) pos++; else if (side < 0) neg++;
        }
        int total = pos + neg;
        // With no counted stations the fraction is 1.0, which passes Pair's 0.8 test; 9 stations
        // on one side and 1 on the other give 0.9.
        return total == 0 ? 1.0 : (double)Math.Max(pos, neg) / total;
    }

    /// <summary>Ghép mép–chân tối ưu một-một (bài toán gán Hungarian).
    ///
    /// Gán tối ưu chọn cặp toàn cục thay vì ghép tham lam gần nhất; mép mà
    /// gán tối ưu bỏ rơi giữ chân hợp lệ gần nhất (có thể dùng chung). Cặp
    /// hợp lệ khi khoảng cách trung bình trong ngưỡng và ≥ 80 % trạm của chân
    /// nằm về một phía của mép. Cặp khác khoá lớp chịu giá phạt lớn.</summary>
    public static TaluyBatchResult Pair(
        IReadOnlyList<TaluyBatchLine> lines, double maxDistance = 0, double maxFactor = 3)
    {
        var crests = lines.Where(l => RoleOf(l.Layer) == TaluyRole.Crest && l.Xy.Count >= 2).ToList();
        var toes = lines.Where(l => RoleOf(l.Layer) == TaluyRole.Toe && l.Xy.Count >= 2).ToList();
        // Lines with fewer than two points or no clear role never enter the matching and are
        // returned only in this list.
        var notified = lines.Where(l => RoleOf(l.Layer) == TaluyRole.Unknown || l.Xy.Count < 2)
                            .Select(l => l.Id).ToList();
        int nc = crests.Count, nt = toes.Count;

        var avg = new double?[nc, nt];
        for (int i = 0; i < nc; i++)
            for (int j = 0; j < nt; j++)
            {
                // Đường chân phải nằm thấp hơn mép; cặp có cao độ ngược bị bỏ qua.
                if (crests[i].Z is { } cz && toes[j].Z is { } tz && !(tz < cz - 0.01))
                    continue;
                // When either Z is missing the height test is skipped and the pair is measured
                // anyway; a null avg cell is never valid.
                avg[i, j] = AverageDistance(crests[i], toes[j]);
            }
        // Ngưỡng: maxFactor × trung vị khoảng cách gần nhất của mỗi mép —
        // tự thích nghi với quy mô dự án.
        var nearest = new List<double>();
        for (int i = 0; i < nc; i++)
        {
            double best = double.MaxValue;
            for (int j = 0; j < nt; j++)
                if (avg[i, j] is { } v && v < best) best = v;
            if (best < double.MaxValue) nearest.Add(best);
        }
        nearest.Sort();
        // Takes the lower median: nearest distances 2, 4, 6, 8 give index 1, so 4, and with
        // maxFactor 3 the limit is 12. With no measurable pair the median and the automatic limit
        // are both 0.
        double median = nearest.Count == 0 ? 0 : nearest[(nearest.Count - 1) / 2];
        // A positive maxDistance replaces the automatic limit entirely.
        double maxd = maxDistance > 0 ? maxDistance : median * maxFactor;

        var valid = new bool[nc, nt];
        // The 1e-9 slack keeps a pair whose mean equals the limit valid despite rounding.
        for (int i = 0; i < nc; i++)
            for (int j = 0; j < nt; j++)
                valid[i, j] = avg[i, j] is { } a && a <= maxd + 1e-9
                    && OneSideFraction(crests[i], toes[j], maxd) >= 0.8;

        // Costs are tiered: a valid pair costs its mean distance, plus 1e6 when layer keys differ;
        // the crest's own fallback column costs 1e9; invalid cells and other crests' fallback
        // columns cost 1e12. The solver thus prefers a same-key valid pair, then a different-key
        // one, then leaving the crest out. The extra nc columns keep columns at least as many as
        // rows.
        int cols = nt + nc;
        var cost = new double[nc, cols];
        for (int i = 0; i < nc; i++)
        {
            for (int j = 0; j < nt; j++)
                cost[i, j] = valid[i, j] ? avg[i, j]!.Value
                    + (SameKey(crests[i], toes[j]) ? 0 : 1e6) : 1e12;
            for (int k = 0; k < nc; k++)
                cost[i, nt + k] = k == i ? 1e9 : 1e12;
        }

        var rowOf = nc == 0 ? Array.Empty<int>() : Hungarian(cost, nc, cols);
        // owner holds the crest the optimal assignment gave each toe, or -1; MakePair reads it so
        // a toe held by another crest is not offered as an alternative.
        var owner = new int[nt];
        for (int j = 0; j < nt; j++) owner[j] = -1;
        for (int i = 0; i < nc; i++)
            if (rowOf[i] >= 0 && rowOf[i] < nt && valid[i, rowOf[i]])
                owner[rowOf[i]] = i;

        var pairs = new List<TaluyPair>();
        var used = new HashSet<int>();
        var unmatchedC = new List<int>();
        for (int i = 0; i < nc; i++)
        {
            int j = rowOf[i];
            // A crest placed in a fallback column or an invalid cell is treated as unmatched here.
            if (j >= 0 && j < nt && valid[i, j])
            {
                used.Add(j);
                pairs.Add(MakePair(i, j, false));
            }
            else unmatchedC.Add(i);
        }
        // Mép mà gán tối ưu bỏ rơi: ghép chân hợp lệ gần nhất (có thể dùng chung).
        var unmatchedCrest = new List<string>();
        foreach (var i in unmatchedC)
        {
            int best = -1;
            // The fallback prefers a toe with the same layer key and only then the smaller mean
            // distance, as PairLess orders them.
            for (int j = 0; j < nt; j++)
                if (valid[i, j] && (best < 0 || PairLess(i, j, best))) best = j;
            // shared is true when the toe already belongs to an earlier pair.
            if (best >= 0) pairs.Add(MakePair(i, best, used.Contains(best)));
            else unmatchedCrest.Add(crests[i].Id);
            if (best >= 0) used.Add(best);
        }

        var order = crests.Select((c, k) => (c.Id, k)).ToDictionary(x => x.Id, x => x.k);
        // Pairs follow the crests' input order; crest Ids must be distinct, since ToDictionary
        // throws on a repeated key.
        pairs.Sort((a, b) => order[a.CrestId].CompareTo(order[b.CrestId]));

        var unpairedToe = toes.Where((t, j) => !used.Contains(j)).Select(t => t.Id).ToList();
        return new TaluyBatchResult(pairs, unmatchedCrest, unpairedToe, notified, maxd, median);

        bool PairLess(int i, int j, int than)
        {
            bool aSame = SameKey(crests[i], toes[j]), bSame = SameKey(crests[i], toes[than]);
            if (aSame != bSame) return aSame;
            return avg[i, j]!.Value < avg[i, than]!.Value;
        }

        TaluyPair MakePair(int i, int j, bool shared)
        {
            double dist = avg[i, j]!.Value;
            bool same = SameKey(crests[i], toes[j]);
            string? alt = null;
            for (int j2 = 0; j2 < nt; j2++)
            {
                if (j2 == j || !valid[i, j2] || SameKey(crests[i], toes[j2]) != same) continue;
                if (owner[j2] >= 0 && owner[j2] != i) continue;
                // A toe within 10 % of the chosen distance marks the pair ambiguous: chosen 10 and
                // another at 10.8 differ by 0.8, within 1.0. Math.Max keeps a tiny band at zero
                // distance.
                if (Math.Abs(avg[i, j2]!.Value - dist) <= 0.1 * Math.Max(dist, 1e-9))
                { alt = toes[j2].Id; break; }
            }
            return new TaluyPair(crests[i].Id, toes[j].Id, dist, same, shared, alt != null, alt);
        }
    }

    private static bool SameKey(TaluyBatchLine a, TaluyBatchLine b)
        => LayerKey(a.Layer) == LayerKey(b.Layer);

    /// <summary>
    /// Length 100 gives 20 stations; 20 gives the minimum 8; 1000 is capped at 64.
    /// </summary>
    private static int StationCount(TaluyBatchLine l)
        => Math.Max(8, Math.Min(64, (int)(BenchEdge.Length(l.Xy, l.Closed) / 5.0)));

    private static List<(double X, double Y)> Path(TaluyBatchLine l)
    {
        var p = l.Xy.ToList();
        // Closed lines get their first point appended so the closing segment is part of the path.
        if (l.Closed && p.Count > 2) p.Add(p[0]);
        return p;
    }

    private static double Dist((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>Gán tối ưu (Kuhn–Munkres, độ phức tạp O(n³)).
    /// Trả mảng hàng→cột; -1 là không gán. Không phụ thuộc thư viện ngoài.</summary>
    internal static int[] Hungarian(double[,] a, int n, int m)
    {
        // u and v are row and column potentials, p[j] is the 1-based row in column j, and column 0
        // is a virtual start; way stores where each column was reached from so the augmenting path
        // can be replayed. Every row gets a column only when n ≤ m, which Pair's fallback columns
        // ensure.
        double[] u = new double[n + 1], v = new double[m + 1];
        var p = new int[m + 1]; var way = new int[m + 1];
        for (int i = 1; i <= n; i++)
        {
            p[0] = i; int j0 = 0;
            var minv = new double[m + 1]; var used = new bool[m + 1];
            for (int j = 0; j <= m; j++) minv[j] = double.PositiveInfinity;
            do
            {
                used[j0] = true; int i0 = p[j0], j1 = 0; double delta = double.PositiveInfinity;
                for (int j = 1; j <= m; j++) if (!used[j])
                {
                    // cur is the reduced cost of the edge; minv keeps the smallest one seen for
                    // each unvisited column.
                    double cur = a[i0 - 1, j - 1] - u[i0] - v[j];
                    if (cur < minv[j]) { minv[j] = cur; way[j] = j0; }
                    if (minv[j] < delta) { delta = minv[j]; j1 = j; }
                }
                // Shifting potentials by delta keeps visited edges tight and makes column j1
                // tight.
                for (int j = 0; j <= m; j++)
                    if (used[j]) { u[p[j]] += delta; v[j] -= delta; }
                    else minv[j] -= delta;
                j0 = j1;
            } while (p[j0] != 0);
            // Walks the stored path back to column 0, moving each row one column along it.
            do { int j1 = way[j0]; p[j0] = p[j1]; j0 = j1; } while (j0 != 0);
        }
        var rowOf = new int[n];
        for (int i = 0; i < n; i++) rowOf[i] = -1;
        // Converts to 0-based indices; rows with no column stay -1.
        for (int j = 1; j <= m; j++) if (p[j] != 0) rowOf[p[j] - 1] = j - 1;
        return rowOf;
    }
}
