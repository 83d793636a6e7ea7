namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Whether a side of a cross-section is in cut or fill.</summary>
public enum SideKind
{
    None,
    Cut,
    Fill,
}
