/*
 * What the drift-direction dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum DirectionAction
{
    Close,
    PickAxis,
    Insert
}
