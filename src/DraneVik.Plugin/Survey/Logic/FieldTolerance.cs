namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Every pass/fail number, in one place.
/// </summary>
public sealed record FieldTolerance
{
    /// <summary>Angular closure error per setup, seconds. Default 8.</summary>
    public double HalfSetSec { get; init; } = 8.0;

    /// <summary>Spread between repeated Hz / reduced-direction sets, seconds.</summary>
    public double TwoCRangeSec { get; init; } = 12.0;

    /// <summary>Angular misclosure of the ring, seconds. Default 8.</summary>
    public double ClosureSec { get; init; } = 8.0;

    /// <summary>A reduced (mean) direction, seconds.</summary>
    public double ReducedDirSec { get; init; } = 8.0;

    /// <summary>Distance repeated from the back end, millimetres.</summary>
    public double DistRepeatMm { get; init; } = 6.0;

    /// <summary>Trig-height difference between two setups, centimetres per metre.</summary>
    public double TrigCmPerM { get; init; } = 0.04;

    /// <summary>
    /// Sets required for a railway net, keyed by instrument number:
    /// up to 1 sec -> 4, up to 2 sec -> 4, up to 5 sec -> 6.
    /// Null when the instrument number is not a known class.
    /// </summary>
    public int? RequiredSets { get; init; }

    /// <summary>Set count required for a stated instrument number, or null.</summary>
    public static int? SetsFor(double instrumentSec) => instrumentSec switch
    {
        > 0 and <= 1 => 4,
        > 1 and <= 2 => 4,
        > 2 and <= 5 => 6,
        _ => null,
    };
}
