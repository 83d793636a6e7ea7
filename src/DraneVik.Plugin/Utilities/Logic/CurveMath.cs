/*
 * Geometry helpers that turn bulged polylines into point lists, thin and smooth 3D point
 * sequences, order scattered points into a chain and summarise elevations. Flatten walks the
 * vertices and, for each bulged segment, calls BulgeInterior. BulgeInterior derives the arc centre
 * and sweep, then uses ArcSegments to pick a segment count and ArcPoints to sample the arc.
 * Simplify and MaxDeviation both measure with SegmentDistance, so a simplified result can be
 * checked against the dense input with the same distance. CatmullRom evaluates each span through
 * Knot and Cr, and P3 is the 3D value type shared throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    /// <summary>
    /// Điểm 3D (kiểu giá trị, so sánh theo từng thành phần).
    /// </summary>
    public readonly record struct P3(double X, double Y, double Z)
    {
        public static P3 operator +(P3 a, P3 b) => new P3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static P3 operator -(P3 a, P3 b) => new P3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static P3 operator *(P3 a, double k) => new P3(a.X * k, a.Y * k, a.Z * k);

        /// <summary>
        /// Euclidean length of the point taken as a vector from the origin.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double Dist(P3 o) => (this - o).Length;
        /// <summary>
        /// Uses X and Y only, ignoring Z.
        /// </summary>
        public double Dist2D(P3 o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
    }

    /// <summary>
    /// Toán hình học thuần (không AutoCAD).
    /// </summary>
    public static class CurveMath
    {
        /// <summary>
        /// Số đoạn chia cung theo chế độ: số đoạn cố định, dây cung tối đa hoặc độ lệch
        /// (sagitta) tối đa. Giá trị ≤ 0 → 1 đoạn; kết quả kẹp trong [1, 10000].
        /// </summary>
        public static int ArcSegments(double radius, double sweep, ArcSplitMode mode, double value)
        {
            // Only magnitudes matter for the count; the arc's direction is handled later by
            // ArcPoints. A near-zero sweep or radius gives one segment.
            sweep = Math.Abs(sweep);
            radius = Math.Abs(radius);
            if (sweep < 1e-12 || radius < 1e-12)
                return 1;
            double n;
            switch (mode)
            {
                case ArcSplitMode.Count:
                    // Count mode rounds value to the nearest integer, with a minimum of 1.
                    n = Math.Max(1, Math.Round(value));
                    break;
                case ArcSplitMode.MaxChord:
                    // The negated comparison also sends NaN to a single segment.
                    if (!(value > 0)) return 1;
                    // A sub-arc of angle φ has chord 2r·sin(φ/2), so limiting the chord to value
                    // gives φ ≤ 2·asin(value/2r) and n = ceil(sweep/φ). When value ≥ 2r any chord
                    // fits, and segments are only capped at a half circle each. Example: r=10,
                    // sweep=π/2, value=10 → half 0.5, φ=π/3, ratio 1.5, n=2. The −1e-9 keeps a
                    // ratio like 2.0000000001 from rounding up to 3.
                    double half = value / (2 * radius);
                    n = half >= 1 ? Math.Ceiling(sweep / Math.PI)
                        : Math.Ceiling(sweep / (2 * Math.Asin(half)) - 1e-9);
                    break;
                default:   // MaxDeviation — sagitta s = r·(1−cos(θ/2)) ≤ value
                    if (!(value > 0)) return 1;
                    // Solving r·(1−cos(φ/2)) ≤ value gives φ ≤ 2·acos(1−value/r), and a deviation
                    // of at least r allows a half circle per segment. Example: r=2, sweep=π,
                    // value=1 → acos(0.5)=π/3, φ=2π/3, ratio 1.5, n=2.
                    n = value >= radius ? Math.Ceiling(sweep / Math.PI)
                        : Math.Ceiling(sweep / (2 * Math.Acos(1 - value / radius)) - 1e-9);
                    break;
            }
            // The cap keeps a tiny chord or deviation from producing an enormous point list.
            return (int)Math.Max(1, Math.Min(10000, n));
        }

        /// <summary>
        /// Điểm trên cung: (cx,cy), bán kính r, từ góc a0 quét `sweep` (rad), chia
        /// `segments` đoạn (dùng cả cho nhánh bulge).
        /// </summary>
        public static List<(double X, double Y)> ArcPoints(double cx, double cy,
            double r, double a0, double sweep, int segments)
        {
            // Returns segments+1 points, including both ends, and a negative sweep walks
            // clockwise. segments is expected to be at least 1, which ArcSegments always returns.
            var pts = new List<(double, double)>(segments + 1);
            for (int k = 0; k <= segments; k++)
            {
                double a = a0 + sweep * k / segments;
                pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>
        /// Cung giữa 2 đỉnh LWPOLYLINE: bulge=tan(θ/4) từ v0 đến v1 — bán kính
        /// R = chord/(2·sin(θ/2)), tâm lệch vuông góc (1−b²)/(4b).
        /// Trả các điểm TRONG đoạn (không gồm 2 đầu mút).
        /// </summary>
        public static List<(double X, double Y)> BulgeInterior(
            (double X, double Y) a, (double X, double Y) b,
            double bulge, ArcSplitMode mode, double value)
        {
            var pts = new List<(double, double)>();
            // A zero bulge is a straight segment and a zero chord has no defined arc, so both add
            // no points.
            if (Math.Abs(bulge) < 1e-12) return pts;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 1e-12) return pts;
            // Since bulge = tan(θ/4), the signed sweep is 4·atan(bulge). A positive sweep runs
            // counter-clockwise from a to b, and bulge 1 gives a half circle (π).
            double sweep = 4 * Math.Atan(bulge);
            double radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            // The centre lies R·cos(θ/2) = chord·(1−b²)/(4b) from the midpoint. Because (−dy, dx)
            // already has length chord, scaling it by off gives that distance along the left
            // normal, and the bulge sign picks the side. Example: bulge 1 → off 0, so the centre
            // is the midpoint.
            double off = (1 - bulge * bulge) / (4 * bulge);
            double ccx = mx - dy * off, ccy = my + dx * off;   // tâm: vuông góc chord
            // The start angle is measured from the centre to a, so sweeping from it by sweep ends
            // at b.
            double a0 = Math.Atan2(a.Y - ccy, a.X - ccx);
            int seg = ArcSegments(radius, sweep, mode, value);
            var circle = ArcPoints(ccx, ccy, radius, a0, sweep, seg);
            for (int k = 1; k < circle.Count - 1; k++)
                pts.Add(circle[k]);   // bỏ 2 mút (đỉnh thật đã có)
            return pts;
        }

        /// <summary>
        /// Làm phẳng polyline có bulge (LWPOLYLINE): giữ các đỉnh và chèn điểm trên
        /// cung ở mọi đoạn có bulge khác 0.
        /// </summary>
        public static List<(double X, double Y)> Flatten(IReadOnlyList<(double X, double Y)> pts,
            IReadOnlyList<double> bulges, bool closed, ArcSplitMode mode, double value)
        {
            var output = new List<(double X, double Y)>();
            // An empty vertex list gives an empty result.
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                output.Add(pts[i]);
                // An open polyline has no segment after its last vertex. A closed one joins the
                // last vertex back to the first through the modulo index, but the first vertex is
                // not repeated at the end.
                if (i == n - 1 && !closed) break;
                // Missing bulge entries count as straight segments.
                double b = i < bulges.Count ? bulges[i] : 0;
                if (Math.Abs(b) > 1e-12)
                    output.AddRange(BulgeInterior(pts[i], pts[(i + 1) % n], b, mode, value));
            }
            return output;
        }

        /// <summary>
        /// Douglas-Peucker 3D, giữ 2 đầu mút. Dung sai = độ lệch lớn nhất cho phép.
        /// ≤ 2 điểm hoặc tol ≤ 0 → trả nguyên mảng.
        /// </summary>
        public static List<P3> Simplify(IReadOnlyList<P3> pts, double tol)
        {
            // A new list is always returned, even when nothing is removed.
            if (pts.Count <= 2 || !(tol > 0))
                return pts.ToList();
            var keep = new bool[pts.Count];
            keep[0] = keep[^1] = true;
            // An explicit stack of index ranges replaces recursion, so deep subdivision does not
            // grow the call stack.
            var stack = new Stack<(int, int)>();
            stack.Push((0, pts.Count - 1));
            while (stack.Count > 0)
            {
                (int lo, int hi) = stack.Pop();
                double worst = -1;
                int worstIdx = -1;
                // The interior point farthest from segment lo–hi is found. If it exceeds tol, it
                // is kept and both halves are examined; otherwise every interior point of the
                // range is dropped. Example: (0,0,0), (1,0.5,0), (2,0,0) keeps the middle point
                // for tol 0.4 but drops it for tol 0.6.
                for (int i = lo + 1; i < hi; i++)
                {
                    double d = SegmentDistance(pts[i], pts[lo], pts[hi]);
                    if (d > worst)
                    {
                        worst = d;
                        worstIdx = i;
                    }
                }
                if (worstIdx >= 0 && worst > tol)
                {
                    keep[worstIdx] = true;
                    stack.Push((lo, worstIdx));
                    stack.Push((worstIdx, hi));
                }
            }
            // Kept points stay in their original order.
            var output = new List<P3>();
            for (int i = 0; i < pts.Count; i++)
                if (keep[i])
                    output.Add(pts[i]);
            return output;
        }

        /// <summary>Khoảng cách điểm tới ĐOẠN THẲNG 3D (kẹp trong đoạn).</summary>
        public static double SegmentDistance(P3 p, P3 a, P3 b)
        {
            P3 ab = b - a, ap = p - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y + ab.Z * ab.Z;
            // A zero-length segment reduces to the distance from a.
            if (len2 < 1e-24)
                return ap.Length;
            // t is the projection of p onto the line through a and b, clamped to [0,1] so points
            // beyond an end measure to that end. Example: a=(0,0,0), b=(2,0,0), p=(3,1,0) gives
            // t=1.5→1 and distance √2.
            double t = Math.Max(0, Math.Min(1, (ap.X * ab.X + ap.Y * ab.Y + ap.Z * ab.Z) / len2));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>
        /// Độ lệch LỚN NHẤT từ các điểm dày (dense) tới polyline rút gọn — tính khoảng
        /// cách điểm→đoạn 3D.
        /// </summary>
        public static double MaxDeviation(IReadOnlyList<P3> dense, IReadOnlyList<P3> poly)
        {
            double worst = 0;
            foreach (P3 p in dense)
            {
                // Each dense point takes its nearest segment of poly, and the result is the
                // largest of those minima. A single-point poly uses the plain distance to that
                // point.
                double best = double.MaxValue;
                for (int i = 0; i + 1 < poly.Count; i++)
                    best = Math.Min(best, SegmentDistance(p, poly[i], poly[i + 1]));
                if (poly.Count == 1)
                    best = p.Dist(poly[0]);
                worst = Math.Max(worst, best);
            }
            return worst;
        }

        /// <summary>
        /// Nội suy Catmull-Rom centripetal 3D (α=0.5 — không tự cắt).
        /// perSpan: số điểm sinh trên mỗi đoạn giữa 2 điểm gốc kế tiếp (gồm điểm đầu).
        /// </summary>
        public static List<P3> CatmullRom(IReadOnlyList<P3> pts, int perSpan, bool closed)
        {
            int n = pts.Count;
            // Neighbours outside an open list are phantom points reflected through the end; for
            // example, index −1 becomes 2·pts[0] − pts[1]. A closed list wraps with a modulo that
            // stays non-negative for negative indices.
            P3 At(int i)
            {
                if (closed) return pts[((i % n) + n) % n];
                if (i < 0) return pts[0] + (pts[0] - pts[1]);
                if (i >= n) return pts[n - 1] + (pts[n - 1] - pts[n - 2]);
                return pts[i];
            }
            // With fewer than three points or no samples per span, a copy is returned, with the
            // first point appended when closed.
            if (n < 3 || perSpan < 1)
            {
                return closed && n > 0
                    ? [.. pts, pts[0]]
                    : [.. pts];
            }
            var output = new List<P3>();
            // A closed curve has one extra span, from the last point back to the first.
            int spans = closed ? n : n - 1;
            for (int i = 0; i < spans; i++)
            {
                P3 p0 = At(i - 1), p1 = At(i), p2 = At(i + 1), p3 = At(i + 2);
                double t0 = 0;
                double t1 = Knot(t0, p0, p1);
                double t2 = Knot(t1, p1, p2);
                double t3 = Knot(t2, p2, p3);
                for (int s = 0; s < perSpan; s++)
                {
                    // Samples cover each span from t1 inclusive to t2 exclusive, so the point
                    // shared by two spans appears once and the final end point is added after the
                    // loop. Example: four open points with perSpan 5 give 3×5+1 = 16 points.
                    double t = t1 + (t2 - t1) * s / perSpan;
                    output.Add(Cr(p0, p1, p2, p3, t0, t1, t2, t3, t));
                }
            }
            output.Add(closed ? pts[0] : pts[n - 1]);
            return output;
        }

        static double Knot(double t, P3 a, P3 b)
        {
            // The centripetal form advances the knot by the square root of the distance. The 1e-9
            // floor keeps coincident points from giving equal knots.
            return t + Math.Max(Math.Sqrt(a.Dist(b)), 1e-9);
        }

        static P3 Cr(P3 p0, P3 p1, P3 p2, P3 p3,
            double t0, double t1, double t2, double t3, double t)
        {
            // Three interpolations over neighbouring knot intervals, then two, then one, evaluate
            // the curve at t. L returns a when its interval is empty, to avoid dividing by zero.
            P3 L(P3 a, P3 b, double ta, double tb)
                => tb - ta < 1e-12 ? a : a * ((tb - t) / (tb - ta)) + b * ((t - ta) / (tb - ta));
            P3 a1 = L(p0, p1, t0, t1);
            P3 a2 = L(p1, p2, t1, t2);
            P3 a3 = L(p2, p3, t2, t3);
            P3 b1 = L(a1, a2, t0, t2);
            P3 b2 = L(a2, a3, t1, t3);
            return L(b1, b2, t1, t2);
        }

        /// <summary>
        /// Nối điểm thành chuỗi theo NEAREST-NEIGHBOR (2D): bắt đầu từ điểm gần `start`
        /// nhất, hoặc nếu không có `start` thì từ điểm xa trọng tâm nhất. Trả thứ tự chỉ số.
        /// </summary>
        public static List<int> NearestChain(IReadOnlyList<P3> pts, P3? start = null)
        {
            // phase is only read when start is given.
            var phase = start.GetValueOrDefault();
            var order = new List<int>();
            if (pts.Count == 0)
                return order;
            var used = new bool[pts.Count];
            int current;
            // With a start point, the chain begins at the point nearest to it in XY. Otherwise it
            // begins at the point farthest from the XY centroid, so it tends to start at an edge
            // of the cloud.
            if (start is not null)
                current = Enumerable.Range(0, pts.Count).OrderBy(i => pts[i].Dist2D(phase)).First();
            else
            {
                double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y);
                P3 centroid = new P3(cx, cy, 0);
                current = Enumerable.Range(0, pts.Count).OrderByDescending(i => pts[i].Dist2D(centroid)).First();
            }
            while (true)
            {
                order.Add(current);
                used[current] = true;
                int next = -1;
                double best = double.MaxValue;
                // Each greedy step chooses the nearest unused point in XY, with ties going to the
                // lowest index. Every pass scans all points, so cost grows with the square of the
                // count, and each index appears exactly once in the result.
                for (int i = 0; i < pts.Count; i++)
                {
                    if (used[i]) continue;
                    double d = pts[i].Dist2D(pts[current]);
                    if (d < best)
                    {
                        best = d;
                        next = i;
                    }
                }
                if (next < 0)
                    break;
                current = next;
            }
            return order;
        }

        /// <summary>
        /// Chọn 1 cao độ đại diện cho cả mảng theo chế độ chọn; mảng rỗng → 0.
        /// </summary>
        public static double PickElevation(IReadOnlyList<double> zs, ElevationPick pick) =>
            zs.Count == 0 ? 0 : pick switch
            {
                ElevationPick.First => zs[0],
                ElevationPick.Last => zs[^1],
                ElevationPick.Min => zs.Min(),
                ElevationPick.Max => zs.Max(),
                _ => zs.Average(),
            };

        /// <summary>Mảng gần PHẲNG: chênh Z ≤ tol (mảng rỗng cũng tính là phẳng).</summary>
        public static bool IsFlat(IEnumerable<double> zs, double tol = 1e-6)
        {
            // Empty input leaves lo above hi, which counts as flat.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (double z in zs)
            {
                lo = Math.Min(lo, z);
                hi = Math.Max(hi, z);
            }
            return lo > hi || hi - lo <= tol;
        }

        /// <summary>
        /// Bỏ đỉnh trùng liên tiếp: giữ mọi đỉnh cách đỉnh giữ trước đó > tol.
        /// </summary>
        public static List<P3> Dedupe(IEnumerable<P3> pts, double tol = 1e-9)
        {
            // Each point is compared only with the last kept one, so a slow drift of small steps
            // still survives once it adds up to more than tol. The last point is never compared
            // with the first.
            var output = new List<P3>();
            foreach (P3 p in pts)
                if (output.Count == 0 || output[^1].Dist(p) > tol)
                    output.Add(p);
            return output;
        }
    }
}
