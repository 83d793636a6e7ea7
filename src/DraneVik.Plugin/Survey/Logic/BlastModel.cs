/*
 * Immutable records for a planned drill hole and for how it compares with the hole as drilled;
 * record equality compares every field by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Row and Col give the hole's grid place, and CollarZ, Depth and Length may each be absent.
/// </summary>
public sealed record BlastHole(
    string Name,
    int Row,
    int Col,
    NE Pos,
    double? CollarZ,
    double? Depth,
    double? Length);

public sealed record HoleDeviation(
    string Name,
    string Actual,
    double DPos,
    double? DDepth,
    bool Matched);
