namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Line of the 3D road model.</summary>
public enum Road3dKind
{
    Axis,
    Lane,
    Shoulder,
    Ditch,
    Berm,
    SlopeStart,
    Catch,
    Rib,
}
