namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Role of a chart line segment.</summary>
public enum ChartLineRole
{
    /// <summary>The sheet border, not data.</summary>
    Frame,
    Grid,
    Tick,
    Axis,
    Zero,
    Decor = Frame,
}
