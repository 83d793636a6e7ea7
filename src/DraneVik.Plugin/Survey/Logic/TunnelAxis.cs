/*
 * Derives a tunnel centreline from two wall polylines. Both walls are sampled at the same
 * fractions of their own lengths, and each pair of samples gives one axis point at their midpoint
 * and one width as the distance between them. At walks a polyline to a given distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Nội suy tâm tuyến từ hai thành hầm: lấy điểm theo cùng tỉ lệ chiều dài trên cả hai phía, rồi lấy trung điểm.
/// </summary>
public static class TunnelAxis
{
    /// <summary>Trả lại tâm tuyến và bề rộng lò tại từng mốc.</summary>
    public static (List<(double, double)> Axis, List<double> Width) FromWalls(IReadOnlyList<(double, double)> a,
        IReadOnlyList<(double, double)> b, double step)
    {
        if (a.Count < 2 || b.Count < 2) throw new ArgumentException("Mỗi thành lò cần ít nhất 2 đỉnh.");
        double la = LineSection.Length(a), lb = LineSection.Length(b);
        if (la < 1e-9 || lb < 1e-9) throw new ArgumentException("Thành lò có chiều dài 0.");

        // đảo chiều thành thứ hai nếu ghép đầu với cuối gần hơn
        double same = D(a[0], b[0]) + D(a[^1], b[^1]);
        double opp = D(a[0], b[^1]) + D(a[^1], b[0]);
        var bb = opp < same ? b.Reverse().ToList() : b.ToList();

        // The station count comes from the longer wall, with step floored at 0.01 and n at least
        // 1. For example, lengths 100 and 96 with step 10 give n = 10, and station 3 lies at 30 on
        // a and 28.8 on b.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Max(la, lb) / Math.Max(step, 0.01)));
        var axis = new List<(double, double)>();
        var width = new List<double>();
        for (int i = 0; i <= n; i++)
        {
            double f = i / (double)n;
            var p = At(a, f * la);
            var q = At(bb, f * lb);
            axis.Add(((p.Item1 + q.Item1) / 2, (p.Item2 + q.Item2) / 2));
            width.Add(D(p, q));
        }
        return (axis, width);
    }

    static double D((double, double) p, (double, double) q)
        => Math.Sqrt((p.Item1 - q.Item1) * (p.Item1 - q.Item1) + (p.Item2 - q.Item2) * (p.Item2 - q.Item2));

    static (double, double) At(IReadOnlyList<(double, double)> line, double s)
    {
        for (int i = 0; i + 1 < line.Count; i++)
        {
            double d = D(line[i], line[i + 1]);
            // The last segment takes any remaining distance, clamped to its end point; a
            // zero-length segment returns its start.
            if (s <= d || i + 2 == line.Count)
            {
                double f = d < 1e-12 ? 0 : Math.Min(1.0, s / d);
                return (line[i].Item1 + f * (line[i + 1].Item1 - line[i].Item1), line[i].Item2 + f * (line[i + 1].Item2 - line[i].Item2));
            }
            s -= d;
        }
        return line[^1];
    }
}
