/*
 * Plain records that carry bench boundary lines and the summary of one bench layout, free of CAD
 * types. A line keeps a single flat level unless it has a Slope, in which case heights are taken
 * per point from that sloped line.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>One boundary line of the bench design: XY per vertex plus a level. Kept free of
/// Autocad types; <see cref="Closed"/> true = a loop.</summary>
internal sealed record BenchLineInput(
    string  Handle,
    List<(double x, double y)> Xy,
    bool    Closed,
    double  Z)
{
    /// <summary>A secondary line for the same bench.</summary>
    public (List<(double x, double y)> Xy, bool Closed)? Other { get; init; }

    /// <summary>Per-vertex Z polyline (a sloped line); <see cref="ZAt"/> interpolates along it.</summary>
    public (List<(double x, double y)> Xy, bool Closed, List<double> Z)? Slope { get; init; }

    /// <summary>
    /// With Slope set, the flat argument is ignored and the height comes from the slope's own
    /// points, closure and per-vertex Z list. Without Slope, flat is returned unchanged, and the
    /// record's Z is not read here.
    /// </summary>
    public double ZAt(double x, double y, double flat)
        => Slope is { } s ? Logic.BenchEdge.ZAlong(s.Xy, s.Closed, s.Z, (x, y)) : flat;
}

/// <summary>Outcome of laying one batch of bench edges.</summary>
internal sealed record BenchEdgeReport(
    string  Surface,
    string  Terrain,
    int     Lines,
    int     Benches,
    int     Ticks,
    int     Daylight,
    double  Cut,
    double  Fill,
    double  Area,
    List<string> Warnings,
    string  Message);
