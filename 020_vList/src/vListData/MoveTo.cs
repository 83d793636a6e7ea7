/*
 * Moves or copies one line, or a single piece, of piping data between the weld, thread, ISP drop,
 * hanger-part and loose-part tables of the project database. MoveToInfo is built first from a
 * selected DataRow and its source table. It derives the line gid that every later SQL statement
 * filters on, plus the label texts. Passing it to the MoveTo constructor does all the work at
 * once. The constructor picks one branch from the source table, destination table and action, and
 * runs that branch's SQL. It then runs the validation that matches the destination table and
 * clears the cached weld and thread line tables.
 */
using System;
using System.Data;
using System.Linq;
using configNameSpace;
using Autodock.commands;

namespace vListData
{
    internal class MoveTo : UtilityFunctions
    {
        /// <summary>
        /// Holds one move request. The constructor fills lineGid, lineFrom, lineTo and valTo by
        /// reading columns from the given row.
        /// </summary>
        public class MoveToInfo
        {
            public DataRow row { get; set; }
            public string sourceTableName { get; set; }

            public string destTableName { get; set; }
            public string lineGid { get; set; }
            public string tableTo { get; set; }
            public string lineFrom { get; set; }
            public string lineTo { get; set; }
            public string valTo { get; set; }
            public string action { get; set; } = "";
            /// <summary>
            /// For line tables (WeldLines, ThreadLines, ISPDropLines, hanger parts), lineGid comes
            /// from the row's own "gid". For piece and outlet tables it comes from "line_gid", so
            /// the whole parent line is moved. When sourceTableName matches no branch, every
            /// derived field stays null. The string casts throw InvalidCastException when a column
            /// holds DBNull.
            /// </summary>
            public MoveToInfo(DataRow row, string sourceTableName, string destTableName, string action = "")
            {
                this.row = row;
                this.sourceTableName = sourceTableName;
                this.destTableName = destTableName;
                this.action = action;
                if (sourceTableName == table.weldLines.TableName)
                {
                    this.lineGid = (string)row["gid"];
                    this.lineFrom = "Copy Weld line " + (string)row["line_name"];
                    this.lineTo = "to Thread line";
                    this.valTo = (string)row["line_name"];
                }
                else if (sourceTableName == table.weldOutlet.TableName)
                {
                    this.lineGid = (string)row["line_gid"];
                    this.lineFrom = "Copy Weld line " + (string)row["line_name"];
                    this.lineTo = "to Thread line";
                    this.valTo = (string)row["line_name"];
                }
                else if (sourceTableName == table.threadLines.TableName)
                {
                    this.lineGid = (string)row["gid"];
                    this.lineFrom = "Copy Thread line " + (string)row["line_name"];
                    this.lineTo = "to Weld line";
                    this.valTo = (string)row["line_name"];

                }
                else if (sourceTableName == table.threadPieces.TableName)
                {
                    // With action "movepiece", the label names the piece instead of the line.
                    // lineGid is still the parent line's gid, because the weld line has to exist
                    // before the piece can be added.
                    if (action == "movepiece")
                    {
                        this.lineGid = (string)row["line_gid"];
                        this.lineFrom = "Move Thread Piece " + (string)row["piece_name"];
                        this.lineTo = "to Weld line";
                        this.valTo = (string)row["line_name"];
                    }
                    else
                    {
                        this.lineGid = (string)row["line_gid"];
                        this.lineFrom = "Move Thread line " + (string)row["line_name"];
                        this.lineTo = "to Weld line";
                        this.valTo = (string)row["line_name"];
                    }
                }
                else if (sourceTableName == table.ispDropLines.TableName)
                {
                    this.lineGid = (string)row["gid"];
                    this.lineFrom = "Copy ISP Drop line " + (string)row["line_name"];
                    this.lineTo = "to Thread line";
                    this.valTo = (string)row["line_name"];

                }
                else if (sourceTableName == table.ispDropPieces.TableName)
                {
                    this.lineGid = (string)row["line_gid"];
                    this.lineFrom = "Copy ISP Drop line " + (string)row["line_name"];
                    this.lineTo = "to Thread line";
                    this.valTo = (string)row["line_name"];
                }
                else if (sourceTableName == table.hangers.TableNameParts)
                {
                    // The constructor's hanger branch later strips the "Copy hanger part" prefix
                    // back off lineFrom to recover the part name, so the two texts must stay in
                    // step.
                    this.lineGid = (string)row["gid"];
                    this.lineFrom = "Copy hanger part " + (string)row["common_name"];
                    this.lineTo = "to loose";
                    this.valTo = "";
                }




            }
        }
        
        



        /// <summary>
        /// All the work runs inside the constructor, so creating an instance performs the move.
        /// Statements built by concatenation run as one batch, either inside the "begin
        /// transaction;"/"commit;" text or as separate calls where the sql variable is reset.
        /// </summary>
        public MoveTo(MoveToInfo moveToInfo)
        {
            // The ISP-to-thread and weld-to-thread branches reassign sql. The thread-to-ISP and
            // hanger branches append to it, so they rely on this opening "begin transaction;".
            var sql = "begin transaction;";
            var destTableName = moveToInfo.destTableName;
            var sourceTableName = moveToInfo.sourceTableName;
            // Copies an ISP drop line into the thread tables. Any thread line or pieces that
            // already carry the same gid are deleted first, so the copy keeps the source gids
            // without hitting a duplicate key.
            if(sourceTableName == table.ispDropLines.TableName || sourceTableName == table.ispDropPieces.TableName)
            {
                sql = "begin transaction;";
                sql += "delete from  ThreadLines where gid='" + moveToInfo.lineGid + "';";
                sql += "insert into ThreadLines ('gid','line_name','qty','notes','element_id','pipe_type','deleted_at') select gid,line_name,qty,notes,element_id,pipe_type,deleted_at from ISPDropLines where gid='" + moveToInfo.lineGid + "';";
                sql += "update ThreadLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";

                sql += "delete from  ThreadPieces where line_gid='" + moveToInfo.lineGid + "';";
                // The pieces keep their gids and line_gid. Only pipe_type and pipe_type_gid are
                // replaced, using the configured thread values instead of the ISP ones.
                sql += "insert into  ThreadPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id', 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at')  select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,make_on,element_id,'" + table.config.ThreadPipeType + "','" + table.config.ThreadPipeCom + "',qty,deleted_at from ISPDropPieces where line_gid ='" + moveToInfo.lineGid + "';";
                sql += "commit;";
                SqlUtils.executeNonQuery(sql);
            }
            else if ((sourceTableName == table.threadLines.TableName || sourceTableName == table.threadPieces.TableName)   && (destTableName == table.ispDropLines.TableName || destTableName == table.ispDropPieces.TableName))
            { /*from treadpiece to ISPDropLines*/


                // This is the reverse direction, from thread to ISP drop, used when the
                // destination is an ISP table. It follows the same delete-then-insert order by
                // gid.
                sql += "delete from  ISPDropLines where gid='" + moveToInfo.lineGid + "';";
                sql += "insert into ISPDropLines ('gid','line_name','qty','notes','element_id','pipe_type','deleted_at') select gid,line_name,qty,notes,element_id,pipe_type,deleted_at from ThreadLines where gid='" + moveToInfo.lineGid + "';";
                sql += "update ISPDropLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";
                sql += "delete from  ISPDropPieces where line_gid='" + moveToInfo.lineGid + "';";
                // Every copied ISP piece gets make_on 'Y', an empty pipe_type and the configured
                // ISP pipe_type_gid. The remaining columns are copied from ThreadPieces.
                sql += "insert into  ISPDropPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id', 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at')  select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,'Y',element_id,'','" + table.config.ISPDropCom + "',qty,deleted_at from ThreadPieces where line_gid ='" + moveToInfo.lineGid + "';";

                sql += "commit;";
                SqlUtils.executeNonQuery(sql);

            }
            else if (sourceTableName == table.weldLines.TableName || sourceTableName == table.weldOutlet.TableName)
            {

                // Counts the pieces on the weld line that have exactly one live (deleted_at null)
                // outlet in WeldOutlets. For example, a piece with two live outlets, or with none,
                // is not counted.
                sql = "select IFNULL(count(*),0) from " + table.weldOutlet.TableName + " wp  where wp.line_gid ='" + moveToInfo.lineGid + "'  and (select count(*) from WeldOutlets wo where wo.weld_piece_gid = wp.gid and wo.deleted_at is null) = 1;";
                // When no piece qualifies, the branch writes nothing, and only the later
                // validation and cache reset run.
                if (Convert.ToInt32(SqlUtils.executeScalar(sql, true)) > 0)
                {
                    sql = "begin transaction;";
                    sql += "delete from  ThreadLines where gid='" + moveToInfo.lineGid + "';";
                    // This insert is positional: the first column receives null and the rest must
                    // follow the WeldLines select order exactly.
                    sql += "insert into ThreadLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at from WeldLines where gid='" + moveToInfo.lineGid + "';";
                    sql += "update ThreadLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";

                    sql += "delete from  ThreadPieces where line_gid='" + moveToInfo.lineGid + "';";
                    // Only the pieces counted above are copied, each with qty forced to '1'. The
                    // same single-outlet condition is repeated here, so the count and the insert
                    // agree.
                    sql += "insert into  ThreadPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id', 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','qty','deleted_at')  select wp.gid,wp.line_gid,wp.piece_name,wp.section_id,wp.piece_id,wp.diameter_id,wp.color_name,wp.end_prep,wp.notes,wp.length,wp.make_on,wp.element_id,wp.pipe_type,wp.pipe_type_gid,'1',wp.deleted_at  from " + table.weldOutlet.TableName + " wp  where wp.line_gid ='" + moveToInfo.lineGid + "'  and (select count(*) from WeldOutlets wo where wo.weld_piece_gid = wp.gid and wo.deleted_at is null) = 1;";
                    // Fills component_gid, component_part_gid, notes and make_on for every thread
                    // piece on the line from its one live outlet. "limit 1" keeps each subquery
                    // scalar. A piece with no live outlet gets nulls.
                    sql += "update ThreadPieces set component_gid = (select wo.component_gid from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), component_part_gid = (select wo.component_part_gid from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), notes = (select wo.notes from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1), make_on = (select wo.make_on from WeldOutlets wo where wo.weld_piece_gid = ThreadPieces.gid and wo.deleted_at is null limit 1)  where line_gid = '" + moveToInfo.lineGid+ "';";
                    sql += "commit;";
                    SqlUtils.executeNonQuery(sql);
                }

            }
            else if (sourceTableName == table.hangers.TableNameParts)
            {
                // Despite its name, this variable holds a location gid. It is the project's
                // location, or the configured fab location when no project is loaded.
                string component_part_gid = table.project == null? config_vList.FabLocationGid : table.project.Location;
                // Rebuilds the part name from the label MoveToInfo wrote (the common_name), passed
                // through SqlUtils.fixText before it is embedded in the SQL.
                string part_name = SqlUtils.fixText(moveToInfo.lineFrom.Replace("Copy hanger part","").Trim());
                sql += "delete from  LooseParts where gid='" + moveToInfo.lineGid + "';";
                // part_number is picked in order: first a non-empty number for the chosen
                // location, then any number for the second configured location, and finally ''.
                // The loose part gets the hanger part's gid, 'Hanger Part' as line_name and
                // 'hangerparts' as origin.
                sql += "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','length','origin','part_number') select gid,part_gid,'"+ part_name+ "','Hanger Part',qty,notes,'',length,'hangerparts',COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = hangerparts.part_gid AND pn.location_gid = '" + component_part_gid + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = hangerparts.part_gid AND pn.location_gid = '" + config_vList.VikingLocation + "' LIMIT 1),'') from hangerparts where gid='" + moveToInfo.lineGid + "';";
						sql += "commit;";
                SqlUtils.executeNonQuery(sql);


            }
            else
            {
                // Moves a single thread piece to the weld side. Unlike the branches above, each
                // step here runs through its own executeNonQuery call.
                if (moveToInfo.action == "movepiece")
                {
                    var pieceGID = (string)moveToInfo.row["gid"];
                    sql = "select gid from weldLines where gid='" + moveToInfo.lineGid + "' limit 1;";
                    // The weld line is created from the thread line only when no WeldLines row
                    // with that gid exists yet. An existing weld line keeps its pieces.
                    if(SqlUtils.executeScalar(sql, true) == null)
                    {
                        sql = "insert into WeldLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at\n";
                        sql += "  from ThreadLines where gid='" + moveToInfo.lineGid + "';";

                        sql += "update WeldLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";
                        SqlUtils.executeNonQuery(sql);

                    }
                    sql = "select gid from WeldPieces where gid='" + pieceGID + "' limit 1;";
                    // Likewise, the weld piece is copied only when it is not already present, so
                    // moving a piece twice does not duplicate it.
                    if (SqlUtils.executeScalar(sql,true) == null)
                    {
                        sql = "replace into  WeldPieces ('gid','line_gid','piece_name','section_id','piece_id',\n";
                        sql += "'diameter_id', 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type',\n";
                        sql += "'pipe_type_gid','deleted_at')  select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,\n";
                        sql += "length,make_on,element_id,pipe_type,pipe_type_gid,deleted_at  from " + table.threadPieces.TableName + " where gid ='" + pieceGID + "';";
                        SqlUtils.executeNonQuery(sql);

                    }
                    sql = "";
                    var weldOutletGid = "";
                    weldOutletGid = Guid.NewGuid().ToString();

                    // The new outlet is first inserted with weld_piece_gid null. The next
                    // statement uses that null as the marker for finding the row to link.
                    sql += "insert into WeldOutlets ('gid','weld_piece_gid','piece_id','outlet_id','center_length','run_length','fitting_pos','diameter_id', 'notes','make_on','element_id', 'deleted_at')  select '" + weldOutletGid+ "',  null,piece_id,'1',length,length,'-1',diameter_id,notes,make_on,element_id,deleted_at \n from ThreadPieces t  where t.gid ='" + pieceGID + "';";
                    // Links the unlinked outlet to the moved piece by matching piece_id. It also
                    // copies the piece's component_gid and component_part_gid.
                    sql += "update WeldOutlets set component_gid=c.component_gid, component_part_gid=c.component_part_gid,weld_piece_gid=c.gid   from (select gid, component_gid,component_part_gid,line_gid,piece_id from ThreadPieces) as c  where weld_piece_gid is null and c.piece_id=WeldOutlets.piece_id and c.gid = '" + pieceGID + "';";
                    // Any outlet on this weld line still left with an empty component_part_gid
                    // gets the configured no-fitting component and part, and fitting_pos '0'.
                    sql += "update WeldOutlets set component_gid ='" + config_vList.ODINoFitting + "', component_part_gid = '" + config_vList.ODINoFittingPart + "',fitting_pos='0'  where  component_part_gid='' and weld_piece_gid in (select gid from WeldPieces where line_gid = '" + moveToInfo.lineGid + "');";
                    SqlUtils.executeNonQuery(sql);
                    //---------------------------------------------------------
                    // write dulicate if needed
                    foreach (DataRow r1 in SqlUtils.read("select  qty as dupqty,* from " + table.threadPieces.TableName + " where gid = '" + pieceGID + "' and qty>1;").Rows)
                    {
                        // For a piece with qty greater than 1, table.weldOutlet.duplicate is
                        // called qty-1 times. For example, qty 3 runs the loop with ii = 1 and 2,
                        // giving two calls. The (long) cast expects the database to return dupqty
                        // as a 64-bit integer.
                        long n = (long)r1["dupqty"];
                        for (int ii = 1; ii < n; ii++)
                        {

                            var tbl = table.weldOutlet.duplicate(r1,"H");

                        }
                    }

                }
                else if (sourceTableName == table.threadLines.TableName || sourceTableName == table.threadPieces.TableName)
                {
                    /*from treadpiece to weldLines*/

                    sql += "delete from WeldLines where gid='" + moveToInfo.lineGid + "';";
                    // Rebuilds the whole weld line from the thread line. This path is reached for
                    // thread sources whose destination is not an ISP table and whose action is not
                    // "movepiece".
                    sql += "insert into WeldLines select null,gid,line_name,qty,notes,element_id,pipe_type,deleted_at  from ThreadLines where gid='" + moveToInfo.lineGid + "';";
                    sql += "update WeldLines set line_name ='" + moveToInfo.lineTo + "' where gid='" + moveToInfo.lineGid + "';";

                    // Outlets are deleted before the weld pieces because the subquery finds them
                    // through a join on WeldPieces. Reversing the order would leave those outlets
                    // behind.
                    sql += "delete from WeldOutlets where gid in ( select wo.gid from WeldOutlets as wo join WeldPieces as wl on wo.weld_piece_gid=wl.gid where line_gid ='" + moveToInfo.lineGid + "');";
                    sql += "delete from  WeldPieces  where line_gid ='" + moveToInfo.lineGid + "';";
                    sql += "replace into  WeldPieces ('gid','line_gid','piece_name','section_id','piece_id','diameter_id', 'color_name','end_prep','notes','length','make_on','element_id', 'pipe_type','pipe_type_gid','deleted_at')  select gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,deleted_at from " + table.threadPieces.TableName + " where line_gid ='" + moveToInfo.lineGid + "';";

                    // SqlUtils.SqlGid is spliced into the select list unquoted, so it is evaluated
                    // as SQL for each inserted row. Every outlet starts unlinked, with
                    // weld_piece_gid null.
                    sql += "insert into WeldOutlets ('gid','weld_piece_gid','piece_id','outlet_id','center_length','run_length','fitting_pos','diameter_id', 'notes','make_on','element_id', 'deleted_at')  select " + SqlUtils.SqlGid + ",  null,piece_id,'1',length,length,'-1',diameter_id,notes,make_on,element_id,deleted_at from ThreadPieces  where line_gid ='" + moveToInfo.lineGid + "';";
                    // Each unlinked outlet is matched to the thread piece on this line with the
                    // same piece_id. That piece's gid becomes weld_piece_gid, and its component
                    // values are copied over.
                    sql += "update WeldOutlets set component_gid=c.component_gid, component_part_gid=c.component_part_gid,weld_piece_gid=c.gid   from (select gid, component_gid,component_part_gid,line_gid,piece_id from ThreadPieces) as c  where weld_piece_gid is null and c.piece_id=WeldOutlets.piece_id and c.line_gid = '" + moveToInfo.lineGid + "';";
                    sql += "update WeldOutlets set component_gid ='" + config_vList.ODINoFitting + "', component_part_gid = '" + config_vList.ODINoFittingPart + "',fitting_pos='0'  where  component_part_gid='' and weld_piece_gid in (select gid from WeldPieces where line_gid = '" + moveToInfo.lineGid + "');";
                    sql += "commit;";
                    SqlUtils.executeNonQuery(sql);

                    //---------------------------------------------------------
                    // write dulicate if needed
                    foreach (DataRow r1 in SqlUtils.read("select  qty as dupqty,* from " + table.threadPieces.TableName + " where line_gid = '" + moveToInfo.lineGid + "' and qty>1;").Rows)
                    {
                        long n = (long)r1["dupqty"];
                        // Same duplication rule as above, applied to every piece on the line with
                        // qty greater than 1.
                        for (int ii = 1; ii < n; ii++)
                            {

                                var tbl = table.weldOutlet.duplicate(r1,"H");

                            }
                    }
                }


            }



           

            // Validation is chosen by the destination table, not the source. More than one group
            // runs only if destTableName matches several of these names.
            if (destTableName == table.threadPieces.TableName || destTableName == table.threadLines.TableName)
            {
                Validate.validateThreadLines();
            }
            if (destTableName == table.weldLines.TableName || destTableName == table.weldOutlet.TableName || destTableName == table.weldOutlet.TableNameOutlets)
            {
                Validate.validateWeldLines();
            }
            if (destTableName == table.ispDropPieces.TableName || destTableName == table.ispDropLines.TableName)
            {
                Validate.validateISPDropLines();
            }

            // Both cached dtLine fields are cleared after every call, whichever branch ran, even
            // when no SQL was written.
            table.weldLines.dtLine = null;
            table.threadLines.dtLine = null;
        }




    }
}
