namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Side of an offset; the order follows the dialog list.</summary>
public enum OffsetSide
{
    Left,
    Right,
    Both,
}
