/*
 * Holds the output of a link computation between surface and underground: a triangle solution for
 * each measuring window, the values derived from the top and bottom windows for each run, and a
 * combined result that collects runs, direction checks and warnings. The records and classes are
 * set only at initialization. Their lists are the only parts that can change afterwards, because
 * they are created empty and filled by whoever builds the result.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// ALAT EKİ 4-A: İki ölçü penceresinden triangle çözümü (WIRE_A/WIRE_B).
/// </summary>
public sealed record TriangleSolution
{
    public double Gamma { get; init; }
    public int Rounds { get; init; }
    public double MGamma { get; init; }
    public bool MGammaPrior { get; init; }
    public double RoundSpread { get; init; }
    public double A { get; init; }
    public double B { get; init; }
    public double C { get; init; }
    public int NA { get; init; }
    public int NB { get; init; }
    public int NC { get; init; }
    public double SpreadA { get; init; }
    public double SpreadB { get; init; }
    public double SpreadC { get; init; }
    public double CCalc { get; init; }
    public double AngleA { get; set; }
    public double AngleB { get; set; }
    public bool NearB { get; set; }
    public double Small { get; set; }
    public double SmallApprox { get; set; }
    public double Ratio { get; set; }
    public double MSmall { get; set; }
    public double MAngleA { get; set; }
    /// <summary>
    /// Closure is nullable, so null means no closure value was set, which is different from a
    /// closure of zero.
    /// </summary>
    public double? Closure { get; set; }
}

/// <summary>
/// Top and Bottom start as new empty solutions, so they are never null unless a caller assigns
/// null. Checks is a get-only list created empty, so checks are appended to it rather than
/// replaced.
/// </summary>
public sealed class LinkRunResult
{
    public double AlphaCD { get; init; }
    public double AlphaCA { get; init; }

    /// <summary>Üst pencere (D1'den istasyon).</summary>
    public TriangleSolution Top { get; init; } = new();

    /// <summary>Alt pencere (D2'den istasyon).</summary>
    public TriangleSolution Bottom { get; init; } = new();
    public NE WireA { get; init; }
    public NE WireB { get; init; }
    public double AlphaAB { get; init; }
    public double AlphaAC2 { get; init; }
    public NE C2 { get; init; }
    public double AlphaC2D2 { get; init; }
    /// <summary>
    /// D2 is nullable, unlike C2, so a run can carry a C2 position without any D2.
    /// </summary>
    public NE? D2 { get; init; }
    public double MTransfer { get; init; }
    public double CDiffMm { get; init; }

    // E. Bearing / doğrultu kontrolleri (C-SEC.03)
    public List<DirectionCheck> Checks { get; } = new();
}

/// <summary>
/// Runs, Checks and Warnings are get-only lists that start empty, so producers append to them.
/// Station2 and Target2 default to empty strings rather than null.
/// </summary>
public sealed class LinkResult
{
    public double Azimuth { get; init; }
    public NE C2 { get; init; }
    public NE? D2 { get; init; }
    /// <summary>R2 − R1 (saniye); pencereler team0/team1'e göre.</summary>
    public double? DiffSec { get; init; }
    public List<LinkRunResult> Runs { get; } = new();

    /// <summary>Alt pencere: Team1'in doğrultuladığı istasyon (örn. P3420).</summary>
    public string Station2 { get; init; } = "";
    /// <summary>Üst pencere hedefi (örn. P3419).</summary>
    public string Target2 { get; init; } = "";

    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}
