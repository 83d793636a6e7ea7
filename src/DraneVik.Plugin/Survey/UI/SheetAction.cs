/*
 * What the map-sheet dialog was closed for; MapService carries it out.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum SheetAction
{
    Close,
    PickArea,
    Extents,
    Draw
}
