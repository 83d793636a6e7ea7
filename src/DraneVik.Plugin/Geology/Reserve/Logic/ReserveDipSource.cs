namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Where a reserve block takes its seam dip from.</summary>
public enum ReserveDipSource
{
    /// <summary>The seam floor surface, else the core dips.</summary>
    Auto,
    /// <summary>The seam roof surface, else the core dips.</summary>
    Surface,
    /// <summary>The mean dip measured on the cores.</summary>
    Core,
    /// <summary>Typed in.</summary>
    Manual,
    SeamSurface = Surface,
    Smooth = Auto,
}
