/*
 * Labels merge tree nodes with a change kind and a node kind; MergeDetails uses None for
 * message-only nodes.
 */
namespace vMergeCommon
{
    public enum MergeChangeType
    {
        None,
        New,
        Delete,
        Changed,
        
    }

    public enum MergeNodeType
    {
        Category,
        SubCategory,
        Component,
        Detail
    }
}
