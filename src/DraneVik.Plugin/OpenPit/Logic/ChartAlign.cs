namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Text attachment point of a chart label.</summary>
public enum ChartAlign
{
    BottomLeft,
    BottomCenter,
    BottomRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    TopLeft,
    TopCenter,
}
