namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>Column of a pasted blast hole list.</summary>
public enum HoleField
{
    Name,
    N,
    E,
    Z,
    D,
    DepthDesign,
    DepthActual,
    H,
    W,
    A,
    B,
    F,
    Water,
    Note,
    Row,
    InHole,
}
