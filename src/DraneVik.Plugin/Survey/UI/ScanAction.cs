/*
 * What the scan-section dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum ScanAction
{
    Close,
    PickAxis,
    Draw
}
