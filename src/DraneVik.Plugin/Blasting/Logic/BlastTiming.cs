/*
 * Works out each hole's firing time as the shortest delay path through the link network from the
 * start holes, and gathers notes and near-hole warnings into a TimingResult. Compute indexes holes
 * by name and builds an adjacency list from links whose delay FindDelay knows. It then runs
 * Dijkstra, scanning linearly for the next hole, and adds one HoleTime per hole in site order.
 * TimingResult answers queries over those HoleTimes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Blasting.Logic
{
    /// <summary>Hai lỗ có điểm nổ gần nhau hơn quy định và ra điện gần cùng lúc.</summary>
    public sealed record NearWarning(BlastHoleRec A, BlastHoleRec B, double Distance, double Gap);

    public sealed class TimingResult
    {
        public List<HoleTime> Holes { get; } = new List<HoleTime>();
        public List<string> Notes { get; } = new List<string>();
        public List<NearWarning> Near { get; } = new List<NearWarning>();
        public double MaxTime => Holes.Where(h => h.Fire.HasValue).Select(h => h.Fire.Value).DefaultIfEmpty(0).Max();
        public int Unreached => Holes.Count(h => h.Fire == null);

        /// <summary>Thứ tự ra điện trong lượt nổ (ra điện sớm trước, rồi theo hàng và tên).</summary>
        public List<HoleTime> Sequence() =>
            Holes.OrderBy(h => h.Fire ?? double.MaxValue).ThenBy(h => h.Hole.Row)
                 .ThenBy(h => h.Hole.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Matches names case-insensitively; the first matching hole wins, and null comes back when
        /// none matches.
        /// </summary>
        public HoleTime? Of(string name) => Holes.FirstOrDefault(h => string.Equals(h.Hole.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Thời điểm cửa sổ thời gian <paramref name="window"/> (nửa-mở [t0, t0+window)) chứa nhiều lỗ nhất. Sắp xếp theo Fire; mỗi lỗ chưa đấu nối không tham gia đếm. Trả (0, 0, 0) nếu không có lỗ nào đã đấu nối.</summary>
        public (int Count, double MaxCharge, double AtTime) MaxInWindow(double window, Func<BlastHoleRec, double>? charge = null)
        {
            var sorted = Holes.Where(h => h.Fire.HasValue).OrderBy(h => h.Fire!.Value).ToList();
            int best = 0; double bestW = 0, bestT = 0;
            for (int i = 0; i < sorted.Count; i++)
            {
                double t0 = sorted[i].Fire!.Value;
                // Takes holes from i onward while Fire < t0 + window; the 1e-9 margin keeps a hole
                // exactly at the end out. Example: times 0, 17, 25, 42 with window 25 give 2 holes
                // from t0 = 0.
                var win = sorted.Skip(i).TakeWhile(x => x.Fire!.Value < t0 + window - 1e-9).ToList();
                double w = charge == null ? 0 : win.Sum(x => charge(x.Hole));
                // A larger count wins; at an equal count the heavier charge wins, so with no
                // charge function the earliest largest window is kept.
                if (win.Count > best || (win.Count == best && w > bestW)) { best = win.Count; bestW = w; bestT = t0; }
            }
            return (best, bestW, bestT);
        }
    }

    public static class BlastTiming
    {
        /// <summary>
        /// Dijkstra from the starter holes along the link network: each hole fires
        /// once the earliest link into it has propagated (link ms).
        /// </summary>
        public static TimingResult Compute(BlastSite s)
        {
            var res = new TimingResult();
            var holes = s.Holes;
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // With repeated names only the first hole is indexed, so links and starts reach only
            // that one.
            for (int i = 0; i < holes.Count; i++) if (!index.ContainsKey(holes[i].Name)) index[holes[i].Name] = i;
            int n = holes.Count;
            var dist = new double[n];
            var prev = new int[n];
            var pvia = new string?[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = double.PositiveInfinity; prev[i] = -1; }

            var missingDelay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var adj = new List<(int to, double ms, string delay)>[n];
            for (int i = 0; i < n; i++) adj[i] = new();
            foreach (var l in s.Links)
            {
                // Links with an unindexed end, or joining a hole to itself, are skipped without a
                // note.
                if (!index.TryGetValue(l.From, out var a) || !index.TryGetValue(l.To, out var b) || a == b) continue;
                var d = s.FindDelay(l.Delay);
                // A link with an unknown delay is dropped, and its name is kept once for a single
                // note.
                if (d == null) { missingDelay.Add(l.Delay); continue; }
                adj[a].Add((b, Math.Max(0, d.Ms), d.Name)); // never let a negative delay go backwards in time
            }

            int starts = 0;
            foreach (var name in s.Starts)
            {
                // Each known start fires at 0; unknown start names are ignored and not counted.
                if (index.TryGetValue(name, out var i)) { dist[i] = 0; starts++; }
            }
            if (starts == 0 && n > 0) res.Notes.Add("Chưa chọn lỗ khởi nổ.");

            for (int iter = 0; iter < n; iter++)
            {
                int u = -1;
                // Picks the unfinished reached hole with the smallest time, lowest index on ties;
                // this makes the loop quadratic in hole count.
                for (int i = 0; i < n; i++) if (!done[i] && !double.IsPositiveInfinity(dist[i]) && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0) break;
                done[u] = true;
                foreach (var a in adj[u])
                {
                    // Since no delay is negative, a finished hole's time is final; the 1e-9 margin
                    // keeps the first predecessor found when another path only ties.
                    if (dist[u] + a.ms < dist[a.to] - 1e-9)
                    {
                        dist[a.to] = dist[u] + a.ms; prev[a.to] = u; pvia[a.to] = a.delay;
                    }
                }
            }

            foreach (var name in missingDelay)
                res.Notes.Add($"Kíp nối \"{name}\" không có trong danh mục kíp — đoạn nối đó bị bỏ qua.");

            var missingHole = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                var h = holes[i];
                var inName = s.InHoleOf(h);
                var inDelay = s.FindDelay(inName);
                // An unknown in-hole delay is passed as 0 ms and reported once by name.
                if (inDelay == null) missingHole.Add(inName);
                // Infinite distance becomes a null time; predecessor and delay name come from the
                // recorded path.
                res.Holes.Add(new HoleTime(h,
                    double.IsPositiveInfinity(dist[i]) ? (double?)null : dist[i],
                    inDelay?.Ms ?? 0,
                    inName,
                    prev[i] >= 0 ? holes[prev[i]].Name : null,
                    pvia[i]));
            }
            foreach (var name in missingHole)
                res.Notes.Add($"Kíp trong lỗ \"{name}\" không có trong danh mục kíp — tính như 0 ms.");

            int unreached = res.Unreached;
            // Listed only when a start exists, since otherwise the no-start note covers it; at
            // most 15 names show, followed by an ellipsis.
            if (unreached > 0 && starts > 0)
                res.Notes.Add($"{unreached} lỗ chưa được đấu nối tới lỗ khởi nổ: " + string.Join(", ", res.Holes.Where(h => h.Fire == null).Select(h => h.Hole.Name).Take(15)) + (unreached > 15 ? "…" : ""));

            // Pairs of fired holes closer than NearDistance whose firing times differ by less than MinGapMs
            if (s.NearDistance > 0 && s.MinGapMs > 0)
            {
                var fired = res.Holes.Where(h => h.Fire.HasValue).ToList();
                for (int i = 0; i < fired.Count; i++)
                    for (int j = i + 1; j < fired.Count; j++)
                    {
                        var a = fired[i]; var b = fired[j];
                        var d = BlastLayout.Dist(a.Hole.X, a.Hole.Y, b.Hole.X, b.Hole.Y);
                        if (d > s.NearDistance + 1e-9) continue;
                        var gap = Math.Abs(a.Fire!.Value - b.Fire!.Value);
                        // The gap must be strictly under MinGapMs, while a distance of exactly
                        // NearDistance counts. Example: MinGapMs 8, close holes at 17 and 25 give
                        // gap 8 and no warning; at 17 and 24 they give 7 and a warning.
                        if (gap < s.MinGapMs - 1e-9) res.Near.Add(new NearWarning(a.Hole, b.Hole, d, gap));
                    }
            }
            return res;
        }

        /// <summary>
        /// One decimal at most, with a dot whatever the locale: 17 gives "17" and 12.34 gives
        /// "12.3".
        /// </summary>
        public static string Ms(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
