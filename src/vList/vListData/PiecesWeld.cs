/*
 * Reads and edits weld pieces and their outlets, which are stored in two tables and shown together
 * in one spool grid. A piece is a header row of type 'H', numbered by piece_id within its line,
 * and its outlets are rows of type 'O', numbered by outlet_id within their piece. read loads both
 * kinds for the line in table.weldLines.CurrentLineIdGid into dtPieces and fills rowMap. insert
 * and duplicate add rows with new GUIDs, renumber the ids that follow, and record the affected
 * piece in table.weldLines.CurrentPieceGid. When a piece's diameter changes, the diameter methods
 * pick new outlet part sizes and patch the grid rows in place, while setAllCenterLengths and
 * setAllRunLengths derive one outlet length from the other across every outlet in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Controls;
using BelsaVia;
using System.Windows.Controls.Primitives;
using vListUtils;
using configNameSpace;

namespace vListData
{
    /// <summary>
    /// Specialises Pieces for weld spools by overriding TableName, read and duplicate. The
    /// remaining methods build their SQL by concatenation, with text values escaped through
    /// SqlText.
    /// </summary>
    public class PiecesWeld : Pieces
    {
        /// <summary>
        /// Only queries built from this property follow it; several queries here name weldPieces or
        /// weldOutlets directly.
        /// </summary>
        public override string TableName { get; set; } = "WeldPieces";
        /// <summary>
        /// Used only by readOutletsRaw; the other outlet queries name the table directly.
        /// </summary>
        public string TableNameOutlets { get; set; } = "WeldOutLets";
        /// <summary>
        /// Returns every outlet row without a filter, including rows whose deleted_at is set, so
        /// callers must check deleted_at themselves.
        /// </summary>
        public DataTable readOutletsRaw()
        {
            return SqlUtils.read("select name,section_id,piece_id,outlet_id,fitting_id,center_length,run_length,fitting_pos,component_gid,component_part_gid,diameter_id,element_id,pipe_element_id,import_size_class_name,import_size_class_name_nobull,deleted_at "
                                                        + " from " + TableNameOutlets + ";");
        }

        /// <summary>
        /// Returns every piece row of TableName without filtering on line or deleted_at.
        /// </summary>
        public DataTable readPiecesRaw()
        {
            return SqlUtils.read("select piece_name,section_id,piece_id,diameter_id,pipe_type,color_name,end_prep,notes,length,make_on,element_id,pipe_type_gid,deleted_at from "
                                                        + TableName + ";");
        }

        /// <summary>
        /// Fills dtPieces and rowMap with the grid rows for the current line, one 'H' row per live
        /// piece followed by its live outlets.
        /// </summary>
        public override void read()
        {
            // The two SELECTs joined by union all are matched by column position, and the column
            // names come from the first branch, so any column added to one branch needs a
            // counterpart at the same position in the other. Pieces carry outlet_id -1, so
            // ordering by piece_id then outlet_id puts each piece before its outlets: piece 2
            // sorts as 2/-1, then 2/1, then 2/2. In the outlet branch, four configured component
            // gids map to the NoFitting or DoNotFab labels. Otherwise the name of the part's
            // component is used, with the subcategory short name as a prefix, falling back to the
            // outlet's own component (cX).
            string sql = "select " +
                          "weldPieces.gid," +
                          "'' as weld_outlets_gid," +
                          "weldPieces.gid as weld_piece_gid," +
                          "line_gid," +
                          "''||piece_name as name, " +
                          "weldLines.line_name||'.'||piece_id as line_name, " +
                          "piece_name, " +
                          PipeNameSql("pipe_name") +
                          " ,'fgidAA' as  component_gid" +
                          ", 0 as d1, 0 as d2, 0 as d3, 0 as d4" +
                          ",imperial_desc as diameter_str" +
                          ",imperial_val" +
                          ",sizes2.id as diameter_id" +
                          ",weldpieces.piece_id as piece_id" +
                          ",-1 as outlet_id," +
                          "'H' as piece_type," +
                          "end_prep," +
                          "color_name," +
                          "0.0 as run_length," +
                          "'' as run_length_str " +
                          ",0.0  as center_length" +
                          ",'' as center_length_str " +
                          ",'' as fitting" +
                          ",'' as fitting_sizes," +
                          "'' as component_part_gid," +
                          "'' as fitting_pos," +
                          "'' as fitting_pos_key, " +
                          "'x' as make_on, " +
                          "weldPieces.notes as notes," +
                          "'' as error_text, " +
                          "'' as error_column_name , " +
                          "0 as error_number," +
                          "weldPieces.element_id as element_id " +
                          configCommon.add_image + configCommon.del_image + configCommon.loc_image +
                          " from " + TableName +
                            " left join sizes2 on weldPieces.diameter_id=sizes2.id " +
                            " join weldLines on weldLines.gid=weldPieces.line_gid " +
                            PipeNameJoinSql+
                            " where weldPieces.deleted_at is null and " +
                            " weldPieces.line_gid = '" + SqlText(table.weldLines.CurrentLineIdGid) + "' " +

                            //***********************************************************************************
                            " union all select weldOutlets.gid,weldOutlets.gid as weld_outlets_gid, weld_piece_gid  , line_gid, " +
                            "weldOutlets.name as name," +
                            "weldLines.line_name||'.'||weldPieces.piece_id||'.'||weldOutlets.outlet_id as line_name," +
                            "'' as piece_name,"+
                            "'' as pie_type_gid,"+
                            "'' as pipe_name," +


                            "weldOutlets.component_gid," +
                              "cp.d1,cp.d2,cp.d3,cp.d4, " +
                            "'' as diameter_str,"+
                            "0 as imperial_val,"+
                            "sizes2.id as diameter_id, " +
                            "weldpieces.piece_id,"+
                            "weldOutlets.outlet_id,"+
                            "'O' as piece_type," +
                            "'' as end_prep," +
                            "'' as color_name," +
                            "weldOutlets.run_length as run_length," +
                            "'' as run_length_str," +
                            "weldOutlets.center_length as center_length," +
                            "'' as center_length_str, "
                            //fitting *******************************************************************************
                            + " IIF(weldoutlets.component_gid='"+ config_vList.ODINoFitting+ "','" + config_vList.NoFitting+"', "
                            + " IIF(weldoutlets.component_gid='"+config_vList.OINoFitting+ "','" + config_vList.NoFitting+ "', "
                            + " IIF(weldoutlets.component_gid='"+config_vList.OIDoNotFab+"','" + config_vList.DoNotFab+"', "
                            + " IIF(weldoutlets.component_gid='" + config_vList.ODIDoNotFab + "','" + config_vList.DoNotFab + "', "

                            + " IIF(c.name is null,IIF(cX.name is null,'',cX.name),\n " 
                            + " IIF(s.short_name is null or s.short_name='',c.name,s.short_name||'-'||c.name)) \n"
                            + "                  ))) )as fitting, " +

                            // fitting sizes *******************************************************************
                            "IIF(cp.name is null,'', " +
                            "IIF(weldoutlets.component_gid='" + config_vList.ODINoFitting + "','',  " +
                            " IIF(weldoutlets.component_gid='" + config_vList.OINoFitting + "','',  " +
                            " IIF(weldoutlets.component_gid='" + config_vList.OIDoNotFab + "','',  " +
                            " IIF(weldoutlets.component_gid='" + config_vList.ODIDoNotFab + "','', "+
                               "cp.name))))) as fitting_sizes, "+

                            // *******************************************************************************

                            
                            "weldoutlets.component_part_gid," +
                            "IIF(user_ldesc is null  or user_ldesc='', ldesc, user_ldesc) as fitting_pos," +
                            "components_fitpos.key as fitting_pos_key, "
                                + " CASE weldOutlets.make_on     WHEN 'Y' THEN 'Yes'     " +
                                           "WHEN 'B' THEN 'BH'     ELSE 'No' END as make_on, "
                            + "weldOutlets.notes as notes,"
                            + "'' as error_text, "
                            + "'' as error_column_name, "
                            + "0 error_number,"                          
                            + "IIF( weldOutlets.element_id =0,weldOutlets.pipe_element_id,weldOutlets.element_id) as element_id "
                            + configCommon.add_image + configCommon.del_image + configCommon.loc_image

                            + "from weldOutlets " +
                            "join weldPieces on weldPieces.gid = weldOutLets.weld_piece_gid " +
                            "join weldLines on weldLines.gid=weldPieces.line_gid " +
                            "left join sizes2 on weldPieces.diameter_id=sizes2.id " +
                            "left join components_parts cp on cp.gid=component_part_gid " +
                            "left join components c on c.gid=cp.component_gid " +
                            "left join subcategory s on s.gid=c.subcategory_gid " +
                            "left join components_fitpos on key=fitting_pos "
                            + " left join components cX on cX.gid=weldOutlets.component_gid \n "
                            +" left join subcategory sX on sX.gid=cX.subcategory_gid \n"
 
                            +" where weldOutlets.deleted_at is null and " +
                            "weldPieces.line_gid = '" + SqlText(table.weldLines.CurrentLineIdGid) + "' " +
                             "order by weldpieces.piece_id,outlet_id ";
            // The grid binds to this table, and the map built below lets callers find a row by gid
            // without scanning the table.
            this.dtPieces = SqlUtils.read(sql);
            // The map is recreated on every read, so an empty result leaves an empty map rather
            // than entries from an earlier line.
            this.rowMap = new Dictionary<string, DataRow>(this.dtPieces.Rows.Count);

            if (this.dtPieces.Rows.Count == 0)
            {
                return;
            }

            //Create a map that will convert a gid string to a row pointer
            int gidColIndex = dtPieces.Columns["gid"].Ordinal;
            // Ordinals are looked up once so that the loop indexes columns by position instead of
            // by name on every row.
            int col_piece_type = dtPieces.Columns["piece_type"].Ordinal;
            int col_center_length = dtPieces.Columns["center_length"].Ordinal;
            int col_run_length = dtPieces.Columns["run_length"].Ordinal;
            int col_center_length_str = dtPieces.Columns["center_length_str"].Ordinal;
            int col_run_length_str = dtPieces.Columns["run_length_str"].Ordinal;
            foreach (DataRow dr in dtPieces.Rows)
            {
                // The gid is unique per row across both branches, because piece and outlet gids
                // are separate GUIDs, so each row gets its own map entry.
                var strTop = (string)dr[gidColIndex];
                rowMap[strTop] = dr;    //Add an entry to the map

                // Piece rows keep the empty length strings because their lengths are only 0.0
                // placeholders, and only outlet rows get feet-formatted text.
                if (((string)dr[col_piece_type]) != "H")
                {
                    dr[col_center_length_str] = convert.DoubleToFeetString((double)dr[col_center_length],false);
                    dr[col_run_length_str] = convert.DoubleToFeetString((double)dr[col_run_length],false);
                }
            }
        }

        /// <summary>
        /// Returns the pieces of one line together with their pipe component, pipe part and a
        /// matching nipple part. Because the join to sizes2 is an inner join, a piece whose
        /// diameter_id has no sizes2 row is left out.
        /// </summary>
        internal DataTable getPieces(string gidLine)
        {

            // The nipple is matched on the piece length rounded to the nearest half unit, through
            // ROUND(length*2)/2, so a length of 10.3 becomes 21/2 = 10.5. The IIF and IFNULL
            // wrappers turn missing components into 0 or '' so callers can cast without DBNull
            // checks.
            return SqlUtils.read("select wp.*,IIF(c.pipe_length is null, 0.0, c.pipe_length) as pipe_length"
                +",c.name,IIF(s.pipe_code is null,0,s.pipe_code) as pipe_code,"
                + " IIF( sizes2.imperial_val  is null,0, sizes2.imperial_val ) as pipe_diameter ," 

                + " wl.line_name || '.' || piece_name as line_name, line_gid, cp.gid as  pipe_part_number_gid, "
                +"   IIF(c.pipe_end_prep is null,'', c.pipe_end_prep) as pipe_end_prep , IFNULL(cpNip.gid, '') as nipple_gid, "
                + "IFNULL(c.gid, '') as pipe_gid, IFNULL(cp.gid, '') as pipe_part_gid, "
                + " IFNULL(c.gid,'') as pipe_gid "                 +
                " from " + TableName + " wp "
                + " join weldLines wl on wl.gid=wp.line_gid "
                + "  join sizes2 on diameter_id=sizes2.id "
                +" left join components c on c.gid=pipe_type_gid "
                +" left join subcategory s on s.gid=c.subcategory_gid "
                +" left join components_pipe cp on cp.component_gid=pipe_type_gid and cp.size_id = diameter_id "
               +" left join components_parts cpNip on " +
                    " cpNip.component_gid = c.nipple_gid " +
                    " and cpNip.length = ROUND(wp.length * 2.0) / 2.0 " +
                    " and wp.diameter_id = cpNip.d1 " +
               
                " where line_gid='" + SqlText(gidLine) + "' " +
                " order by piece_id");
        }

        /// <summary>
        /// Copies a piece (with its outlets) or a single outlet, depending on pieceType, and
        /// returns the new gid. Any exception is logged and turned into an empty string.
        /// </summary>
        public override string duplicate(DataRow dr,string pieceType)
        {
            try
            {
                string sql = "";
                // Used as the new piece gid; the outlet branch creates its gid inside
                // duplicateOutlet instead.
                string gidPiece = System.Guid.NewGuid().ToString();
                string CurrentPieceGid = "";
                string gidLine = (string)dr["line_gid"];
                long pieceId = (long)dr["piece_id"];
                long outletId = -1;

                // The upper-cased comparison picks the piece branch, but the renumbering below
                // runs only when pieceType is exactly "H".
                if (pieceType.ToUpper() == "H")
                {
                    List<string> colNames
              = SqlUtils.columnNames("weldPieces");
                    // Columns that the copy sets explicitly are removed, so the remaining list can
                    // be selected unchanged from the source row.
                    colNames.Remove("gid");
                    colNames.Remove("id");
                    colNames.Remove("piece_id");
                    colNames.Remove("line_gid");
                    string colNamesExceptGid = string.Join(",", colNames);
                    // Re-inserting at position 0 in reverse order gives gid, piece_id, line_gid,
                    // followed by the rest, which matches the three literal values and then
                    // colNamesExceptGid in the SELECT below.
                    colNames.Insert(0, "line_gid");
                    colNames.Insert(0, "piece_id");
                    colNames.Insert(0, "gid");
                    string colNamesWithGid = string.Join(",", colNames);
                    pieceId = (long)dr["piece_id"];
                    if (pieceType == "H")
                    {
                        // This opens a gap after the source piece. With pieces 1 to 4, duplicating
                        // 2 moves 3 and 4 to 4 and 5, and the copy then takes 3. The outlets carry
                        // their own piece_id, so they are shifted too.
                        sql = "update weldPieces set piece_id=piece_id+1 where line_gid='" + SqlText(gidLine) +
                            "' and piece_id>'" + pieceId.ToString() + "';";
                        sql += "update weldOutlets set piece_id=piece_id+1 where weld_piece_gid in " +
                            "(select gid from WeldPieces where line_gid = '" + SqlText(gidLine) + "') " +
                            "and piece_id>'" + pieceId.ToString() + "'";
                        SqlUtils.executeScalar(sql, true);
                        // The copy goes directly after the source piece.
                        pieceId++;
                    }

                    // The statement copies every other column from the source row, so diameter,
                    // pipe type, colour and notes carry over.
                    sql = "insert into weldPieces (" + colNamesWithGid + ")  " +
                    "select '" + gidPiece + "','" + pieceId.ToString() + "','" + SqlText(gidLine) + "'," + colNamesExceptGid + " from weldPieces " +
                    "where gid ='" + SqlText((string)dr["gid"]) + "';";
                    SqlUtils.executeScalar(sql, true);
                    CurrentPieceGid = gidPiece;
                    // The outlets must be copied after the new piece row exists, because they are
                    // linked to it by toPiecegid.
                    duplicateOutlets((string)dr["gid"], CurrentPieceGid, pieceId);
                    return gidPiece;
                }
                else
                {
                    // An outlet row points to its piece through weld_piece_gid, and its own gid
                    // identifies the outlet to copy.
                    CurrentPieceGid = (string)dr["weld_piece_gid"];
                    outletId = (long)dr["outlet_id"];
                    string gidFitting = (string)dr["gid"];
                    string gidOutlet = duplicateOutlet(CurrentPieceGid, gidFitting, outletId);
                    // The line is validated again only after an outlet copy; the piece branch
                    // returns without this call.
                    Validate.validateWeldLine((string)dr["line_gid"], true);
                    return gidOutlet;
                }

            }
            catch (Exception e)
            {
                // The message says insert() although it comes from duplicate.
                log.fatal(log.eApp.viking, "pieces insert() error:" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Copies each live outlet of one piece onto another piece, keeping outlet_id and every
        /// other column but giving each copy a new gid, weld_piece_gid and piece_id. Errors are
        /// logged and not rethrown.
        /// </summary>
        private void duplicateOutlets(string fromPieceGid,string toPiecegid,long toPieceId)
        {
            try
            {
                // Outlets with deleted_at set are not copied, so the new piece gets only the live
                // outlets.
                DataTable dt = SqlUtils.read("select gid,piece_id from  weldOutlets where deleted_at is null and weld_piece_gid ='"+SqlText(fromPieceGid)+"';");
                // The column list is fetched again for each outlet row, and a piece without
                // outlets runs no insert at all.
                foreach (DataRow dr in dt.Rows)
                {
                    string gidFitting = System.Guid.NewGuid().ToString();
                    List<string> colNames
                       = SqlUtils.columnNames("weldOutlets");
                    colNames.Remove("gid");
                    colNames.Remove("id");
                    colNames.Remove("weld_piece_gid");
                    colNames.Remove("piece_id");
                    string colNamesExceptGid = string.Join(",", colNames);
                    colNames.Insert(0, "piece_id");
                    colNames.Insert(0, "weld_piece_gid");
                    colNames.Insert(0, "gid");

                    string colNamesWithGid = string.Join(",", colNames);
                    // The gid value comes from the SqlUtils.SqlGid expression, inserted as SQL
                    // text rather than as a quoted literal.
                    string sql = "insert into 'weldOutlets' (" + colNamesWithGid + ") "
                        + "\n select " + SqlUtils.SqlGid + ",'" + SqlText(toPiecegid) + "','"
                        + toPieceId.ToString() + "'," + colNamesExceptGid + "\n from weldOutlets where gid ='"
                        + SqlText((string)dr["gid"]) + "';";

                    SqlUtils.executeScalar(sql, true);
                    // This is set only when at least one outlet was copied.
                    table.weldLines.CurrentPieceGid = toPiecegid;
                }

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.viking, "piecesWeld duplicateOutlets() error:" + e.Message);
            }
        }

        /// <summary>
        /// Inserts a copy of one outlet directly after it in the same piece and returns the new
        /// gid, or an empty string if an exception was logged.
        /// </summary>
        public string duplicateOutlet(string weld_piece_gid, string outletGid, long outlet_id)
        {
            try
            {
                string gidFitting = System.Guid.NewGuid().ToString();
                //**********************************
                List<string> colNames
                   = SqlUtils.columnNames("weldOutlets");
                // Only gid, id and outlet_id are left out of the copy, so weld_piece_gid, piece_id
                // and all lengths come from the source row.
                colNames.Remove("gid");
                colNames.Remove("id");
                colNames.Remove("outlet_id");
                string colNamesExceptGid = string.Join(",", colNames);
                // This gives the order gid, outlet_id and then the rest, matching the two literals
                // that start the SELECT.
                colNames.Insert(0, "outlet_id");
                colNames.Insert(0, "gid");

                string colNamesWithGid = string.Join(",", colNames);
                // *******************************
                string tempgid = "tempgid";
                // Later outlets move up by one to make room. With outlets 1, 2 and 3, duplicating
                // 2 moves 3 to 4, and the copy becomes 3.
                SqlUtils.executeScalar("update 'WeldOutLets' set outlet_id=outlet_id+1 where weld_piece_gid='" + SqlText(weld_piece_gid) +
                    "' and outlet_id>'" + outlet_id.ToString() + "'", true);
                outlet_id++;
                // The copy is first inserted under the fixed gid "tempgid" so the follow-up
                // updates can find it. Its center_length is then zeroed, and the row is renamed to
                // the new GUID. All of this happens in one batch, so the placeholder gid is only
                // present between these statements.
                SqlUtils.executeScalar("insert into 'weldOutlets' (" + colNamesWithGid + ") "
                    + " select '" + tempgid + "','" + outlet_id.ToString()
                 + "'," + colNamesExceptGid + " from weldOutlets where gid ='" + SqlText(outletGid) + "';"
                 //required to allow zero center for line error traveller
                 + "update weldOutlets set center_length=0 where gid ='" + tempgid
                 + "'; update weldOutlets set gid='" + gidFitting + "' where gid ='tempgid';", true);

                // The caller can use this to return to the piece that now holds the copied outlet.
                table.weldLines.CurrentPieceGid = weld_piece_gid;

                return gidFitting;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.viking, "piecesWeld duplicateOutlet() error:" + e.Message);
                return "";
            }

        }

        /// <summary>
        /// Adds a row for the grid's add action. For an 'H' row it creates a new piece at the end
        /// of the line and then its first outlet. For any other row it adds an outlet at the end of
        /// that row's piece. It returns the new piece gid if a piece was created and the outlet gid
        /// otherwise, or an empty string after a logged exception.
        /// </summary>
        internal string insert(DataRow dr)
        {
            string CurrentPieceGid;
            try
            {
                string gidPiece = System.Guid.NewGuid().ToString();
                string gidNewPiece = "";
                string pieceType = (string)dr["piece_type"];
                string gidLine= (string)dr["line_gid"];
                long pieceId =(long)dr["piece_id"];
                // Only the piece branch changes pieceId; otherwise the outlet takes piece_id from
                // the passed row.
                if (pieceType == "H")
                {
                    // This takes the line's highest piece_id, so a line whose highest piece is 3
                    // gets 4 after the increment below.
                    pieceId = (long)SqlUtils.executeScalar(
                        "select IIF(piece_id is null, 1,max(piece_id) )  from weldPieces where line_gid='"+SqlText(gidLine)+"'"
                        ,true);
                    pieceId++;
                    // New pieces get diameter, end prep, pipe type and colour from the weld
                    // defaults in table.config, and their other columns are left at the table
                    // defaults.
                    SqlUtils.executeScalar("insert into weldPieces ( " +
                        "'gid',  " +
                        "'piece_id'," +
                        "'line_gid'," +
                        "'diameter_id'," +
                        "'end_prep'," +
                        "'pipe_type_gid'," +
                        "'color_name'" +
                        " ) Values (" +
                        "'" + gidPiece + "'," +
                        "'" + pieceId.ToString() + "'," +
                        "'" + SqlText(gidLine) + "'," +
                        "'" + SqlText(table.config.WeldDiameter.ToString()) + "'," +
                        "'" + SqlText(table.config.WeldEndPrep) + "'," +
                        "'" + SqlText(table.config.WeldPipeCom) + "'," +
                        "'" + SqlText(table.config.WeldColor) + "'" +
                        ");", true);
                    gidNewPiece = gidPiece;
                    CurrentPieceGid = gidPiece;
                }
                else
                {
                    // For an outlet row, the new outlet joins the piece that the row belongs to.
                    CurrentPieceGid = (string)dr["weld_piece_gid"];
                }
                //Now insert outlet

                string gidOutlet = System.Guid.NewGuid().ToString();
                // This uses the same highest-plus-one numbering, within the piece, so an outlet is
                // always appended and later outlets are never renumbered.
                long outletId = (long)SqlUtils.executeScalar(
                        "select IIF(outlet_id is null, 1,max(outlet_id) )  from weldOutlets where weld_piece_gid='" + SqlText(CurrentPieceGid) + "'"
                        , true);
                outletId++;
                // Only the keys and make_on are set; lengths, component and position stay at the
                // table defaults until the user edits them.
                SqlUtils.executeScalar("insert into weldOutlets ( " +
                       "'gid', " +
                       "'weld_piece_gid'," +
                       "'piece_id'," +
                        "'outlet_id'," +
                         "'make_on'" +
                      " ) Values (" +
                             "'" + gidOutlet + "'," +
                             "'" + SqlText(CurrentPieceGid) + "'," +
                             "'" + pieceId.ToString() + "'," +
                             "'" + outletId.ToString() + "'," +
                              "'" + SqlText(table.config.WeldMakeOn) + "'" +
                        ");", true);

                // This is set only on success, after both inserts have run.
                table.weldLines.CurrentPieceGid = CurrentPieceGid;
                // A new piece takes priority, so the caller selects the piece row instead of its
                // automatically added outlet.
                return (gidNewPiece != "") ? gidNewPiece : gidOutlet;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.viking, "pieces insert() error:" + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Returns the live outlets whose weld_piece_gid equals the argument, with lengths
        /// formatted as feet and DBNull fitting fields turned into empty strings.
        /// </summary>
        internal DataTable readOutlets(string lineGid)
        {
            // Here an outlet whose component name contains the NoFitting text shows just that
            // label, and the short name is joined with ' -', not with the '-' that read uses. Only
            // the part's component is consulted; no fallback to the outlet's own component is
            // made.
            DataTable dt = SqlUtils.read("select weldOutlets.gid,weldOutlets.gid as weld_outlets_gid, weld_piece_gid  ,'' as line_gid, " +
                "weldOutlets.name as name, weldLines.line_name||'.'||piece_name as line_name,"+
                 "'' as piece_name,"+
                "weldoutlets.component_gid, " +
                "'' as diameter_str,"+
                "0 as imperial_val,"+
                "sizes2.id as diameter_id, " +
                "weldOutlets.piece_id,"+
                "weldOutlets.outlet_id,"+
                "'O' as piece_type," +
                "'' as end_prep," +
                "'' as color_name," +
                "weldOutlets.run_length as run_length," +
                "'' as run_length_str," +
                "weldOutlets.center_length as center_length," +
                "'' as center_length_str, " +
               // fitting ***********************************************************************
               "IIF(components.name LIKE '%"+config_vList.NoFitting+ "%',"
                +"'"+config_vList.NoFitting+"', "
                + " IIF( subcategory.short_name='',components.name, subcategory.short_name ||' -'|| components.name)) as fitting, " 
                +
                // fitting sizes *******************************************************************
                "IIF(cp.name is null,'',cp.name) as fitting_sizes, "+
                // *******************************************************************************
                "component_part_gid," +
                "IIF(user_ldesc is null  or user_ldesc='', ldesc, user_ldesc) as fitting_pos," +
                "components_fitpos.key as fitting_pos_key, "
                + " CASE weldOutlets.make_on     WHEN 'Y' THEN 'Yes'     " +
                           "WHEN 'B' THEN 'BH'     ELSE 'No' END as make_on, "
                + "weldOutlets.notes as notes,"
                + "'' as error_text, "
                +"'' as error_column_name, "
                + "0 as error_number,"
                + "weldOutlets.element_id as element_id "

                + "from weldOutlets " +
                "join "+TableName+" on weldPieces.gid = weldOutLets.weld_piece_gid " +
                "join weldLines on weldLines.gid=weldPieces.line_gid "+
                "left join sizes2 on weldPieces.diameter_id=sizes2.id " +
                "left join components_parts cp on cp.gid=weldOutLets.component_part_gid " +
                "left join components on components.gid=cp.component_gid " +
                "left join subcategory on subcategory.gid=components.subcategory_gid "+
                "left join components_fitpos on key=fitting_pos " +
                "where weldOutlets.deleted_at is null and weld_piece_gid = '" + SqlText(lineGid) + "' " +
                "order by weldOutlets.piece_id,weldOutlets.outlet_id "
                );

        // The formatting is done here because SQL only returns the raw double lengths, and the
        // grid shows the string columns.
        foreach (DataRow dr in dt.Rows)
        {

                dr["center_length_str"] = convert.DoubleToFeetString((double)dr["center_length"],false);
                dr["run_length_str"] = convert.DoubleToFeetString((double)dr["run_length"],false);

                // The check uses the type name, so any DBNull in fitting clears both fitting
                // columns, and fitting_sizes is not checked on its own.
                if (dr["fitting"].GetType().Name == "DBNull" )
                {
                    dr["fitting"] = "";
                    dr["fitting_sizes"] = "";
                }
                if (dr["fitting_pos"].GetType().Name == "DBNull")
                {
                    dr["fitting_pos"] = "";
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns the live pieces of a line. Their length_str comes from
        /// table.weldOutlet.getPieceLength, not from the stored length column.
        /// </summary>
        internal DataTable readPieces(string lineGid)
        {
            // Unlike read, this query adds no ordering, so rows come back in whatever order the
            // database returns.
            DataTable dt = SqlUtils.read("select weldPieces.gid,'' as weld_outlets_gid,weldPieces.gid as weld_piece_gid,line_gid,"+
                "weldPieces.color_name as color , weldLines.line_name ||'.'||piece_id as piece_name,piece_id,length, 'fgidBB' as  component_gid," +
                "0 as d1, 0 as d2,imperial_desc as diameter_str,imperial_val,sizes2.id as diameter_id, sizes2.imperial_val as pipe_diameter, end_prep,color_name,"+
                "weldPieces.length,'' as length_str , weldPieces.notes as notes,'' as error_text," +
                "'' as error_column_name , 0 as error_number,weldPieces.element_id as element_id, "+PipeNameSql("pipe_name")+ " from " +TableName
                +" left join sizes2 on weldPieces.diameter_id=sizes2.id join weldLines on weldLines.gid=weldPieces.line_gid "+PipeNameJoinSql+ "where weldPieces.deleted_at is null and " +
                " weldPieces.line_gid = '" + SqlText(lineGid) + "' " );

            // A separate scalar query runs for each piece row.
            foreach (DataRow dr in dt.Rows)
            {
                double maxRunLength = table.weldOutlet.getPieceLength((string)dr["gid"]);
                dr["length_str"]=convert.DoubleToFeetString(maxRunLength,false);
            }

            return dt;
        }

        /// <summary>
        /// Returns the largest run_length among all of a piece's outlets, deleted ones included, or
        /// 0 when the scalar result is null.
        /// </summary>
        private double getPieceLength(string v)
        {
            object oResult = SqlUtils.executeScalar("select max(run_length) from weldOutlets where weld_piece_gid='"+SqlText(v)+"' ;",true);
            if(oResult==null)
            {
                return 0;
            }
            else
            {
                return (double)oResult;
            }
        }

        /// <summary>
        /// Doubles each single quote so that a value can be placed inside a quoted SQL literal; for
        /// example 1/2' becomes 1/2''. Null is returned unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Sets a piece's diameter in the database and copies it to the piece's outlets. It then
        /// gives each of the piece's outlet rows in the grid the first part of the same component
        /// whose d1 equals the new diameter.
        /// </summary>
        internal void setOutletFittingAndDiameter(DataGrid dgv, string pieceGid, string diameterId)
        {
            string sql= "update weldPieces set diameter_id ='"+SqlText(diameterId)+"' where gid = '"+SqlText(pieceGid)+"';";
            // The subquery restricted to pieceGid copies the diameter just written, so this
            // statement must run after the piece update in the same batch.
            sql += "UPDATE weldOutlets SET diameter_id = c.diameter_id "
                          + "FROM (SELECT gid,line_gid,diameter_id FROM WeldPieces) AS c "
                          + "where " +
                          "c.gid = weld_piece_gid and c.gid='"+SqlText(pieceGid)+"';";

            SqlUtils.executeScalar(sql, true);

            // Rows are read from the underlying table and not from the view, so outlet rows hidden
            // by a grid filter are updated as well.
            DataView dv = (DataView)dgv.ItemsSource;
            
            sql = "";
            string childSql = "";

            foreach (DataRow dr in dv.Table.Rows)
            {
                // Only outlets of the edited piece are handled; pieces and outlets of other pieces
                // are left as they are.
                if (((string)dr["piece_type"] == "O") && ((string)dr["weld_piece_gid"] == pieceGid))
                {
                    // Only d1 is matched, so for a part with several diameters the first row
                    // returned is used, whatever its other sizes.
                    DataTable dt = SqlUtils.read("select name,gid from " + table.componentParts.TableName +
                        " where component_gid='" + SqlText((string)dr["component_gid"]) + "'  and d1='" + SqlText(diameterId) + "';");
                    string fitSizes = "";
                    string gidPart = "";
                    // With no matching part, the outlet gets empty sizes and an empty part gid,
                    // which detaches it from any part.
                    if (dt.Rows.Count > 0)
                    {
                        fitSizes = (string)dt.Rows[0][0];
                        gidPart = (string)dt.Rows[0][1];
                    }
                    dr["fitting_sizes"] = fitSizes;
                    dr["component_part_gid"] = gidPart;
                    // The statements are collected and run in one call after the loop, so the
                    // database changes only after every grid row has been processed.
                    childSql += "update weldOutlets set component_part_gid='" + SqlText(gidPart) + "' where gid='" +
                        SqlText((string)dr["gid"]) + "';";
                }
            }

            SqlUtils.executeScalar(childSql, true);
        }
        /// <summary>
        /// Looks up each component (fitting) in a spool/weldPieces piece's outlet, and finds the 
        /// corresponding component part (size) based on the specified diameter ID.
        /// 
        /// The results are then stored both in the grid data structure and into the database, line-item-by-line-item.
        /// 
        /// The result is that the Spools/WeldPieces screen will show correct values after this method has been called.
        /// This method is intended to be called when the user changes the piece's nominal diameter.
        /// 
        /// Notably, it does not touch Nipple (4) nor Pipe (3) items as those fittings support all sorts of diameter
        /// combinations and these are handled elsewhere.
        /// </summary>
        /// <param name="dgv">Spools/WeldPieces grid</param>
        /// <param name="pieceGid">Piece glodal ID</param>
        /// <param name="diameterId">New nominal diameter</param>
        public void resetFittingSizes(DataGrid dgv, string pieceGid, string diameterId)
        {
            // The piece diameter is written before diameterId is parsed, so a non-numeric value
            // still reaches the database before the method returns. The returned string is passed
            // as the last argument to the undo manager below.
            string undoSql = update("weldPieces", pieceGid, "diameter_id", diameterId, "");

            // As in setOutletFittingAndDiameter, the scan covers every row of the underlying
            // table, not just the visible ones.
            DataView dv = (DataView)dgv.ItemsSource;
            long currentNomDiameter;
            if (!long.TryParse(diameterId, out currentNomDiameter)) {
                return;
            }

            // Read a list of all N records and fitting global IDs for the given weld piece
            List<DataRow> listOuter = new List<DataRow>();
            // listOuter and listInner stay parallel: each outlet row with a part gid is paired
            // with that gid.
            List<string> listInner = new List<string>();
            foreach (DataRow dr in dv.Table.Rows)
            {
                if (((string)dr["piece_type"] == "O") && ((string)dr["weld_piece_gid"] == pieceGid))
                {
                    string gidInnerPart = (string)dr["component_part_gid"];
                    if (!String.IsNullOrEmpty(gidInnerPart))
                    {
                        listOuter.Add(dr);
                        listInner.Add(gidInnerPart);
                    }
                }
            }

            // This section would only not exist if there are no N records, e.g. no fittings are attached to this
            // particular spool/weldPieces piece.
            if (listInner.Count == 0)
            {
                return;
            }

            // Each gid is escaped and quoted, giving a list such as 'a','b' for the IN clause.
            string inner = "'" + string.Join("','", listInner.Select(SqlText)) + "'";
            // Parts whose component type is Nipple or UnKnown are filtered out here, so outlets
            // using them never appear in innerDir and are left unchanged below.
            var innerRows = SqlUtils.read("select cp.gid as cp_gid, cp.d1, cp.d2, cp.d3, cp.d4, c.component_type, c.gid as component_gid from components_parts cp join components c on c.gid = cp.component_gid where cp.gid in (" + inner + ")" +
                // Nipple and plain (pipe) components are excluded because they are
                // capable of a much more complex set of properties with different diameters and other properties.
                " and c.component_type not in (" + ((long)Components.eComponentType.Nipple).ToString() + "," + ((long)Components.eComponentType.UnKnown).ToString() + ")"
            );
            // ToDictionary throws on duplicate keys, but cp_gid is selected once per part row, so
            // each part gid appears only once.
            var innerDir = innerRows.AsEnumerable().ToDictionary(r => (string)r["cp_gid"]);

            StringBuilder undoStatement = new StringBuilder();
            StringBuilder redoStatement = new StringBuilder();

            // Iterate over the N records extracted earier, updating only those with an existing component (fitting) part (size)
            // reference.
            foreach (DataRow dr in listOuter)
            {
                // component_part_gid is needed here, and the outlet's own gid is the key of the
                // database update.
                string currentCpGid = (string)dr["component_part_gid"];
                string weldOutlet_gid = (string)dr["gid"];

                DataRow drInner;
                if (innerDir.TryGetValue(currentCpGid, out drInner))
                {
                    // The sizes are cast directly to long, so the query must return integer d1 to
                    // d4 values.
                    long compType = (long)drInner["component_type"];
                    long d1 = (long)drInner["d1"];
                    long d2 = (long)drInner["d2"];
                    long d3 = (long)drInner["d3"];
                    long d4 = (long)drInner["d4"];
                    string parentComponentGid = (string)drInner["component_gid"];

                    // The replacement must belong to the same component and take the new diameter
                    // as d1.
                    List<string> sqlParts = new List<string>
                    {
                        $"component_gid='{SqlText(parentComponentGid)}'"
                        , $"d1='{SqlText(diameterId)}'"
                    };
                    // A Fitting keeps its current d2 unchanged, so only the main size follows the
                    // piece diameter.
                    if (compType == (long) Components.eComponentType.Fitting)
                    {
                        sqlParts.Add($"d2='{d2}'");
                    }
                    else
                    {
                        // For other component types, each extra size that is set and equal to the
                        // old d1 follows the new diameter, and the others are kept. For example,
                        // with d1=4, d2=4, d3=2 and a new diameter of 6, the search is for d1=6,
                        // d2=6, d3=2.
                        if (d2 > 0)
                        {
                            long newD2 = d2 == d1 ? currentNomDiameter : d2;
                            sqlParts.Add($"d2='{newD2}'");
                        }
                        if (d3 > 0)
                        {
                            long newD3 = d3 == d1 ? currentNomDiameter : d3;
                            sqlParts.Add($"d3='{newD3}'");
                        }
                        if (d4 > 0)
                        {
                            long newD4 = d4 == d1 ? currentNomDiameter : d4;
                            sqlParts.Add($"d4='{newD4}'");
                        }
                    }

                    // Parts left without a d2, d3 or d4 condition match any value in that column,
                    // which can make the result ambiguous.
                    DataTable dtCompParts = SqlUtils.read($"select gid, name from components_parts where " + String.Join(" and ", sqlParts));
                    String newCompGid = "";
                    String newCompName = "";
                    // Only a unique match is accepted. Zero or several matches leave an empty gid
                    // and name, so the outlet becomes detached.
                    if (dtCompParts.Rows.Count == 1)
                    {
                        newCompGid = (string)dtCompParts.Rows[0]["gid"];
                        newCompName = (string)dtCompParts.Rows[0]["name"];
                    }

                    // Statements are queued only for outlets whose part actually changes, but the
                    // grid row below is overwritten either way.
                    if (newCompGid != currentCpGid)
                    {
                        // This record was updated
                        undoStatement.Append($"update weldoutlets set component_part_gid='{SqlText(newCompGid)}' where gid='{SqlText(weldOutlet_gid)}';");
                        redoStatement.Append($"update weldoutlets set component_part_gid='{SqlText(currentCpGid)}' where gid='{SqlText(weldOutlet_gid)}';");
                    }

                    // new_fit_name
                    dr["fitting_sizes"] = newCompName;
                    // new_comp_gid
                    dr["component_part_gid"] = newCompGid;               
                }
            }

            // The recorded statements and the database writes happen only if at least one outlet
            // changed. The builder named undoStatement sets the new part gids and is the one
            // executed here, while redoStatement restores the previous gids.
            if (undoStatement.Length > 0)
            {
                // The undo manager receives the outlet statements under the current tab, together
                // with the string returned by the piece diameter update.
                UtilityFunctions.manager.insert("resetFittingSizes", "weldoutlets", UnDo.CurrentTab,
                    undoStatement.ToString(), redoStatement.ToString(), undoSql);

                // These writes run after the undo entry has been recorded.
                SqlUtils.executeScalar(undoStatement.ToString(), true);
            }
        }

        /// <summary>
        /// Returns the line gid of a piece, or whatever executeScalar gives when the gid matches no
        /// piece. The join to weldLines drops pieces whose line row no longer exists.
        /// </summary>
        internal string getLineGid(string gid)
        {
            return (string)SqlUtils.executeScalar("Select line_gid from weldPieces join weldLines on "+
                "weldLines.gid=weldPieces.line_gid "+
                " where weldPieces.gid='"+SqlText(gid)+"'",true);
        }

        /// <summary>
        /// Totals the parts used by outlets, grouped by part. With the flag set it returns non-weld
        /// categories; without it, weld categories only. Outlets with the no-fitting gids or with
        /// an empty component_gid are skipped.
        /// </summary>
        public DataTable getFittings(bool fittings=true)
        {
            // qty sums the line quantity once for each outlet row. A line with qty 2 and three
            // outlets on the same part therefore gives 6. The inner joins drop outlets without a
            // part, component, subcategory or category.
            return SqlUtils.read("select "
                + " IIF(s.short_name='',cp.name ||' '||c.name,s.short_name||'-'||cp.name ||' '||c.name) as name, sum(ln.qty) as qty "
                + " from weldoutlets l join weldpieces p on l.weld_piece_gid=p.gid "
                + " join weldLines ln on p.line_gid=ln.gid "

                + " join components_parts cp on l.component_part_gid=cp.gid join components c on cp.component_gid=c.gid "
                + " join subcategory s on s.gid=c.subcategory_gid "
                + " join category cat on cat.gid=s.category_gid "
                +(fittings? " where cat.e_type is not '"+(long)Category.eCategoryType.Weld+"' ": " where cat.e_type='" + (long)Category.eCategoryType.Weld + "' ")
                +" and  (l.component_gid !='"+config_vList.OINoFitting+"' and l.component_gid != '"+config_vList.ODINoFitting+"' and l.component_gid!='')"
                +"group by component_part_gid");
        }

        /// <summary>
        /// Weld-category parts are reported by calling getFittings with the flag cleared.
        /// </summary>
        internal DataTable getOutlets()
        {
            return getFittings(false);
        }

        /// <summary>
        /// Lists a line.piece.outlet name for every live outlet with the given element id. More
        /// than one entry means the element is used by several outlets.
        /// </summary>
        internal List<string> getDups(long elementId)
        {
            return (from p in
                        (SqlUtils.read(" select line_name||'.'||wp.piece_id||'.'||wo.outlet_id as name "
                                                 + "  from weldoutlets wo "
                                                 + "  join weldpieces wp on wp.gid=wo.weld_piece_gid "
                                                 + " join weldLines wl on wl.gid=line_gid"
                                                 + " where wo.deleted_at is null and wo.element_id='"
                                                 + elementId.ToString() + "';").AsEnumerable())
                    select p.Field<string>("name")).ToList();
        }

        /// <summary>
        /// Works on every live outlet in the database, not just one line. Each center_length
        /// becomes the run_length minus the previous outlet's run_length in the same piece, clamped
        /// at zero, and each piece's length becomes its last run_length. Failures are logged and
        /// end the pass partway.
        /// </summary>
        public void setAllCenterLengths(string transactionId = "")
        {
            try
            {
                // The order by weld_piece_gid keeps a piece's outlets together, and outlet order
                // within the piece decides which run counts as the previous one.
                DataTable dt = SqlUtils.read("Select * from weldoutlets where deleted_at is null order by weld_piece_gid,piece_id,outlet_id");
                double spoolLength = 0;
                string pieceGid = "";
                foreach (DataRow dr in dt.Rows)
                {
                    // A new weld_piece_gid means the previous piece is finished. Its length, the
                    // last run length seen, is written before the running total resets to zero.
                    // The piece being processed when the loop ends is written after the loop.
                    if (pieceGid != (string)dr["weld_piece_gid"])
                    {
                        if (pieceGid != "")
                        {
                            update("weldpieces", pieceGid, "length", spoolLength.ToString(), transactionId);
                        }
                        spoolLength = 0;
                    }
                    pieceGid = (string)dr["weld_piece_gid"];
                    double lastRun = (double)dr["run_length"];
                    // With runs 2, 5 and 4, the centers are 2, 3 and -1, which is clamped to 0.
                    // The piece length becomes 4, the last run, and not the largest.
                    double newCenter = lastRun - spoolLength;
                    if(newCenter<0)
                    { newCenter = 0; }
                    // The running value is the previous outlet's run, not a sum, and after the
                    // last outlet it holds the piece length.
                    spoolLength = (double)dr["run_length"];
                    // Only changed centers are written, so a second pass with no edits writes only
                    // the piece lengths.
                    if ((double)dr["center_length"] != newCenter)
                    {
                        update("weldOutlets", (string)dr["gid"], "center_length", newCenter.ToString(), transactionId);
                    }
                }
                // Without this write, the last piece in the ordering would never get its length.
                if (pieceGid != "")
                {
                    update("weldpieces", pieceGid, "length", spoolLength.ToString(), transactionId);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.viking,"setAllCenterLengths() " + ex.Message);
            }
        }

        /// <summary>
        /// Does the reverse of setAllCenterLengths for every live outlet. Each run_length becomes
        /// the running sum of center lengths within its piece, and that sum at the piece's last
        /// outlet becomes the piece length. Failures are logged under the setAllCenterLengths name.
        /// </summary>
        public void setAllRunLengths(string transactionId = "")
        {
            try
            {
                // This uses the same ordering and piece-boundary handling as setAllCenterLengths,
                // so the sum restarts at zero for each piece.
                DataTable dt = SqlUtils.read("Select * from weldoutlets where  deleted_at is null  order by weld_piece_gid,piece_id,outlet_id");
                double spoolLength = 0;
                string pieceGid = "";
                foreach (DataRow dr in dt.Rows)
                {
                    if (pieceGid != (string)dr["weld_piece_gid"])
                    {
                        if (pieceGid != "")
                        {
                            update("weldpieces", pieceGid, "length", spoolLength.ToString(), transactionId);
                        }
                        spoolLength = 0;
                    }
                    pieceGid = (string)dr["weld_piece_gid"];
                    double lastRun = (double)dr["run_length"];
                    // With centers 2, 3 and 1, the runs become 2, 5 and 6, and the piece length
                    // becomes 6.
                    spoolLength = spoolLength + (double)dr["center_length"];

                    // Only runs that differ from the sum are updated, but the piece lengths are
                    // always written.
                    if ((double)dr["run_length"] != spoolLength)
                    {
                        update("weldOutlets", (string)dr["gid"], "run_length", spoolLength.ToString(), transactionId);
                    }
                }
                // The last piece in the ordering gets its length only through this write.
                if (pieceGid != "")
                {
                    update("weldpieces", pieceGid, "length", spoolLength.ToString(), transactionId);
                }


            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.viking, "setAllCenterLengths() " + ex.Message);
            }
        }

       
    }


}
