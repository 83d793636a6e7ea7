namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Where a road takes its ground profile from.</summary>
public enum GroundKind
{
    /// <summary>Lines with elevations on the chosen layers.</summary>
    Layers,
    /// <summary>A TIN surface of the drawing.</summary>
    Surface,
}
