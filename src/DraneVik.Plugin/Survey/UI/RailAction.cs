/*
 * What the rail-profile dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum RailAction
{
    Close,
    Draw
}
