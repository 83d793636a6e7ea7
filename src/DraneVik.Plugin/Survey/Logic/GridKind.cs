namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Coordinate grid inside a map frame; the order follows the frame window list.</summary>
public enum GridKind
{
    /// <summary>+ marks at the grid nodes.</summary>
    Cross,
    /// <summary>Solid lines.</summary>
    Lines,
    /// <summary>Thin grey lines and + marks.</summary>
    CrossLines,
    None,
    Full = Lines,
}
