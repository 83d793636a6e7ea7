/*
 * Derives distance, bearing, height difference, grade, slope length and angle from two plan points
 * and optional heights each time a property is read.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Projection of the VCLine onto the calculation line. Heights are null when unknown; only points
/// landing on the point / nivo layers of a read surface carry real heights (spec: ZPOINT — the volume menu's
/// source is the layer, not the height rule).</summary>
public sealed record TwoPointResult(double Ax, double Ay, double Bx, double By, double? Ha, double? Hb)
{
    public double Horizontal => Math.Sqrt((Bx - Ax) * (Bx - Ax) + (By - Ay) * (By - Ay));
    public double Azimuth => SurveyMath.Azimuth(new NE(Ay, Ax), new NE(By, Bx));
    public bool HasHeights => Ha != null && Hb != null;
    /// <summary>
    /// If either height is missing, DeltaH is 0, so grade, slope length and angle then describe a
    /// flat line.
    /// </summary>
    public double DeltaH => HasHeights ? Hb!.Value - Ha!.Value : 0;
    /// <summary>
    /// A zero-length line gives grade 0 instead of dividing by zero. Example: A(0,0), B(3,4),
    /// heights 10 and 12 give horizontal 5, DeltaH 2, grade 0.4, slope length 5.385 and about
    /// 21.8°.
    /// </summary>
    public double Grade => Horizontal > 1e-9 ? DeltaH / Horizontal : 0;
    public double SlopeLength => Math.Sqrt(Horizontal * Horizontal + DeltaH * DeltaH);
    public double Degrees => Math.Atan(Grade) * 180.0 / Math.PI;
}
