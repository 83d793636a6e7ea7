/*
 * Derives the centerline of a new tunnel from two polylines, each given as points plus one bulge
 * per segment. FromTwo tries each line as the old one and the other as the new one, in both
 * directions. Project checks that the new line's start lies on the old line, and the result runs
 * from an old-line end to that touch point, then along the new line. The lowest-cost candidate
 * wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polyfills;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    /// <summary>Nối lò lần 2 — dẫn hướng tim nối.</summary>
    public static class JunctionInput
    {
        /// <summary>Đảo ngược ĐẦU VÀO tim mới. bulge pts[i] nằm trên đoạn i→i+1; tim ngược thì
        /// đoạn đảo thành |i+1→i|, mép lõm của đoạn ngược = −bulge(đoạn gốc) (cung bù).</summary>
        public static (List<V2> pts, List<double> bulges) Reverse(
            System.Collections.Generic.IReadOnlyList<V2> pts,
            System.Collections.Generic.IReadOnlyList<double> bulges)
        {
            var np = pts.Reverse().ToList();
            var ng = new List<double>();
            // Bulge i belongs to segment i→i+1, so walking i down from the last segment gives the
            // reversed order, and a missing bulge counts as 0. The final 0 pads the last point,
            // e.g. bulges [b0, b1, 0] on three points become [−b1, −b0, 0].
            for (int i = pts.Count - 2; i >= 0; i--)
                ng.Add(-(i < bulges.Count ? bulges[i] : 0));
            ng.Add(0);
            return (np, ng);
        }

        static (V2 pt, double dist, int segIdx) Project(System.Collections.Generic.IReadOnlyList<V2> line, V2 q)
        {
            (V2 pt, double dist, int segIdx) best = (line[0], double.MaxValue, 0);
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i]; var ab = line[i + 1] - a;
                // The clamped parameter keeps the foot on the segment, and a zero-length segment
                // uses its start point. Bulges are ignored, so arcs are measured by their chords.
                double t = ab.Dot(ab) < 1e-12 ? 0 : ((q - a).Dot(ab) / ab.Dot(ab)).Clamp(0, 1);
                var p = a + ab * t; double d = (q - p).Len;
                if (d < best.dist) best = (p, d, i);
            }
            return best;
        }

        static double Length(System.Collections.Generic.IReadOnlyList<V2> pts)
        {
            double len = 0;
            for (int i = 1; i < pts.Count; i++) len += (pts[i] - pts[i - 1]).Len;
            return len;
        }

        /// <summary>Suy ra tim lò mới (C) từ hai đường tim A,B — tim mới bắt đầu hoặc KẾT THÚC
        /// trên tim cũ. C đi từ một đầu tim cũ tới điểm chạm rồi nối tiếp theo tim mới.
        /// Trả null + error khi hai tim không chạm nhau.</summary>
        public static (List<V2> pts, List<double> bulges)? FromTwo(
            System.Collections.Generic.IReadOnlyList<V2> a,
            System.Collections.Generic.IReadOnlyList<double> ab,
            System.Collections.Generic.IReadOnlyList<V2> b,
            System.Collections.Generic.IReadOnlyList<double> bb,
            out string? error)
        {
            error = null;
            if (a.Count < 2 || b.Count < 2)
            { error = "Mỗi đường tim phải có ít nhất 2 điểm."; return null; }

            var cands = new List<(List<V2> pts, List<double> bulges, double cost)>();
            void Try(System.Collections.Generic.IReadOnlyList<V2> oldL,
                System.Collections.Generic.IReadOnlyList<V2> newL, System.Collections.Generic.IReadOnlyList<double> newB)
            {
                double tol = Math.Max(0.02 * Length(newL), 1e-6);
                foreach (bool rev in new[] { false, true })
                {
                    List<V2> np; List<double> nb;
                    if (!rev) { np = newL.ToList(); nb = newB.ToList(); }
                    else (np, nb) = Reverse(newL, newB);
                    var (pt, dist, _) = Project(oldL, np[0]);
                    if (dist > tol) continue;                   // đầu tim mới phải nằm trên tim cũ
                    double la = Length(oldL);
                    double d0 = (pt - oldL[0]).Len, dN = (pt - oldL[^1]).Len;
                    double common = Math.Max(1e-6, 0.01 * la); // 1% tim cũ = vùng dùng chung tự nhiên
                    var anchor = d0 > common ? oldL[0] : oldL[^1];
                    if ((anchor - pt).Len <= common) continue;  // tim cũ còn dùng được, không lò nào nối
                    var pts = new List<V2> { anchor, pt };
                    var bulges = new List<double> { 0 };
                    // The new line's first point is replaced by its projection pt, so the result
                    // has one more point than the new line, and the anchor-to-pt segment gets
                    // bulge 0.
                    for (int i = 1; i < np.Count; i++) pts.Add(np[i]);
                    for (int i = 0; i < np.Count - 1; i++) bulges.Add(i < nb.Count ? nb[i] : 0);
                    bulges.Add(0);
                    bool loopish = Math.Min(d0, dN) > common;   // cả hai đầu cũ đều sẵn chỗ nối
                    // A touch away from both old ends costs just its distance, while one within 1%
                    // of an end adds 1e9, so junctions inside the old line are preferred.
                    cands.Add((pts, bulges, (loopish ? 0 : 1e9) + dist));
                }
            }
            Try(a, b, bb);
            Try(b, a, ab);

            if (cands.Count == 0)
            { error = "Hai đường tim không chạm nhau: một đầu tim lò mới phải nằm trên tim lò cũ."; return null; }
            // OrderBy is stable, so on equal cost the earlier candidate is kept, with A as the
            // unreversed old line first.
            var best = cands.OrderBy(c => c.cost).First();
            return (best.pts, best.bulges);
        }
    }
}
