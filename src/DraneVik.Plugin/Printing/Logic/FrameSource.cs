namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Where a sheet frame was found.</summary>
public enum FrameSource
{
    Layout,
    Block,
    Polyline,
    Manual,
}
