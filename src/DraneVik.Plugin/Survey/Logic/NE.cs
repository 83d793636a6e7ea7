/*
 * Holds a northing–easting pair with component-wise add, subtract and scale, plus the result
 * record of an inverse computation between two points.
 */
using System;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Toạ độ N-E.</summary>
public readonly record struct NE(double N, double E)
{
    public static NE operator +(NE a, NE b) => new(a.N + b.N, a.E + b.E);
    public static NE operator -(NE a, NE b) => new(a.N - b.N, a.E - b.E);
    public static NE operator *(NE a, double k) => new(a.N * k, a.E * k);
    /// <summary>
    /// Euclidean norm of the pair, e.g. (3, 4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt(N * N + E * E);
}

public sealed record InverseResult(
    double Azimuth,
    double Horizontal,
    double? DeltaH,
    double? Slope,
    double? SlopeDistance);
