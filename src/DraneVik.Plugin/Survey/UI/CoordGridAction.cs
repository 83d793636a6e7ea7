/*
 * What the coordinate-grid window asks the command to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum CoordGridAction
{
    Close,
    Draw,
    Redraw,
    Delete,
    Save,
    Zoom,
    Guide
}
