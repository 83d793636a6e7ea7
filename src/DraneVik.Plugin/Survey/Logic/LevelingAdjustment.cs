/*
 * Holds the output of a height-network adjustment: point heights and mean errors, observation
 * results, route closures and warnings, plus the counts from which redundancy is derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record HeightPointResult(string Name, double H, bool Fixed, double MH);

public sealed record RouteClosure(string Route, double Fh, double LengthKm, int Stations, double? Limit)
{
    /// <summary>
    /// Null when no limit is set. Otherwise the absolute closure is compared, so an Fh of -0.012
    /// passes a 0.015 limit.
    /// </summary>
    public bool? Pass => Limit is { } limit ? Math.Abs(Fh) <= limit : null;
}

public sealed class HeightResult
{
    public List<HeightPointResult> Points { get; } = [];
    public List<AdjObsResult> Obs { get; } = [];
    public List<RouteClosure> Routes { get; } = [];
    /// <summary>Unknowns in the least-squares system.</summary>
    public int Unknowns { get; set; }
    public int ObservationCount { get; set; }
    /// <summary>
    /// Goes negative if Unknowns exceeds ObservationCount, since both are set independently by
    /// whoever fills the result.
    /// </summary>
    public int Redundancy => ObservationCount - Unknowns;
    /// <summary>
    /// Stays NaN until a value is assigned.
    /// </summary>
    public double Mu { get; set; } = double.NaN;
    public List<string> Warnings { get; } = [];

    /// <summary>Highest mean error among the non-fixed points - the network's weakest point.</summary>
    public HeightPointResult? Weakest => Points.Where(p => !p.Fixed).MaxBy(p => p.MH);
    public HeightWeight Weight { get; set; }
}
