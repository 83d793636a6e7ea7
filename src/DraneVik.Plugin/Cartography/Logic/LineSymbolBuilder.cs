/*
 * Turns a line style and a path into a flat list of CartoShape values without touching the
 * drawing. Build cleans the path and derives the factor k, then emits the main stroke, the offset
 * parallels and the repeated symbols, in that order. Dashed strokes go through AddDashed, symbol
 * positions come from Stations, and each symbol primitive is moved into place by Place. Both the
 * dash and the symbol steps check the running shape count against MaxShapes before they add
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// Dựng hình học ký hiệu ĐƯỜNG từ đường dẫn: nét chính (liền/đứt), các đường song song
/// (nét đứt riêng theo mẫu của nó, không có mẫu → nét liền), ký hiệu lặp theo chu kỳ
/// (xoay theo tiếp tuyến, có thể lật trái/phải xen kẽ). Cỡ = mm × hệ số ÷ 1000 × tỷ lệ
/// bản đồ; flip đảo phía. Thuần, không đụng bản vẽ.
/// </summary>
public static class LineSymbolBuilder
{
    /// <summary>Giới hạn số hình dựng ra — phòng nét chấm/tỷ lệ phi lý: vượt → ném
    /// ArgumentException.</summary>
    public const int MaxShapes = 60_000;

    public static List<CartoShape> Build(
        LineStyle st, IReadOnlyList<(double X, double Y)> path, bool closed,
        int scale, double sizeFactor = 1, bool flip = false)
    {
        // Validation comes first, so a bad scale throws even when the path would produce nothing.
        if (scale <= 0 || sizeFactor <= 0) throw new ArgumentException("Tỷ lệ và hệ số cỡ phải dương.");
        var p = CartoGeometry.Clean(path, closed);
        // A closed path needs at least three points, so a two-point closed path is drawn as an
        // open one.
        if (closed && p.Count < 3) closed = false;
        var outp = new List<CartoShape>();
        if (p.Count < 2) return outp;

        // Worked example: scale 2000 and sizeFactor 1 give k = 2, so a 0.5 mm width becomes 1.0
        // drawing unit.
        double k = scale / 1000.0 * sizeFactor;   // mm in → m trên bản vẽ
        double side = flip ? -1.0 : 1.0;
        double len = CartoGeometry.Length(p, closed);
        // A zero-length path returns an empty list, so it gets no main stroke either.
        if (len < 1e-9) return outp;

        // Nét chính.
        switch (st.Main)
        {
            case MainStroke.Solid:
                outp.Add(new CartoShape(ShapeKind.Polyline, p, closed,
                    st.MainWidthMm * k, 0, "", 0, 0, false, true));
                break;
            case MainStroke.Dashed:
                // An empty or null MainPattern falls back to a solid stroke; any MainStroke value
                // other than Solid or Dashed adds no main stroke.
                if (st.MainPattern is { Length: > 0 } gap)
                    AddDashed(outp, p, closed, gap, st.MainWidthMm, k);
                else outp.Add(new CartoShape(ShapeKind.Polyline, p, closed,
                    st.MainWidthMm * k, 0, "", 0, 0, false, true));
                break;
        }

        // Đường song song = nét đứt riêng theo mẫu của nó (không mẫu → nét liền),
        // dời khỏi đường tâm theo khoảng cách của nó.
        foreach (var gn in st.Parallels)
        {
            // The offset distance is negated when flip is set, which moves the parallel to the
            // other side.
            var off = CartoGeometry.Offset(p, closed, gn.OffsetMm * k * side);
            if (gn.Pattern is { Length: > 0 } gapg)
                AddDashed(outp, off, closed, gapg, gn.WidthMm, k);
            else
                outp.Add(new CartoShape(ShapeKind.Polyline, off, closed,
                    gn.WidthMm * k, 0, "", 0, 0, false, false));
        }

        // Ký hiệu lặp theo chu kỳ.
        foreach (var d in st.Decos)
        {
            // A negative StartMm is passed as -1, which puts Stations into its
            // midpoint-of-each-interval mode.
            var ss = Stations(len, d.StepMm * k, d.StartMm < 0 ? -1 : d.StartMm * k, closed);
            // The product is widened to long so that a huge station count cannot overflow before
            // it is compared with the limit.
            if ((long)ss.Count * d.Prims.Count + outp.Count > MaxShapes)
                throw new ArgumentException(
                    $"Ký hiệu \"{st.Name}\" ra quá nhiều hình ({(long)ss.Count * d.Prims.Count:0}) — kiểm tỷ lệ bản đồ / đơn vị bản vẽ (mét).");
            for (int i = 0; i < ss.Count; i++)
            {
                var (px, py, ang) = CartoGeometry.At(p, closed, ss[i]);
                // With Alternate set, every odd station mirrors its symbol on top of the global
                // flip.
                double s = side * ((d.Alternate && i % 2 == 1) ? -1 : 1);
                foreach (var prim in d.Prims)
                    outp.Add(Place(prim, px, py, ang, k, s, d.WidthMm * k));
            }
        }
        return outp;
    }

    /// <summary>Các mốc dọc đường, chia đều theo chu kỳ (làm tròn, ít nhất 1). Mở và
    /// start ≥ 0 → từ start đến len − start, gồm cả hai đầu; kín và start ≥ 0 → bắt đầu
    /// từ 0; còn lại → điểm giữa mỗi khoảng.</summary>
    public static List<double> Stations(double len, double step, double start, bool closed)
    {
        var st = new List<double>();
        if (step <= 1e-9 || len <= 1e-9) return st;
        if (start >= 0 && !closed)
        {
            // Example for an open path: len 100, step 30 and start 5 give span 90, nn 3 and
            // stepLen 30, so the stations are 5, 35, 65 and 95.
            double span = len - 2 * start;
            if (span <= 1e-9) { st.Add(len / 2); return st; }
            int nn = Math.Max(1, (int)Math.Round(span / step));
            double stepLen = span / nn;
            for (int i = 0; i <= nn; i++) st.Add(start + i * stepLen);
        }
        else
        {
            // Example with len 100 and step 30: nn2 is 3 and stepLen2 is 33.3, so a closed path
            // gets 0, 33.3 and 66.7, and the midpoint mode gets 16.7, 50 and 83.3.
            int nn2 = Math.Max(1, (int)Math.Round(len / step));
            double stepLen2 = len / nn2;
            for (int i = 0; i < nn2; i++)
                st.Add(closed && start >= 0 ? i * stepLen2 : (i + 0.5) * stepLen2);
        }
        return st;
    }

    private static void AddDashed(List<CartoShape> r, IReadOnlyList<(double, double)> p,
        bool closed, double[] pattern, double widthMm, double k)
    {
        var segs = CartoGeometry.Dashes(CartoGeometry.Length(p, closed), pattern, k, closed);
        // The limit counts the shapes already in r, so several dashed strokes share the same
        // MaxShapes budget.
        if (segs.Count + r.Count > MaxShapes)
            throw new ArgumentException(
                $"Nét đứt ra quá nhiều đoạn ({segs.Count}) — kiểm tỷ lệ bản đồ / đơn vị bản vẽ (mét).");
        // Example: a 0.2 mm width gives 0.12, which is raised to the 0.15 mm floor and then scaled
        // by k.
        double minMm = Math.Max(widthMm * 0.6, 0.15) * k;   // đoạn dài 0 (chấm) → chấm tròn đặc
        foreach (var (a, b) in segs)
        {
            if (b - a < 1e-9)
            {
                var (cx, cy, _) = CartoGeometry.At(p, closed, a);
                r.Add(new CartoShape(ShapeKind.Circle, new[] { (cx, cy) },
                    true, 0, minMm, "", 0, 0, false, false));
                continue;
            }
            r.Add(new CartoShape(ShapeKind.Polyline, CartoGeometry.SubPath(p, closed, a, b),
                false, widthMm * k, 0, "", 0, 0, false, false));
        }
    }

    /// <summary>Đặt 1 hình cơ sở lên mốc: toạ độ × k, Y × side (lật), xoay theo góc
    /// tiếp tuyến, dời đến mốc.</summary>
    internal static CartoShape Place(SymPrim prim, double x, double y, double a,
        double k, double side, double width)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        (double X, double Y) T((double u, double v) q)
        {
            // Side negates only the cross-track coordinate before rotation, so a flip mirrors the
            // primitive across the tangent.
            double v = q.v * side;
            return (x + k * (q.u * c - v * s), y + k * (q.u * s + v * c));
        }
        return prim.Kind switch
        {
            SymPrimKind.Line => new CartoShape(ShapeKind.Polyline,
                new[] { T((prim.X1, prim.Y1)), T((prim.X2, prim.Y2)) },
                false, width, 0, "", 0, 0, false, false),
            SymPrimKind.Circle => new CartoShape(ShapeKind.Circle, new[] { T((prim.X1, prim.Y1)) },
                prim.Filled, 0, prim.R * k, "", 0, 0, false, false),
            SymPrimKind.Fill => new CartoShape(ShapeKind.Fill, (prim.Pts ?? Array.Empty<(double, double)>()).Select(T).ToList(), true,
                0, 0, "", 0, 0, false, false),
            SymPrimKind.Text => new CartoShape(ShapeKind.Text, new[] { T((prim.X1, prim.Y1)) },
                false, 0, 0, prim.Text, prim.R * k, a, false, false),
            _ => new CartoShape(ShapeKind.Polyline, (prim.Pts ?? Array.Empty<(double, double)>()).Select(T).ToList(), prim.Closed, width,
                0, "", 0, 0, false, false)
        };
    }
}
