namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>What one drawing unit is.</summary>
public enum DrawingUnit
{
    Meter,
    Millimeter,
    Mm = Millimeter,
    AutoCadUnit = Meter,
}
