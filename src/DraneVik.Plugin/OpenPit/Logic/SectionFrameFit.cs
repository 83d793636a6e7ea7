/*
 * Fits one or more profile lines into frame windows and lists stations along them. Text and card
 * widths feed MinLength, which gives the smallest window. ByLine fits a single line. Uniform lines
 * several up on reference distances from References, which tries Parallel first and otherwise uses
 * Crossing with Intersect. Lengths come from PathLength. Each FrameSpan says where its line starts
 * inside the window, and Stations turns a span into distances along that line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Окно рамки для линии: сдвиг начала линии внутри окна и длина окна.</summary>
public readonly record struct FrameSpan(double Shift, double Length)
{
    /// <summary>Начало окна относительно начала линии.</summary>
    public double S0 => -Shift;
    /// <summary>Конец окна относительно начала линии.</summary>
    public double S1 => Length - Shift;
}

/// <summary>
/// Подгонка рамки разреза: ширины текста и карточки, минимальная длина окна, окна для одной
/// и для нескольких линий, станции вдоль линии — чистая геометрия без AutoCAD.
/// </summary>
public static class SectionFrameFit
{
    /// <summary>Ширина текста высотой h: длина × h × 0,75.</summary>
    public static double TextWidth(string? text, double height) => (text?.Length ?? 0)*height*0.75;

    /// <summary>Ширина карточки: отступы 0,4·h, значок, подписи (0,9·h × 0,75), промежуток h
    /// и значения (0,9·h × 0,85).</summary>
    public static double CardWidth(IReadOnlyList<string> labels, IReadOnlyList<string> values, double h)
    {
        // No labels means no card, and width 0 is what MinLength reads as "no card".
        if (labels.Count == 0) return 0;
        // Row text height is 0.9·h, the swatch slot u is that same height, and sep is the padding
        // used on both ends and after the swatch.
        double lh = h*0.9, u = lh, sep = h*0.4;
        double wl = labels.Max(l => l.Length)*lh*0.75, wv = values.DefaultIfEmpty("").Max(v => v.Length)*lh*0.85;
        // Example with h 10, 5-character labels and 4-character values: 4 + 9 + 4 + 33.75 + 10 +
        // 30.6 + 4 = 95.35.
        return sep+u+sep+wl+h+wv+sep;
    }

    /// <summary>
    /// Минимальная длина окна под заголовок, подзаголовок и карточку при заданном положении
    /// заголовка; не меньше floor.
    /// </summary>
    public static double MinLength(double titleW, double subW, double cardW, SectionTitlePlace place, double gap, double floor = 0)
    {
        // In LeftSide placement only the subtitle sits on the top rail; in the other placements
        // the wider of title and subtitle sets the rail width.
        double railW = place == SectionTitlePlace.LeftSide ? subW : Math.Max(titleW, subW);
        // With no rail text, the window holds only the card plus a gap on each side. TopLeft lays
        // out gap, text, gap, then card and gap. Other placements reserve card plus gap on both
        // sides of the text. Example with rail 50, card 30, gap 5: TopLeft gives 95, the others 50
        // + 70 + 10 = 130.
        double core = railW <= 1e-9 ? (cardW > 0 ? cardW+2*gap : 0)
            : place == SectionTitlePlace.TopLeft ? gap+railW+gap+(cardW > 0 ? cardW+gap : 0)
            : railW+2*(cardW > 0 ? cardW+gap : 0)+2*gap;
        return Math.Max(core, floor);
    }

    /// <summary>Минимальная ширина таблицы площадей без колонки подписей: подписи занимают
    /// не больше 45 %, значения — не больше 55 % ширины.</summary>
    public static double AreaTableFloor(IReadOnlyList<string> labels, IReadOnlyList<string> values, double h,
        double labelColumn)
    {
        if (labels.Count == 0) return 0;
        double lh = h*0.9;
        // Each column gets h of padding. The floor is the total width at which labels fit in 45%
        // and values in 55%: maxL 27 gives 60 and maxV 22 gives 40, so the floor is 60.
        double maxL = labels.Max(l => l.Length)*lh*0.75+h, maxV = values.DefaultIfEmpty("").Max(v => v.Length)*lh*0.85+h;
        double floor = Math.Max(maxL/0.45, maxV/0.55);
        // The label column already supplies part of the width and is subtracted; the result never
        // goes below 0.
        return Math.Max(0, floor-labelColumn);
    }

    /// <summary>Окно по одной линии: линия не короче минимума — окно по её длине, иначе окно
    /// минимальной длины с линией по центру.</summary>
    public static FrameSpan ByLine(double len, double minLength)
    {
        len = Math.Max(0, len);
        // A negative length is treated as 0. Example: len 60 and minimum 100 give shift 20 and
        // length 100, so the line covers 20..80 of the window.
        return len >= minLength ? new(0, len) : new((minLength-len)/2, minLength);
    }

    /// <summary>
    /// Общее окно для всех линий: линии совмещаются по точкам отсчёта, окно — от наибольшего
    /// отступа до наибольшего хвоста, при нехватке длины дополняется симметрично до минимума.
    /// </summary>
    public static List<FrameSpan> Uniform(IReadOnlyList<IReadOnlyList<(double X, double Y)>> lines,
        IReadOnlyList<(double X, double Y)>? axis, double minLength)
    {
        var res = new List<FrameSpan>();
        if (lines.Count == 0) return res;
        var len = lines.Select(PathLength).ToList();
        // Each reference is a distance along its own line to the point that must line up across
        // all lines.
        var reference = References(lines, axis, len);
        double preLength = 0, postLength = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            preLength = Math.Max(preLength, reference[i]);
            postLength = Math.Max(postLength, len[i]-reference[i]);
        }
        double total = preLength+postLength;
        double extra = Math.Max(0, minLength-total)/2;
        for (int i = 0; i < lines.Count; i++)
            res.Add(new FrameSpan(preLength-reference[i]+extra, total+2*extra));
        return res;
    }

    /// <summary>
    /// Точки отсчёта линий: для параллельных — проекция начала каждой линии на общее направление
    /// (первая непустая в нуле); иначе — пересечение с осью, а без него — середина линии.
    /// </summary>
    public static List<double> References(IReadOnlyList<IReadOnlyList<(double X, double Y)>> lines,
        IReadOnlyList<(double X, double Y)>? axis, IReadOnlyList<double> len)
    {
        if (Parallel(lines, out var dx, out var dy))
        {
            // Parallel succeeds only when some line has at least two points, so First always finds
            // an origin. A start lying further along the direction gets a negative reference, and
            // therefore a larger shift in Uniform.
            var o = lines.First(l => l.Count > 0)[0];
            return lines.Select(l => l.Count == 0 ? 0 : -((l[0].X-o.X)*dx+(l[0].Y-o.Y)*dy)).ToList();
        }
        var res = new List<double>();
        for (int i = 0; i < lines.Count; i++)
        {
            // An axis with fewer than two points is ignored. A line that does not meet the axis is
            // aligned at its midpoint.
            double? crossing = axis is null || axis.Count < 2 ? (double?)null : Crossing(lines[i], axis);
            res.Add(crossing ?? len[i]/2);
        }
        return res;
    }

    /// <summary>
    /// Общее направление линий, если все они прямые (отклонение точек ≤ max(0,01; 0,01 % длины))
    /// и сонаправлены в пределах 0,5°.
    /// </summary>
    public static bool Parallel(IReadOnlyList<IReadOnlyList<(double X, double Y)>> lines, out double dx, out double dy)
    {
        dx = dy = 0;
        bool first = true;
        foreach (var pts in lines)
        {
            // Lines with fewer than two points, or of near-zero length, are skipped rather than
            // failing the test. The final !first still requires at least one usable line.
            if (pts.Count < 2) continue;
            double vx = pts[^1].X-pts[0].X, vy = pts[^1].Y-pts[0].Y, lg = Math.Sqrt(vx*vx+vy*vy);
            if (lg < 1e-6) continue;
            vx /= lg; vy /= lg;
            // The cross product with the unit chord gives each inner point's distance from the
            // chord. The tolerance is 0.01 up to a length of 100, then 0.01% of length, for
            // example 0.1 at 1000.
            double tol = Math.Max(0.01, lg*0.0001);
            for (int j = 1; j < pts.Count-1; j++)
                if (Math.Abs((pts[j].X-pts[0].X)*vy-(pts[j].Y-pts[0].Y)*vx) > tol) return false;
            // Later lines fail if they point the opposite way (dot product ≤ 0) or if the sine of
            // their angle to the first direction exceeds sin 0.5°.
            if (first) { dx = vx; dy = vy; first = false; }
            else if (vx*dx+vy*dy <= 0 || Math.Abs(vx*dy-vy*dx) > Math.Sin(0.5*Math.PI/180)) return false;
        }
        return !first;
    }

    /// <summary>
    /// Расстояние вдоль линии до её первого пересечения с осью; null — линия ось не пересекает.
    /// </summary>
    public static double? Crossing(IReadOnlyList<(double X, double Y)> line, IReadOnlyList<(double X, double Y)> axis)
    {
        double accum = 0;
        for (int i = 1; i < line.Count; i++)
        {
            var p = line[i-1];
            var q = line[i];
            double seg = Math.Sqrt((q.X-p.X)*(q.X-p.X)+(q.Y-p.Y)*(q.Y-p.Y));
            double best = double.PositiveInfinity;
            for (int j = 1; j < axis.Count; j++)
            {
                var hit = Intersect(p, q, axis[j-1], axis[j]);
                // Of all axis segments crossing this line segment, the hit nearest P wins, so the
                // first crossing along the line is returned.
                if (hit is { } a && a < best) best = a;
            }
            // Example: 25 covered so far, a segment of 10 and a hit at fraction 0.3 give 28.
            if (!double.IsPositiveInfinity(best)) return accum+best*seg;
            accum += seg;
        }
        return null;
    }

    /// <summary>
    /// Пересечение отрезков PQ и AB как доля пути по PQ (null — параллельны или нет общей точки).
    /// Доля зажимается в [0, 1].
    /// </summary>
    private static double? Intersect((double X, double Y) p, (double X, double Y) q, (double X, double Y) a, (double X, double Y) b)
    {
        double rx = q.X-p.X, ry = q.Y-p.Y, sx = b.X-a.X, sy = b.Y-a.Y;
        double den = rx*sy-ry*sx;
        // Parallel or collinear segments give null even when they overlap.
        if (Math.Abs(den) < 1e-12) return null;
        // t is the fraction along PQ and u the fraction along AB, solving p + t·r = a + u·s with
        // 2D cross products.
        double t = ((a.X-p.X)*sy-(a.Y-p.Y)*sx)/den;
        double u = ((a.X-p.X)*ry-(a.Y-p.Y)*rx)/den;
        // The 1e-9 slack lets touches at segment ends count, and clamping keeps t inside 0..1.
        return t is < -1e-9 or > 1+1e-9 || u is < -1e-9 or > 1+1e-9 ? null : Math.Max(0, Math.Min(1, t));
    }

    /// <summary>Станции вдоль линии: шаги от начала окна, конец окна, начало и конец линии —
    /// по возрастанию, без повторов.</summary>
    public static List<double> Stations(FrameSpan span, double len, double step)
    {
        var pts = new List<double>();
        if (step > 1e-9)
            for (double s = 0; s < span.Length-1e-6; s += step) pts.Add(s-span.Shift);
        pts.Add(span.S1);
        // The window end, the line start 0 and the line end len are always added, even when they
        // fall outside the step grid.
        pts.Add(0);
        pts.Add(len);
        pts.Sort();
        var res = new List<double>();
        foreach (var s in pts)
            if (res.Count == 0 || s-res[^1] > 1e-6) res.Add(s);
        return res;
    }

    /// <summary>Длина ломаной.</summary>
    public static double PathLength(IReadOnlyList<(double X, double Y)> p)
    {
        // Fewer than two points gives length 0.
        double sum = 0;
        for (int i = 1; i < p.Count; i++)
            sum += Math.Sqrt((p[i].X-p[i-1].X)*(p[i].X-p[i-1].X)+(p[i].Y-p[i-1].Y)*(p[i].Y-p[i-1].Y));
        return sum;
    }
}
