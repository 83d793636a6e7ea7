namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Which vertex elevation a flattened curve takes; the order follows the dialog list.</summary>
public enum ElevationPick
{
    Mean,
    First,
    Last,
    Min,
    Max,
}
