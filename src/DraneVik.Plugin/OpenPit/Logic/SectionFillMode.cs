namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Fill of cut and fill areas on a section; the order follows the style panel.</summary>
public enum SectionFillMode
{
    Hatch,
    Tint,
    Outline,
    None,
}
