namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Kind of a placed map symbol.</summary>
public enum CartoKind
{
    Line,
    Area,
    House,
}
