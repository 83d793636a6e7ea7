namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Place of a section title; the order follows the style panel.</summary>
public enum SectionTitlePlace
{
    TopCenter,
    TopLeft,
    LeftSide,
}
