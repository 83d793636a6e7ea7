namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Order of sections on a sheet; the order follows the style panel.</summary>
public enum SectionOrder
{
    Rows,
    Columns,
}
