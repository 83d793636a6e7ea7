/*
 * What the area-frame window asks the command to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum AreaFrameAction
{
    Close,
    Create,
    Apply,
    Save,
    Delete,
    Rename,
    Zoom,
    OpenLayout,
    PrintPdf,
    Guide
}
