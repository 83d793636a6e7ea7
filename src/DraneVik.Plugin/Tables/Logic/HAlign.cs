namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>Horizontal alignment of a table cell; General follows the value kind.</summary>
public enum HAlign
{
    General,
    Left,
    Center,
    Right,
}
