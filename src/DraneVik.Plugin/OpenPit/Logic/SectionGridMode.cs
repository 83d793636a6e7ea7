namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Elevation grid of a section frame; the order follows the style panel.</summary>
public enum SectionGridMode
{
    Full,
    Ticks,
    None,
    Lines = Full,
}
