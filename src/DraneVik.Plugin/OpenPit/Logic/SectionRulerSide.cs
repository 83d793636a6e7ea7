namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Frame edges that carry the elevation ruler; the order follows the style panel.</summary>
public enum SectionRulerSide
{
    Left,
    Right,
    Both,
}
