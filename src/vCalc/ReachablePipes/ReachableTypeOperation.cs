/*
 * Operations on reachable pipes as fixed integers; an unassigned value means RemoveAll.
 */
namespace ReachablePipes
{
    public enum ReachableTypeOperation
    {
        RemoveAll = 0,
        RemoveReachable = 1,
        ColorReachable = 2,
        ColorUnreachable = 3,
        ColorFlowing = 4,
        ColorStops = 5,
    }
}
