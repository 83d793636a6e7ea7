/*
 * Selection modes visible only within this assembly; the default is SINGLE.
 */
namespace vCalc.Managers
{
    internal enum ModelSelectionMode
    {
        SINGLE = 0,
        MULTIPIPE = 1,
        MULTINODE = 2,
    }
}
