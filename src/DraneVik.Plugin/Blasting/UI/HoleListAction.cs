/*
 * What the hole-list dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Blasting.UI;

public enum HoleListAction
{
    Close,
    PickFace,
    PickPoints,
    Draw
}
