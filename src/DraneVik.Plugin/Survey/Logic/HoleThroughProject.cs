/*
 * Carries the whole project state as settable properties so it can round-trip through JSON.
 * Nullable values stay empty until entered, and Saved stamps each save.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed class HoleThroughProject
{
    public string Name { get; set; }
    public string Drift1 { get; set; }
    public string Drift2 { get; set; }
    public string KName { get; set; }
    public double? KN { get; set; }
    public double? KE { get; set; }
    public double? KH { get; set; }
    public double? AxisAzimuth { get; set; }
    public HtOptions Options { get; set; }
    public List<HtBranch> Branches { get; set; }
    public List<HtNotice> Notices { get; set; }
    public double? P1N { get; set; }
    public double? P1E { get; set; }
    public double? P1H { get; set; }
    public double? P2N { get; set; }
    public double? P2E { get; set; }
    public double? P2H { get; set; }
    public DateTime? ThroughDate { get; set; }
    public double? LastAlert { get; set; }
    public DateTime Saved { get; set; }

    /// <summary>
    /// Derived rather than stored, so it is kept out of JSON. It is null unless both KN and KE are
    /// set, and KH is not used.
    /// </summary>
    [JsonIgnore] public NE? K => KN is { } n && KE is { } e ? new NE(n, e) : null;
}
