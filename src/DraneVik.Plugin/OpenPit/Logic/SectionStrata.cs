/*
 * Measures stratum areas on a cross-section by integrating the vertical thickness between two
 * surface profiles. The thickness can be clipped to a level band and to seam roof and floor lines.
 * CutArea and FillArea both use Integrate and differ only in which profile is on top. CoalPolygons
 * samples the same kinds of profiles on its own to outline the coal, and Levels lays out the
 * frame's grid lines. A profile is read only through its breakpoints and TryZ, which reports where
 * the line has no value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Stratum areas on a section: the part between two surveyed surfaces, optionally clipped to a
/// level band and to seam roof and floor lines, integrated along the section.
/// </summary>
public static class SectionStrata
{
    /// <summary>Integration sub-intervals per interval between profile breakpoints.</summary>
    private const int Sub = 16;

    /// <summary>Cut area of one stratum: the part between <paramref name="before"/> above and
    /// <paramref name="after"/> below, clipped from above by <paramref name="hi"/> and from below
    /// by <paramref name="lo"/> when given, and by the <paramref name="roof"/> and
    /// <paramref name="floor"/> surfaces when given. Each profile breakpoint interval is refined
    /// with <see cref="Sub"/> subdivisions so the area stays correct when surface lines cross
    /// inside an interval.</summary>
    /// <param name="before">Column's earlier surface.</param>
    /// <param name="after">Column's later surface.</param>
    /// <param name="lo">Optional lower bound for the stratum.</param>
    /// <param name="hi">Optional upper bound for the stratum.</param>
    /// <param name="roof">Upper seam bound.</param>
    /// <param name="floor">Lower seam bound.</param>
    public static double CutArea(Profile before, Profile after, double? lo = null, double? hi = null, Profile roof = null, Profile floor = null)
        => Integrate(before, after, lo, hi, roof, floor);

    /// <summary>The filled part: Z from the original ground up to <paramref name="after"/>, in the
    /// stratum window.</summary>
    public static double FillArea(Profile before, Profile after, double? lo = null, double? hi = null)
        => Integrate(after, before, lo, hi, null, null);

    /// <summary>The coal polygons in section space between <paramref name="from"/> and
    /// <paramref name="to"/>: the lower of the earlier surface and the roof on top, the higher of
    /// the later surface and the floor underneath, sampled finely and closed wherever a line has no
    /// value or the thickness vanishes.</summary>
    public static List<List<SZ>> CoalPolygons(Profile before, Profile after, Profile roof, Profile floor,
        double from, double to, int samples = 400)
    {
        var polys = new List<List<SZ>>();
        if (to - from < 1e-9) return polys;
        var top = new List<SZ>();
        var bot = new List<SZ>();
        // A run of fewer than two points is dropped. Otherwise the ring runs along the top forward
        // and back along the bottom, which closes it without repeating a point.
        void Flush() { if (top.Count >= 2) { var p = new List<SZ>(top); p.AddRange(Enumerable.Reverse(bot)); polys.Add(p); } top.Clear(); bot.Clear(); }
        for (int i = 0; i <= samples; i++)
        {
            // Stations are evenly spaced, samples + 1 of them including both ends; from 0 to 200
            // with 400 samples they are 0.5 apart.
            double s = from + (to - from) * i / samples;
            if (before.TryZ(s, out var zb) && after.TryZ(s, out var za) && roof.TryZ(s, out var zr) && floor.TryZ(s, out var zf))
            {
                // The coal is kept only below both the earlier surface and the roof, and above
                // both the later surface and the floor.
                double u = Math.Min(zb, zr), d = Math.Max(za, zf);
                if (u - d > 1e-6) { top.Add(new SZ(s, u)); bot.Add(new SZ(s, d)); continue; }
            }
            // A missing value, or a thickness of 1e-6 or less, closes the current polygon, so
            // separate lenses become separate polygons.
            Flush();
        }
        Flush();
        return polys;
    }

    private static double Integrate(Profile upper, Profile lower, double? lo, double? hi, Profile roof, Profile floor)
    {
        bool seam = roof != null || floor != null;
        // Merging all breakpoints puts every kink of every line on an interval boundary. Only
        // crossings inside an interval then depend on the subdivision.
        var breaks = upper.Breaks.Concat(lower.Breaks).Concat(roof?.Breaks ?? Array.Empty<double>())
            .Concat(floor?.Breaks ?? Array.Empty<double>()).Distinct().OrderBy(s => s).ToList();
        // Thickness at one stretch: the upper surface down to the lower one, clipped by the band,
        // then by the roof and floor. No value where either surface has none; zero where a roof or
        // floor has none.
        double F(double s)
        {
            if (!upper.TryZ(s, out var zu) || !lower.TryZ(s, out var zl)) return double.NaN;
            double u = zu, d = zl;
            if (hi.HasValue) u = Math.Min(u, hi.Value);
            if (lo.HasValue) d = Math.Max(d, lo.Value);
            if (seam)
            {
                // A missing roof or floor gives zero thickness, which still integrates. A missing
                // surface gives NaN, which drops the neighbouring sub-steps.
                if (roof != null) { if (!roof.TryZ(s, out var o)) return 0; u = Math.Min(u, o); }
                if (floor != null) { if (!floor.TryZ(s, out var o)) return 0; d = Math.Max(d, o); }
            }
            return Math.Max(0, u - d);
        }
        // Nothing outside the first and last breakpoint is ever integrated.
        if (breaks.Count < 2) return 0;
        double sum = 0;
        for (int i = 0; i + 1 < breaks.Count; i++)
        {
            double from = breaks[i], h = (breaks[i + 1] - from) / Sub;
            if (h < 1e-12) continue; // Skips near-zero-width intervals.
            double prev = F(from);
            for (int k = 1; k <= Sub; k++)
            {
                double cur = F(from + k * h);
                // Each sub-step uses the trapezoid rule. Example: before flat at 100, after at 90
                // and hi 98 over 10 m give 80 m², and a roof at 95 lowers this to 50.
                if (!double.IsNaN(prev) && !double.IsNaN(cur)) sum += (prev + cur) / 2 * h;
                prev = cur;
            }
        }
        return sum;
    }

    /// <summary>Grid levels spanning a section band: <paramref name="step"/>-interval multiples from
    /// the given base covering <paramref name="zMin"/> to <paramref name="zMax"/>. Always at least
    /// two lines, so a flat section still gets a frame.</summary>
    public static List<double> Levels(double levelBase, double step, double zMin, double zMax)
    {
        if (step <= 0) throw new ArgumentException("Bước mức phải lớn hơn 0.");
        // This is the highest grid level at or below zMin. Example: base 0, step 10, zMin 43 and
        // zMax 71 give 40, and the loop yields 40 to 80, including the first level at or above
        // zMax.
        double first = levelBase + Math.Floor((zMin - levelBase) / step) * step;
        var levels = new List<double>();
        // The 400-line cap limits output for a tiny step. Rounding applies only to the stored
        // level, while z keeps accumulating unrounded.
        for (double z = first; z < zMax + step - 1e-9 && levels.Count < 400; z += step) levels.Add(Math.Round(z, 6));
        // Example: zMin = zMax = 40 on a 10 grid yields only 40, so 50 is added.
        if (levels.Count < 2) levels.Add(first + step);
        return levels;
    }
}
