/*
 * What the periods dialog was closed for; the volume commands carry it out.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum PeriodAction
{
    Close,
    Delete,
    Reopen,
    DrawAreas,
    InsertTable,
    SaveLast
}
