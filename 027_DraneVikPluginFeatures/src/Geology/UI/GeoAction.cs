/*
 * What the geological section dialog was closed to do: draw the section or fill its rocks.
 */
namespace DraneVik.Plugin.Features.Geology.UI;

public enum GeoAction
{
    Draw,
    Rocks
}
