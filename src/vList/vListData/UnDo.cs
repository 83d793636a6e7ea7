/*
 * Keeps per-tab undo and redo histories made of SQL pairs and replays them. insert pushes an item
 * holding the redo and undo SQL onto the tab's undo stack and clears that tab's redo stack. undo
 * and redo move items between the two stacks while running the matching SQL, then recompute outlet
 * lengths, validate and raise an event. Both histories live in static dictionaries shared by every
 * instance and are replaced when the project changes, and the static replaying flag stops edits
 * made during a replay from clearing redo history.
 */
using System;
using System.Collections.Generic;
using RevitCmdNameSpace;
using BelsaVia;

namespace vListData{
  public class UnDo: UtilityFunctions  {

    /// <summary>
    /// This sets the current displayed tab name
    /// </summary>
    public static string CurrentTab {get; set;} = "";

    /// <summary>
    /// Keyed by tab name. insert adds both stacks for a tab together, so undo and redo can index
    /// the other dictionary without checking it.
    /// </summary>
    private static Dictionary<string,Stack<Items>> redoQ = new Dictionary<string,Stack<Items>>();
    private static Dictionary<string,Stack<Items>> undoQ = new Dictionary<string,Stack<Items>>();
    // True while undo or redo runs, so the edits they cause do not clear the redo stack.
    private static bool replaying;

    public class Items{
      /// <summary>
      /// insert always passes 0 for index, and dateTime is the local time formatted as text.
      /// </summary>
      public long index {get; set; }
      public string tab {get; set; } = "";
      public string tableName{get; set; } = "";
      public string action{get; set; } = "";
      public string dateTime{get; set; } = "";
      public string redo{get; set; } = "";
      public string undo{get; set; } = "";
      /// <summary>
      /// Items with the same non-empty transactionId are undone and redone as one group.
      /// </summary>
      public string transactionId{get; set; } = "";
      public Items(string tableName, string tab, long index, string action, string dateTime, string redo, string undo,string transactionId){
        this.tableName = tableName;
        this.tab = tab;
        this.index = index;
        this.action = action;
        this.dateTime = dateTime;
        this.redo = redo;
        this.undo = undo;
        this.transactionId = transactionId;
      }
      
    }
    /// <summary>
    /// Subscribes so that a project change discards both histories.
    /// </summary>
    public UnDo() {
      vList.helpers.fileManager.projectChangedEvent -= new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
      vList.helpers.fileManager.projectChangedEvent +=new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
    }
    public void insert(string action, string tableName, string tab, string redo, string undo, string transactionId){
      // Edits without a tab are not recorded.
      if (tab == "") return;
      Items item = new Items(tableName,tab,0,action, DateTime.Now.ToString(), redo, undo,transactionId);
      if (!undoQ.ContainsKey(tab)){
        undoQ.Add(tab,new Stack<Items>());
        redoQ.Add(tab,new Stack<Items>());
      }
      undoQ[tab].Push(item);
      // A new edit makes the redo history invalid, but edits issued while undo or redo is
      // replaying do not clear it.
      if (!replaying) redoQ[tab].Clear();
    }

    private void FileManager_projectChangedEvent(string action, bool bInitial) {
      // Fresh dictionaries are created, so history from the previous project can't be replayed.
      redoQ = new Dictionary<string,Stack<Items>>();
      undoQ = new Dictionary<string,Stack<Items>>();
    }

    /// <summary>
    /// Undoes the last transaction of a tab
    /// pending BulkDelete items take precedence over the given tab
    /// </summary>
    /// <param name="tab"></param>
    internal void undo(string tab){
      try{
        replaying = true;
        // Non-empty BulkDelete history is undone instead of the requested tab.
        if (undoQ.ContainsKey("BulkDelete") && undoQ["BulkDelete"].Count>0) {
          tab = "BulkDelete";
        }else if (!undoQ.ContainsKey(tab)) return;
        else if (undoQ[tab].Count == 0) return;

        Items undoItem;

        // Pops and runs items until the stack is empty or the next item belongs to another
        // transaction; an empty transactionId stops after one item. Example: with A and B in t1 on
        // top of C in t2, A and B are undone and C stays.
        while ( true ){
          undoItem = undoQ[tab].Pop();
          redoQ[tab].Push(undoItem);
          // If this SQL throws, the item is already on the redo stack and the loop stops; the
          // error is only logged.
          SqlUtils.executeNonQuery(undoItem.undo);
          if (undoQ[tab].Count==0) break;
          Items tmpUndoItem = undoQ[tab].Peek();
          if ((undoItem.transactionId != tmpUndoItem.transactionId) || undoItem.transactionId == "") break;
        }
        // Reset the input center length or not
        if (table.project.InputByCenter == 1){
          table.weldOutlet.setAllRunLengths();
        } else {
          table.weldOutlet.setAllCenterLengths();
        }
        
        // Only the last item undone decides which validation runs.
        if (undoItem.tableName == table.threadPieces.TableName || undoItem.tableName== table.threadLines.TableName){
          Validate.validateThreadLines();
        }
        if (undoItem.tableName == table.weldLines.TableName || undoItem.tableName== table.weldOutlet.TableName || undoItem.tableName == table.weldOutlet.TableNameOutlets) {
          Validate.validateWeldLines();
        }
        if (undoItem.tableName == table.ispDropPieces.TableName || undoItem.tableName== table.ispDropLines.TableName){
          Validate.validateISPDropLines();
        }
        if (undoItem.tableName == table.hangers.TableName || undoItem.tableName== table.hangers.TableNameParts){
          Validate.validateHangerLines();
        }

        //If deleting typical objects, refresh tags after undo
        if (undoItem.tableName == "typicalTags") {
          vListCommands.RefreshTags();
        }

        UtilityFunctions.utilityFunctionsEvent("undo");
      }catch (Exception err){
        log.warn(log.eApp.VLIST,  " undo: "+err.Message);
      }finally{
        // Runs on every exit, including the early returns, so recording of new edits resumes.
        replaying = false;
      }
    }

    /// <summary>
    /// Redoes the last undone transaction of a tab
    /// pending BulkDelete items take precedence over the given tab
    /// </summary>
    /// <param name="tab"></param>
    internal void redo(string tab){
      try{
        replaying = true;
        if (redoQ.ContainsKey("BulkDelete") && redoQ["BulkDelete"].Count>0) {
          tab = "BulkDelete";
        }else if (!redoQ.ContainsKey(tab)) return;
        else if (redoQ[tab].Count == 0) return;

        Items redoItem;
        while ( true ){
          // Mirrors undo: it runs the redo SQL and moves items back to the undo stack, grouped by
          // transactionId.
          redoItem = redoQ[tab].Pop();
          undoQ[tab].Push(redoItem);
          SqlUtils.executeNonQuery(redoItem.redo);
          if (redoQ[tab].Count==0) break;
          Items tmpRedoItem = redoQ[tab].Peek();
          if (redoItem.transactionId != tmpRedoItem.transactionId || redoItem.transactionId=="")break;
        }

        if (table.project.InputByCenter == 1){
          table.weldOutlet.setAllRunLengths();
        }else {
          table.weldOutlet.setAllCenterLengths();
        }
        
        //If combining typical objects, refresh tags after redo
        if (redoItem.action=="CombineTypical") {
          vListCommands.RefreshTags();
        }

        UtilityFunctions.utilityFunctionsEvent("redo");
      }catch (Exception err){
        log.warn(log.eApp.VLIST,  " REDO: "+err.Message);
      }finally{
        replaying = false;
      }
    }

    internal void setCurrentTab(string tabName){
      CurrentTab = tabName;
    }
  } // end class undo

}
