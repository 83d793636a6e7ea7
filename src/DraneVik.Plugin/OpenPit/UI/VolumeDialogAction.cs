/*
 * What the volume dialog asked for when it closed, besides the result itself.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum VolumeDialogAction
{
    PickBoundary,
    InsertTable,
    DrawClasses,
    Check
}
