/*
 * What the face-log dialog was closed for; DriftGeologyCommands carries it out.
 */
namespace DraneVik.Plugin.Features.Geology.Drift.UI;

public enum FaceAction
{
    PickOutline,
    Draw,
    Save
}
