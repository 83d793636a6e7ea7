/*
 * Builds the roof and floor lines of a planar dipping seam by copying the outcrop trace, shifted
 * horizontally along the dip azimuth and lowered by matching amounts. Every line keeps the
 * outcrop's point order, and each floor line pairs by index with its roof line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>The two line sets bounding a seam: the roof and the floor, the floor lying
/// <c>thickness / cos(dip)</c> vertically below the roof.</summary>
public sealed record SeamLines(List<List<P3>> Roof, List<List<P3>> Floor);

public static class SeamModel
{
    /// <summary>The seam bounding lines: first the outcrop trace moved up-dip by 1.5 vertical seam
    /// thicknesses over tan(dip), then the trace carried down-dip in flats of vertical extent
    /// <paramref name="step"/> down to <paramref name="depth"/>, each advanced horizontally by its
    /// depth over tan(<paramref name="dip"/>) toward <paramref name="dipAzimuth"/> (the azimuth the
    /// seam dips toward). The floor lines are the roof lines lowered by the vertical seam
    /// thickness.</summary>
    public static SeamLines Build(IReadOnlyList<P3> outcrop, double dipAzimuth, double dip, double thickness, double depth,
        double step)
    {
        if (outcrop.Count < 2) throw new ArgumentException("Đường lộ vỉa cần ít nhất 2 điểm.");
        if (dip <= 0 || dip >= 90) throw new ArgumentException("Góc dốc vỉa phải trong khoảng 0° – 90°.");
        if (thickness <= 0) throw new ArgumentException("Chiều dày vỉa phải lớn hơn 0.");
        if (depth <= 0 || step <= 0) throw new ArgumentException("Độ sâu và bước đường phương phải lớn hơn 0.");
        double bearing = dipAzimuth * Math.PI / 180;
        double tan = Math.Tan(dip * Math.PI / 180);
        // The azimuth is measured clockwise from +Y, so ex and ny are the X and Y parts of a unit
        // horizontal step down-dip.
        double ex = Math.Sin(bearing), ny = Math.Cos(bearing);
        double dv = thickness / Math.Cos(dip * Math.PI / 180);
        // The epsilon keeps an exact multiple of step from gaining a line through rounding. The
        // cap allows at most 501 down-dip lines.
        int n = Math.Min((int)Math.Ceiling(depth / step - 1e-9), 500);
        var roof = new List<List<P3>>();
        var floor = new List<List<P3>>();
        double up = -1.5 * dv / tan;
        roof.Add(outcrop.Select(p => new P3(p.X + ex * up, p.Y + ny * up, p.Z - up * tan)).ToList());
        floor.Add(outcrop.Select(p => new P3(p.X + ex * up, p.Y + ny * up, p.Z - up * tan - dv)).ToList());
        for (int i = 0; i <= n; i++)
        {
            double dz = Math.Min(i * step, depth), dh = dz / tan;
            roof.Add(outcrop.Select(p => new P3(p.X + ex * dh, p.Y + ny * dh, p.Z - dz)).ToList());
            floor.Add(outcrop.Select(p => new P3(p.X + ex * dh, p.Y + ny * dh, p.Z - dz - dv)).ToList());
        }
        return new SeamLines(roof, floor);
    }
}
