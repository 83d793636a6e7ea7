namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Which point stands for a grid cell when a cloud is thinned; the order follows the dialog list.</summary>
public enum ThinMode
{
    /// <summary>The lowest point (the ground).</summary>
    Lowest,
    Mean,
    /// <summary>The point nearest the cell centre.</summary>
    Nearest,
}
