/*
 * What the long-profile dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum ProfileAction
{
    Close,
    Draw,
    PickAxis,
    PickStraight,
    PickWalls
}
