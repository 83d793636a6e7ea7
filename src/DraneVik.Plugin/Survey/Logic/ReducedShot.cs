namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// A surveying shot after correction and reduction - the unit the adjustment works on.
///
/// Field books hold corrected slope distance plus zenith or trigonometric height.
/// From that, horizontal distance is known as an INTERMEDIATE per shot, not a
/// final horizontal coordinate.
/// </summary>
public sealed record ReducedShot(
    string Station,
    string Target,
    ShotKind Kind,
    double? Hz,
    /// <summary>Zenith angle. Null for an angle shot.</summary>
    double? Zenith,
    /// <summary>Slope distance as observed, metres. Null for an angle shot.</summary>
    double? SD,
    /// <summary>Horizontal distance. Intermediate only.</summary>
    double? HD,
    double? Dh,
    double? HI,
    double? TH,
    int Count,
    double? TwoC,
    double? MO,
    string Code,
    /// <summary>Instrument setup this shot belongs to.</summary>
    int Setup = 0,
    /// <summary>
    /// False when no instrument height was recorded for this setup.
    /// </summary>
    bool HeightsKnown = true)
{
}
