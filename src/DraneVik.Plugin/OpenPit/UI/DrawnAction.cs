/*
 * What the drawn-section volume dialog was closed to do (ZALDELIA_LT_KLMCVE).
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum DrawnAction
{
    Ok,
    Recompute,
    PickElevation,
    WriteLabels,
    InsertTable,
    Excel
}
