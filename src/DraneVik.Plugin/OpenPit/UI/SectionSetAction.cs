/*
 * What the section-set dialog was closed for (pick on the drawing, preview, apply, or close).
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum SectionSetAction
{
    Close,
    PickEdges,
    PickAxis,
    DrawAxis,
    PickBoundary,
    Preview,
    Apply
}
