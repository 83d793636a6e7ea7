/*
 * How sheet frames are found in each drawing of a batch print.
 */
namespace DraneVik.Plugin.Features.Printing;

public enum BatchFrameMode
{
    Auto,
    Rules,
    AutoOuter
}
