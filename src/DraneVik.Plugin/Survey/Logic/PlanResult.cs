namespace DraneVik.Plugin.Features.Survey.Logic;

using System.Collections.Generic;
using System.Linq;

using Polyfills;

/// <summary>
/// The result of a plan network adjustment: the statistics, the per-point, per-observation and
/// per-side results, and the weakest point, side and observation.
/// </summary>
public sealed class PlanResult
{
    /// <summary>Gets or sets the number of unknowns.</summary>
    public int Unknowns { get; set; }

    /// <summary>Gets or sets the number of observations.</summary>
    public int ObservationCount { get; set; }

    /// <summary>Gets the redundancy (degrees of freedom).</summary>
    public int Redundancy => ObservationCount - Unknowns;

    /// <summary>Gets or sets the number of iterations taken.</summary>
    public int Iterations { get; set; }

    /// <summary>Gets or sets the a posteriori standard deviation of unit weight.</summary>
    public double Sigma0 { get; set; }

    /// <summary>Gets or sets the M₀ value; <c>NaN</c> until computed.</summary>
    public double M0 { get; set; } = double.NaN;

    /// <summary>Gets or sets the weight-normalisation scale; <c>1</c> when weights are not scaled.</summary>
    public double WScale { get; set; } = 1.0;

    /// <summary>Gets or sets the a posteriori global Chi2 statistic.</summary>
    public double Chi2 { get; set; }

    /// <summary>Gets or sets the lower Chi2 acceptance bound.</summary>
    public double Chi2Low { get; set; }

    /// <summary>Gets or sets the upper Chi2 acceptance bound.</summary>
    public double Chi2High { get; set; }

    /// <summary>Gets a value indicating whether the Chi2 statistic falls inside its acceptance interval, or
    /// <c>null</c> when the redundancy is not positive and the test cannot run.</summary>
    public bool? GlobalTest => Redundancy > 0 ? Chi2 >= Chi2Low && Chi2 <= Chi2High : null;

    /// <summary>Gets the weakest non-fixed point (largest M_P).</summary>
    public PlanPointResult Weakest => Points.Where(p => !p.Fixed).MaxBy(p => p.MP);

    /// <summary>Gets the side with the smallest relative total among sides with a positive M_s.</summary>
    public SideResult WeakestSide => Sides.Where(s => s.MS > 0).MinBy(s => s.RelT);

    /// <summary>Gets the controlled observation with the largest finite external reliability.</summary>
    public AdjObsResult WorstExternal => Obs.Where(o => o.Controlled && DoubleCompat.IsFinite(o.External)).MaxBy(o => o.External);

    /// <summary>Gets the per-point results.</summary>
    public List<PlanPointResult> Points { get; } = new();

    /// <summary>Gets the per-observation results.</summary>
    public List<AdjObsResult> Obs { get; } = new();

    /// <summary>Gets the per-side results.</summary>
    public List<SideResult> Sides { get; } = new();

    /// <summary>Gets the accumulated analysis warnings shown to the user.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Gets or sets the number of direction sets.</summary>
    public int DirectionSets { get; set; } = 0;

    /// <summary>Gets or sets the gyro constant [rad]; <c>null</c> when no measured gyro azimuth was supplied.</summary>
    public double? GyroConstant { get; set; }

    /// <summary>Gets the gyro azimuth lines supplied for this survey.</summary>
    public List<GyroLine> Gyro { get; } = new();

    /// <summary>Gets the repeated gyro observations, as station id and observed azimuth.</summary>
    public List<(string StationId, double ObservedAzimuth)> GyroRepeats { get; } = new();

    /// <summary>Gets the reduced distance observations; empty when distance reduction is off.</summary>
    public List<DistObs> ReducedDistances { get; } = new();

    /// <summary>Gets the grid azimuth observations; empty when the grid correction is off.</summary>
    public List<AzimuthObs> GridAzimuths { get; } = new();
}
