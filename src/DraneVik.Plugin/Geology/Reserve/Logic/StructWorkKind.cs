namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Kind of a work in a seam structure table; the order follows SeamStructure.KindNames.</summary>
public enum StructWorkKind
{
    Borehole,
    Pit,
    Trench,
    Face,
    Other,
}
