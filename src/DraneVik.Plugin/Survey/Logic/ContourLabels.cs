/*
 * Assigns each contour label's elevation to at most one polyline. Every label is measured against
 * every line with Distance. It is kept only for the nearest line, and only when that line is
 * within the label's Reach and clearly nearer than the runner-up; otherwise it is counted as
 * orphaned or ambiguous. Each line's collected values are then rounded and de-duplicated, so a
 * line gets an elevation only when its labels agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Cao độ đọc được từ vùng chữ của một đường bình độ.</summary>
/// <param name="Value">Cao độ — NULL nếu vùng chữ không có đúng một số.</param>
/// <param name="Conflicts">Mọi số gặp trong vùng chữ, đã làm tròn, không trùng, tăng dần (để cảnh báo).</param>
public sealed record ContourMatch(double? Value, IReadOnlyList<double> Conflicts)
{
    /// <summary>Vùng chữ có nhiều số khác nhau.</summary>
    public bool HasConflict => Conflicts.Count > 1;
}

/// <summary>Ghép chữ cao độ (Text Contour) với các đường bình độ.</summary>
/// <remarks>
/// Mỗi chữ được gán cho đường gần nhất trong bán kính của nó. Chữ nằm lưng chừng giữa hai
/// đường thì không gán, để tránh đường mang cao độ sai.
/// </remarks>
public static class ContourLabels
{
    /// <summary>Tỉ lệ "chắc ăn": chữ chỉ được gán cho đường gần hơn hẳn các đường khác.</summary>
    /// <remarks>
    /// Khi cả đường gần nhất lẫn đường gần nhì đều trong bán kính của chữ, khoảng cách tới đường
    /// gần nhất phải ≤ tỉ lệ này × khoảng cách tới đường gần nhì thì chữ mới được gán; ngược lại
    /// chữ bị coi là mơ hồ.
    /// </remarks>
    public const double ClearRatio = 0.6;

    /// <summary>Ghép chữ cao độ vào từng đường.</summary>
    /// <param name="lines">Các đường bình độ.</param>
    /// <param name="labels">Chữ đã đọc từ Text Contour.</param>
    /// <returns>
    /// Với mỗi đường một <see cref="ContourMatch"/>; số chữ mơ hồ giữa hai đường; số chữ không có
    /// đường nào trong bán kính.
    /// </returns>
    public static (List<ContourMatch> matches, int labelsFar, int labelsOrphan) Match(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> lines,
        IReadOnlyList<ContourLabel> labels)
    {
        // One list per line, in the same order as lines, so matches[i] always describes lines[i],
        // even for a line that received no label.
        var buckets = lines.Select(_ => new List<double>()).ToList();
        int far = 0, orphan = 0;

        foreach (var lb in labels)
        {
            // gần nhất / gần nhì trong một lượt.
            double best = double.MaxValue, runner = double.MaxValue;
            int bi = -1;
            for (int j = 0; j < lines.Count; j++)
            {
                double d = Distance(lines[j], lb.X, lb.Y);
                // The comparisons are strict, so an equal distance lands in runner and two equally
                // near lines count as ambiguous. Only when both distances are zero does the
                // ambiguity test fail, and the lower index wins.
                if (d < best) { runner = best; best = d; bi = j; }
                else if (d < runner) { runner = d; }
            }

            // bi stays -1 when there are no lines or all are empty, because Distance then returns
            // double.MaxValue, which never beats the start value.
            if (bi < 0 || best > lb.Reach)
            {
                orphan++;
                continue;
            }

            // Không chắc ăn giữa hai đường: bỏ qua thay vì gán sai.
            if (runner <= lb.Reach && best > ClearRatio * runner)
            {
                // Example with Reach 5: best 3 and runner 4 give 3 > 0.6 × 4 = 2.4, so the label
                // lands here. Best 2 and runner 4 is assigned. A runner beyond Reach never blocks
                // assignment.
                far++;
                continue;
            }

            buckets[bi].Add(lb.Value);
        }

        var matches = buckets.Select(v =>
        {
            // Rounding to three decimals merges 120.0 and 120.0004. Exactly one distinct value
            // becomes Value. None or several leave Value null, and the sorted list is kept as
            // Conflicts.
            var distinct = v.Select(x => Math.Round(x, 3)).Distinct()
                            .OrderBy(x => x).ToList();
            return new ContourMatch(distinct.Count == 1 ? distinct[0] : null, distinct);
        }).ToList();

        return (matches, far, orphan);
    }

    /// <summary>Khoảng cách từ một điểm tới đường gấp khúc.</summary>
    public static double Distance(IReadOnlyList<(double X, double Y)> line, double x, double y)
    {
        if (line.Count == 0) return double.MaxValue;
        if (line.Count == 1)
        {
            return Math.Sqrt((line[0].X - x) * (line[0].X - x) + (line[0].Y - y) * (line[0].Y - y));
        }

        double best = double.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i];
            var (bx, by) = line[i + 1];
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // A near-zero segment counts as its start point, which avoids dividing by zero.
            // Otherwise t projects the point onto the segment and is clamped to [0, 1], so points
            // past an end are measured to that endpoint.
            double t = len2 < 1e-18
                ? 0
                : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len2));
            double px = ax + t * dx - x, py = ay + t * dy - y;
            best = Math.Min(best, Math.Sqrt(px * px + py * py));
        }
        return best;
    }
}
