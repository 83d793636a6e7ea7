namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Where slope arrows stand.</summary>
public enum SlopeArrowPlacement
{
    Grid,
    Centroid,
}
