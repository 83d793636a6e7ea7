/*
 * Builds level lists, either from a given range or from a seam's heights, and cuts a TIN at each
 * level into LevelLine polylines tagged roof or floor. Slice shifts every height down by the level
 * and keeps ContourBuilder's zero contour. Summary then totals those lines per level and side,
 * matching them against the same level list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Logic;

public static class LevelPlan
{
    /// <summary>
    /// Levels start at from and step toward to, so they are multiples of step only when from is.
    /// E.g. from 10, to 0, step 3 gives 10, 7, 4, 1, returned sorted as 1, 4, 7, 10.
    /// </summary>
    public static List<double> Levels(double from, double to, double step)
    {
        if (step <= 0) throw new ArgumentException("Bước mức phải lớn hơn 0.");
        double lo = Math.Min(from, to), hi = Math.Max(from, to);
        if ((hi - lo) / step > 2000) throw new ArgumentException("Quá nhiều mức (> 2000) — tăng bước mức.");
        var list = new List<double>();
        double dir = to >= from ? 1 : -1;
        for (int i = 0; ; i++)
        {
            double z = from + dir * i * step;
            // The 1e-9 slack keeps an end level that stepping overshoots by a rounding hair.
            if (dir > 0 ? z > hi + 1e-9 : z < lo - 1e-9) break;
            list.Add(Math.Round(z, 6));
        }
        list.Sort(); return list;
    }

    // Dải mức trong vùng vỉa: mức đầu là bội số của bước ≥ z nhỏ nhất, mức cuối ≤ z lớn nhất.
    public static (double From, double To)? RangeFor(IEnumerable<double> zs, double step)
    {
        var valid = zs.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
        if (valid.Count == 0 || step <= 0) return null;
        double lo = valid.Min(), hi = valid.Max();
        // E.g. heights 103..127, step 10 give 110..120. Heights 103..107 give 110 > 100, so the
        // branch below widens the range to 100..110.
        double from = Math.Ceiling(lo / step - 1e-9) * step;
        double to = Math.Floor(hi / step + 1e-9) * step;
        if (from > to + 1e-9)   // vỉa hẹp hơn một bước — mở rộng sang bội số bao quanh
        {
            from = Math.Floor(lo / step + 1e-9) * step;
            to = Math.Ceiling(hi / step - 1e-9) * step;
        }
        // Adding 0 turns a negative zero left by rounding into plain 0.
        return (Math.Round(from, 6) + 0, Math.Round(to, 6) + 0);
    }

    // Cắt lát TIN tại các mức.
    public static List<LevelLine> Slice(TinModel tin, IReadOnlyList<double> levels, SeamSide side)
    {
        var result = new List<LevelLine>();
        if (tin.TriangleCount == 0) return result;
        var tris = new int[tin.TriangleCount * 3];
        for (int i = 0; i < tin.TriangleCount; i++) { var (a, b, c) = tin.Triangle(i); tris[3 * i] = a; tris[3 * i + 1] = b; tris[3 * i + 2] = c; }

        foreach (double level in levels)
        {
            // Levels outside the surface's height range are skipped and yield no lines.
            if (level < tin.MinZ - 1e-9 || level > tin.MaxZ + 1e-9) continue;
            // Độ cao trừ mức → đường đồng mức 0 của ContourBuilder là đường cắt tại mức.
            var surf = new TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y,
                tin.Z.Select(z => z - level).ToArray(), tris);
            // Only contours at level 0 of the shifted copy are kept; tin itself is never changed.
            foreach (var c in ContourBuilder.Build(surf, 1e7, 0))
                if (Math.Abs(c.Level) < 1e-6) result.Add(new LevelLine(level, side, c.Points, c.Closed));
        }
        return result;
    }

    public static double Length(IReadOnlyList<(double X, double Y)> pts, bool closed)
    {
        double total = 0;
        for (int i = 1; i < pts.Count; i++) total += Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
        // The closing segment is added only for closed lines of three or more points. E.g. a
        // closed unit square (0,0),(1,0),(1,1),(0,1) gives 3 + 1 = 4.
        if (closed && pts.Count > 2) total += Math.Sqrt(Math.Pow(pts[0].X - pts[^1].X, 2) + Math.Pow(pts[0].Y - pts[^1].Y, 2));
        return total;
    }

    public static List<LevelSummary> Summary(IReadOnlyList<double> levels, IReadOnlyList<LevelLine> lines)
        => levels.Select(z =>
        {
            // Lines match a level within 1e-6. A level with no lines still gets a row, with zero
            // length and count.
            var roof = lines.Where(l => Math.Abs(l.Level - z) < 1e-6 && l.Side == SeamSide.Roof).ToList();
            var floor = lines.Where(l => Math.Abs(l.Level - z) < 1e-6 && l.Side == SeamSide.Floor).ToList();
            return new LevelSummary(z, roof.Sum(l => l.Length), roof.Count, floor.Sum(l => l.Length), floor.Count);
        }).ToList();
}
