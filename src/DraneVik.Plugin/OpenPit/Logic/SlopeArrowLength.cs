namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Length of slope arrows.</summary>
public enum SlopeArrowLength
{
    Fixed,
    BySlope,
    ByClass = Fixed,
}
