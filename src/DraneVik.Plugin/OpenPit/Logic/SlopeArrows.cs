using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Slope math shared by the slope arrows, slope classes and the surface query.</summary>
public static class SlopeArrows
{
    /// <summary>Slope angle in degrees of a slope in percent: 100 % is 45°.</summary>
    public static double Degrees(double percent) => Math.Atan(percent / 100.0) * 180.0 / Math.PI;

    /// <summary>Direction of steepest descent, in radians counter-clockwise from +X, for the gradient (dz/dx, dz/dy).</summary>
    public static double DownAngle(double gx, double gy) => Math.Atan2(-gy, -gx);

    /// <summary>Bearing of steepest descent in degrees clockwise from north (0 … 360).</summary>
    public static double DownAzimuth(double gx, double gy)
    {
        double az = Math.Atan2(-gx, -gy) * 180.0 / Math.PI;
        return az < 0 ? az + 360.0 : az;
    }

    /// <summary>A text angle (radians) turned by half a turn where needed so the text never reads upside down: the result lies in (−π/2, π/2].</summary>
    public static double ReadableAngle(double angle)
    {
        double a = Math.IEEERemainder(angle, 2 * Math.PI);
        if (a > Math.PI / 2 + 1e-12) a -= Math.PI;
        else if (a <= -Math.PI / 2 + 1e-12) a += Math.PI;
        return a;
    }

    /// <summary>
    /// The plane of triangle t as z = Gx·x + Gy·y + c: its gradient (Gx, Gy) and the height of its
    /// centroid; null for a triangle that is a line or a point in plan.
    /// </summary>
    public static (double Gx, double Gy, double Z)? TriangleGradient(TinModel tin, int t)
    {
        var (a, b, c) = tin.Triangle(t);
        return Gradient(tin.X[a], tin.Y[a], tin.Z[a], tin.X[b], tin.Y[b], tin.Z[b], tin.X[c], tin.Y[c], tin.Z[c]) is { } g
            ? (g.Gx, g.Gy, (tin.Z[a] + tin.Z[b] + tin.Z[c]) / 3.0) : null;
    }

    /// <summary>Gradient (dz/dx, dz/dy) of the plane through three points; null when they are collinear in plan.</summary>
    public static (double Gx, double Gy)? Gradient(double x1, double y1, double z1, double x2, double y2, double z2,
        double x3, double y3, double z3)
    {
        double e1x = x2 - x1, e1y = y2 - y1, e1z = z2 - z1;
        double e2x = x3 - x1, e2y = y3 - y1, e2z = z3 - z1;
        double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
        if (Math.Abs(nz) < 1e-12) return null;
        return (-nx / nz, -ny / nz);
    }

    /// <summary>Class of a value under rising breaks: 0 below the first break, n at or above the last.</summary>
    public static int Classify(double value, IReadOnlyList<double> breaks)
    {
        int c = 0;
        while (c < breaks.Count && value >= breaks[c]) c++;
        return c;
    }

    /// <summary>Plan centroid of triangle t.</summary>
    public static (double X, double Y) Centroid(TinModel tin, int t)
    {
        var (a, b, c) = tin.Triangle(t);
        return ((tin.X[a] + tin.X[b] + tin.X[c]) / 3.0, (tin.Y[a] + tin.Y[b] + tin.Y[c]) / 3.0);
    }

    /// <summary>
    /// Mũi tên của bề mặt: mẫu theo lưới bước Step (tọa độ WORLD, bỏ điểm ngoài TIN / ngoài ranh
    /// giới) hoặc trọng tâm từng tam giác; bỏ chỗ dốc dưới FlatPercent; độ dài ArrowMm × scale / 1000,
    /// theo dốc thì ngắn lại tới 30 %.
    /// </summary>
    public static SlopeArrowResult Compute(TinModel tin, SlopeArrowSettings s, double scale,
        IReadOnlyList<(double X, double Y)>? boundary)
    {
        double len = s.ArrowMm * scale / 1000.0;
        var samples = new List<(double X, double Y, double Z, double Gx, double Gy)>();
        int count = 0, outside = 0, outsideBoundary = 0, flat = 0;
        if (s.Placement == SlopeArrowPlacement.Centroid)
        {
            for (int t = 0; t < tin.TriangleCount; t++)
            {
                if (TriangleGradient(tin, t) is not var (gx, gy, z)) continue;
                var (cx, cy) = Centroid(tin, t);
                count++;
                if (boundary != null && !TinBuilder.PointInPolygon(cx + tin.OffsetX, cy + tin.OffsetY, boundary)) { outsideBoundary++; continue; }
                samples.Add((cx + tin.OffsetX, cy + tin.OffsetY, z, gx, gy));
            }
        }
        else
        {
            long nx = (long)Math.Floor((tin.MaxX - tin.MinX) / s.Step) + 1, ny = (long)Math.Floor((tin.MaxY - tin.MinY) / s.Step) + 1;
            if (nx * ny > 500_000)
                throw new InvalidOperationException($"Lưới {nx} × {ny} điểm quá dày — tăng bước lưới (đang {s.Step:0.##} m).");
            for (long i = 0; i < nx; i++)
                for (long j = 0; j < ny; j++)
                {
                    double x = tin.MinX + i * s.Step, y = tin.MinY + j * s.Step;
                    count++;
                    if (boundary != null && !TinBuilder.PointInPolygon(x, y, boundary)) { outsideBoundary++; continue; }
                    if (!tin.TryGetSlope(x, y, out var z, out var slope, out var az)) { outside++; continue; }
                    double rad = az * Math.PI / 180.0;
                    var (gx, gy) = (-slope * Math.Sin(rad), -slope * Math.Cos(rad));
                    if (s.Smooth && MeanGradient(tin, x, y, s.Step / 2) is { } m) (gx, gy) = m;
                    samples.Add((x, y, z, gx, gy));
                }
        }
        var arrows = new List<SlopeArrow>();
        foreach (var (x, y, z, gx, gy) in samples)
        {
            double percent = Math.Sqrt(gx * gx + gy * gy) * 100.0;
            if (percent < s.FlatPercent) { flat++; continue; }
            double l = s.LengthMode == SlopeArrowLength.BySlope ? len * Math.Max(0.3, Math.Min(1.0, percent / s.FullPercent)) : len;
            arrows.Add(new SlopeArrow(x, y, z, gx, gy, percent, Classify(percent, s.Breaks), l));
        }
        return new SlopeArrowResult(arrows, count, outside, flat, outsideBoundary);
    }

    /// <summary>Gradient trung bình (theo diện tích) của các tam giác có trọng tâm cách điểm WORLD không quá r; null khi không có.</summary>
    private static (double Gx, double Gy)? MeanGradient(TinModel tin, double x, double y, double r)
    {
        double sx = 0, sy = 0, sa = 0;
        foreach (int t in tin.TrianglesNear(x - r, y - r, x + r, y + r))
        {
            var (cx, cy) = Centroid(tin, t);
            if (Math.Pow(cx + tin.OffsetX - x, 2) + Math.Pow(cy + tin.OffsetY - y, 2) > r * r || TriangleGradient(tin, t) is not var (gx, gy, _)) continue;
            var (a, b, c) = tin.Triangle(t);
            double area = Math.Abs((tin.X[b] - tin.X[a]) * (tin.Y[c] - tin.Y[a]) - (tin.X[c] - tin.X[a]) * (tin.Y[b] - tin.Y[a])) / 2.0;
            sx += gx * area; sy += gy * area; sa += area;
        }
        return sa > 0 ? (sx / sa, sy / sa) : null;
    }

    /// <summary>Hình mũi tên dài <paramref name="length"/> có tâm (x, y), hướng angle (radian từ +X): thân 0,7, đầu 0,3 độ dài, rộng đầu 0,2 độ dài.</summary>
    public static ArrowShape Shape(double x, double y, double angle, double length)
    {
        double dx = Math.Cos(angle) * length, dy = Math.Sin(angle) * length;
        return new ArrowShape((x - dx / 2, y - dy / 2), (x + dx * 0.2, y + dy * 0.2), (x + dx / 2, y + dy / 2), length * 0.2);
    }

    /// <summary>Số ghi cạnh mũi tên: "12,5%" hoặc "7,1°" (dấu phẩy thập phân); rỗng khi không ghi.</summary>
    public static string LabelText(double percent, SlopeLabelUnit unit) => unit switch
    {
        SlopeLabelUnit.Percent => percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "%",
        SlopeLabelUnit.Degree => Degrees(percent).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "°",
        _ => "",
    };

    /// <summary>Tên cấp dốc theo các ranh giới %: "0 – 5 %", "5 – 15 %", "> 30 %".</summary>
    public static string ClassName(int c, IReadOnlyList<double> breaks) => TinRegions.ClassName(c, breaks, false);

    /// <summary>Numbers as the dialogs show them: "5; 15; 30".</summary>
    public static string FormatList(IEnumerable<double> values) =>
        string.Join("; ", System.Linq.Enumerable.Select(values, v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Numbers separated by ';' (empty parts skipped); null when a part is not a number.</summary>
    public static List<double>? ParseList(string text)
    {
        var list = new List<double>();
        foreach (var part in (text ?? "").Split(';'))
        {
            if (part.Trim().Length == 0) continue;
            if (!double.TryParse(part.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
            list.Add(v);
        }
        return list;
    }
}
