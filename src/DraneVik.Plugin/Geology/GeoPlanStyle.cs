/*
 * Mutable plan display settings; Shows maps a hole status to one of three per-status visibility
 * flags, all on by default.
 */
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology;

public sealed class GeoPlanStyle
{
    public bool ShowSeams { get; set; }
    public double Radius { get; set; } = 1.5;
    public double TextHeight { get; set; } = 2;
    public bool ShowBottom { get; set; } = true;
    public bool ShowTrace { get; set; } = true;
    public string Seam { get; set; } = "";
    /// <summary>
    /// Statuses other than InProgress and Planned fall back to ShowDrilled.
    /// </summary>
    public bool Shows(HoleStatus s) => s switch { HoleStatus.InProgress => ShowInProgress, HoleStatus.Planned => ShowPlanned, _ => ShowDrilled };
    public bool ShowDrilled { get; set; } = true;
    public bool ShowInProgress { get; set; } = true;
    public bool ShowPlanned { get; set; } = true;
}
