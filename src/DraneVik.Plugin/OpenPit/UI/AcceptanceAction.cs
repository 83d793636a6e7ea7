/*
 * What the acceptance dialog was closed to do: pick the measured zone or insert the table.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum AcceptanceAction
{
    PickZone,
    InsertTable
}
