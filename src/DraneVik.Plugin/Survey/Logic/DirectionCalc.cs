/*
 * Holds the inputs and outputs of the direction setting-out. DirectionOptions is an immutable
 * record whose init-only properties carry defaults, so callers override only what differs, for
 * example with a with-expression. DirectionResult is built once with init-only values. Its list
 * properties are get-only but already created, so the producer fills Points, GradeMarks, Checks
 * and Warnings by adding items rather than assigning new lists.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Richtungsberechnung aus einer Baseline A–B zu einem Zielpunkt L nach dem Standardbau-Schema (m, °, %).</summary>
public sealed record DirectionOptions
{
    public DirectionMethod Method { get; init; }
    public double Spacing { get; init; } = 4.0;                 // Prüfpunkt-Abstand [m]
    public int Count { get; init; } = 3;                        // Anzahl Prüfpunkte Gerät→L
    public bool Rock { get; init; }                             // α* ergänzen (Roh-/Auftrag)
    public double GradeStep { get; init; } = 5.0;               // Grade-Ziel-Nadirabstand [m]
    public int GradePairs { get; init; } = 3;                   // Grade-Bildpaare je Seite
    public double MarkAboveFloor { get; init; } = 1.0;          // Prüfpunkt-Höhe über Sohle [m]
    public double LaserAboveFloor { get; init; } = 1.5;         // Lasermitte über Sohle [m]
    /// <summary>
    /// Null means no face chainage was given; every other setting here always has a value through
    /// its default.
    /// </summary>
    public double? FaceChainage { get; init; }                  // Kanal-S der Ortsbrust
}

/// <summary>Ergebnis der Richtungsberechnung: alle Zwischenwerte, Achspunkte, Grade-Markierungen, Probe, Warnungen.</summary>
public sealed class DirectionResult
{
    public DirectionMethod Method { get; init; }
    public NE A { get; init; }
    public NE B { get; init; }
    public NE L { get; init; }
    public double ChainageL { get; init; }
    public double OffsetA { get; init; }
    public double AlphaAB { get; init; }
    public double AlphaBA { get; init; }
    public double? AlphaAL { get; init; }
    public double? BetaA { get; init; }
    public double DistAL { get; init; }
    public double Alpha0 { get; init; }
    public double BetaL { get; init; }
    /// <summary>
    /// Never null: the list is get-only and created with the object, so entries are added after
    /// construction.
    /// </summary>
    public List<AxisMark> Points { get; } = new();
    public double? Grade { get; init; }
    public List<AxisMark> GradeMarks { get; } = new();
    public string GradeMethod { get; init; } = "";
    public double? LaserVertical { get; init; }
    public double? FloorAtL { get; init; }
    /// <summary>
    /// Without an initializer this pair defaults to (0, 0).
    /// </summary>
    public (double S, double Offset) NextCycle { get; init; }
    public double Remaining { get; init; }
    /// <summary>Rückblick in L (Azimut A→B mit Punktnummer).</summary>
    public string BacksightAtL { get; init; } = "";
    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}
