namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Kind of a built symbol shape.</summary>
public enum ShapeKind
{
    Polyline,
    Circle,
    Fill,
    Text,
}
