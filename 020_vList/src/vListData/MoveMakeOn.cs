/*
 * Moves make-on fittings from weld outlets and from threaded pieces into LooseParts rows, and
 * replaces them on the source row with no fitting. Each method reads the qualifying rows in one
 * query. For each row it appends an insert into LooseParts and an update of the source row to one
 * SQL string wrapped in begin transaction and commit. It registers undo entries under a single
 * transaction id so that one undo reverts the whole move. A loose part's part number comes from
 * the project location first, then from a second configured location, and otherwise is an empty
 * string. After the batch runs, the affected line set is revalidated and an event is raised. Any
 * exception is logged and the method returns 0.
 */
using System;
namespace vListData
{
  class MoveMakeOn : UtilityFunctions
  {
    /// <summary>
    /// Copies make-on fittings from weldOutlets to LoosePart entries and replaces them with no fitting
    /// </summary>
    /// <param name="transactionId">Optional transaction ID to group multiple operations together</param>
    /// <returns>Number of fittings moved</returns>
    public int CopyMakeOnToLooseAndReplace(string transactionId = null)
    {
      // movedCount sums quantities, not the number of outlets processed.
      int movedCount = 0;
      
      // Generate transaction ID if not provided to group this operation
      if (string.IsNullOrEmpty(transactionId))
        transactionId = System.Guid.NewGuid().ToString();
      
      // Any exception in the steps below, whether from a cast on a null value or from running the
      // batch, lands in the catch and the method returns 0.
      try
      {
        // Use project location GID, fallback to FabLocationGid
        string locationGid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
        
        // First, get all make-on fittings that need to be moved
        string strSQL = "select wo.gid, wo.weld_piece_gid, wo.component_gid, " +
          "wo.component_part_gid, wo.make_on, wo.notes, wo.element_id, wo.fitting_pos, " +
          "wo.run_length, wo.center_length, wl.line_name, wl.qty as line_qty, " +
          "wp.piece_id, wp.end_prep, wo.outlet_id, wl.line_name||'.'||wp.piece_id||'.'||wo.outlet_id as full_name, " +
          "sc.short_name||'-'||c.name||' '||cp.name as description, " +
          "(select max(run_length) from weldOutlets where weld_piece_gid = wo.weld_piece_gid and deleted_at is null) as max_run_length " +
          "from weldOutlets wo " +
          "join weldPieces wp on wp.gid = wo.weld_piece_gid " +
          "join weldLines wl on wl.gid = wp.line_gid " +
          "left join components_parts cp on cp.gid = wo.component_part_gid " +
          "left join components c on c.gid = wo.component_gid " +
          "left join subcategory sc on sc.gid = c.subcategory_gid " +
          "where wo.deleted_at is null " +
          "and wo.make_on in ('Y', 'B') " + // Include both Y (only) and B (both) make-on types
          "and wo.component_gid is not null and wo.component_gid != '' " +
          "and wo.component_gid != '" + configNameSpace.config_vList.ODINoFitting + "' " + // Exclude NoFitting components
          "and wo.component_gid != '" + configNameSpace.config_vList.OINoFitting + "' " + // Exclude NoFitting components
          "and wo.component_gid != '" + configNameSpace.config_vList.ODIDoNotFab + "' " + // Exclude Do Not Fab components
          "and wo.component_gid != '" + configNameSpace.config_vList.OIDoNotFab + "' " + // Exclude Do Not Fab components
          "order by wl.line_name, wp.piece_id, wo.outlet_id;";
        
        // An outlet qualifies when it is live, has make_on Y or B, carries a non-empty component,
        // and is none of the four configured excluded components. Results are ordered by line,
        // piece and outlet.
        System.Data.DataTable dt = vListData.SqlUtils.read(strSQL);
        // Returning here means no batch, no undo entries, no validation and no event.
        if (dt.Rows.Count == 0)
          return 0; // No make-on fittings to move
        
        // Build the SQL transaction starting with BEGIN
        strSQL = "begin transaction;";
        
        // Undo entries are held as actions so they are registered only after the batch has run
        // without throwing; a failed batch leaves no undo history behind.
        System.Collections.Generic.List<Action> undoSteps = new System.Collections.Generic.List<Action>();
        
        // Process each make-on fitting
        foreach (System.Data.DataRow dr in dt.Rows)
        {
          // These direct casts throw on a null column value, and the catch turns that into a
          // logged error and a return of 0 before anything is executed.
          string outletGid = (string)dr["gid"];
          string weldPieceGid = (string)dr["weld_piece_gid"];
          string componentGid = dr["component_gid"].ToString();
          string componentPartGid = dr["component_part_gid"].ToString();
          string lineName = (string)dr["line_name"];
          string fullName = (string)dr["full_name"];
          string description = dr["description"].ToString();
          string originalNotes = dr["notes"].ToString();
          string elementId = dr["element_id"].ToString();
          string makeOn = (string)dr["make_on"];
          string fittingPos = dr["fitting_pos"].ToString();
          // line_qty must come back as an integer value, and the loose part receives the line
          // quantity, not a per-outlet count.
          long qty =(long)dr["line_qty"];

          // Create a loose part entry with the original component data
          // Append origin info to notes field
          string moveNotes = "Moved from " + fullName;
          // The original notes are kept after the origin text, for example "Moved from L1.3.2.
          // Original notes: check".
          if (!string.IsNullOrEmpty(originalNotes))
            moveNotes = moveNotes + ". Original notes: " + originalNotes;
          

          // A fresh gid per loose part lets its undo delete exactly that row.
          string partGid = System.Guid.NewGuid().ToString();
          
          // Insert into LooseParts with origin tracking and metadata tracking columns
          string insertSQL = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" +
            partGid + "','" + componentPartGid + "','" + vListData.SqlUtils.fixText(description) + "','" +
            vListData.SqlUtils.fixText(lineName) + "','" + qty.ToString() + "','" +
            vListData.SqlUtils.fixText(moveNotes) + "','" + vListData.SqlUtils.fixText(elementId) + "','make_on_moved'," +
            "COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGid + "' AND pn.location_gid = '" + locationGid + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1)," +
            "(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGid + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),'')" +
            ");";

          // The insert is only appended here; nothing runs until the whole string is executed
          // after the loop.
          strSQL += insertSQL;
          
          // Create undo SQL for new record - delete that record
          string newRecordUndo = "delete from LooseParts where gid='" + partGid + "';";
          
          // An undo step is recorded for each statement under one transaction id, so one undo
          // reverts the whole move. These steps are recorded only after the batch has run.
          undoSteps.Add(() => UtilityFunctions.manager.insert("insert", "LooseParts", UnDo.CurrentTab, 
            insertSQL, newRecordUndo, transactionId));
          
          // Update the existing fitting to no fitting
          string oldRecordUndo = "update weldOutlets set component_gid = '" + componentGid + 
            "', component_part_gid = '" + componentPartGid + 
            "', fitting_pos = '" + fittingPos + 
            "', make_on = '" + makeOn + 
            "', notes = '" + vListData.SqlUtils.fixText(originalNotes) + 
            "' where gid = '" + outletGid + "';";
          // The outlet is switched to the configured no-fitting component and part, fitting_pos
          // '0' and make_on 'N', with its notes prefixed. oldRecordUndo, built just above,
          // restores all five columns from the values read.
          string updateOutletSQL = "update weldOutlets set " +
            "component_gid = '" + configNameSpace.config_vList.ODINoFitting + "', " +
            "component_part_gid = '" + configNameSpace.config_vList.ODINoFittingPart + "', " +
            "fitting_pos = '0', " +
            "make_on = 'N', " +
            "notes = '" + vListData.SqlUtils.fixText("Make-on fitting moved to loose. " + originalNotes) + "' " +
            "where gid = '" + outletGid + "';";
          
          undoSteps.Add(() => UtilityFunctions.manager.insert("update", "weldOutlets", UnDo.CurrentTab, 
            updateOutletSQL, oldRecordUndo, transactionId));
          
          strSQL += updateOutletSQL;
          // Each outlet adds its line quantity, so two outlets on a line of qty 3 return 6.
          movedCount+= (int)qty;
        }
        
        // Add COMMIT to complete the transaction
        strSQL += "commit;";
        
        // Execute the atomic transaction
        vListData.SqlUtils.executeNonQuery(strSQL);
        
        // The undo steps run in the same order the statements were appended, all under one
        // transaction id.
        foreach (Action step in undoSteps)
          step();
        
        // Validate affected lines
        Validate.validateWeldLines();
        
        // Trigger events
        UtilityFunctions.utilityFunctionsEvent("MoveFittingsToLoose");
        
        return movedCount;
      }
      catch (Exception ex)
      {
        // Because the batch is wrapped in a transaction, a failure logged here returns 0 without
        // the undo entries having been recorded.
        BelsaVia.log.fatal(BelsaVia.log.eApp.vlist, "MoveMakeOn.CopyMakeOnToLooseAndReplace() error: " + ex.Message, showMsg: true);
        return 0;
      }
    }

    /// <summary>
    /// Copies thread make-on fittings to LoosePart entries
    /// </summary>
    /// <param name="transactionId">Optional transaction ID for undo tracking</param>
    /// <returns>Number of fittings moved</returns>
    public int CopyThreadMakeOnToLooseAndReplace(string transactionId = null)
    {
      // As in the weld method, movedCount sums quantities across every moved fitting slot.
      int movedCount = 0;
      
      // Generate transaction ID if not provided
      if (string.IsNullOrEmpty(transactionId))
        transactionId = System.Guid.NewGuid().ToString();
      
      try
      {
        // Use project location GID, fallback to FabLocationGid
        string locationGid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
        
        // Find all thread pieces with make-on fittings (normal or start)
        string strSQL = "select tp.gid, tp.line_gid, tp.component_gid, tp.component_part_gid, " +
          "tp.component_part_gid_start, tp.component_part_gid_second, tp.make_on, tp.makeon_start, tp.notes, tp.element_id, " +
          "tp.piece_id, tp.qty as piece_qty, tp.end_prep, tl.line_name, tl.qty as line_qty, " +
          "tl.line_name||'.'||tp.piece_id as full_name, " +
          // Normal fitting description
          "sc.short_name||'-'||c.name||' '||cp.name as description, " +
          // Start fitting description  
          "sc_start.short_name||'-'||c_start.name||' '||cp_start.name as description_start, " +
          // Second fitting description
          "sc_second.short_name||'-'||c_second.name||' '||cp_second.name as description_second " +
          "from threadPieces tp " +
          "join threadLines tl on tl.gid = tp.line_gid " +
          // Joins for normal fitting
          "left join components_parts cp on cp.gid = tp.component_part_gid " +
          "left join components c on c.gid = cp.component_gid " +
          "left join subcategory sc on sc.gid = c.subcategory_gid " +
          // Joins for start fitting
          "left join components_parts cp_start on cp_start.gid = tp.component_part_gid_start " +
          "left join components c_start on c_start.gid = cp_start.component_gid " +
          "left join subcategory sc_start on sc_start.gid = c_start.subcategory_gid " +
          // Joins for second fitting
          "left join components_parts cp_second on cp_second.gid = tp.component_part_gid_second " +
          "left join components c_second on c_second.gid = cp_second.component_gid " +
          "left join subcategory sc_second on sc_second.gid = c_second.subcategory_gid " +
          "where tp.deleted_at is null and tl.deleted_at is null " +
          "and ( " +
            "(tp.make_on in ('Y', 'B') and ((tp.component_part_gid is not null and tp.component_part_gid != '') " +
            "   or (tp.component_part_gid_second is not null and tp.component_part_gid_second != ''))) " +
            "   or (tp.makeon_start in ('Y', 'B') and tp.component_part_gid_start is not null and tp.component_part_gid_start != '') " +
          ") " +
          "order by tl.line_name, tp.piece_id;";
        
        // A piece qualifies when make_on is Y or B and a normal or second part is set, or when
        // makeon_start is Y or B and a start part is set. Descriptions come from three separate
        // join chains, one per fitting slot, each resolving the component through its part.
        System.Data.DataTable dt = SqlUtils.read(strSQL);
        // With no qualifying pieces, nothing is executed, validated or raised.
        if (dt.Rows.Count == 0)
          return 0; // No thread make-on fittings to move
        
        // Build the SQL transaction starting with BEGIN
        strSQL = "begin transaction;";
        
        // Process each thread piece with make-on fitting(s)
        foreach (System.Data.DataRow dr in dt.Rows)
        {
          // These casts throw on a null value, and the catch below handles that by logging and
          // returning 0.
          string threadPieceGid = (string)dr["gid"];
          string lineName = (string)dr["line_name"];
          string fullName = (string)dr["full_name"];
          string originalNotes = dr["notes"].ToString();
          string elementId = dr["element_id"].ToString();
          
          // Original values to replace
          string originalMakeOn = dr["make_on"].ToString();
          // makeon_start is read separately because the start fitting has its own make-on flag.
          string originalMakeOnStart = dr["makeon_start"].ToString();
          string originalComponentGid = dr["component_gid"].ToString();
          string originalComponentPartGid = dr["component_part_gid"].ToString();
          string originalComponentPartGidStart = dr["component_part_gid_start"].ToString();
          
          // The current part gids per slot decide which fittings produce a loose part, each
          // needing a non-empty value.
          string componentPartGid = dr["component_part_gid"].ToString();
          string componentPartGidStart = dr["component_part_gid_start"].ToString();
          string componentPartGidSecond = dr["component_part_gid_second"].ToString();
          string description = dr["description"].ToString();
          string descriptionStart = dr["description_start"].ToString();
          string descriptionSecond = dr["description_second"].ToString();
          string endPrep = dr["end_prep"].ToString();
          long lineQty=(long)dr["line_qty"];
          long pieceQty=(long)dr["piece_qty"];
          // Each fitting moves line quantity times piece quantity, so a line of qty 2 and a piece
          // of qty 3 gives 6 per fitting.
          long qty = lineQty * pieceQty;
          // make_on holds for the normal and second fittings, makeon_start for the start fitting
          bool moveNormal = originalMakeOn == "Y" || originalMakeOn == "B";
          // make_on governs both the normal and the second fitting, while makeon_start governs
          // only the start fitting.
          bool moveStart = originalMakeOnStart == "Y" || originalMakeOnStart == "B";
          // Handle REGULAR fitting if present
          if (moveNormal && !string.IsNullOrEmpty(componentPartGid))
          {
            // A piece whose normal and second fittings both move adds its quantity twice, for
            // example 12 in the 2 × 3 case.
            movedCount+=(int)qty;
            string originNotes = "Moved from " + fullName + " (normal fitting)";
            if (!string.IsNullOrEmpty(originalNotes))
              originNotes = originNotes + ". Original notes: " + originalNotes;
            
            // Each slot gets its own loose part with its own gid, so each undo delete removes
            // exactly one row.
            string partGid = System.Guid.NewGuid().ToString();
            string insertSQL = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" +
              partGid + "','" + componentPartGid + "','" + SqlUtils.fixText(description) + "','" +
              SqlUtils.fixText(lineName) + "','" + qty.ToString() + "','" +
              SqlUtils.fixText(originNotes) + "','" + SqlUtils.fixText(elementId) + "' ,'make_on_moved'," +
              "COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGid + "' AND pn.location_gid = '" + locationGid + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1)," +
              "(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGid + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),'')" +
              ");";
            // The origin text names the slot, so loose parts from the same piece can be told apart
            // in notes.
            strSQL += insertSQL;
            
            string partUndo = "delete from LooseParts where gid='" + partGid + "';";
            // Unlike the weld method, undo entries here are stored as each statement is built,
            // before the batch executes.
            UtilityFunctions.manager.insert("insert", "LooseParts", UnDo.CurrentTab, 
              insertSQL, partUndo, transactionId);
          }
          
          // Handle START fitting if present
          if (moveStart && !string.IsNullOrEmpty(componentPartGidStart))
          {
            // The start fitting is moved only when its own flag and start part are set,
            // independent of the normal slot.
            movedCount += (int)qty;
            string originNotes = "Moved from " + fullName + " (start fitting)";
            if (!string.IsNullOrEmpty(originalNotes))
              originNotes = originNotes + ". Original notes: " + originalNotes;
            
            string partGid = System.Guid.NewGuid().ToString();
            string insertSQL = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" +
              partGid + "','" + componentPartGidStart + "','" + SqlUtils.fixText(descriptionStart) + "','" +
              SqlUtils.fixText(lineName) + "','" + qty.ToString() + "','" +
              SqlUtils.fixText(originNotes) + "','" + SqlUtils.fixText(elementId) + "' ,'make_on_moved'," +
              "COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGidStart + "' AND pn.location_gid = '" + locationGid + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1)," +
              "(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGidStart + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),'')" +
              ");";
            strSQL += insertSQL;
            
            string partUndo = "delete from LooseParts where gid='" + partGid + "';";
            UtilityFunctions.manager.insert("insert", "LooseParts", UnDo.CurrentTab, 
              insertSQL, partUndo, transactionId);
          }
          
          // Handle SECOND fitting if present
          if (moveNormal && !string.IsNullOrEmpty(componentPartGidSecond))
          {
            // The second fitting reuses moveNormal, so it is moved only under the piece's make_on
            // flag.
            movedCount += (int)qty;
            string originNotes = "Moved from " + fullName + " (second fitting)";
            if (!string.IsNullOrEmpty(originalNotes))
              originNotes = originNotes + ". Original notes: " + originalNotes;
            
            string partGid = System.Guid.NewGuid().ToString();
            string insertSQL = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" +
              partGid + "','" + componentPartGidSecond + "','" + SqlUtils.fixText(descriptionSecond) + "','" +
              SqlUtils.fixText(lineName) + "','" + qty.ToString() + "','" +
              SqlUtils.fixText(originNotes) + "','" + SqlUtils.fixText(elementId) + "' ,'make_on_moved'," +
              "COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGidSecond + "' AND pn.location_gid = '" + locationGid + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1)," +
              "(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + componentPartGidSecond + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),'')" +
              ");";
            // All inserts for a piece are appended before that piece's update, keeping one insert
            // per moved slot in the batch.
            strSQL += insertSQL;
            
            string partUndo = "delete from LooseParts where gid='" + partGid + "';";
            UtilityFunctions.manager.insert("insert", "LooseParts", UnDo.CurrentTab, 
              insertSQL, partUndo, transactionId);
          }
          
          // Update the thread piece - clear the moved make-on fittings (normal and second, start)
          string updateThreadPieceSQL = "update threadPieces set " +
            (moveNormal ? "component_gid = '', " +
            "component_part_gid = '', " +
            "component_part_gid_second = '', " +
            "make_on = 'N', " : "") +
            (moveStart ? "component_part_gid_start = '', " +
            "makeon_start = 'N', " : "") +
            "notes = '" + SqlUtils.fixText("Make-on fitting(s) moved to loose. " + originalNotes) + "' " +
            "where gid = '" + threadPieceGid + "';";
          
          // Create undo SQL to restore BOTH original make-on settings AND original notes
          string undoUpdateSQL = "update threadPieces set " +
            "component_gid = '" + originalComponentGid + "', " +
            "component_part_gid = '" + originalComponentPartGid + "', " +
            "component_part_gid_start = '" + originalComponentPartGidStart + "', " +
            "component_part_gid_second = '" + componentPartGidSecond + "', " +
            "make_on = '" + originalMakeOn + "', " +
            "makeon_start = '" + originalMakeOnStart + "', " +
            "notes = '" + SqlUtils.fixText(originalNotes) + "' " +
            "where gid = '" + threadPieceGid + "';";
          
          // The update clears only the slots whose flag qualified. When make_on qualified, the
          // component, normal and second parts are emptied together and make_on becomes N, even if
          // only one of those parts was set. When makeon_start qualified, the start part is
          // emptied. The notes are always prefixed. The undo restores every slot, both flags and
          // the notes from the values read.
          UtilityFunctions.manager.insert("update", "threadPieces", UnDo.CurrentTab, 
            updateThreadPieceSQL, undoUpdateSQL, transactionId);
          
          // The update follows the inserts for the same piece, so the LooseParts rows are written
          // before the fittings are cleared within the one transaction.
          strSQL += updateThreadPieceSQL;
        }
        
        // Add COMMIT to complete the transaction
        strSQL += "commit;";
        
        // Execute the atomic transaction
        SqlUtils.executeNonQuery(strSQL);
        
        // Validate affected thread lines
        Validate.validateThreadLines();
        
        // Trigger events
        UtilityFunctions.utilityFunctionsEvent("MoveFittingsToLoose");
        
        // The returned count is the summed quantity of all moved fittings, not the number of
        // pieces.
        return movedCount;
      }
      catch (Exception ex)
      {
        // Any exception is logged here and the method returns 0, the same value as when no
        // fittings qualify.
        BelsaVia.log.fatal(BelsaVia.log.eApp.vlist, "MoveMakeOn.CopyThreadMakeOnToLooseAndReplace() error: " + ex.Message, showMsg: true);
        return 0;
      }
    }
  }
}
