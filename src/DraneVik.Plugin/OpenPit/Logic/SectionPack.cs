namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Cells of the sections on a sheet; the order follows the style panel.</summary>
public enum SectionPack
{
    /// <summary>Equal cells in straight rows and columns.</summary>
    Uniform,
    /// <summary>Each section its own width, on shelves.</summary>
    Tight,
    Even = Uniform,
}
