namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Rendering of the 3D viewer.</summary>
public enum Viewer3DMode
{
    Solid,
    ToMau,
}
