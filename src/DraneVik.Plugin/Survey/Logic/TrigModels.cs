/*
 * Holds trigonometric legs as entered and their computed results; TrigResult gathers per-leg
 * TrigLegResult entries, point heights, DirectionCheck entries and warnings.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Readings are nullable so incomplete legs can be held; From and To default to empty strings, not
/// null.
/// </summary>
public sealed record TrigLeg
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public double? SlopeF { get; init; }
    public double? VertF { get; init; }
    public double? HiF { get; init; }
    public double? HtF { get; init; }
    public double? SlopeB { get; init; }
    public double? VertB { get; init; }
    public double? HiB { get; init; }
    public double? HtB { get; init; }
}

/// <summary>
/// Only the B values and the Mm fields are nullable, so an entry can be built without a B side.
/// </summary>
public sealed record TrigLegResult(
    string From, string To,
    double HorizF, double Hf,
    double? HorizB, double? Hb,
    double H,
    double? DiffMm,
    double? LimitMm,
    double? SideDiffMm);

public sealed class TrigResult
{
    /// <summary>
    /// Lists start empty and have no setter, so callers add to them rather than replace them.
    /// </summary>
    public List<TrigLegResult> Legs { get; } = [];
    public List<(string To, double H)> Heights { get; } = [];
    public double SumF { get; init; }
    public double? SumB { get; init; }
    public double Dh { get; init; }
    public List<DirectionCheck> Checks { get; } = [];
    public int N1 { get; init; }
    public int N2 { get; init; }
    public List<string> Warnings { get; } = [];
}
