namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Unit of an area table; the order follows the dialog list.</summary>
public enum AreaUnit
{
    SquareMeter,
    Hectare,
}
