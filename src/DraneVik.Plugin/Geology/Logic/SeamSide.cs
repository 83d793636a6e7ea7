namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Roof or floor contact of a seam.</summary>
public enum SeamSide
{
    Roof,
    Floor,
    Top = Roof,
    Wall = Roof,
    Bottom = Floor,
}
