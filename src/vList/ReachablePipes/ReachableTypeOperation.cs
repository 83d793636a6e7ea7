/*
 * Declares five operations on reachable pipes, covering removal and coloring.
 */
namespace ReachablePipes
{
    public enum ReachableTypeOperation { RemoveAll, RemoveReachable, ColorReachable, ColorUnreachable, ColorFlowing }
}
