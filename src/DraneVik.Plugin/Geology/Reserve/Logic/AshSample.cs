using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>
/// One analysis sample of a borehole: its depth interval along the hole, dry ash Ak (%), density
/// (t/m³) when measured, and the other indicators by code.
/// </summary>
public sealed class AshSample
{
    public string Hole { get; set; } = "";
    /// <summary>Empty when the seam is to be found from the depth.</summary>
    public string Seam { get; set; } = "";
    public string Id { get; set; } = "";
    public double From { get; set; }
    public double To { get; set; }
    public double Ash { get; set; }
    public double? Density { get; set; }
    public string Note { get; set; } = "";
    public Dictionary<string, double> Extra { get; set; } = new();

    public double Length => To - From;
}
