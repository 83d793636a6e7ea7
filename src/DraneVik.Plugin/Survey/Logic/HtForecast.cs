/*
 * Holds a meeting-error forecast: source points, axis azimuth, values Mx, My, Mz scaled by Factor,
 * direction checks and warnings. HtNotice records a distance and note against a mark and date.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record HtSource(string Name, double X, double Y, double Z);

public sealed class HtForecast
{
    public List<HtSource> Sources { get; } = new();
    public double AxisAzimuth { get; init; }
    public double Mx { get; init; }
    public double My { get; init; }
    public double Mz { get; init; }
    public double Factor { get; init; }
    /// <summary>
    /// Derived on every read, never stored; Factor 2 with Mx 0.05 gives Ex 0.1.
    /// </summary>
    public double Ex => Factor * Mx;
    public double Ey => Factor * My;
    public double Ez => Factor * Mz;
    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}

public sealed record HtNotice
{
    public double Mark { get; init; }
    public DateTime Date { get; init; }
    public double Distance { get; init; }
    public string Note { get; init; } = "";
}
