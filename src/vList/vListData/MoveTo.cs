/*
 * Copies a line and its pieces between the thread, weld and ISP drop tables, or copies a hanger
 * part into loose parts, and does all of it in the MoveTo constructor. A MoveToInfo built from the
 * selected DataRow supplies the source and destination table names, the line gid, the action and
 * the new line name. The constructor picks one branch from these values, builds SQL text and
 * passes it to SqlUtils. It then runs the validator for the destination table group and sets the
 * cached weld and thread line tables to null so they reload. MoveToInfo must be filled before
 * MoveTo is constructed, because MoveTo reads only its fields.
 */
using System;
using System.Data;
using configNameSpace;

namespace vListData{
  /// <summary>
  /// All work happens in the constructor, and the class declares no fields of its own.
  /// </summary>
  internal class MoveTo : UtilityFunctions{
    public MoveTo(MoveToInfo moveToInfo){
      // The text starts with begin transaction. The ISP, hanger and thread-to-weld branches keep
      // or restart it and end with commit, so each of them runs as one batch. The weld check and
      // the movepiece branch replace it with standalone statements.
      string tmpSQL = "begin transaction;";
      string destTableName = moveToInfo.destTableName;
      string sourceTableName = moveToInfo.sourceTableName;
      DataRow row = moveToInfo.row;
      string action = moveToInfo.action;

      // This test comes first and looks only at the source, so an ISP drop line or piece always
      // goes to ThreadLines and ThreadPieces, whatever destTableName says. Each target row is
      // deleted by gid before it is reinserted, so repeating the move replaces rows rather than
      // duplicating them.
      if (sourceTableName == table.ispDropLines.TableName || sourceTableName == table.ispDropPieces.TableName){
        tmpSQL = "begin transaction;";
        //delete existing line
        tmpSQL += "delete from  ThreadLines where gid='" + moveToInfo.lineGid + "';";
        //insert new record
        tmpSQL += "insert into ThreadLines"+
          " ('gid','line_name','qty','notes','element_id','pipe_type','deleted_at')"+
          " select gid,line_name,qty,notes,element_id,pipe_type,deleted_at from ISPDropLines where gid='" + moveToInfo.lineGid + "';";
        // Renames the copied line to lineTo, the text MoveToInfo builds, such as "to Thread line".
        tmpSQL += "update ThreadLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";
        //delete pieces
        tmpSQL += "delete from  ThreadPieces where line_gid='" + moveToInfo.lineGid + "';";
        //insert new piece
        tmpSQL += "insert into  ThreadPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id',"+ 
          " 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at') "+
          " select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,make_on,element_id,'"+
          table.config.ThreadPipeType + "','" + table.config.ThreadPipeCom + "',qty,deleted_at from ISPDropPieces where line_gid ='" + moveToInfo.lineGid + "';";
        // The copied pieces keep their columns, except pipe_type and pipe_type_gid, which are
        // taken from the thread settings in table.config.
        tmpSQL += "commit;";
        SqlUtils.executeNonQuery(tmpSQL);
      } else if ((sourceTableName == table.threadLines.TableName || sourceTableName == table.threadPieces.TableName) &&
                 (destTableName == table.ispDropLines.TableName || destTableName == table.ispDropPieces.TableName)) {
          //delete existing line
          tmpSQL += "delete from  ISPDropLines where gid='" + moveToInfo.lineGid + "';";
          //insert new record
          tmpSQL += "insert into ISPDropLines"+
            " ('gid','line_name','qty','notes','element_id','pipe_type','deleted_at')"+
            " select gid,line_name,qty,notes,element_id,pipe_type,deleted_at from ThreadLines where gid='" + moveToInfo.lineGid + "';";
          tmpSQL += "update ISPDropLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";
          //delete pieces
          tmpSQL += "delete from  ISPDropPieces where line_gid='" + moveToInfo.lineGid + "';";
          //insert new piece
          tmpSQL += "insert into  ISPDropPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id',"+ 
            " 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at') "+
            " select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,'Y',element_id,'','"+
            table.config.ISPDropCom + "',qty,deleted_at from ThreadPieces where line_gid ='" + moveToInfo.lineGid + "';";
          // Pieces copied into ISP drop get make_on forced to 'Y', an empty pipe_type, and the ISP
          // drop setting from table.config as pipe_type_gid.
          tmpSQL += "commit;";
          SqlUtils.executeNonQuery(tmpSQL);
      } else if (sourceTableName == table.weldLines.TableName|| sourceTableName == table.weldOutlet.TableName) {
        //only weld pieces with exactly one outlet are moved
        tmpSQL = "select IFNULL(count(*),0) from " + table.weldOutlet.TableName + " wp  where wp.line_gid ='" + moveToInfo.lineGid +
          "'  and (select count(*) from WeldOutlets wo where wo.weld_piece_gid = wp.gid and wo.deleted_at is null) = 1;";
        // The count is of weld pieces on the line that have exactly one live outlet. At zero
        // nothing is moved, but validation and cache clearing below still run. Example: pieces
        // with 1, 0 and 2 live outlets give a count of 1, and only the first piece is copied.
        if (Convert.ToInt32(SqlUtils.executeScalar(tmpSQL, true))>0){
          // The check ran as its own query, so the batch restarts with begin transaction.
          tmpSQL = "begin transaction;";
          //delete existing line
          tmpSQL += "delete from  ThreadLines where gid='" + moveToInfo.lineGid + "';";
          // This insert is positional, so the select list must match the ThreadLines column order,
          // with the leading null filling its first column.
          tmpSQL += "insert into ThreadLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at from WeldLines where gid='" + moveToInfo.lineGid + "';";
          tmpSQL += "update ThreadLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";
          //delete pieces
          tmpSQL += "delete from  ThreadPieces where line_gid='" + moveToInfo.lineGid + "';";
          //insert new piece
          tmpSQL += "insert into  ThreadPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id',"+ 
            " 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at') "+ 
            " select wp.gid,wp.line_gid,wp.piece_name,wp.section_id,wp.piece_id,wp.diameter_id,wp.color_name,wp.end_prep,wp.notes,wp.length,"+
            "wp.make_on,wp.element_id,wp.pipe_type,wp.pipe_type_gid,'1',wp.deleted_at  from " + table.weldOutlet.TableName + " wp  where wp.line_gid ='" + moveToInfo.lineGid +
            "'  and (select count(*) from WeldOutlets wo where wo.weld_piece_gid = wp.gid and wo.deleted_at is null) = 1;";
          // Each piece just inserted has exactly one live outlet, so limit 1 picks that outlet,
          // and its component gids, notes and make_on replace the piece's values. The insert above
          // already set qty to '1'.
          tmpSQL += "update ThreadPieces set component_gid = (select wo.component_gid from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), "+
            " component_part_gid = (select wo.component_part_gid from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), "+
            " notes = (select wo.notes from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), "+
            " make_on = (select wo.make_on from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1) " +
            " where line_gid = '" + moveToInfo.lineGid + "';";
          tmpSQL += "commit;";
          SqlUtils.executeNonQuery(tmpSQL);
        }
      } else if (sourceTableName == table.hangers.TableNameParts) {
          // Part numbers are looked up for the project's location, or for the configured fab
          // location when table.project is null.
          string partFab = table.project == null ? config_vList.FabLocationGid : table.project.Location;
          // Recovers the common name by removing the prefix MoveToInfo put on lineFrom: "Copy
          // hanger part Clamp" gives "Clamp".
          string common = SqlUtils.fixText(moveToInfo.lineFrom.Replace("Copy hanger part", "").Trim());
          //delete existing line
          tmpSQL += "delete from  LooseParts where gid='" + moveToInfo.lineGid + "';";
          //insert new record
          tmpSQL += "insert into LooseParts"+
            " ('gid','component_part_gid','description','line_name','qty','notes','element_id','length','origin','part_number') "+
            " select gid,part_gid," + "'" + common + "'," + "'Hanger Part',qty,notes,'',length,'hangerparts'," +
            "COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = hangerparts.part_gid AND pn.location_gid = '" + partFab + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),"+
            "(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = hangerparts.part_gid AND pn.location_gid = '" + config_vList.VikingLocation + "' LIMIT 1),'') " +
            " from hangerparts where gid='" + moveToInfo.lineGid + "';";
          // The part_number is the first non-empty one at partFab, else the first one at the
          // second configured location, else an empty string. element_id is left blank and origin
          // is set to 'hangerparts'.
          tmpSQL += "commit;";
          SqlUtils.executeNonQuery(tmpSQL);
      } else if (action == "movepiece") {
        // gid of the single thread piece being moved; moveToInfo.lineGid is the gid of its line.
        string gid = (string)row["gid"];
        //check if the weld line already exists, if not create it
        tmpSQL = "select gid from weldLines where gid='" + moveToInfo.lineGid + "' limit 1;";
        // The weld line is created from the thread line only when it is missing, so moving a
        // second piece from the same line reuses it.
        if (SqlUtils.executeScalar(tmpSQL,true) == null){
          tmpSQL = "insert into WeldLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at\n  from ThreadLines where gid='" + moveToInfo.lineGid + "';" ;
          tmpSQL += "update WeldLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';" ;
          SqlUtils.executeNonQuery(tmpSQL);
        }

        tmpSQL = "select gid from WeldPieces where gid='" + gid + "' limit 1;";
        // Likewise, the weld piece is copied only when absent. An existing piece is left as it is,
        // and a new outlet is still added below.
        if (SqlUtils.executeScalar(tmpSQL,true) == null){
          tmpSQL = "replace into  WeldPieces ('gid','line_gid','piece_name','section_id','piece_id',\n'diameter_id', 'color_name','end_prep','notes',"+
            "'length','make_on','element_id', 'pipe_type',\n'pipe_type_gid','deleted_at')  select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,"+
            "end_prep,notes,\nlength,make_on,element_id,pipe_type,pipe_type_gid,deleted_at  from "+
            table.threadPieces.TableName + " where gid ='" + gid + "';";
          SqlUtils.executeNonQuery(tmpSQL);
        }

        tmpSQL = "" ;
        string NewGid = Guid.NewGuid().ToString();
        // The outlet starts with a null weld_piece_gid so the next update can find it. It gets
        // outlet_id '1', fitting_pos '-1', and the piece length as both center_length and
        // run_length.
        tmpSQL += "insert into WeldOutlets ('gid','weld_piece_gid','piece_id','outlet_id','center_length','run_length','fitting_pos','diameter_id',"+ 
          " 'notes','make_on','element_id', 'deleted_at') "+
          " select '"+NewGid+"',  null,piece_id,'1',length,length,'-1',diameter_id,notes,make_on,element_id,deleted_at \n from "+ 
          "ThreadPieces t  where t.gid ='" + gid + "';";
        // Links the unlinked outlet to the thread piece with the same piece_id and this gid,
        // copying that piece's component gids.
        tmpSQL += "update WeldOutlets set component_gid=c.component_gid, component_part_gid=c.component_part_gid,weld_piece_gid=c.gid ";
        tmpSQL += "  from (select gid, component_gid,component_part_gid,line_gid,piece_id from ThreadPieces) as c ";
        tmpSQL += "  where weld_piece_gid is null and c.piece_id=WeldOutlets.piece_id and c.gid = '" + gid + "';";
        // Outlets on this line that still have an empty component_part_gid get the configured
        // no-fitting component and part, with fitting_pos '0'.
        tmpSQL += "update WeldOutlets set component_gid ='" + config_vList.ODINoFitting + "', component_part_gid = '" + config_vList.ODINoFittingPart + "',fitting_pos='0' ";
        tmpSQL += " where  component_part_gid='' and weld_piece_gid in (select gid from WeldPieces where line_gid = '" + moveToInfo.lineGid + "');";
        
        SqlUtils.executeNonQuery(tmpSQL);

        //Search for any record with qty greater than 1
        DataTable table2 = SqlUtils.read("select  qty as dupqty,* from " + table.threadPieces.TableName + " where gid = '" + gid +"' and qty>1;");
        // A piece with qty q gets q-1 duplicate outlets, so the outlet count matches qty; for
        // example, qty 3 calls duplicate twice. The cast expects qty to be read back as an Int64.
        if (table2.Rows != null && table2.Rows.Count > 0) {
          foreach(DataRow subrow in table2.Rows) {
            Int64 q = (Int64)subrow["dupqty"];
            for (Int64 i=1;i < q; i++){
              table.weldOutlet.duplicate(subrow, "H");
            }
          }
        }
      }  //End Move Piece
      else if (sourceTableName == table.threadLines.TableName || sourceTableName == table.threadPieces.TableName) {
        // Reached for a thread line or piece source without the movepiece action. tmpSQL still
        // holds the opening begin transaction at this point, and the weld line is replaced and
        // then renamed to lineTo.
        tmpSQL = tmpSQL + "delete from WeldLines where gid='" + moveToInfo.lineGid + "';";
        tmpSQL = tmpSQL + "insert into WeldLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at " +
          " from ThreadLines where gid='" + moveToInfo.lineGid + "';";
        tmpSQL = tmpSQL + "update WeldLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";

        //weld pieces, after their old outlets
        tmpSQL = tmpSQL + "delete from WeldOutlets where gid in ( select wo.gid from WeldOutlets as wo join WeldPieces as wl on "+ 
          "wo.weld_piece_gid=wl.gid where line_gid ='" + moveToInfo.lineGid + "');";
        // Outlets are deleted first because their subquery finds them through WeldPieces. Removing
        // the pieces first would leave those outlets in place.
        tmpSQL = tmpSQL + "delete from  WeldPieces  where line_gid ='" + moveToInfo.lineGid + "';";
        tmpSQL = tmpSQL + "replace into  WeldPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id', 'color_name',"+ 
          "'end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','deleted_at')  "+ 
          "select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,"+
          "end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,deleted_at from " +
          table.threadPieces.TableName + " where line_gid ='" + moveToInfo.lineGid + "';";

        //outlets
        tmpSQL = tmpSQL + "insert into WeldOutlets ('gid','weld_piece_gid','piece_id','outlet_id','center_length','run_length','fitting_pos','diameter_id',"+ 
          " 'notes','make_on','element_id', 'deleted_at')  "+
          "select " + SqlUtils.SqlGid +", "+ 
          " null,piece_id,'1',length,length,'-1',diameter_id,notes,make_on,element_id,deleted_at from ThreadPieces "+
          " where line_gid ='" + moveToInfo.lineGid + "';";
        // Same linking as the movepiece branch, but for every unlinked outlet whose piece_id
        // matches a thread piece on this line.
        tmpSQL = tmpSQL + "update WeldOutlets set component_gid=c.component_gid, component_part_gid=c.component_part_gid,weld_piece_gid=c.gid ";
        tmpSQL = tmpSQL + "  from (select gid, component_gid,component_part_gid,line_gid,piece_id from ThreadPieces) as c ";
        tmpSQL = tmpSQL + "  where weld_piece_gid is null and c.piece_id=WeldOutlets.piece_id and c.line_gid = '" + moveToInfo.lineGid + "';";
        tmpSQL = tmpSQL + "update WeldOutlets set component_gid ='" + config_vList.ODINoFitting + "', component_part_gid = '" + config_vList.ODINoFittingPart + "',fitting_pos='0' ";
        tmpSQL = tmpSQL + " where  component_part_gid='' and weld_piece_gid in (select gid from WeldPieces where line_gid = '" + moveToInfo.lineGid + "');";
        tmpSQL += "commit;";

        SqlUtils.executeNonQuery(tmpSQL);

        //Search for any record with qty greater than 1
        DataTable table2 = SqlUtils.read("select  qty as dupqty,* from " + table.threadPieces.TableName + " where line_gid = '" + moveToInfo.lineGid +"' and qty>1;");
        // Same qty expansion as in the movepiece branch, applied to every piece on the line with
        // qty above 1.
        if (table2.Rows != null && table2.Rows.Count > 0) {
          foreach(DataRow subrow in table2.Rows) {
            Int64 q = (Int64)subrow["dupqty"];
            for (Int64 i=1;i < q; i++){
              table.weldOutlet.duplicate(subrow, "H");
            }
          }
        }
      }

      // The validator is chosen by the destination table, not by the branch that ran.
      if (destTableName == table.threadPieces.TableName || destTableName == table.threadLines.TableName){
        Validate.validateThreadLines();
      }

      if (destTableName == table.weldLines.TableName|| destTableName == table.weldOutlet.TableName|| destTableName == table.weldOutlet.TableNameOutlets) {
        Validate.validateWeldLines();
      }

      if (destTableName == table.ispDropPieces.TableName|| destTableName == table.ispDropLines.TableName){
        Validate.validateISPDropLines();
      }

      //ensure we refresh the cash table
      table.weldLines.dtLine = null;
      table.threadLines.dtLine = null;

    }
    /// <summary>
    /// Derives the line gid and the display texts from the selected row according to the source
    /// table. Line tables read gid and piece tables read line_gid. If the source matches none of
    /// the cases, lineGid, lineFrom, lineTo and valTo stay null.
    /// </summary>
    public class MoveToInfo{
      public MoveToInfo(DataRow row, string sourceTableName, string destTableName, string action = ""){
        this.row = row;
        this.sourceTableName = sourceTableName;
        this.destTableName = destTableName;
        this.action = action;

        if (sourceTableName == table.weldLines.TableName){
          this.lineGid = (string)row["gid"];
          this.lineFrom = "Copy Weld line " + (string)row["line_name"];
          this.lineTo =  "to Thread line";
          this.valTo = (string)row["line_name"];
        }
        else if (sourceTableName == table.weldOutlet.TableName) {
          this.lineGid = (string)row["line_gid"];
          this.lineFrom = "Copy Weld line " + (string)row["line_name"];
          this.lineTo =  "to Thread line";
          this.valTo = (string)row["line_name"];
        } else if (sourceTableName == table.threadLines.TableName){
          this.lineGid = (string)row["gid"];
          this.lineFrom = "Copy Thread line " + (string)row["line_name"];
          this.lineTo =  "to Weld line";
          this.valTo = (string)row["line_name"];
        } else if (sourceTableName == table.threadPieces.TableName) {
          // A piece move and a whole-line move differ only in the lineFrom text; both take the
          // line gid from line_gid.
          if (action == "movepiece") {
            this.lineGid = (string)row["line_gid"];
            this.lineFrom = "Move Thread Piece " + (string)row["piece_name"];
            this.lineTo =  "to Weld line";
            this.valTo = (string)row["line_name"];
          }else{
            this.lineGid = (string)row["line_gid"];
            this.lineFrom = "Move Thread line " + (string)row["line_name"];
            this.lineTo =  "to Weld line";
            this.valTo = (string)row["line_name"];
          }
        } else if (sourceTableName == table.ispDropLines.TableName){
          this.lineGid = (string)row["gid"];
          this.lineFrom = "Copy ISP Drop line " + (string)row["line_name"];
          this.lineTo =  "to Thread line";
          this.valTo = (string)row["line_name"];
        } else if (sourceTableName == table.ispDropPieces.TableName){
          this.lineGid = (string)row["line_gid"];
          this.lineFrom = "Copy ISP Drop line " + (string)row["line_name"];
          this.lineTo =  "to Thread line";
          this.valTo = (string)row["line_name"];
        } else if (sourceTableName == table.hangers.TableNameParts){
          // Hanger parts use the part's own gid, and lineFrom carries common_name, which MoveTo
          // later strips back out.
          this.lineGid = (string)row["gid"];
          this.lineFrom = "Copy hanger part " + (string)row["common_name"];
          this.lineTo =  "to loose";
          this.valTo = "";
        }

      }
      public DataRow row { get; set; }
      public string sourceTableName { get; set; }
      public string destTableName { get; set; }
      public string lineGid { get; set; }
      public string tableTo { get; set; }
      public string lineFrom { get; set; }
      public string lineTo { get; set; }
      public string valTo { get; set; }
      public string action { get; set; } = "";
    }
  }

}
