/*
 * Keeps one program-wide undo/redo history of RollbackAction objects in two stacks. back holds
 * actions to undo and forward holds actions to redo, and adding a new action clears the redo
 * stack. Undo and Redo each pop from one stack, run the action, and push the inverse it returns
 * onto the other stack. Failures, including popping an empty stack, are swallowed. An action that
 * throws has already been popped and is not pushed onto either stack.
 */
using System.Collections.Generic;
using System.Data;

namespace xDesignManagerData
{
    public static class rollback
    {
        private static Stack<RollbackAction> back = new Stack<RollbackAction>();
        private static Stack<RollbackAction> forward = new Stack<RollbackAction>();
        /// <summary>
        /// Created on first Clone with the schema of table.pipe.dt. Every cloned row is then added
        /// to this same table.
        /// </summary>
        private static DataTable dtClone=null;

        public static void AddAction(RollbackAction action)
        {
            rollback.back.Push(action);
            rollback.forward.Clear();
        }

        public static void Clear()
        {
            rollback.back.Clear();
            rollback.forward.Clear();
        }

        public static void Undo()
        {
            try
            {
                RollbackAction action = rollback.back.Pop();
                rollback.forward.Push(action.Undo());
            }
            catch
            {

            }
        }

        public static void Redo()
        {
            try
            {
                RollbackAction action = rollback.forward.Pop();
                rollback.back.Push(action.Undo());
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the current pipe row into dtClone and returns that copy, the last row added. The
        /// copy stays usable after the original row is deleted. It throws when no pipe row is
        /// selected, or, on the first call, when the pipe data has not been loaded.
        /// </summary>
        public static DataRow Clone()
        {
            if (table.pipe.row == null)
            {
                throw new System.Exception("Pipe row is null");
            }
            if (dtClone == null)
            {
                if (table.pipe.dt == null)
                {
                    throw new System.Exception("Pipe data not initialized");
                }
                dtClone = table.pipe.dt.Clone();
            }
            dtClone.ImportRow(table.pipe.row);
            return dtClone.Rows[dtClone.Rows.Count - 1];
        }

        /// <summary>
        /// Discards the newest undo entry without running it. Popping an empty stack is ignored.
        /// </summary>
        public static void PopLast()
        {
            try
            {
                rollback.back.Pop();
            }
            catch
            {

            }
        }
    }
}
