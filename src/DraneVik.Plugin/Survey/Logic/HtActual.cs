/*
 * Holds the measured miss once the headings meet, with its direction checks.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed class HtActual
{
    public double Dx { get; init; }
    public double Dy { get; init; }
    public double? Dz { get; init; }
    /// <summary>
    /// Horizontal only, so Dz is left out: Dx 0.03 and Dy 0.04 give 0.05.
    /// </summary>
    public double Total => Math.Sqrt(Dx * Dx + Dy * Dy);
    public List<DirectionCheck> Checks { get; } = new();
}
