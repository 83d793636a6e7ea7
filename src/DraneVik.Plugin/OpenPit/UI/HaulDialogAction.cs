/*
 * What the haul dialog was closed to do; None when it was closed without an action.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum HaulDialogAction
{
    None,
    PickBoundary,
    PickDump,
    Draw
}
