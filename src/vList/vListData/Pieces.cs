/*
 * Base class for a grid of pieces and outlets backed by the project database. It holds the bound
 * row, a cached piece table and SQL fragments for showing pipe component names. Grid edits go
 * through setLineFieldValue, which updates the DataRow and saves each change through update.
 * Length edits on outlets cascade through setRunLength or setCenterLength under one transaction
 * id, keeping run lengths, center lengths and the piece length consistent. delete only marks rows
 * deleted and refuses to remove the last header, piece or outlet. Static helpers collect element
 * ids across the thread, weld and ISP drop piece tables and rename the line that holds a given
 * element.
 */
namespace vListData
{
    using RevitTraceInterface;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Linq;
    using System.Windows.Forms;
    using BelsaVia;
    using vListReports;
    using vListUtils;

    /// <summary>
    /// read and duplicate throw here, so a derived class must override them before they are called.
    /// </summary>
    public class Pieces
    {

        /// <summary>
        /// Target table for length, notes, piece_name and qty edits and for delete; derived classes
        /// set it.
        /// </summary>
        public virtual string TableName { get; set; }

        //set when binding is done
        //when object with binding changes position
        public DataRow row { get; set; }

        public DataTable dtPieces { get; set; }
        public DataTable dtWeldPipe { get; set; }


        public DataView dvPieces { get; internal set; }

        public DataTable dtPipeOutlets { get; set; }

        public int pieceCount { get; private set; }

        public long Id
        {
            get
            {
                return (long)row["id"];
            }
        }

        public string gid
        {
            get
            {
                return (string)row["gid"];
            }
        }

        public bool isEmpty
        {
            get
            {
                // True before the first load and after a table change event clears the cache,
                // which signals that the pieces must be read again.
                return dtPieces == null || dtPieces.Rows.Count == 0;
            }
        }

        /// <summary>
        ///     Combines two sql view as asName.
        /// </summary>
        /// <param name="asName">New field name for seelct</param>
        /// <returns>sql string with new field name</returns>
        public string PipeNameSql(string asName)
        {
            // Must be used together with PipeNameJoinSql, which defines the ptC and ptCat aliases
            // this expression refers to.
            return "pipe_type_gid,ptCat.type||'- '||ptC.name as  " + asName;
        }
        /// <summary>
        /// Creates join sql with weldpieces and components
        /// Biding grid needs and id name field, so pipe c.name is mapped to c.name
        /// Use with PipeNameSql('c.name')
        /// </summary>
        public string PipeNameJoinSql
        {
            get
            {
                // Left joins keep pieces that have no pipe type; their pipe name is then null.
                return " left join components ptC on ptC.gid=pipe_type_gid left join subcategory ptS on ptS.gid=ptC.subcategory_gid " +
                                 " left join category ptCat on ptCat.gid=ptS.category_gid ";
            }
        }
        public Dictionary<string, DataRow> rowMap = new Dictionary<string, DataRow>();
        public Pieces()
        {
            // Subscribing here means any table change drops the cached dtPieces.
            table.tableChangedEvent += Table_tableChangedEvent;

        }

        private void Table_tableChangedEvent(string action)
        {
            //when a table changes refread the piece table.
            //next time it needed
            this.dtPieces = null;
        }

        public virtual void read()
        {
            //virtual read() is under coded in derived class
            throw new NotImplementedException("pieces read() ");
        }

        public virtual string duplicate(DataRow dr,  string pieceType)
        {
            throw new NotImplementedException("pieces duplicate() ");
        }

        // set value on piece data grid
        internal bool setLineFieldValue(DataRow r1, string fieldName,  object value)
        {
            if (fieldName == "center_length_str")
            {
                r1.BeginEdit();
                // value must be a boxed double, or the cast throws.
                double dValue = (double)value;
                string dValueStr = convert.DoubleToFeetString(dValue);
                string _tableName = "weldOutlets";
                string _gid = (string)r1["gid"];
                // The display string is rewritten even when the number did not change, so the grid
                // shows the standard feet format.
                r1[fieldName] = dValueStr;
                // The database write and the cascade happen only when the numeric value actually
                // changed.
                if ((double)r1["center_length"] != dValue)
                {
                    r1["center_length"] = dValue;
                    // The transaction id from this first write is reused by the cascade, so the
                    // whole recalculation is grouped under one id.
                    string transactionId = update(_tableName, _gid, "center_length", dValue.ToString());
                    r1["center_length_str"] = dValueStr;




                    // Center length was edited, so every outlet's run length in the piece is
                    // rebuilt from the center lengths.
                    setRunLength(r1, transactionId);
                }

                r1.EndEdit();
            }
            else if (fieldName == "run_length_str")
            {
                r1.BeginEdit();
                double dValue = (double)value;
                string dValueStr = convert.DoubleToFeetString(dValue);
                string _tableName = "weldOutlets";
                string _gid = (string)r1["gid"];
                r1[fieldName] = dValueStr;
                if ((double)r1["run_length"] != dValue)
                {
                    r1["run_length"] = dValue;
                    string transactionId = update(_tableName, _gid, "run_length", dValue.ToString());
                    r1["run_length_str"] = dValueStr;





                    // Run length was edited, so center lengths are rebuilt from the differences
                    // between consecutive run lengths.
                    setCenterLength(r1, transactionId);
                }

                r1.EndEdit();
            }

            else if (fieldName == "length_str")
            {
                double dValue = (double)value;
                string dValueStr = convert.DoubleToFeetString(dValue);
                r1.BeginEdit();
                //table and gid
                string _tableName = this.TableName;

                string _gid = (string)r1["gid"];

                r1[fieldName] = dValueStr;

                // A piece length edit saves only that value; nothing cascades to the outlets.
                if ((double)r1["length"] != dValue)
                {
                    r1["length"] = dValue;

                    update(_tableName, _gid, "length", dValue.ToString());
                    r1["length_str"] = dValueStr;
                }

                r1.EndEdit();

            }
            else if (fieldName == "notes")
            {
                string _tableName = TableName;
                if (TableName == table.weldLines.TableNamePieces)
                {
                    // On the weld pieces grid, header rows ('H') are stored in weldPieces and
                    // every other row type in weldOutlets.
                    _tableName = (string)r1["piece_type"] == "H" ? "weldPieces" : "weldOutlets";
                }

                r1[fieldName] = value;
                update(_tableName, (string)r1["gid"], "notes", (string)value);
            }
            else if (fieldName == "piece_name")
            {
                string _tableName = this.TableName;
                if (TableName == table.weldLines.TableNamePieces)
                {
                    _tableName = (string)r1["piece_type"] == "H" ? "weldPieces" : "weldOutlets";
                }
                r1[fieldName] = value;
                update(_tableName, (string)r1["gid"], "piece_name", (string)value);
            }
            else if (fieldName == "qty")
            {
                string _tableName = this.TableName;
                r1[fieldName] = value;
                // qty is cast to string, so the grid must pass it as text.
                update(_tableName, (string)r1["gid"], "qty", (string)value);
            }
            return true;
        }

        /// <summary>
        /// Walks the rows of the same piece in table order and sets each run_length to the running
        /// sum of center lengths. Example: center lengths 3, 4, 5 give run lengths 3, 7, 12 and a
        /// piece length of 12. Errors are logged and not rethrown, so rows changed before a failure
        /// keep their new values.
        /// </summary>
        private void setRunLength(DataRow r1, string transactionId)
        {
            try
            {
                long pieceId = (long)r1["piece_id"];

                double totalLength = 0;

                string runLength;

                foreach (DataRow item in r1.Table.Rows)
                {
                    if ((long)item["piece_id"] == pieceId)
                    {
                        totalLength = totalLength + (double)item["center_length"];

                        // Only rows whose run length differs are written, keeping the transaction
                        // to real changes.
                        if ((double)item["run_length"] != totalLength)
                        {
                            runLength = convert.DoubleToFeetString(totalLength);

                            item["run_length"] = totalLength;
                            item["run_length_str"] = runLength;
                            update("weldOutlets", (string)item["gid"], "run_length", totalLength.ToString(), transactionId);
                        }
                    }
                }


                // The piece's length becomes the total of all its center lengths.
                update("weldPieces", (string)r1["weld_piece_gid"], "length", totalLength.ToString(), transactionId);

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vLIST, "setRunLength() " + ex.Message);
            }
        }

        /// <summary>
        /// Sets each center length to its run length minus the previous row's run length, taken in
        /// table order. Example: run lengths 3, 7, 6 give center lengths 3, 4 and 0; the negative
        /// difference is clamped. The piece length is then 6. Errors are logged and not rethrown.
        /// </summary>
        private void setCenterLength(DataRow r1, string transactionId)
        {
            try
            {
                long pieceId = (long)r1["piece_id"];

                double lastRunLength = 0;

                double calculatedCenterLength;

                foreach (DataRow item in r1.Table.Rows)
                {
                    if ((long)item["piece_id"] == pieceId)
                    {
                        calculatedCenterLength = (double)item["run_length"] - lastRunLength;

                        if (calculatedCenterLength < 0)
                        {
                            calculatedCenterLength = 0;
                        }

                        // The previous run length advances to the actual value even when the
                        // difference was clamped, so the next row is measured from it.
                        lastRunLength = (double)item["run_length"];

                        if ((double)item["center_length"] != calculatedCenterLength)
                        {
                            update("weldOutlets", (string)item["gid"], "center_length", calculatedCenterLength.ToString(), transactionId);
                            item["center_length"] = calculatedCenterLength;
                            item["center_length_str"] = convert.DoubleToFeetString(calculatedCenterLength);
                        }
                    }
                }
                // The piece length becomes the last row's run length, not the sum of the center
                // lengths.
                update("weldpieces", (string)r1["weld_piece_gid"], "length", lastRunLength.ToString(), transactionId);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vLIST, "setCenterLength() " + ex.Message);
            }
        }

        /// <summary>
        /// updates database when fields changes on the bound grid.
        /// </summary>
        /// <param name="gid">row unique id</param>
        /// <param name="value">can be: int, double,  etc</param>
        internal string update(string tableName, string gid, string fieldName, string value, string transactionId = "")
        {

            if (transactionId == "")
            {
                transactionId = Guid.NewGuid().ToString();
            }
            Update.saveNowProject(tableName, fieldName, value, " where gid='" + gid + "'", transactionId);
            return transactionId;
        }

        internal DataTable getOutlets(string pieceGid)
        {
            dtPipeOutlets = new System.Data.DataTable();

            // Ordered by run length and, at equal run length, by fitting_pos descending. Because
            // subcategory is an inner join, outlets whose component is missing or has no
            // subcategory are left out.
            string readSql = "select " +
            "o.run_length,o.fitting_pos,c.name as fitting,'O'  as piece_type,s.short_name,s.type_code " +
            "from weldOutlets o " +
            " left join components c on c.gid=o.component_gid " +
            " join subcategory s on s.gid=c.subcategory_gid " +
            " join WeldPieces l on l.gid=o.weld_piece_gid " +
            $" where o.deleted_at is null and " +
            $" o.weld_piece_gid='{pieceGid}' " +
            " order by run_length,fitting_pos desc;";

            dtPipeOutlets = SqlUtils.read(readSql);
            return dtPipeOutlets;

        }

        internal DataTable getOutletsDetails(string pieceGid)
        {

            //sql fiels and orders must match DataReader read in ispDropOutlet.read
            //getVendorCutSheetValues

            return SqlUtils.read(
                "select o.gid,o.make_on,o.run_length,o.center_length,o.component_gid,o.component_part_gid,o.fitting_pos, " +
                // table.IspOutlet.dbToLists is dependent on first 11 field been piece_name,piece_id,line_gid, pipe_gid,pipe_part_gid,pipe_end_prep,pipe_length,pipe_diameter,pipe_diameter_id,       
                //outlet() is dependend on row[11]---fitting

                " weldLines.line_name  as line_name,weldPieces.piece_id, " +
                " o.outlet_id, line_gid, " +
                " IFNULL(cpipe.gid,'') as pipe_gid, IFNULL(cpipe.gid,'') as pipe_part_gid, " +
                " IFNULL(cpipe.pipe_end_prep,'') as pipe_end_prep, cpipe.pipe_length, " +
                " IIF( s1.imperial_val  is null,0, s1.imperial_val ) as pipe_diameter , " +
                " weldPieces.diameter_id as pipe_diameter_id , " +
                " IIF(c.name  is null,'',c.name ) as fitting , " +
                " IIF(s.short_name is null,'',s.short_name) as short_name, " +
                " IIF(cat.e_type  is null,0,cat.e_type) as e_type, " +
                "    IIF(c.component_type  is null,0,c.component_type) as component_type, " +
                "    IIF(s2.imperial_val is null,0.0,s2.imperial_val) as fitting_d1_diameter, " +
                " IIF(s3.imperial_val is null,0.0,s3.imperial_val) as fitting_d2_diameter, " +
                " IIF(s.type_code=='',0,s.type_code) as type_code, " +
                " cp.d1 as fitting_d1, " +
                " cp.d2 as fitting_d2, " +
                " cp.d3 as fitting_d3, " +
                " cp.d4 as fitting_d4, " +
                " IFNULL(catpipe.pipe_code,11) as pipe_code, " +
                " c.fitting_id " +
                " from weldOutlets o " +
                " left join components c on c.gid=o.component_gid " +
                " left join subcategory s on s.gid=c.subcategory_gid " +
                // used in ispdropoutlets.read - row[13]
                " left join category cat on cat.gid=s.category_gid" +
                // fields begin with pipe
                " left join components_parts cp on cp.gid=o.component_part_gid " +
                " join weldPieces on o.weld_piece_gid =weldPieces.gid " + " join weldLines on weldLines.gid=weldPieces.line_gid" +
                //weldPieces has pipe_type_gid
                " left join components cpipe on cpipe.gid=weldPieces.pipe_type_gid" +
                " left join subcategory catpipe on catpipe.gid=cpipe.subcategory_gid" +
                " left join sizes2 s1 on weldPieces.diameter_id=s1.id " + //same as cp1.d1=id
                                                                          //fields begin with fitting

                "                          left join sizes2 s2 on cp.d1=s2.id " +
                "                          left join sizes2 s3 on cp.d2=s3.id " +
                " where o.weld_piece_gid='" + pieceGid + "' and o.deleted_at is null " +
                " and weldPieces.deleted_at is null " +
                " and weldLines.deleted_at is null " +
                " order by outlet_id;");

        }

        /// <summary>
        /// Does not delete/remove from vlist
        /// Sets deleted at field to todays date.
        /// Avoid data lost
        /// </summary>
        internal String delete(DataRow dr)
        {
            // Returns the gid both when the delete is done and when it is refused with a message,
            // and returns an empty string only on an exception. The deletion goes through
            // cascadeDeleteProject instead of removing rows.
            try
            {
                string gid = (string)dr["gid"];
                string pieceType = (string)dr["piece_type"];


                if (pieceType == "H")
                {
                    //if there is only one piece, do not delete
                    //every line must have one pieces, add one
                    object obj = SqlUtils.executeScalar("select count(line_gid) from " + TableName + " where deleted_at is null and line_gid='" + (string)dr["line_gid"] + "'", true);

                    if (obj == null || (long)obj == 1)
                    {
                        MsgBox.Show("A piece has to have at least one header line", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return gid;
                    }
                    Update.cascadeDeleteProject(TableName, new List<string> { gid });
                }
                else if (pieceType == "T")
                {
                    string pg = (string)dr["line_gid"];

                    //if there is only one piece, do not delete
                    //every line must have one pieces, add one
                    object obj = SqlUtils.executeScalar("select count() from " + TableName + " where deleted_at is null and line_gid='" + pg + "'", true);

                    if (obj == null || (long)obj == 1)
                    {
                        MsgBox.Show("A Line has to have at least one piece.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return gid;
                    }

                    Update.cascadeDeleteProject(TableName, new List<string> { gid });
                    // The current piece selection is cleared because it may point at the deleted
                    // piece.
                    table.weldLines.CurrentPieceGid = "";
                }
                else
                {
                    string pg = (string)dr["weld_piece_gid"];


                    // Outlets are counted per piece, so a piece always keeps at least one outlet
                    // row (the one carrying the pipe length).
                    object obj = SqlUtils.executeScalar("select count(outlet_id) from weldOutlets where deleted_at is null and weld_piece_gid='" + pg + "'", true);

                    if (obj == null || (long)obj == 1)
                    {
                        MsgBox.Show("A piece has to have at least one outlet line, with the length of the pipe.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return gid;
                    }
                    Update.cascadeDeleteProject(vListData.table.weldOutlet.TableNameOutlets, new List<string> { gid });
                    table.weldLines.CurrentPieceGid = "";
                }
                // Revalidation runs only after an actual delete; a refusal returns before reaching
                // it.
                Validate.validateRevitImport();

                return gid;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vLIST, "pieces weld delete() error:" + ex.Message);
                return "";
            }
        }

        internal static HashSet<long> getElements()
        {
            // Union removes duplicates, giving one set of element ids from the undeleted thread,
            // weld and ISP drop pieces.
            return SqlUtils.read("select  element_id  from threadPieces where deleted_at is null  union select element_id from weldPieces  where deleted_at is null  union select element_id from ispDropPieces  where deleted_at is null").AsEnumerable().Select(p => p.Field<long>(0)).ToHashSet();
        }

        internal static Dictionary<long, string> updateLineName(long elementId, string newName)
        {

            // Builds an element_id to "line_name.piece_id" map for every piece on this element's
            // line and returns null when this element's value already equals newName. elementId
            // must belong to a piece in one of the three tables, or the dictionary lookup throws
            // KeyNotFoundException.
            if (SqlUtils.read(" select tp.element_id,line_name||'.'||piece_id from ThreadPieces tp  join ThreadLines tl on tp.line_gid=tl.gid where tp.line_gid = (select line_gid from threadPieces where element_id='" + elementId.ToString() + "') " +
                " union select tp.element_id,line_name||'.'||piece_id from WeldPieces tp   join WeldLines tl on tp.line_gid=tl.gid where tp.line_gid = (select line_gid from weldPieces where element_id='" + elementId.ToString() + "') " +
                " union select tp.element_id,line_name||'.'||piece_id from ISPDropPieces tp  join ISPDropLines tl on tp.line_gid=tl.gid where tp.line_gid = (select line_gid from ISPDropPieces where element_id='" + elementId.ToString() + "') ").AsEnumerable().ToDictionary(row => row.Field<long>(0), row => row.Field<string>(1))[elementId] == newName)
            {
                return null;
            }

            string lineNameText = SqlUtils.fixText(newName);
            // All three updates run together. Only the table whose pieces contain the element
            // finds a matching line to rename.
            string sql =
                $"update ThreadLines set line_name='{lineNameText}' from (select line_gid from ThreadPieces where element_id='" + elementId.ToString() + "') p where ThreadLines.gid=p.line_gid;" +
                $"update ISPDropLines set line_name='{lineNameText}' from (select line_gid from ISPDropPieces where element_id='" + elementId.ToString() + "') p where ISPDropLines.gid=p.line_gid;" +
                $"update WeldLines   set line_name='{lineNameText}' from (select line_gid from   WeldPieces where element_id='" + elementId.ToString() + "') p where WeldLines.gid=p.line_gid;";

            SqlUtils.executeNonQuery(sql);

            // return dict<elementid,linename.21>
            return SqlUtils.read(" select tp.element_id,line_name||'.'||piece_id from ThreadPieces tp  join ThreadLines tl on" +
                " tp.line_gid=tl.gid where" +
                " tp.line_gid = (select line_gid from threadPieces where element_id='" + elementId.ToString() + "') " +
                " union select tp.element_id,line_name||'.'||piece_id from ISPDropPieces tp" +
                "  join ISPDropLines tl on tp.line_gid=tl.gid where" +
                " tp.line_gid = (select line_gid from ISPDropPieces where element_id='" + elementId.ToString() + "') " +
                " union select tp.element_id,line_name||'.'||piece_id from WeldPieces tp " +
                "  join WeldLines tl on tp.line_gid=tl.gid where" +
                " tp.line_gid = (select line_gid from weldPieces where element_id='" + elementId.ToString() + "') ").AsEnumerable().
                ToDictionary(row => row.Field<long>(0), row => row.Field<string>(1));
        }

        /// <summary>
        /// Reads d1 to d4 of the component part identified by gid and copies them onto the row
        /// whose gid is lineGid in tableName. All four writes share transactionId. A null reader or
        /// a missing part shows a message and writes nothing.
        /// </summary>
        internal void d1d2d3d4(string tableName, string lineGid, string gid, string transactionId)
        {
            SQLiteDataReader dataReaderParts = SqlUtils.reader($"select d1,d2,d3,d4 from components_parts where gid='{gid}';");
            if (dataReaderParts == null)
            {
                MsgBox.Show("No unknown gid " + gid, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                if (!dataReaderParts.Read())
                {
                    MsgBox.Show("No unknown gid " + gid, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                table.weldOutlet.update(tableName, lineGid, "d1", dataReaderParts[0].ToString(), transactionId);
                table.weldOutlet.update(tableName, lineGid, "d2", dataReaderParts[1].ToString(), transactionId);
                table.weldOutlet.update(tableName, lineGid, "d3", dataReaderParts[2].ToString(), transactionId);
                table.weldOutlet.update(tableName, lineGid, "d4", dataReaderParts[3].ToString(), transactionId);
            }
            finally
            {
                // The reader is closed in finally, so it is released even if one of the updates
                // throws.
                dataReaderParts.Close();
            }
        }
    }
}
