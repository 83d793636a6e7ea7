namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Form of a section title; the order follows the style panel.</summary>
public enum SectionTitleKind
{
    Full,
    Short,
    Code,
    NameOnly,
    None,
}
