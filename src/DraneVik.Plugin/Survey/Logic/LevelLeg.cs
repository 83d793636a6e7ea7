/*
 * Holds one levelling leg as entered; all four readings and both distances are nullable, so a leg
 * with gaps can still be stored.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record LevelLeg
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public double? S1 { get; init; }
    public double? T1 { get; init; }
    public double? S2 { get; init; }
    public double? T2 { get; init; }
    public double? DistB { get; init; }
    public double? DistF { get; init; }
}
