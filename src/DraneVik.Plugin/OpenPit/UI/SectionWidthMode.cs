/*
 * How long the lines of a section set reach on each side of the axis: a typed width, to the boundary, or worked out from the terrain.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum SectionWidthMode
{
    Auto,
    Width,
    Boundary,
    Manual
}
