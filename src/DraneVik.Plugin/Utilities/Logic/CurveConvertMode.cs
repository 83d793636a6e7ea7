namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Conversion a curve tool makes.</summary>
public enum CurveConvertMode
{
    ThroughPoints,
    SplineToPolyline,
    ArcToSegments,
    Poly3dTo2d,
    Poly2dTo3d,
    SplineToPoly = SplineToPolyline,
}
