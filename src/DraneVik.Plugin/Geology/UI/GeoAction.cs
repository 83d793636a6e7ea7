/*
 * What the borehole dialog was closed to do: draw the boreholes on the plan, edit the rock table,
 * or close.
 */
namespace DraneVik.Plugin.Features.Geology.UI;

public enum GeoAction
{
    Close,
    Draw,
    Rocks
}
