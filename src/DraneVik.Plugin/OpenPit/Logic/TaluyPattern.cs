/*
 * Checks hatching options and turns a crest line and an optional toe line into slope tick
 * segments. It also reads the text tag stored on those ticks. Ticks walks evenly spaced stations
 * along one line and picks for each a direction and a length toward the other line, by FirstHit or
 * by the closest point. It shortens every tick IsLong marks short by ShortRatio. Ticks itself
 * guards only a non-positive Step, so the other option values rely on Validate.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Tùy chọn vẽ vạch mái taluy (FR-3.9.8). Thuần — không Acad.</summary>
public sealed class TaluyOptions
{
    /// <summary>Hướng vạch: vuông góc với đường lấy trạm, hoặc hướng tới điểm
    /// gần nhất trên đường đích.</summary>
    public TaluyDirection Direction { get; set; }
    /// <summary>
    /// Distance along the line between stations; the first station sits half a step in.
    /// </summary>
    public double Step { get; set; } = 5;
    /// <summary>Đan vạch dài / ngắn (mặc định 1 dài, 1 ngắn): mỗi vòng `LongCount`
    /// vạch dài, `ShortCount` vạch ngắn, ngắn = `ShortRatio` × dài.</summary>
    public int LongCount { get; set; } = 1;
    public int ShortCount { get; set; } = 1;
    public double ShortRatio { get; set; } = 0.5;
    /// <summary>
    /// Applies only when a target line exists; without one the fixed length is always used.
    /// </summary>
    public bool UseFixedLength { get; set; }
    public double FixedLength { get; set; } = 5;
    /// <summary>Với chiều dài cố định: tỉa vạch tại điểm cắt đầu tiên với
    /// đường đích (FR-3.9.8).</summary>
    public bool TrimAtToe { get; set; } = true;
    /// <summary>
    /// Swaps which line carries the stations when a toe exists; without one it turns ticks to the
    /// left of the walking direction.
    /// </summary>
    public bool Reverse { get; set; }
    /// <summary>Ghép mép · chân hàng loạt (FR-3.9.9): ngưỡng khoảng cách
    /// trung bình mép – chân (m); 0 = tự động theo trung vị.</summary>
    public double BatchMaxDistance { get; set; }
    /// <summary>Tùy chọn cho chân không ghép được khi chạy hàng loạt
    /// (FR-3.9.9); mặc định tắt.</summary>
    public bool BatchUnpairedFixed { get; set; }

    /// <summary>Kiểm tra tùy chọn (null = hợp lệ).</summary>
    public string? Validate()
    {
        // Only the first failure is returned; negated tests such as !(Step > 0) also reject NaN.
        if (BatchMaxDistance < 0 || double.IsNaN(BatchMaxDistance))
            return "Khoảng cách mép – chân tối đa (hàng loạt) phải ≥ 0 (0 = tự động).";
        if (!(Step > 0)) return "Khoảng cách vạch phải > 0.";
        if (LongCount < 1) return "Số vạch dài liên tiếp phải ≥ 1.";
        if (ShortCount < 0) return "Số vạch ngắn xen giữa không được âm.";
        // ShortRatio is checked only when short ticks occur, so any ratio passes with ShortCount
        // 0.
        if (ShortCount > 0 && (!(ShortRatio > 0) || !(ShortRatio <= 1)))
            return "Tỷ lệ vạch ngắn / dài phải trong khoảng (0; 1].";
        // FixedLength is checked even with UseFixedLength off, since Ticks also uses it when there
        // is no target line.
        if (!(FixedLength > 0)) return "Chiều dài vạch cố định phải > 0.";
        return null;
    }
}

/// <summary>Thuật toán vạch mái taluy: trạm dọc tuyến, giao cắt với
/// đường mép/chân (FR-3.9.8). Thuần — không Acad.</summary>
public static class TaluyPattern
{
    /// <summary>True cho vạch dài ở chỉ số vạch thứ <paramref name="k"/>: mẫu lặp
    /// `LongCount` dài + `ShortCount` ngắn; `ShortCount` = 0 thì mọi vạch đều dài.</summary>
    public static bool IsLong(int k, int longCount, int shortCount)
    {
        int l = Math.Max(1, longCount), s = Math.Max(0, shortCount);
        // LongCount 2 and ShortCount 1 give a cycle of 3: k 0 and 1 long, 2 short, 3 long again.
        // Values below the minimum are lifted, so LongCount 0 acts as 1.
        return k % (l + s) < l;
    }

    /// <summary>Trạm: (điểm, vector đơn vị tiếp tuyến) cách đều <paramref name="step"/>
    /// dọc theo đa tuyến, bắt đầu từ <paramref name="step"/>/2.</summary>
    public static IEnumerable<((double X, double Y) P, (double X, double Y) Dir)> Stations(
        IReadOnlyList<(double X, double Y)> line, double step)
    {
        // Step 5 over segments 3 and 10 long gives stations at 2.5, 7.5 and 12.5; the second lies
        // 4.5 into the second segment, t = 0.45.
        double next = step / 2, walked = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i]; var (bx, by) = line[i + 1];
            double segLen = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Zero-length segments are skipped so no direction divides by zero; each station keeps
            // the tangent of its own segment.
            while (segLen > 1e-9 && next <= walked + segLen)
            {
                double t = (next - walked) / segLen;
                yield return ((ax + t * (bx - ax), ay + t * (by - ay)),
                              ((bx - ax) / segLen, (by - ay) / segLen));
                next += step;
            }
            walked += segLen;
        }
    }

    /// <summary>Tham số t nhỏ nhất trong (eps, maxT] mà tia p + t·u cắt một
    /// đoạn của đường; null nếu không cắt.</summary>
    public static double? FirstHit(
        IReadOnlyList<(double X, double Y)> line, (double X, double Y) p, (double X, double Y) u, double maxT, double eps = 1e-6)
    {
        double? best = null;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (x0, y0) = line[i]; var (x1, y1) = line[i + 1];
            double ex = x1 - x0, ey = y1 - y0;
            // den is the cross product of ray and segment; near zero they are parallel and have no
            // single crossing.
            double den = u.X * ey - u.Y * ex;
            if (Math.Abs(den) < 1e-12) continue;
            double rx = x0 - p.X, ry = y0 - p.Y;
            // t is the distance along the ray when u is a unit vector, s the position on the
            // segment from 0 to 1; the tolerances accept hits at segment ends.
            double t = (rx * ey - ry * ex) / den;
            double s = (rx * u.Y - ry * u.X) / den;
            // t must exceed eps so a ray starting on the line does not hit itself at its start.
            if (s < -1e-9 || s > 1 + 1e-9 || t <= eps || t > maxT + 1e-9) continue;
            if (best is null || t < best) best = t;
        }
        return best;
    }

    /// <summary>Tập vạch mái taluy, mỗi vạch là (điểm đầu, điểm cuối). Trạm lấy
    /// trên <paramref name="crest"/> (hoặc <paramref name="toe"/> khi Reverse),
    /// vạch hướng tới đường còn lại (FR-3.9.8).</summary>
    /// <param name="maxLength">Chiều dài tối đa một vạch (m): vạch dài hơn bị
    /// bỏ hẳn, không rút ngắn. Mặc định không giới hạn.</param>
    public static List<((double X, double Y) P1, (double X, double Y) P2)> Ticks(
        IReadOnlyList<(double X, double Y)> crest,
        IReadOnlyList<(double X, double Y)>? toe,
        TaluyOptions o,
        double maxLength = double.MaxValue)
    {
        var ticks = new List<((double X, double Y) P1, (double X, double Y) P2)>();
        bool haveTaluy = toe != null && toe.Count >= 2;
        // A crest under two points gives no ticks; a toe under two points counts as no toe.
        if (crest.Count < 2 || o.Step <= 0) return ticks;
        var steps = haveTaluy && o.Reverse ? toe! : crest;
        var target = haveTaluy ? (o.Reverse ? crest : toe)! : null;
        int k = 0;
        foreach (var (m, dir) in Stations(steps, o.Step))
        {
            // k counts every station, including ones skipped later, so the long/short pattern
            // stays tied to station positions.
            double require = IsLong(k++, o.LongCount, o.ShortCount) ? 1 : o.ShortRatio;
            (double X, double Y) u; double len;
            // Without a target the normal (dir.Y, -dir.X) lies to the right of the walking
            // direction.
            if (target is null)
            {
                // Không có đường đích: vạch vuông góc, chiều dài cố định.
                u = o.Reverse ? (-dir.Y, dir.X) : (dir.Y, -dir.X);
                len = o.FixedLength;
            }
            else
            {
                (double X, double Y) tgt = Taluy.Closest(target, m);
                double dx = tgt.X - m.X, dy = tgt.Y - m.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // A station lying on the target gets no tick.
                if (d < 1e-6) continue;
                if (o.Direction == TaluyDirection.Perpendicular)
                {
                    u = (dir.Y, -dir.X);
                    // The normal is flipped when it points away from the closest target point, so
                    // perpendicular ticks face the target.
                    if (u.X * dx + u.Y * dy < 0) u = (-u.X, -u.Y);
                }
                else u = (dx / d, dy / d);
                // Otherwise perpendicular ticks run to the first crossing, searched up to 50 times
                // the closest distance or maxLength, falling back to that distance; toward-closest
                // ticks go straight to the closest point.
                if (o.UseFixedLength)
                {
                    len = o.FixedLength;
                    // With TrimAtToe a fixed tick stops at the first crossing if that comes before
                    // its full length.
                    if (o.TrimAtToe && FirstHit(target, m, u, len) is { } t) len = t;
                }
                else if (o.Direction == TaluyDirection.Perpendicular)
                    len = FirstHit(target, m, u, Math.Min(maxLength, d * 50)) ?? d;
                else
                {
                    // A toward-closest tick longer than maxLength is dropped, not shortened.
                    if (d > maxLength) continue;
                    ticks.Add((m, (m.X + dx * require, m.Y + dy * require)));
                    continue;
                }
            }
            // len is tested before the short ratio applies, so a short tick is dropped whenever
            // its full length would exceed maxLength.
            if (len < 1e-6 || len > maxLength) continue;
            ticks.Add((m, (m.X + u.X * len * require, m.Y + u.Y * len * require)));
        }
        return ticks;
    }
}

/// <summary>Trạng thái phiên dựng do người dùng chỉnh (FR-3.9.8).</summary>
public sealed class TaluySetRecord
{
    public string Tag { get; set; } = "";
    public TaluyOptions Options { get; set; } = new();
    public double MaxLength { get; set; }
}

/// <summary>Nhãn gắn vạch taluy (FR-3.9.8): TALUY|mép|chân[|S0~S1].
/// <paramref name="Toe"/> rỗng khi không có chân ("-"); <paramref name="S0"/> và
/// <paramref name="S1"/> chỉ có khi nhãn mang đoạn trạm.</summary>
public readonly record struct TaluyTagInfo(string Crest, string Toe, double? S0, double? S1)
{
    public const string Prefix = "TALUY|";
    public bool HasToe => Toe.Length > 0;
    public bool IsStretch => S0.HasValue && S1.HasValue;

    public static TaluyTagInfo? Parse(string? tag)
    {
        // The prefix must match exactly, case included.
        if (tag is null || !tag.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var p = tag.Split('|');
        if (p.Length < 3 || p[1].Length == 0) return null;
        string toe = p[2] == "-" ? "" : p[2];
        // "TALUY|A|-" gives crest A with no toe; "TALUY|A|B|0~12.5" adds S0 0 and S1 12.5. An
        // empty crest, a fifth field or a stretch that is not two invariant-culture numbers
        // returns null.
        if (p.Length == 3) return new(p[1], toe, null, null);
        var s = p[3].Split('~');
        if (p.Length == 4 && s.Length == 2
            && double.TryParse(s[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var a)
            && double.TryParse(s[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var b))
            return new(p[1], toe, a, b);
        return null;
    }

    /// <summary>Kẹp S0, S1 về chiều dài đường (FR-3.9.8); đường mở thì sắp
    /// tăng dần. null khi thiếu S hoặc đoạn nằm ngoài đường.</summary>
    public (double D, double H)? Clamp(double length, bool closed)
    {
        if (S0 is not { } a || S1 is not { } b) return null;
        // On a closed line each end is only capped at the length and the order is kept, so S0 may
        // exceed S1.
        if (closed) return (Math.Min(a, length), Math.Min(b, length));
        var d = Math.Min(a, b); var h = Math.Max(a, b);
        // With length 100, 120~40 gives (40, 100); 150~120 starts past the end and returns null.
        if (d >= length - 1e-6) return null;
        return (d, Math.Min(h, length));
    }
}
