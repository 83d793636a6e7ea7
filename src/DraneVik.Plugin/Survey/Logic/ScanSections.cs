/*
 * Cuts a scanned point cloud into evenly spaced cross-sections along a tunnel axis and measures
 * each one. Slice groups the projected points by slice index. Build traces one group's outline
 * with 72 radial rays and, given a design profile, compares scan and design radii ray by ray from
 * the same centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một tiết diện scan: trạm, outline theo tia và chỉ số.</summary>
public sealed record ScanSection(double S, int Count, List<(double Ofs, double Z)> Outline, double Area,
    double Width, double Height, double Floor, double? DesignArea, double? Over, double? Under);

public static class ScanSections
{
    /// <summary>Bán kính theo 72 tia đều quanh tâm (dc,zc) của một đa giác.</summary>
    public static double[] RadialOfPolygon(IReadOnlyList<(double Ofs, double Z)> poly, double dc, double zc) => DriftCross.Radial(poly, dc, zc, Rays);

    /// <summary>Chiếu điểm cloud lên trục lò thành (offset ngang, Z) và gom theo lát cách đều bước.</summary>
    public static Dictionary<int, List<(double Ofs, double Z)>> Slice(
        IEnumerable<CloudPoint> pts, IReadOnlyList<AxisVertex> axis, double step, double thickness,
        double maxOffset)
    {
        if (axis.Count < 2) throw new ArgumentException("Trục lò cần ít nhất 2 đỉnh.");
        if (step <= 0 || thickness <= 0) throw new ArgumentException("Bước và bề dày lát phải dương.");
        var L = TunnelDrive.Length(axis);
        var slices = new Dictionary<int, List<(double, double)>>();
        foreach (var p in pts)
        {
            var proj = TunnelDrive.Project(axis, new NE(p.Y, p.X));
            if (proj.S < -thickness || proj.S > L + thickness || Math.Abs(proj.Offset) > maxOffset) continue;
            // k is the nearest slice index, and a point is kept only within half a thickness of
            // station k*step on the axis. Example: with step 5 and thickness 0.5, S 10.2 gives k 2
            // and is kept, while S 10.3 is 0.3 off and is dropped.
            var k = (int)Math.Round(proj.S / step);
            if (Math.Abs(proj.S - k * step) > thickness / 2 || k * step < -1e-9 || k * step > L + 1e-9) continue;
            if (!slices.TryGetValue(k, out var list)) slices[k] = list = [];
            list.Add((proj.Offset, p.Z));
        }
        return slices;
    }

    /// <summary>Bóc 1 tiết diện từ các điểm (offset, Z) của một lát; có thiết kế thì tính thêm
    /// diện tích thiết kế và phần vượt/thiếu theo từng tia.</summary>
    public static ScanSection? Build(double s, List<(double Ofs, double Z)> pts, double? designFloor, DesignProfile? design)
    {
        if (pts.Count < 12) return null;
        var xMin = pts.Min(p => p.Ofs); var xMax = pts.Max(p => p.Ofs);
        var zMin = pts.Min(p => p.Z); var zMax = pts.Max(p => p.Z);
        var floor = designFloor ?? zMin;   // nền THIẾT KẾ tùy chọn; rỗng → đáy điểm quét
        var dc = 0.0;                      // tâm ngang = trục
        // tâm: có thiết kế → giữa chiều cao thiết kế; không → giữa Z min/max
        var zc = design != null ? floor + design.TotalHeight / 2 : (zMin + zMax) / 2;
        // Without a design, the centre is the middle of the point extents. With one, it sits on
        // the axis, half the design height above the floor.
        if (design is null) dc = (xMin + xMax) / 2;

        var rad = new double[Rays];
        foreach (var (ox, z) in pts)
        {
            // Each point goes to its nearest ray, with 360° folding back to ray 0, and each ray
            // keeps its farthest point.
            var a = Math.Atan2(z - zc, ox - dc); if (a < 0) a += 2 * Math.PI;
            var k = (int)Math.Round(a / (2 * Math.PI) * Rays) % Rays;
            rad[k] = Math.Max(rad[k], Math.Sqrt((ox - dc) * (ox - dc) + (z - zc) * (z - zc)));
        }
        var have = Enumerable.Range(0, Rays).Where(k => rad[k] > 0).ToList();
        // At least 24 of the 72 rays must hold a point.
        if (have.Count < Rays / 3) return null;
        for (var k = 0; k < Rays; k++)
            if (rad[k] <= 0)
            {
                // Empty rays are interpolated between the nearest filled rays on each side,
                // wrapping round the circle. Example: with filled rays 70 and 2 and empty ray 0,
                // span is 4 and step is 2, so ray 0 gets their midpoint.
                var prev = have.LastOrDefault(x => x < k, have[^1]);
                var next = have.FirstOrDefault(x => x > k, have[0]);
                var span = ((next - prev) + Rays) % Rays;
                var step2 = ((k - prev) + Rays) % Rays;
                rad[k] = span == 0 ? rad[prev] : rad[prev] + (rad[next] - rad[prev]) * step2 / span;
            }

        var outline = Enumerable.Range(0, Rays).Select(k =>
        {
            var a = 2 * Math.PI * k / Rays;
            return (dc + rad[k] * Math.Cos(a), zc + rad[k] * Math.Sin(a));
        }).ToList();
        // Width and Height below come from the raw points, not from this outline.
        var area = Polygon2D.Area(outline);

        double? design3 = null, over = null, under = null;
        if (design is not null)
        {
            // The design is lifted by the floor so it shares the scan's absolute Z.
            var dOutline = design.Outline().Select(p => (p.X, p.Y + floor)).ToList();   // offset, Z tuyệt đối
            design3 = Polygon2D.Area(dOutline);
            // so radial từng tia (cùng 72 tia, cùng hàm RadialOfPolygon)
            var dRad = RadialOfPolygon(dOutline, dc, zc);
            const double at = 2 * Math.PI / Rays; double o = 0, u = 0;
            for (var k = 0; k < Rays; k++)
            {
                // Each ray adds its 5° sector's area difference, ½(r²−d²)Δθ, to over-break if
                // positive and to under-break otherwise. Example: r 3 and d 2.9 give about 0.026
                // over.
                var junk = 0.5 * (rad[k] * rad[k] - dRad[k] * dRad[k]) * at;
                if (junk > 0) o += junk; else u -= junk;
            }
            over = o; under = u;
        }
        return new ScanSection(s, pts.Count, outline, area,
            Width: xMax - xMin, Height: zMax - zMin, Floor: floor,
            DesignArea: design3, Over: over, Under: under);
    }
    public const int Rays = 72;   // 5°/tia
}
