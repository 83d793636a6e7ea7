/*
 * What the drift cross-section dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum DriftCrossAction
{
    Draw,
    Excel,
    Save
}
