namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Role of a chart text.</summary>
public enum ChartTextRole
{
    Title,
    Subtitle,
    Legend,
    Tick,
    AxisTitle,
    Category,
    Value,
}
