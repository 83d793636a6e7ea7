namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Line on which seam structure columns are aligned; the order follows the dialog list.</summary>
public enum StructDatum
{
    Floor,
    Roof,
    Elevation,
}
