/*
 * What the longwall dialog was closed to do: draw the panel or save its data.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum LongwallAction
{
    Draw,
    Save
}
