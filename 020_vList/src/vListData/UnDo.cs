/*
 * Keeps undo and redo history as pairs of SQL texts, on one pair of stacks per UI tab. insert
 * pushes a new entry and empties that tab's redo stack. undo and redo move entries between the
 * stacks and run the stored SQL. Consecutive entries that share a non-empty transactionId are
 * replayed together. Whenever the BulkDelete stack holds entries, it takes priority over the
 * requested tab. The stacks are static and are replaced with empty dictionaries when the
 * project-changed event fires. After each replay, weld lengths are recalculated, validation or tag
 * refresh runs, and listeners are notified.
 */
using System;
using System.Collections.Generic;
using Autodock.commands;

namespace vListData
{
    public class UnDo : UtilityFunctions
    {

        public class Items  
        {
            public Items(string tableName, string tab, long index, string action, string dateTime, string redo, string undo, string transactionId)
            {
                this.tableName = tableName;
                this.tab = tab;
                this.index = index;
                this.action = action;
                this.dateTime = dateTime;
                this.redo = redo;
                this.undo = undo;
                this.transactionId = transactionId;
            }
            public long index { get; set; }

            public string tab { get; set; } = "";

        public string tableName { get; set; } = "";
            public string action { get; set; } = "";

            public string dateTime { get; set; } = "";
            public string redo { get; set; } = "";
            public string undo { get; set; } = "";

            public string transactionId { get; set; } = "";



        }
        /// <summary>
        /// Static, so every UnDo instance shares the same history. A tab's redo and undo stacks are
        /// always created together in insert, which is why undo and redo can index redoQ[tab]
        /// without checking for it.
        /// </summary>
        private static Dictionary<string, Stack<Items>> redoQ = new Dictionary<string, Stack<Items>>();
        private static Dictionary<string, Stack<Items>> undoQ = new Dictionary<string, Stack<Items>>();

        public static string CurrentTab { get; set; } = "";
            // Methods
            public UnDo() { 
            vList.helpers.fileManager.projectChangedEvent -= new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            vList.helpers.fileManager.projectChangedEvent += new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }
        public void insert(string action, string tableName, string tab, string redo, string undo, string transactionId)
        {
            // With an empty tab, nothing is recorded and the change cannot be undone.
            if (tab == "")
            {
                return ;
            }

            // index is always 0 here; the stack order alone decides the replay order.
            Items item = new Items(tableName,tab, 0,action, DateTime.Now.ToString(), redo, undo,transactionId);
            if(!undoQ.ContainsKey(tab)) {
                undoQ.Add(tab, new Stack<Items>());
                redoQ.Add(tab, new Stack<Items>());


            }
             // A new change clears the redo stack for this tab, so an old redo cannot be replayed
             // after later edits.
             redoQ[tab].Clear();
             undoQ [tab].Push(item);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            redoQ = new Dictionary<string, Stack<Items>>();
            undoQ = new Dictionary<string, Stack<Items>>();
        }

        internal void undo(string tab)
        {
            try
            {
                // Every undo goes to the BulkDelete stack while it holds entries, and the tab
                // argument is ignored.
                if (undoQ.ContainsKey("BulkDelete") && undoQ["BulkDelete"].Count > 0)
                {
                    tab = "BulkDelete";
                }
                else
                {
                    if (!undoQ.ContainsKey(tab)) return;
                    if (undoQ[tab].Count == 0) return;
                }
                Items item;
                Items next;

                // An item moves to the redo stack before its SQL runs. If the SQL throws, it stays
                // there, and the catch below logs the error. The loop continues while the next
                // entry has the same non-empty transactionId. For example, after tags (t1) and
                // then CombineTypical (t1) are pushed, one undo runs both, CombineTypical first.
                do
                {
                    item = undoQ[tab].Pop();
                    redoQ[tab].Push(item);

                    SqlUtils.executeNonQuery(item.undo);

                    if (undoQ[tab].Count == 0)
                        break;

                    next = undoQ[tab].Peek();

                } while (item.transactionId == next.transactionId && item.transactionId != "");

                // After SQL is replayed, weld outlet lengths are recalculated: run lengths when
                // the project's InputByCenter is 1, and center lengths otherwise.
                if (table.project.InputByCenter == 1)
                {
                    table.weldOutlet.setAllRunLengths("");
                }
                else
                {
                    table.weldOutlet.setAllCenterLengths("");
                }


                // Validation is chosen from the last item popped. For a combine, that item is the
                // typicalTags entry, so the tag-refresh branch below is the one that matches.
                if (item.tableName == table.threadPieces.TableName || item.tableName == table.threadLines.TableName)
                {
                    Validate.validateThreadLines();
                }
                if (item.tableName == table.weldLines.TableName || item.tableName == table.weldOutlet.TableName || item.tableName == table.weldOutlet.TableNameOutlets)
                {
                    Validate.validateWeldLines();
                }
                if (item.tableName == table.ispDropPieces.TableName || item.tableName == table.ispDropLines.TableName)
                {
                    Validate.validateISPDropLines();
                }
                
                if (item.tableName == table.hangers.TableName || item.tableName == table.hangers.TableNameParts)
                {
                    Validate.validateHangerLines();
                }
					// In a combined undo, the typicalTags entry is popped last, so this check
					// triggers the tag refresh.
					if (item.tableName == "typicalTags")
					{
						RevitCmdNameSpace.vListCommands.RefreshTags();
					}

					utilityFunctionsEvent("undo");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.Project, " undo: " + ex.Message);

            }

        }
        internal void redo(string tab)
        {

            try
            {
                // Redo mirrors undo: items move back to the undo stack, and grouped entries replay
                // oldest first. For example, tags run, and then CombineTypical.
                if (redoQ.ContainsKey("BulkDelete") && redoQ["BulkDelete"].Count > 0)
                {
                    tab = "BulkDelete";
                }

                else
                {
                    if (!redoQ.ContainsKey(tab)) return;
                    if (redoQ[tab].Count == 0) return;
                }
                Items item;
                Items next;

                do
                {
                    item = redoQ[tab].Pop();
                    undoQ[tab].Push(item);

                    SqlUtils.executeNonQuery(item.redo);

                    if (redoQ[tab].Count == 0)
                        break;

                    next = redoQ[tab].Peek();

                } while (item.transactionId == next.transactionId && item.transactionId != "");
                if (table.project.InputByCenter == 1)
                {
                    table.weldOutlet.setAllRunLengths("");
                }
                else
                {
                    table.weldOutlet.setAllCenterLengths("");
                }

                // In a combined redo, CombineTypical is popped last, so the refresh is keyed on
                // its action rather than on the table name.
                if(item.action == "CombineTypical")
                {
                    RevitCmdNameSpace.vListCommands.RefreshTags();
                }
				utilityFunctionsEvent("redo");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.Project, " REDO: " + ex.Message);
            }

        }

        internal void setCurrentTab(string tabName)
        {
            CurrentTab = tabName;
        }
    }
}
