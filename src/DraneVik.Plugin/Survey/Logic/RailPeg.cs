namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>One peg of a rail profile as entered: chainage or odd distance, and the rail, drain and
/// floor levels, each null where it was not measured.</summary>
public sealed class RailPeg
{
    public string Name { get; set; } = "";
    public double? Chain { get; set; }
    public double? Step { get; set; }
    public double? Rail { get; set; }
    public double? Drain { get; set; }
    public double? Floor { get; set; }
    public string Note { get; set; } = "";
}
