/*
 * Lists selection modes: a single item, multiple pipes or multiple nodes.
 */
namespace vCalc.Managers
{
    
    internal enum ModelSelectionMode
    {
        SINGLE,
        MULTIPIPE,
        MULTINODE
    };
}
