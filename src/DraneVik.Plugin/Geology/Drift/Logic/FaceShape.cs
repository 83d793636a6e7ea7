namespace DraneVik.Plugin.Features.Geology.Drift.Logic;

/// <summary>Outline of a drift face; the order follows the dialog list.</summary>
public enum FaceShape
{
    Arch,
    Trapezoid,
    Rectangle,
    Polyline,
}
