/*
 * Turns a polyline's vertices and bulges into one label per segment that is not degenerate. Each
 * label carries a measured length (chord, arc or 3D slope), a position offset from the segment
 * midpoint, an upright rotation and a text built from the enabled parts. Build walks the segments
 * and calls Upright for the rotation, AzimuthDeg for the direction and Text for the content. Text
 * in turn formats with Number and Dms. SegmentLabelSettings converts its paper sizes to model
 * units by the same mm·scale/1000 rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Settings for segment labels.</summary>
public sealed class SegmentLabelSettings
{
    /// <summary>
    /// Scale is a double here; TextHeight and Gap both scale with it, e.g. 2 mm at 1000 gives 2 m.
    /// </summary>
    public double Scale { get; set; } = 1000;                     // drawing scale → label height in metres
    public double TextMm { get; set; } = 2;                       // text height on paper
    public double GapMm { get; set; } = 1;                        // distance from the line
    public SegmentLabelMode Mode { get; set; }
    public SegmentLabelSide Side { get; set; }

    /// <summary>
    /// Decimals applies only to the length part; the grade always uses one decimal, and a negative
    /// value acts as 0 in Number.
    /// </summary>
    public int Decimals { get; set; } = 2;
    /// <summary>
    /// The comma swap applies to both the length and the grade.
    /// </summary>
    public bool CommaDecimal { get; set; } = true;
    /// <summary>
    /// Prefix and Suffix wrap only the length part.
    /// </summary>
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public bool Length { get; set; } = true;
    public bool Azimuth { get; set; }
    public bool Slope { get; set; }
    /// <summary>
    /// Changes the measured length of straight segments only; arcs always use the plan arc length.
    /// </summary>
    public bool SlopeLength { get; set; }
    /// <summary>
    /// Compared with the measured length (arc or slope length where used); the default 0 keeps
    /// every segment.
    /// </summary>
    public double MinLength { get; set; }
    public string Layer { get; set; } = "GC-KICH_THUOC";
    public bool Replace { get; set; } = true;

    /// <summary>Text height in metres on the model.</summary>
    public double TextHeight => TextMm * Scale / 1000.0;
    /// <summary>
    /// With defaults, 1 mm × 1000 / 1000 gives a 1 m gap.
    /// </summary>
    public double Gap => GapMm * Scale / 1000.0;
}

/// <summary>Label for one section of the line.</summary>
/// <param name="X">Text insertion point, offset from the segment midpoint.</param>
/// <param name="Rotation">Text rotation (radians, always "normally readable").</param>
/// <param name="Text">Final text.</param>
/// <param name="Length">Measured length (chord, arc or slope length, metres).</param>
/// <param name="Azimuth">Azimuth of the direction START→END (°, from North clockwise).</param>
public sealed record SegmentLabel(int Index, double X, double Y, double Rotation, string Text,
    double Length, (double X, double Y) Start, (double X, double Y) End, double Azimuth);

/// <summary>
/// Computing texts for each segment of the line: length,
/// azimuth α (from North), grade i = Δh / horizontal length.
/// The text is rotated along the line but always „normally readable",
/// placed at the given distance from the line, above or below it as requested.
/// </summary>
public static class SegmentLabels
{
    /// <summary>
    /// Invariant formatting always yields '.', which Number then optionally swaps for ','.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Normalise the angle so that the text rotation falls in (-90°, 90°],
    /// i.e. the text is always „normally readable" along the line.
    /// </summary>
    public static double Upright(double angle)
    {
        // IEEERemainder brings the angle into [-π, π]; anything outside (-90°, 90°] is then turned
        // by 180°, e.g. 135° gives -45° and -90° gives 90°.
        double a = Math.IEEERemainder(angle, Math.PI * 2);
        if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
        else if (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
        return a;
    }

    /// <summary>
    /// Azimuth of the direction (dx,dy) (°, from North - +Y - clockwise), in [0,360).
    /// Surveying convention: 0°=North, 90°=East.
    /// </summary>
    public static double AzimuthDeg(double dx, double dy)
    {
        // Swapping the Atan2 arguments measures from +Y clockwise, e.g. (1,0) gives 90, (0,-1)
        // gives 180, and (-1,0) gives -90, which becomes 270.
        double a = Math.Atan2(dx, dy) * 180.0 / Math.PI;
        if (a < 0) a += 360;
        // A tiny negative angle plus 360 lands just under 360 and is snapped to 0.
        return a >= 360 - 1e-12 ? 0 : a;
    }

    /// <summary>Convert degrees to °'" (rounded to seconds) for the azimuth label.</summary>
    public static string Dms(double deg)
    {
        // Rounding total seconds once prevents a 60" display; e.g. 359.99999° gives 1296000 s,
        // which is 360°00'00".
        long totalSec = (long)Math.Round(Math.Abs(deg) * 3600, MidpointRounding.AwayFromZero);
        long d = totalSec / 3600, m = totalSec % 3600 / 60, s = totalSec % 60;
        // That rounded-up 360 is shown as 0.
        if (d >= 360) d -= 360;
        // The sign comes from the original value, and minutes and seconds are padded to two
        // digits.
        return $"{(deg < 0 ? "-" : "")}{d}°{m:00}'{s:00}\"";
    }

    public static string Number(double v, int decimals, bool comma)
    {
        // Rounds midpoints away from zero before formatting, e.g. 0.125 with 2 decimals gives
        // 0.13.
        double r = Math.Round(v, Math.Max(0, decimals), MidpointRounding.AwayFromZero);
        // Fixed decimals keep trailing zeros, e.g. 3 with 2 decimals gives "3.00".
        string s = r.ToString("F" + Math.Max(0, decimals), Inv);
        return comma ? s.Replace('.', ',') : s;
    }

    /// <param name="pts">3D points of the line (Z = elevation source).</param>
    /// <param name="bulges">Bulge of the segment starting at i (polyline of the curved line); default 0.</param>
    /// <param name="closed">Boundary → includes the closing segment.</param>
    public static List<SegmentLabel> Build(IReadOnlyList<P3> pts, IReadOnlyList<double> bulges,
        bool closed, SegmentLabelSettings s)
    {
        var list = new List<SegmentLabel>();
        int n = pts.Count;
        // An open line of n points has n-1 segments, and a closed one adds the last-to-first edge;
        // fewer than two points give an empty list.
        int count = closed ? n : n - 1;
        for (int i = 0; i < count; i++)
        {
            var a = pts[i];
            // The modulo wraps the closing segment back to pts[0].
            var b = pts[(i + 1) % n];
            // A shorter or empty bulge list treats the missing segments as straight.
            double bulge = i < bulges.Count ? bulges[i] : 0;
            // The chord is measured in plan (XY) only.
            double chord = Math.Sqrt(Sq(b.X - a.X) + Sq(b.Y - a.Y));
            // Skipped segments leave gaps in Index, since each label keeps its own i.
            if (chord < 1e-9) continue; // degenerate edge

            double c, mx, my, dirAngle;
            if (Math.Abs(bulge) > 1e-12) // arc: arc length, arc midpoint, chord direction
            {
                // Bulge is the tangent of a quarter of the included angle, e.g. bulge 1 gives φ =
                // π, a semicircle.
                double phi = 4 * Math.Atan(bulge);
                // Chord 10 with φ = π gives R = 5 and arc length 5π, about 15.71.
                double R = chord / (2 * Math.Sin(Math.Abs(phi) / 2));
                c = Math.Abs(phi) * R;
                // Signed sagitta, the distance from the chord midpoint to the arc midpoint; bulge
                // 1 and chord 10 give 5, which equals R.
                double h = bulge * chord / 2;
                // The offset runs along the chord's right-hand normal, e.g. A(0,0), B(10,0), bulge
                // 1 puts the midpoint at (5,-5).
                mx = (a.X + b.X) / 2 + (b.Y - a.Y) / chord * h;
                my = (a.Y + b.Y) / 2 - (b.X - a.X) / chord * h;
                // An arc uses its chord direction, not a tangent, and ignores Z.
                dirAngle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            }
            else
            {
                c = chord;
                if (s.SlopeLength) // slope length along the 3D line
                    c = Math.Sqrt(Sq(chord) + Sq(b.Z - a.Z));
                mx = (a.X + b.X) / 2;
                my = (a.Y + b.Y) / 2;
                dirAngle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            }
            if (c < s.MinLength) continue;

            double rot = Upright(dirAngle);
            // Because rot is upright, this unit vector always points to the text's upper side.
            double px = -Math.Sin(rot), py = Math.Cos(rot); // unit perpendicular (+90° from the text)
            // Below, one text height is added; at scale 1000 with defaults the offset is 1 m above
            // and 1 + 2 = 3 m below.
            double off = s.Gap + (s.Side == SegmentLabelSide.Above ? 0 : s.TextHeight);
            double sign = s.Side == SegmentLabelSide.Above ? 1 : -1;
            // The azimuth uses the real A→B direction, not the flipped rotation, so a reversed
            // segment differs by 180°.
            double az = AzimuthDeg(b.X - a.X, b.Y - a.Y);
            // The grade always uses the plan chord, even when c is an arc or slope length.
            string txt = Text(c, az, a, b, chord, s);
            list.Add(new SegmentLabel(i, mx + px * off * sign, my + py * off * sign, rot, txt, c,
                (a.X, a.Y), (b.X, b.Y), az));
        }
        return list;
    }

    /// <summary>Content string of one section per settings (values separated by two spaces).</summary>
    public static string Text(double len, double azimuth, P3 a, P3 b, double chord, SegmentLabelSettings s)
    {
        var parts = new List<string>();
        if (s.Length) parts.Add(s.Prefix + Number(len, s.Decimals, s.CommaDecimal) + s.Suffix);
        if (s.Azimuth) parts.Add("α=" + Dms(azimuth));
        // Flat segments get no grade part; e.g. Δz 0.5 over chord 20 gives "i=2,5%" with comma
        // decimals.
        if (s.Slope && chord > 1e-9 && Math.Abs(b.Z - a.Z) > 1e-9)
            parts.Add("i=" + Number((b.Z - a.Z) / chord * 100, 1, s.CommaDecimal) + "%");
        // Returns an empty string when no part is enabled.
        return string.Join("  ", parts);
    }

    private static double Sq(double v) => v * v;
}
