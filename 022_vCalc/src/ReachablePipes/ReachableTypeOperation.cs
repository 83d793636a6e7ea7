/*
 * Enumerates the remove and color operations that can be applied to reachable pipes.
 */
namespace ReachablePipes {
    public enum ReachableTypeOperation { RemoveAll, RemoveReachable, ColorReachable, ColorUnreachable, ColorFlowing, ColorStops }
}
