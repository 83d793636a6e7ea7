/*
 * Holds trench design settings with their validation, and the geometry that builds a trench from a
 * plan route. The route is densified, its chainage measured, and Levels assigns each vertex a
 * bottom elevation from end points, a grade or the vertices' own elevations. Other points are
 * lifted by projecting them onto the route and interpolating its bottom elevation, with Rise and
 * Run converting between distance and height on a slope. The last two methods test rings and
 * routes against a bottom surface that returns null outside its extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Tùy chọn thiết kế hào; bề mặt đáy “KH hào” theo kỳ.</summary>
    public sealed class TrenchOptions
    {
        public string Terrain { get; set; } = "";              // vsec OpenPit
        public string Period { get; set; } = BenchEdgeOptions.NextYear;   // suffix kỳ (y25)
        public TrenchCosMode CosMode { get; set; }
        public double StartZ { get; set; }                     // m — cosZ
        public double EndZ { get; set; }                       // m — cosZ
        public double Grade { get; set; } = 80;                // ‰ — cosZ
        public double Width { get; set; } = 8;                 // B, m
        public double FaceAngle { get; set; } = 60;            // α, °
        public bool MergeBench { get; set; } = true;           // cosBench
        public bool Taluy { get; set; } = true;
        public bool Labels { get; set; } = true;               // hm
        public double TextHeight { get; set; } = 2;            // chH, m
        public static string SurfaceName(string period) => "KH hào " + period;

        /// <summary>
        /// Returns the message of the first failed check, or null when all pass; the grade is
        /// checked only in Grade mode.
        /// </summary>
        public string Validate()
        {
            if (Width < 0.5 || Width > 200) return "Chiều rộng lòng hào B phải trong khoảng 0,5 … 200 m.";
            if (FaceAngle < 5 || FaceAngle > 89.5) return "Góc sườn hào α phải trong khoảng 5° … 89,5°.";
            if (CosMode == TrenchCosMode.Grade && Math.Abs(Grade) > 1000) return "Độ dốc đáy hào phải trong khoảng −1000 … 1000 ‰.";
            if (TextHeight <= 0) return "Cao chữ phải > 0.";
            return string.IsNullOrWhiteSpace(Period) ? "Nhập kỳ (vd " + BenchEdgeOptions.NextYear + ")." : null;
        }
    }

    /// <summary>Toán thiết kế hào — tách IO/GUI.</summary>
    public static class TrenchDesign
    {
        public const double MaxStep = 5.0;   // chốt

        /// <summary>Chèn thêm điểm để khoảng cách giữa hai đỉnh liền nhau không vượt maxStep.</summary>
        public static List<P3> Densify(IReadOnlyList<P3> pts, double maxStep = MaxStep)
        {
            var o = new List<P3>();
            if (pts.Count == 0) return o;
            o.Add(pts[0]);
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (d < 1e-9) continue;
                int n = Math.Max(1, (int)Math.Ceiling(d / maxStep - 1e-9));
                for (int k = 1; k <= n; k++)
                {
                    double t = (double)k / n;
                    o.Add(new P3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
                }
            }
            return o;
        }

        /// <summary>
        /// Pads Z with 0 and discards it again.
        /// </summary>
        public static List<(double X, double Y)> Densify(IReadOnlyList<(double X, double Y)> pts,
            double maxStep = MaxStep) =>
            Densify(pts.Select(p => new P3(p.X, p.Y, 0)).ToList(), maxStep)
                .Select(p => (p.X, p.Y)).ToList();

        /// <summary>Chainage tích lũy (s[0] = 0).</summary>
        public static double[] Chainage(IReadOnlyList<(double X, double Y)> xy)
        {
            // Distances are in plan only; an empty route yields an empty array.
            var s = new double[xy.Count];
            for (int i = 1; i < xy.Count; i++)
                s[i] = s[i - 1] + Math.Sqrt((xy[i].X - xy[i - 1].X) * (xy[i].X - xy[i - 1].X) +
                    (xy[i].Y - xy[i - 1].Y) * (xy[i].Y - xy[i - 1].Y));
            return s;
        }

        /// <summary>Độ dốc ‰ từ hai cao độ.</summary>
        public static double GradeOf(double startZ, double endZ, double length) =>
            length <= 1e-9 ? 0 : (endZ - startZ) / length * 1000.0;

        /// <summary>Cao độ cuối lộ trình: Zvào + dốc · chiều dài.</summary>
        public static double EndZ(double startZ, double gradePermille, double length) =>
            startZ + gradePermille / 1000.0 * length;

        /// <summary>
        /// Returns one elevation per chainage entry. EndPoints spreads the change linearly by
        /// chainage, Grade applies the grade from the start, and other modes interpolate ownZ,
        /// which needs at least as many entries as chain.
        /// </summary>
        public static double[] Levels(double[] chain, TrenchCosMode mode,
            double startZ, double endZ, double grade, IReadOnlyList<double> ownZ)
        {
            int n = chain.Length;
            var z = new double[n];
            double len = n > 0 ? chain[n - 1] : 0;
            switch (mode)
            {
                case TrenchCosMode.EndPoints:
                    for (int i = 0; i < n; i++)
                        z[i] = len > 1e-9 ? startZ + (endZ - startZ) * chain[i] / len : startZ;
                    return z;
                case TrenchCosMode.Grade:
                    for (int i = 0; i < n; i++) z[i] = EndZ(startZ, grade, chain[i]);
                    return z;
                default:   // own — nội suy Z từ các đỉnh có cao độ
                    // A Z within 1e-9 of zero counts as unknown; with none known the result is
                    // null. Vertices outside the known range take the nearest known value.
                    // Example: chain 0, 10, 30 with ownZ 100, 0, 110 gives vertex 1 a value of 100
                    // + 10·10/30 ≈ 103.33.
                    var known = System.Linq.Enumerable.Range(0, n)
                        .Where(i => Math.Abs(ownZ[i]) > 1e-9).ToList();
                    if (known.Count == 0) return null;
                    for (int i = 0; i < n; i++)
                    {
                        // known is in ascending order, so binary search applies; ~hit is the first
                        // known vertex after i.
                        int hit = known.BinarySearch(i);
                        if (hit >= 0) { z[i] = ownZ[i]; continue; }
                        int k = ~hit;
                        if (k == 0) z[i] = ownZ[known[0]];
                        else if (k == known.Count) z[i] = ownZ[known[known.Count - 1]];
                        else
                        {
                            int a = known[k - 1], b = known[k];
                            double span = chain[b] - chain[a];
                            z[i] = span > 1e-9
                                ? ownZ[a] + (ownZ[b] - ownZ[a]) * (chain[i] - chain[a]) / span
                                : ownZ[a];
                        }
                    }
                    return z;
            }
        }

        /// <summary>Chiếu điểm lên polyline: chainage chân chiếu và khoảng cách tới polyline.</summary>
        public static (double S, double Dist) Project(
            IReadOnlyList<(double X, double Y)> line, double[] chain, (double X, double Y) q)
        {
            // t is clamped to each segment, and the chainage at the closest point is interpolated;
            // ties keep the earlier segment. Fewer than two points give chainage 0 and distance
            // MaxValue.
            double best = double.MaxValue, bestS = 0;
            for (int i = 1; i < line.Count; i++)
            {
                var a = line[i - 1]; var b = line[i];
                double vx = b.X - a.X, vy = b.Y - a.Y;
                double l2 = vx * vx + vy * vy;
                double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1,
                    ((q.X - a.X) * vx + (q.Y - a.Y) * vy) / l2));
                double dx = a.X + t * vx - q.X, dy = a.Y + t * vy - q.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 < best) { best = d2; bestS = chain[i - 1] + t * (chain[i] - chain[i - 1]); }
            }
            return (bestS, best == double.MaxValue ? double.MaxValue : Math.Sqrt(best));
        }

        /// <summary>Nội suy Z tại chainage s trên polyline (chain tăng dần, z[i] tại chain[i]).</summary>
        public static double ZAt(double[] chain, double[] z, double s)
        {
            int n = chain.Length;
            if (n == 0) return 0;
            if (s <= chain[0]) return z[0];
            if (s >= chain[n - 1]) return z[n - 1];
            // Keeps chain[lo] <= s < chain[hi] until the two are neighbours; s outside the range
            // takes the end value.
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (chain[m] <= s) lo = m; else hi = m; }
            double span = chain[hi] - chain[lo];
            return span <= 1e-12 ? z[lo] : z[lo] + (z[hi] - z[lo]) * (s - chain[lo]) / span;
        }

        /// <summary>Nâng từng điểm vòng theo cao độ đáy tại chân chiếu của nó lên tuyến gốc, cộng thêm rise.</summary>
        public static List<P3> Lift(IReadOnlyList<(double X, double Y)> ring,
            IReadOnlyList<(double X, double Y)> baseXy, double[] baseChain,
            double[] baseZ, double rise)
        {
            // Each point keeps its plan position and takes the bottom elevation at its projection
            // plus rise, however far it lies from the route.
            return ring.Select(p =>
            {
                var (s, _) = Project(baseXy, baseChain, p);
                return new P3(p.X, p.Y, ZAt(baseChain, baseZ, s) + rise);
            }).ToList();
        }

        /// <summary>
        /// Angles are degrees from horizontal: 10 m at 60° rises 17.32 m, and a 10 m height needs a
        /// 5.77 m run. Validate keeps FaceAngle within 5°…89.5°, so tan stays finite for it.
        /// </summary>
        public static double Rise(double dist, double angleDeg) =>
            dist * Math.Tan(angleDeg * Math.PI / 180.0);
        public static double Run(double height, double angleDeg) =>
            height / Math.Tan(angleDeg * Math.PI / 180.0);

        /// <summary>Pick gần đầu hay cuối polyline — người dùng vẽ lộ trình
        /// theo hướng nào cũng được.</summary>
        public static bool StartsAtEnd(IReadOnlyList<(double X, double Y)> xy, (double X, double Y) pick)
        {
            // A tie, or a route of fewer than two points, keeps the first vertex as the start.
            if (xy.Count < 2) return false;
            double d2((double X, double Y) a) => (a.X - pick.X) * (a.X - pick.X) + (a.Y - pick.Y) * (a.Y - pick.Y);
            return d2(xy[xy.Count - 1]) < d2(xy[0]);
        }

        /// <summary>Mọi điểm vành nằm trên mặt (điểm ngoài phạm vi mặt được bỏ qua).</summary>
        public static bool AboveAll(IEnumerable<P3> ring, Func<double, double, double?> surface)
        {
            // Points where the surface returns null pass, the comparison is strict, and an empty
            // ring returns true.
            return ring.All(p =>
            {
                var z = surface(p.X, p.Y);
                return !z.HasValue || p.Z > z.Value;
            });
        }

        /// <summary>Tổng chiều dài phần lộ trình nằm trên mặt đáy (điểm giữa đoạn trên mặt).</summary>
        public static double LengthAbove(IReadOnlyList<P3> line, Func<double, double, double?> surface, double tol = 0.01)
        {
            // A segment counts by plan length only when the surface exists at its midpoint and its
            // mean Z exceeds the surface by more than tol.
            double len = 0;
            for (int i = 1; i < line.Count; i++)
            {
                var a = line[i - 1]; var b = line[i];
                double zm = surface((a.X + b.X) / 2, (a.Y + b.Y) / 2) ?? double.NaN;
                double zmid = (a.Z + b.Z) / 2;
                if (!double.IsNaN(zm) && zmid > zm + tol)
                    len += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            return len;
        }
    }
}
