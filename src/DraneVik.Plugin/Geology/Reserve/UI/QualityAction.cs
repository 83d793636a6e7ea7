/*
 * What the seam quality dialog was closed to do; ReserveCommands carries it out.
 */
namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

public enum QualityAction
{
    Close,
    DrawPoints
}
