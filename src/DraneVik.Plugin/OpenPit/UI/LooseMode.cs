/*
 * How a loose section line is placed: by two points, coordinates, parallel or perpendicular to a line, or from an existing line.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum LooseMode
{
    Coordinates,
    Perpendicular,
    Parallel,
    TwoPoints,
    Existing
}
