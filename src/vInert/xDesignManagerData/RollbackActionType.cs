/*
 * Names three rollback actions, undo, delete and create, numbered 0 to 2.
 */
namespace xDesignManagerData
{
    public enum RollbackActionType
    {
        UNDO = 0,
        DELETE = 1,
        CREATE = 2,
    }
}
