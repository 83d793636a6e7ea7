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
