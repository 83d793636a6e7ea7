/*
 * What the point-cloud dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum CloudAction
{
    Close,
    PickBoundary,
    ToDrawing
}
