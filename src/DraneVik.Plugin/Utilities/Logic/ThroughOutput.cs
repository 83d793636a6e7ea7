namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Curve drawn through picked points; the order follows the dialog list.</summary>
public enum ThroughOutput
{
    Spline,
    SmoothPolyline,
    Polyline,
}
