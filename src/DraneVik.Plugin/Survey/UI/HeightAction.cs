/*
 * What the height-transfer dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum HeightAction
{
    Close,
    ToCatalog,
    Insert
}
