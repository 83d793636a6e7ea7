/*
 * Finds the start and end edges of a boundary ring along its principal axis, then builds section
 * lines between them. Ring cleans the outline first. Detection projects every side onto the axis,
 * marks the sides steep to it, groups them into wrapping runs, and merges runs split by short
 * gaps; in each end quarter of the axis it takes the longest run as that end's edge. PickAt is the
 * manual alternative. Lines joins the start chain, evenly spaced perpendiculars and the end chain
 * into one ordered list with stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// زنجیرهای لبهٔ آغاز و پایانِ حلقهٔ مرز را در امتداد محور اصلی تشخیص می‌دهد و خطوط برش میان آن‌ها را می‌سازد.
/// </summary>
public static class SectionEdgeSplit
{
    private const double CrossSin = 0.7071;   // ضلعی که دست‌کم ۴۵° با محور زاویه دارد، ضلع لبه به حساب می‌آید
    private const double MinEdgeShare = 0.15; // کمینهٔ طول زنجیر لبه به نسبت عرض مرز
    private const double EndZone = 0.25;      // سهمی از طول محور در هر انتها که لبه در آن پذیرفته می‌شود

    /// <summary>نقاط تکراری پیاپی را حذف می‌کند. تکرار رأس آغاز در انتهای حلقه هم حذف می‌شود.</summary>
    public static List<(double X, double Y)> Ring(IReadOnlyList<(double X, double Y)> boundary)
    {
        double D((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        var r = new List<(double X, double Y)>();
        // Keeps a point only if it is more than 1e-6 from the last kept point; the loop that
        // follows drops trailing points that repeat the first, so a closed square of five points
        // becomes four.
        foreach (var p in boundary) if (r.Count == 0 || D(r[^1], p) > 1e-6) r.Add(p);
        while (r.Count > 1 && D(r[0], r[^1]) <= 1e-6) r.RemoveAt(r.Count - 1);
        return r;
    }
    /// <summary>لبه‌های آغاز و پایان. برای لبه‌ای که پیدا نشود، null برمی‌گردد.</summary>
    public static (EdgeChain? HieraBottom, EdgeChain? FinalProfile) Detect(IReadOnlyList<(double X, double Y)> ring)
    {
        // Drops the certainty flag; callers that need it use DetectSure.
        var (head, tail, _) = DetectSure(ring);
        return (head, tail);
    }

    /// <summary>همان <see cref="Detect"/> به‌همراه پرچم قطعیت. اگر با آستانهٔ ۴۵° هر دو لبه پیدا نشوند، لبه‌های گم‌شده با آستانهٔ
    /// ۳۰° تکمیل می‌شوند و نتیجه قطعی به حساب نمی‌آید.</summary>
    public static (EdgeChain? HieraBottom, EdgeChain? FinalProfile, bool Sure) DetectSure(IReadOnlyList<(double X, double Y)> ring)
    {
        var primary   = DetectAt(ring, CrossSin);
        // When both ends are found at 45°, the flag from the dominance test is returned unchanged.
        if (primary.Head is not null && primary.Tail is not null) return primary;
        // 0.866 accepts sides at 30° or more from the axis. Only ends missing at 45° are taken
        // from this pass, and the result is always marked not sure.
        var secondary = DetectAt(ring, 0.866);
        return (primary.Head ?? secondary.Head, primary.Tail ?? secondary.Tail, false);
    }

    /// <summary>تشخیص لبه‌ها با آستانهٔ داده‌شده. یک لبه زنجیری از اضلاعِ عرضی است که در ناحیهٔ انتهاییِ آغاز یا پایانِ محور قرار دارد.</summary>
    private static (EdgeChain? Head, EdgeChain? Tail, bool Sure) DetectAt(IReadOnlyList<(double X, double Y)> ring, double crossSin)
    {
        int n = ring.Count;
        if (n < 3) return (null, null, false);

        // دستگاهِ تشخیص = محور اصلی مرز
        var axis = SectionPrincipalAxis.Of(ring);
        var (ox, oy) = axis[0];
        double len = D(axis[0], axis[1]);
        if (len < 1e-9) return (null, null, false);
        double ux = (axis[1].X - ox) / len, uy = (axis[1].Y - oy) / len;
        // wmin and wmax are offsets along the left normal (-uy, ux). Their spread is the ring's
        // width across the axis, and it scales every length threshold below.
        double wmin = ring.Min(p => -(p.X - ox) * uy + (p.Y - oy) * ux);
        double wmax = ring.Max(p => -(p.X - ox) * uy + (p.Y - oy) * ux);   // فاصلهٔ عمود بر محور
        double width = wmax - wmin;

        double[] segLen = new double[n], segProj = new double[n];
        var isEdge = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var (ax, ay) = ring[i]; var (bx, by) = ring[(i + 1) % n];
            segLen[i]  = D(ring[i], ring[(i + 1) % n]);
            // Position of the side's midpoint along the axis, measured from axis[0].
            segProj[i] = ((ax + bx) / 2 - ox) * ux + ((ay + by) / 2 - oy) * uy;
            // A side counts as an edge when the cosine of its angle to the axis is at most
            // crossSin; zero-length sides never qualify.
            isEdge[i]  = segLen[i] > 1e-9 && Math.Abs((bx - ax) * ux + (by - ay) * uy) / segLen[i] <= crossSin;
        }

        int anchor = -1;
        // Runs are scanned from a non-edge side, so a run that wraps from the last index to index
        // 0 is found as one run. If every side is steep there is no anchor and nothing is
        // detected.
        for (int i = 0; i < n && anchor < 0; i++) if (!isEdge[i]) anchor = i;
        if (anchor < 0) return (null, null, false);   // همهٔ اضلاع عرضی‌اند
        var runs = new List<(int Start, int Count)>();
        for (int k = 1; k <= n; k++)
        {
            int first = (anchor + k) % n;
            if (!isEdge[first]) continue;
            int len2 = 0;
            while (len2 < n && isEdge[(first + len2) % n]) len2++;
            runs.Add((first, len2));
            // Jumps past the run just recorded; the loop's own increment then moves to the side
            // after it.
            k += len2 - 1;
        }
        // طول شکاف روی حلقه از انتهای زنجیر a تا آغاز زنجیر b
        double Gap((int Start, int Count) a, (int Start, int Count) b)
        {
            double g = 0;
            // Sums the sides from just after a's last side up to b's first side, wrapping at n.
            for (int i = (a.Start + a.Count) % n; i != b.Start; i = (i + 1) % n) g += segLen[i];
            return g;
        }
        // زنجیرهایی که شکافشان کوتاه‌تر از minGap است یکی می‌شوند.
        bool MergeGap(double minGap)
        {
            if (runs.Count < 2) return false;
            for (int i = 0; i < runs.Count; i++)
            {
                var a = runs[i]; var b = runs[(i + 1) % runs.Count];
                if (Gap(a, b) >= minGap) continue;
                // Counts from a's start through b's end and absorbs the gap sides. Example: n=10,
                // a=(2,2), b=(5,1) gives 3+1=4, covering sides 2 to 5.
                int merged = (b.Start - a.Start + n) % n + b.Count;
                if (merged >= n - 1) continue;   // ادغام تقریباً کل حلقه را می‌گرفت
                runs[i] = (a.Start, merged);
                // After run i is overwritten, its neighbour is removed so only one entry remains;
                // when i is the last run, that neighbour is run 0.
                runs.RemoveAt((i + 1) % runs.Count);
                return true;
            }
            return false;
        }

        // Repeats until no gap below 8% of the width remains; each pass makes at most one merge
        // because the list changes.
        while (MergeGap(0.08 * width)) { }
        // برای هر زنجیر: T = میانگین طول‌وزنیِ موقعیت روی محور، W = طول زنجیر
        var stats = runs
            .Select(r => {
                double sum = 0, acc = 0;
                for (int t = 0; t < r.Count; t++) { int i = (r.Start + t) % n; sum += segLen[i]; acc += segLen[i] * segProj[i]; }
                // T is the length-weighted mean of the side midpoint positions along the axis, and
                // W is the run's total length; runs shorter than 15% of the width are dropped
                // next.
                return (C: new EdgeChain { Start = r.Start, Count = r.Count }, T: sum > 0 ? acc / sum : 0, W: sum);
            })
            .Where(r => r.W >= MinEdgeShare * width)
            .ToList();
        // بلندترین زنجیر در ناحیه. قطعی است اگر دست‌کم ۰.۳ عرض باشد و زنجیر دوم کوتاه‌تر از ۰.۶ آن باشد.
        (EdgeChain? C, bool Sure) Dominant(Func<double, bool> inZone)
        {
            var cand = stats.Where(r => inZone(r.T)).OrderByDescending(r => r.W).ToList();
            if (cand.Count == 0) return (null, false);
            // Example: with width 100, a longest run of 40 and a second run of 20 is sure, since
            // 40 ≥ 30 and 20 < 24; a second run of 30 would make it unsure.
            bool sure = cand[0].W >= 0.3 * width && (cand.Count == 1 || cand[1].W < 0.6 * cand[0].W);
            return (cand[0].C, sure);
        }
        // The head zone is T up to a quarter of the axis length and the tail zone is T from three
        // quarters; with len 100 that means T ≤ 25 and T ≥ 75. A run between the two zones belongs
        // to neither.
        var head = Dominant(t => t <= len * EndZone);
        var tail = Dominant(t => t >= len * (1 - EndZone));
        // Overall certainty needs both ends to be found and dominant.
        return (head.C, tail.C, head.Sure && tail.Sure);
    }

    private static double D((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>زنجیر اضلاعِ هم‌جهت با ضلعی که به (x,y) نزدیک‌تر است. کاربر با آن لبه را به‌جای تشخیص خودکار، دستی انتخاب می‌کند.</summary>
    public static EdgeChain? PickAt(IReadOnlyList<(double X, double Y)> ring, double x, double y)
    {
        int n = ring.Count; if (n < 3) return null;
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            double d = SegDist(ring[i], ring[(i + 1) % n], x, y);
            // Picks the nearest side by point-to-segment distance; on a tie the lower index wins.
            if (d < bd) { bd = d; best = i; }
        }
        if (best < 0) return null;
        // ضلع‌های همسایه تا وقتی افزوده می‌شوند که با ضلع انتخاب‌شده کمتر از ۳۰° زاویه داشته باشند.
        double cos30 = Math.Cos(Math.PI / 6);
        bool Along(int i)
        {
            var (px, py) = ring[best]; var (qx, qy) = ring[(best + 1) % n];
            // The double modulo maps negative indices, such as lo-1 when lo is 0, onto the ring.
            var (sx, sy) = ring[((i % n) + n) % n]; var (tx, ty) = ring[(((i + 1) % n) + n) % n];
            double dx = qx - px, dy = qy - py, ds = tx - sx, dt = ty - sy;
            double lab = D((px, py), (qx, qy));
            double lst = D((sx, sy), (tx, ty));
            // The signed cosine rejects sides that run the opposite way, so a U-turn ends the
            // chain.
            return lab > 1e-9 && lst > 1e-9 && (dx * ds + dy * dt) / (lab * lst) >= cos30;
        }
        int lo = best, count = 1;
        // Grows backwards first, then forwards from the end of what is already included; the n-2
        // cap leaves at least two sides outside the chain.
        while (count < n - 2 && Along(lo - 1)) { lo = (lo - 1 + n) % n; count++; }
        int start = lo;
        while (count < n - 2 && Along(start + count)) count++;
        return new EdgeChain { Start = start, Count = count };
    }

    public static bool Disjoint(EdgeChain a, EdgeChain b, int n)
    {
        // Collects a's side indices and reports whether b uses none of them.
        var sa = Enumerable.Range(0, a.Count).Select(k => (a.Start + k) % n).ToHashSet();
        return Enumerable.Range(0, b.Count).All(k => !sa.Contains((b.Start + k) % n));
    }
    /// <summary>
    /// Accepts only a chain whose start index lies on the ring and whose side count is from 1 to
    /// n-1.
    /// </summary>
    public static bool Valid(EdgeChain? c, int n) => c is not null && c.Count >= 1 && c.Start >= 0 && c.Start < n && c.Count < n;

    /// <summary>نقاط زنجیر لبه روی حلقه (Count+1 رأس).</summary>
    public static List<(double X, double Y)> Points(IReadOnlyList<(double X, double Y)> ring, EdgeChain c) =>
        Enumerable.Range(0, c.Count + 1).Select(k => ring[(c.Start + k) % ring.Count]).ToList();

    /// <summary>نقطهٔ میانیِ طولی روی خط چندپاره.</summary>
    public static (double X, double Y) Mid(IReadOnlyList<(double X, double Y)> pts)
    {
        double total = 0;
        for (int i = 0; i + 1 < pts.Count; i++) total += D(pts[i], pts[i + 1]);
        // Example: (0,0),(2,0),(2,2) has total length 4 and half 2, reached at the end of the
        // first segment, giving (2,0).
        double half = total / 2; double acc = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double seg = D(pts[i], pts[i + 1]);
            if (acc + seg >= half && seg > 1e-12)
            {
                double u = (half - acc) / seg;
                return (pts[i].X + u * (pts[i + 1].X - pts[i].X), pts[i].Y + u * (pts[i + 1].Y - pts[i].Y));
            }
            acc += seg;
        }
        // Reached only when the total length is about zero; pts must not be empty.
        return pts[0];
    }

    /// <summary>محور از مرکز زنجیر آغاز تا مرکز زنجیر پایان کشیده می‌شود. اگر یکی از دو زنجیر نباشد، سرِ متناظرِ
    /// <see cref="SectionPrincipalAxis"/> جای آن را می‌گیرد.</summary>
    public static List<(double X, double Y)> Axis(IReadOnlyList<(double X, double Y)> ring, EdgeChain? head, EdgeChain? tail)
    {
        var basis = SectionPrincipalAxis.Of(ring);
        // Chain centroids replace the principal axis ends, so the axis runs between the chosen
        // edges.
        var origin = head is not null ? Centroid(Points(ring, head)) : basis[0];
        var tip    = tail is not null ? Centroid(Points(ring, tail)) : basis[1];
        return [origin, tip];
    }

    /// <summary>مرکز طول‌وزنی خط چندپاره.</summary>
    public static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> pts)
    {
        double totalDot = 0, crossDot = 0, len = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double seg = D(pts[i], pts[i + 1]);
            totalDot  += seg * (pts[i].X + pts[i + 1].X) / 2;
            crossDot  += seg * (pts[i].Y + pts[i + 1].Y) / 2;
            len       += seg;
        }
        // A zero total length falls back to the first point.
        return len > 1e-12 ? (totalDot / len, crossDot / len) : pts[0];
    }
    public static double Station(IReadOnlyList<(double X, double Y)> axis, IReadOnlyList<(double X, double Y)> line)
    {
        double ln = D(axis[0], axis[^1]);
        if (ln < 1e-12 || line.Count == 0) return 0;
        var m = Centroid(line);
        // Projects the line's centroid onto the axis direction, in length units from axis[0].
        return ((m.X - axis[0].X) * (axis[^1].X - axis[0].X) + (m.Y - axis[0].Y) * (axis[^1].Y - axis[0].Y)) / ln;
    }

    /// <summary>خطوط برش به ترتیب: زنجیر لبهٔ آغاز، عمودهای محور با فاصلهٔ <paramref name="spacing"/> که بیرون از دو لبه می‌افتند،
    /// و زنجیر لبهٔ پایان. هر خط همراه با ایستگاهش روی محور برمی‌گردد.</summary>
    public static List<(double T, List<(double X, double Y)> Pts)> Lines(
        IReadOnlyList<(double X, double Y)> ring, IReadOnlyList<(double X, double Y)> axis,
        EdgeChain? atStart, EdgeChain? atEnd, double spacing)
    {
        var lines = new List<(double T, List<(double, double)> Pts)>();
        if (ring.Count < 3 || axis.Count < 2 || spacing <= 0) return lines;
        double ox = axis[0].X, oy = axis[0].Y;
        double len = Math.Sqrt((axis[^1].X - ox) * (axis[^1].X - ox) + (axis[^1].Y - oy) * (axis[^1].Y - oy));
        if (len < 1e-9) return lines;
        double ux = (axis[^1].X - axis[0].X) / len, uy = (axis[^1].Y - axis[0].Y) / len;
        double nx = -uy, ny = ux;
        const double end = 1e-9;
        // Each returned item is read as a station along the axis followed by the two endpoints of
        // that perpendicular.
        var perps = SectionLayout.Perpendiculars(
                axis, spacing, 0, 0, true,
                atStart is not null ? end : 0, atEnd is not null ? len : double.NaN, false, ring);
        double Proj((double X, double Y) p) => (p.X - axis[0].X) * ux + (p.Y - axis[0].Y) * uy;
        List<(double X, double Y)> Oriented(List<(double X, double Y)> pts)
        {   // جهت خط نسبت به عمودِ محور یکسان می‌شود
            // Reverses when the last point lies farther along the normal (-uy, ux) than the first,
            // so every chain starts on the same side of the axis.
            if ((pts[0].X - pts[^1].X) * nx + (pts[0].Y - pts[^1].Y) * ny < 0) pts.Reverse();
            return pts;
        }
        if (atStart is not null)
        {
            var chain = Points(ring, atStart);
            // reach is the chain's farthest point along the axis, not below 0. Example: reach 12
            // with spacing 10 drops the perpendiculars at stations below 14.
            double reach = Math.Max(0, chain.Max(Proj));
            // عمودهایی که تا ۰.۲ فاصله پس از لبهٔ آغاز می‌افتند حذف می‌شوند.
            perps.RemoveAll(p => p.Item1 < reach + spacing * 0.2);
            lines.Add((Station(axis, chain), Oriented(chain)));
        }
        if (atEnd is not null)
        {
            var chain = Points(ring, atEnd);
            // Mirrors the start case: reach is the chain's nearest point along the axis, capped at
            // len, and perpendiculars within a fifth of the spacing before it are dropped.
            double reach = Math.Min(len, chain.Min(Proj));
            perps.RemoveAll(p => p.Item1 > reach - spacing * 0.2);
        }
        // The perpendiculars keep the order they arrived in and sit between the two chains.
        foreach (var (t, p1, p2) in perps) lines.Add((t, [p1, p2]));
        if (atEnd is not null)
        {
            var chain = Points(ring, atEnd);
            // The end chain goes last, with its station taken from its centroid.
            lines.Add((Station(axis, chain), Oriented(chain)));
        }
        return lines;
    }

    private static double SegDist((double X, double Y) a, (double X, double Y) b, double x, double y)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, d = (dx * dx + dy * dy);
        // Clamping u to [0,1] measures to the nearer end when the foot of the perpendicular falls
        // outside the side; a zero-length side measures to a.
        double u = d < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / d));
        return D((a.X + u * dx, a.Y + u * dy), (x, y));
    }
}
