namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// One detail point after intersection, in the project frame, with a code.
/// </summary>
public sealed record DetailPoint(
    string Name,
    string Station,
    double N,
    double E,
    double? H,
    string Code,
    /// <summary>Roundtrip closure, millimetres.</summary>
    double? DiffFileMm,
    /// <summary>Instrument setup. A set of points measured without setting up again is one setup.</summary>
    int Setup = -1,
    /// <summary>See <see cref="ReducedShot.HeightsKnown"/>.</summary>
    bool HeightsKnown = true)
{
}
