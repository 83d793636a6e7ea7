/*
 * What the delay dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Blasting.UI;

public enum DelayAction
{
    Close,
    PickStart,
    PickLinks,
    Draw,
    Insert
}
