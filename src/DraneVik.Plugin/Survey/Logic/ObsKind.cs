namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kind of an observation in a network adjustment.</summary>
public enum ObsKind
{
    Angle,
    Distance,
    Azimuth,
    Direction,
    Zenith,
    SlopeDistance,
    Height,
}
