/*
 * What the reserve block dialog was closed to do; ReserveBlockCommands carries it out.
 */
namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

public enum ReserveAction
{
    Close,
    Pick,
    Draw
}
