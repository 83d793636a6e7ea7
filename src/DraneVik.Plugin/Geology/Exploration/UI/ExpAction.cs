/*
 * What the exploration dialog was closed to do; ExplorationCommands carries it out.
 */
namespace DraneVik.Plugin.Features.Geology.Exploration.UI;

public enum ExpAction
{
    Close,
    Draw,
    PickAxis
}
