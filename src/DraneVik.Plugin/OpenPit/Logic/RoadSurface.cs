/*
 * Resamples a plan polyline and takes each sample's Z from the supplied height function, keeping
 * the polyline's own interpolated Z and counting the sample when the function returns null.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed record DrapeResult(List<P3> Points, int Outside);

/// <summary>Drape a plan polyline onto a terrain surface. The polyline keeps its plan shape;
/// every Z comes from the supplied height field. Points outside the surface keep the Z
/// interpolated from the input polyline and are counted.</summary>
public static class Drape
{
    /// <param name="xyz">Plan polyline; its Z is kept only where the surface gives none.</param>
    /// <param name="step">Sample spacing along each segment, ≤0 = vertices only.</param>
    /// <param name="zAt">Height field; null = outside the surface.</param>
    public static DrapeResult Run(IReadOnlyList<P3> xyz, double step, Func<double, double, double?> zAt)
    {
        var pts = new List<P3>();
        int outside = 0;
        void Add(double x, double y, double zOld)
        {
            var z = zAt(x, y);
            if (z is null)
            {
                pts.Add(new P3(x, y, zOld));
                outside++;
            }
            else pts.Add(new P3(x, y, z.Value));
        }
        for (int i = 0; i < xyz.Count; i++)
        {
            var p = xyz[i];
            Add(p.X, p.Y, p.Z);
            // A step that is not positive, or the last vertex, adds no intermediate samples.
            if (step <= 0 || i + 1 >= xyz.Count) continue;
            var q = xyz[i + 1];
            double dx = q.X - p.X, dy = q.Y - p.Y;
            double segLen = Math.Sqrt(dx * dx + dy * dy);
            // n is the number of sub-intervals, so spacing never exceeds step; the 1e-9 keeps
            // exact multiples from gaining one. Example: length 10, step 4 gives n 3 and inner
            // points at one third and two thirds.
            int n = (int)Math.Ceiling(segLen / step - 1e-9);
            // The next vertex is added by the following iteration, so vertices are never
            // duplicated.
            for (int k = 1; k < n; k++)
            {
                double f = (double)k / n;
                Add(p.X + f * dx, p.Y + f * dy, p.Z + f * (q.Z - p.Z));
            }
        }
        return new DrapeResult(pts, outside);
    }
}
