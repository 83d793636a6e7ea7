/*
 * Derives a point's plan and height shift from its old and new coordinates and tests it against
 * tolerances; points with a problem never count.
 */
using System;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Threshold pair used to decide whether a change is big enough to be flagged.
/// </summary>
public sealed record SourceThresholds
{
    public double MaxXY { get; init; } = 0.5;
    public double MaxZ { get; init; } = 0.2;
}

/// <summary>
/// One point from the source file, with both old and new coordinates.
/// </summary>
public sealed record SourceChange(
    string Name,
    string Station,
    double OldX, double OldY, double OldZ,
    double? NewX, double? NewY, double? NewZ,
    string? Problem)
{
    /// <summary>
    /// Stays 0 unless both new X and Y exist; old (0,0) to new (3,4) gives 5.
    /// </summary>
    public double DXY => (NewX is { } nx && NewY is { } ny)
        ? Math.Sqrt((nx - OldX) * (nx - OldX) + (ny - OldY) * (ny - OldY))
        : 0;
    public double? DZ => NewZ is { } nz ? nz - OldZ : null;
    /// <summary>
    /// Shifts up to 0.0005 count as no change.
    /// </summary>
    public bool Changed => Problem is null && (DXY > 0.0005 || (DZ is { } dz && Math.Abs(dz) > 0.0005));

    /// <summary>
    /// Only a shift strictly above a limit is flagged.
    /// </summary>
    public bool Exceeds(SourceThresholds t)
        => Problem is null && (DXY > t.MaxXY || (DZ is { } dz && Math.Abs(dz) > t.MaxZ));
}
