namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Ends of the axis lines that carry a bubble; the order follows the dialog list.</summary>
public enum AxisBubbleEnds
{
    LowEnd,
    HighEnd,
    Both,
}
