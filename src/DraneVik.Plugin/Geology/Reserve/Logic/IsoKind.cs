namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>What an iso-line map shows.</summary>
public enum IsoKind
{
    Floor,
    Roof,
    Thickness,
    Ash,
    TotalPowder,
}
