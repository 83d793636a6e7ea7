/*
 * Pure geometry for adding vertices to polyline segments, with no document or transaction access.
 * Densify walks each segment and asks Parts for that segment's own count, based on the length from
 * SegmentLength. DivideSegment then emits the segment's start vertex plus the new ones; the end
 * vertex is left to the next segment, or added once at the end of an open polyline. CountAdded
 * applies the same length and Parts rules without building vertices, so its total equals Densify's
 * added count and can be checked against ConfirmTotal first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    // Chia nhật đỉnh POLYLINE — thuần toán: không COM, không Document/Transaction.
    //  - "Số phần": mỗi cạnh dày vài điểm bất kể cạnh đó đang rất to hay rất nhỏ.
    //  - "Khoảng cách": mỗi đoạn dài không quá T mét.
    // Đoạn cong (bulge) chia tiếp trên CUNG cũ nên giữ nguyên hình.
    public static class VertexDensify
    {
        // Ngưỡng "chia lố": 10.000 phần/cạnh — gấp nhiều lần nhu cầu thật.
        public const int MaxParts = 10000;
        /// <summary>
        /// Lengths at or below Eps count as zero: such segments keep one part and add no vertices.
        /// </summary>
        const double Eps = 1e-12;

        // Hỏi xác nhận khi tổng số điểm mới vượt ngưỡng này.
        public const long ConfirmTotal = 200000L;

        // Số phần của một đoạn: "Số phần" = đúng value phần (làm tròn, và ÍT NHẤT 1 —
        // không còn "0 là khỏi chia"); "Khoảng cách" = ceil(length / value).
        public static int Parts(double length, DensifyMode mode, double value)
        {
            // Count mode ignores length. The value is rounded (midpoint to even, so 2.5 gives 2)
            // and clamped to 1..MaxParts, so 0 or a negative gives 1 and 3.6 gives 4.
            if (mode == DensifyMode.Count)
            {
                if (double.IsNaN(value)) return 1;
                return (int)Math.Max(1, Math.Min(MaxParts, Math.Round(value)));
            }
            // Distance mode falls back to one part for a non-positive or NaN spacing, and for a
            // zero or infinite length.
            if (!(value > 0) || !(length > Eps) || double.IsInfinity(length)) return 1;
            // The small subtraction keeps exact multiples from rounding up through float noise:
            // length 10 with spacing 2.5 stays 4 parts, while spacing 3 gives ceil(3.33) = 4.
            double n = Math.Ceiling(length / value - 1e-9);
            return (int)Math.Max(1, Math.Min(MaxParts, n));
        }

        // Số điểm sẽ THÊM (tổng số phần − số đoạn) — dùng để xin xác nhận trước khi
        // chia quá nhiều (ví dụ chia 1m cho đường dài 20 km).
        public static long CountAdded(IReadOnlyList<DVertex> vertices, bool closed, DensifyMode mode, double value)
        {
            int n = vertices.Count;
            if (n < 2) return 0;
            int segs = closed ? n : n - 1;
            long added = 0;
            for (int i = 0; i < segs; i++)
            {
                double len = SegmentLength(vertices[i], vertices[(i + 1) % n]);
                if (len > Eps) added += (Parts(len, mode, value) - 1);
            }
            return added;
        }

        // Số phần của đoạn có bị kẹp ở MaxParts không (để báo riêng).
        static bool WouldCap(double length, DensifyMode mode, double value)
        {
            // Mirrors the clamp in Parts, so it is true exactly when the limit cut the count; a
            // NaN count compares false.
            if (mode == DensifyMode.Count) return Math.Round(value) > MaxParts;
            return value > 0 && length > Eps && Math.Ceiling(length / value - 1e-9) > MaxParts;
        }

        // Chiều dài một đoạn: nhánh thẳng = khoảng cách 2D (khớp Length của
        // AutoCAD); nhánh cong = chiều dài CUNG (bán kính × 4·atan|bulge|).
        public static double SegmentLength(DVertex a, DVertex b)
        {
            double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z;
            double chord = Math.Sqrt(ex * ex + ey * ey);
            // Zero bulge or coincident ends use the straight 3D distance. Otherwise the arc length
            // is R·|θ|, with θ = 4·atan(bulge) and R = chord / (2·sin(|θ|/2)), so Z is left out.
            // Example: bulge 1 and chord 2 give θ = π, R = 1 and length π.
            if (Math.Abs(a.Bulge) < Eps || chord < Eps)
                return Math.Sqrt(ex * ex + ey * ey + ez * ez);
            double arc = 4.0 * Math.Atan(a.Bulge);                  // góc ở tâm, có dấu
            return chord / (2.0 * Math.Sin(Math.Abs(arc) / 2.0)) * Math.Abs(arc);
        }

        // Một đoạn → n đoạn NỐI TIẾP (điểm thêm bulge 0, nội suy bề rộng theo chiều dài).
        public static List<DVertex> DivideSegment(DVertex a, DVertex b, int n)
        {
            var outp = new List<DVertex>(Math.Max(1, n));
            // Returns n vertices, each the start of one sub-segment, and never b itself; with n ≤
            // 1 the start vertex returns unchanged, keeping its bulge and widths.
            if (n <= 1) { outp.Add(a); return outp; }

            double sw = a.StartWidth, ew = a.EndWidth;
            // Width runs linearly by index; sub-segment k goes from W(k) to W(k+1), so
            // neighbouring pieces meet at the same width.
            double W(int k) { return sw + (ew - sw) * k / n; }

            double ex = b.X - a.X, ey = b.Y - a.Y;
            double chord = Math.Sqrt(ex * ex + ey * ey);

            if (Math.Abs(a.Bulge) < Eps || chord < Eps)
            {
                // Cạnh THẲNG (kể cả chord≈0: không tính được tâm — lùi về nội suy
                // thẳng để khỏi NaN).
                for (int k = 0; k < n; k++)
                {
                    double t = k / (double)n;
                    outp.Add(new DVertex(a.X + ex * t, a.Y + ey * t,
                        a.Z + (b.Z - a.Z) * t, 0, W(k), W(k + 1)));
                }
                return outp;
            }

            double arcA = 4.0 * Math.Atan(a.Bulge);        // có dấu
            // Each of the n equal sub-arcs spans θ/n, so every new vertex carries bulge
            // tan(θ/(4n)) and the pieces stay on the original arc.
            double sub = Math.Tan(arcA / (4.0 * n));       // bulge từng đoạn con (b' = tan(av/4))
            double R = chord / (2.0 * Math.Sin(Math.Abs(arcA) / 2.0));
            // Puts the centre on the chord's perpendicular bisector, offset by h times the chord
            // vector turned 90°. Bulge 1 gives h = 0, the chord midpoint, as for a semicircle.
            double h = (1.0 - a.Bulge * a.Bulge) / (4.0 * a.Bulge);
            double mx = (a.X + b.X) / 2.0 - ey * h, my = (a.Y + b.Y) / 2.0 + ex * h;
            double startAngle = Math.Atan2(a.Y - my, a.X - mx);

            for (int k = 0; k < n; k++)
            {
                double t = k / (double)n;
                double x, y;
                // The first point reuses a's exact coordinates so the segment still starts where
                // the previous one ended; later points step the angle by θ/n around the centre.
                if (k == 0) { x = a.X; y = a.Y; }           // gốc giữ nguyên — topology khớp
                else
                {
                    x = mx + R * Math.Cos(startAngle + arcA * t);
                    y = my + R * Math.Sin(startAngle + arcA * t);
                }
                outp.Add(new DVertex(x, y, a.Z + (b.Z - a.Z) * t, sub, W(k), W(k + 1)));
            }
            return outp;
        }

        // Chia nguyên polyline: mỗi cạnh theo số phần của CHÍNH cạnh đó.
        public static DensifyResult Densify(IReadOnlyList<DVertex> vertices, bool closed,
                                            DensifyMode mode, double value)
        {
            int n = vertices.Count;
            var outp = new List<DVertex>(n);
            int added = 0, capped = 0;
            if (n < 2) { outp.AddRange(vertices); return new DensifyResult(outp, 0, false); }

            int segs = closed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                if (i >= segs) { outp.Add(vertices[i]); continue; }    // đỉnh cuối (polyline hở)
                DVertex a = vertices[i], b = vertices[(i + 1) % n];
                double len = SegmentLength(a, b);
                int parts = len > Eps ? Parts(len, mode, value) : 1;
                // Capping is only reported through the result flag; the clamped count is still
                // used.
                if (len > Eps && WouldCap(len, mode, value)) capped++;
                var seg = DivideSegment(a, b, parts);
                outp.AddRange(seg);
                added += seg.Count - 1;
            }
            return new DensifyResult(outp, added, capped > 0);
        }
    }
}
