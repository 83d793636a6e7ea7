namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Order of the two plan coordinates in an exported point file.</summary>
public enum ExportOrder
{
    NorthEast,
    EastNorth,
}
