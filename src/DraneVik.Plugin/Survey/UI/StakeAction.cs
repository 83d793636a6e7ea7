/*
 * What the staking dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum StakeAction
{
    Close,
    Pick,
    Insert
}
