namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>An accepted peg of a rail profile with its worked-out chainage, the distance from the
/// previous station and the design level there.</summary>
public sealed class RailStation
{
    public RailPeg Peg { get; set; } = new();
    public double Chain { get; set; }
    public double Step { get; set; }
    public double? Design { get; set; }
    public string Name => Peg.Name;
    /// <summary>Design minus measured rail level (m): positive = raise the rail.</summary>
    public double? Shift => Design is { } d && Peg.Rail is { } r ? d - r : null;
}
