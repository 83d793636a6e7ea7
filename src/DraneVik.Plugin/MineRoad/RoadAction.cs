/*
 * What the mine-road dialog was closed for; RoadCommands carries it out.
 */
namespace DraneVik.Plugin.Features.MineRoad;

public enum RoadAction
{
    Ok,
    Recompute,
    DrawPlan,
    DrawProfile,
    DrawCross,
    Tables,
    DrawAll,
    Excel,
    RedLine,
    RedLine3d
}
