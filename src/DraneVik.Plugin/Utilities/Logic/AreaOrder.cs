namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Row order of an area table; the order follows the dialog list.</summary>
public enum AreaOrder
{
    /// <summary>Top to bottom, left to right.</summary>
    Position,
    Name,
    /// <summary>Largest area first.</summary>
    AreaDesc,
}
