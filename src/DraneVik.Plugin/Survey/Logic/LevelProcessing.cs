/*
 * Holds the outcome of a levelling run. Each leg is one immutable record, and the run as a whole
 * carries its totals, closure, limit, checks and warnings.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record LevelLegResult(
    string From, string To, double H1, double? H2, double H,
    double? TwoDiffMm, double? DistDiff, double Length, double Correction, double HTo);

public sealed class LevelResult
{
    /// <summary>
    /// The get-only lists start empty and are never null, so entries are appended after
    /// construction. The init-only totals are fixed when the object is created.
    /// </summary>
    public List<LevelLegResult> Legs { get; } = new();
    public double Sum { get; init; }
    public double LengthKm { get; init; }
    public double? ClosureMm { get; init; }
    public double? LimitMm { get; init; }
    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}
