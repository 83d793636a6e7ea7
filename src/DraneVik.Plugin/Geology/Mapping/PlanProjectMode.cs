/*
 * How mapped points are put on the plan: at ground level, at a level, or as points.
 */
namespace DraneVik.Plugin.Features.Geology.Mapping;

public enum PlanProjectMode
{
    Ground,
    Level,
    Points
}
