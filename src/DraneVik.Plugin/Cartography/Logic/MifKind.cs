namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Kind of a MapInfo MIF object.</summary>
public enum MifKind
{
    Point,
    Line,
    Polyline,
    Region,
    Text,
    Collection,
}
