/*
 * Moves pipe line data between an OleDb exchange table named LineData and the local SQLite project
 * tables. import reads every LineData row through read, and insert writes each row into
 * lanvozo_lineData with a normalised section id, length and diameter. process then rebuilds
 * threadLines and threadPieces from those rows, maps pipe types and parts, and folds zero-length
 * fitting rows into the pipe piece before them. export walks threadPieces and threadLines back out
 * as LineHeader and LineData rows, then reloads dt. The property getters read the shared row
 * field, so setRow must be called before any of them is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using BelsaVia;
using ZenbeRel;
using vListData;

namespace LANVOZO
{
    class lineData
    {
        /// <summary>
        /// SQLite staging table that insert fills and that buildThreadLines and buildThreadPieces
        /// read from.
        /// </summary>
        readonly string TableName = "lanvozo_lineData";
        /// <summary>
        /// Holds the DataTable from the most recent read; each call to read replaces it with a new
        /// table.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Row that every property getter reads. It is null until setRow runs, so a getter called
        /// before then throws.
        /// </summary>
        private DataRow row;

        /// <summary>
        /// Getters without a DBNull check cast the value straight to string, so a DBNull in their
        /// column throws InvalidCastException.
        /// </summary>
        public string SectionId { get { return (string)row["SectionId"]; } }
        public string RefNum { get { return (string)row["RefNum"]; } }
        public string BreakMark { get { return (string)row["BreakMark"]; } }
        /// <summary>
        /// A DBNull Quantity comes back as an empty string instead of throwing.
        /// </summary>
        public string Quantity { get { if (row["Quantity"].GetType().Name == "DBNull") return ""; return (string)row["Quantity"]; } }
        public string Diameter { get { return (string)row["Diameter"]; } }
        public string Length { get { if (row["Length"].GetType().Name == "DBNull") return ""; return (string)row["Length"]; } }
        public string Fitting { get { if (row["Fitting"].GetType().Name == "DBNull") return ""; return (string)row["Fitting"]; } }
        public string FitSizes { get { if (row["FitSizes"].GetType().Name == "DBNull") return ""; return (string)row["FitSizes"]; } }
        public string MakeOn { get { return (string)row["MakeOn"]; } }
        public string DimType { get { return (string)row["DimType"]; } }
        public string ColorCode { get { return (string)row["ColorCode"]; } }
        public string PipeType { get { return (string)row["PipeType"]; } }
        public string EndPrep { get { return (string)row["EndPrep"]; } }
        public string NumDups { get { return (string)row["NumDups"]; } }
        public string Extra1 { get { if (row["Extra1"].GetType().Name == "DBNull") return ""; return (string)row["Extra1"]; } }
        /// <summary>
        /// Reads the same column as Quantity but has no DBNull check, so it throws where Quantity
        /// returns "".
        /// </summary>
        public string Qty { get { return (string)row["Quantity"]; } }

        /// <summary>
        /// Its value is bound to the piece_number parameter in insert.
        /// </summary>
        int pieceCount { get; set; }
        public void setRow(DataRow r) { row = r; }
        /// <summary>
        /// Loads the whole LineData table into a new dt, sorted by sectionId and then refnum. The
        /// connection must already be open. RefNum is read as a string, so the sort is textual and
        /// "10" sorts before "9" unless the values are zero-padded.
        /// </summary>
        public void read(OleDbConnection conn)
        {
            using (OleDbCommand cmd = new OleDbCommand())
            {
                OleDbDataReader dr;
                cmd.Connection = conn;
                cmd.CommandText = "Select * from LineData order by sectionId,refnum";
                dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
        }

        /// <summary>
        /// Copies every exchange row into lanvozo_lineData inside one transaction. A row that fails
        /// is logged by insert and ends the import with nothing committed.
        /// </summary>
        public int import(OleDbConnection conn)
        {
            // Refills dt from the exchange table so the loop below sees the current LineData rows.
            read(conn);
            // insert builds its commands on this same SQLite connection, so every row joins this
            // transaction. If insert throws, the using block disposes the transaction without
            // Commit and the rows are rolled back.
            using (var transaction = vListData.table.vListPojectSqlConnection.BeginTransaction())
            {
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    int n;
                    // An unparsable RefNum leaves n at 0, so outlet_id becomes -1 and insert
                    // stores piece_id 0. For example, "0012" parses to 12, is passed as 11, and is
                    // stored as piece_id 12.
                    int.TryParse((string)r["RefNum"], out n);
                    // Fitting and FitSizes are trimmed here; RefNum and the other fields pass
                    // through as read.
                    insert(SectionId, n - 1, RefNum, BreakMark, Length, Fitting.Trim(), FitSizes.Trim(), MakeOn, Diameter, ColorCode, PipeType, EndPrep, NumDups, Extra1, Quantity);
                }
                transaction.Commit();
            }
            // Success always returns 0; failures reach the caller as exceptions from insert.
            return 0;
        }

        /// <summary>
        /// buildThreadLines must run first, because buildThreadPieces joins lanvozo_lineData to
        /// threadlines on the section name.
        /// </summary>
        public int process()
        {
            res.waitCursor();

            buildThreadLines();
            buildThreadPieces();

            res.normalCursor(false);
            return 0;
        }

        /// <summary>
        /// outlet_id arrives as the parsed RefNum minus one. The piece_id column gets it back plus
        /// one, and the outlet_id column is always written as 0.
        /// </summary>
        internal void insert(string sectionId, int outlet_id, string refNum, string breakMark, string length, string fitting, string fitSizes, string makeOn, string diameter, string colorCode, string pipeType, string endPrep, string numDups, string extra1, string qty)
        {
            try
            {
                string q;
                using (var cmd = new System.Data.SQLite.SQLiteCommand(vListData.table.vListPojectSqlConnection))
                {
                    q = "Insert into " + TableName + "       (section_id,piece_id,outlet_id, ref_num, break_mark, length, fitting, fitting_sizes,  color_code, pipe_type, end_prep, num_dups, extra1,length,length_raw,length_str, diameter, diameter_raw,diameter_str,qty,fitting_pos) values (:section_id,:piece_id,:outlet_id, :ref_num, :break_mark, :length, :fitting, :fitting_sizes,  :color_code, :pipe_type,:end_prep,  :num_dups, :extra1,:length,:length_raw,:length_str, :diameter, :diameter_raw, :diameter_str, :qty,:fitting_pos);";



                    // Blank section ids are stored as UNKNOWN, so all such rows group into a
                    // single line in buildThreadLines.
                    sectionId = sectionId.Trim(); if (sectionId == "") sectionId = "UNKNOWN";
                    // The length text is parsed as feet and reformatted. When it converts to 0,
                    // the raw and formatted strings are both stored empty with a numeric 0.
                    // buildThreadPieces later treats these length=0 rows as fittings.
                    Double dlen = vListUtils.convert.feetStringToDouble(length);
                    string flen = vListUtils.convert.DoubleToFeetString(dlen, false);
                    if (dlen == 0) { flen = ""; length = ""; dlen = 0; }
                    // Diameter goes through the same feet parser and is then formatted as inches.
                    Double ddiam = vListUtils.convert.feetStringToDouble(diameter);
                    string fdiam = vListUtils.convert.DoubleToInchesString(ddiam);
                    string sdiam = vListUtils.convert.DoubleToInchesStringSingleChar(ddiam);
                    // A diameter that converts to 0 is stored as .25 in its numeric, formatted and
                    // raw forms alike.
                    if (ddiam == 0)
                    {
                        fdiam = ".25"; ddiam = 0.25; diameter = ".25";
                    }


                    cmd.Parameters.Add("section_id", System.Data.DbType.String).Value = sectionId;
                    cmd.Parameters.Add("ref_num", System.Data.DbType.String).Value = refNum;
                    cmd.Parameters.Add("break_mark", System.Data.DbType.String).Value = breakMark;
                    cmd.Parameters.Add("length", System.Data.DbType.Double).Value = dlen;
                    cmd.Parameters.Add("length_str", System.Data.DbType.String).Value = flen;
                    cmd.Parameters.Add("length_raw", System.Data.DbType.String).Value = length;
                    cmd.Parameters.Add("fitting", System.Data.DbType.String).Value = fitting;
                    cmd.Parameters.Add("fitting_sizes", System.Data.DbType.String).Value = fitSizes;
                    cmd.Parameters.Add("diameter", System.Data.DbType.String).Value = ddiam;
                    cmd.Parameters.Add("diameter_str", System.Data.DbType.String).Value = fdiam;
                    cmd.Parameters.Add("diameter_raw", System.Data.DbType.String).Value = diameter;
                    // Color code is trimmed here; the other text parameters are stored as passed.
                    cmd.Parameters.Add("color_code", System.Data.DbType.String).Value = colorCode.Trim();
                    // An empty pipe type is stored as "?".
                    cmd.Parameters.Add("pipe_type", System.Data.DbType.String).Value = pipeType == "" ? "?" : pipeType;
                    cmd.Parameters.Add("end_prep", System.Data.DbType.String).Value = endPrep;
                    cmd.Parameters.Add("num_dups", System.Data.DbType.String).Value = numDups;
                    cmd.Parameters.Add("qty", System.Data.DbType.String).Value = qty;

                    cmd.Parameters.Add("extra1", System.Data.DbType.String).Value = extra1;
                    cmd.Parameters.Add("piece_number", System.Data.DbType.String).Value = pieceCount;

                    // Restores the parsed RefNum, so piece_id equals the numeric RefNum, or 0 when
                    // parsing failed.
                    cmd.Parameters.Add("piece_id", System.Data.DbType.String).Value = outlet_id + 1; ;
                    cmd.Parameters.Add("outlet_id", System.Data.DbType.String).Value = 0;
                    // The exchange MakeOn value is stored in the fitting_pos column.
                    cmd.Parameters.Add("fitting_pos", System.Data.DbType.String).Value = makeOn;

                    cmd.CommandText = q;

                    cmd.ExecuteNonQuery();
                }//cmd
            }//try
            catch (Exception err)
            {
                // Logs the failure and rethrows, so import's transaction is abandoned without a
                // commit.
                log.fatal(log.eApp.LANVOZO, "Pipe thread insert() error:" + err.Message);
                throw;
            }
        }
        /// <summary>
        /// Clears threadLines and inserts one row for each distinct section_id in lanvozo_lineData,
        /// each with a new gid from the SqlGid expression. num_dups is not aggregated, so SQLite
        /// takes the qty from one row of each group.
        /// </summary>
        internal void buildThreadLines()
        {
            try
            {
                string q = @"delete  from threadLines;
                    insert into threadLines (line_name,qty,gid)   
                        select section_id, num_dups,"
                        + vListData.SqlUtils.SqlGid + @" as gid
                        from lanvozo_lineData w 
                        group by section_id;";

                vListData.SqlUtils.executeNonQuery(q);
            }
            catch (Exception err)
            {
                log.fatal(log.eApp.LANVOZO, "Pipe weld buildWeldLines() error:" + err.Message);
                throw;
            }
        }
        /// <summary>
        /// Rebuilds threadPieces in two stages. A SQL batch creates the pieces and resolves their
        /// mappings, then a row scan turns zero-length fitting rows into start and second fittings
        /// on the pipe piece before them.
        /// </summary>
        internal void buildThreadPieces()
        {

            try
            {
                // Both joins are inner, so a staging row with no matching line, or whose diameter
                // has no sizes2.imperial_val match, gets no piece. Piece names join section and
                // piece id, so section A12 piece 3 becomes "A12-3". Pipe types map first through
                // owner 'U' rows and then fall back to owner 'V' for pieces still null. Bull head
                // names are rewritten in the nobull column before matching map_parts on "size
                // class_name". The make_on updates run in order Y, then N, then B. A name
                // containing both NO FITTING and BULL therefore ends with make_on B while keeping
                // the no-fitting gids set by the N step.
                string q = "delete  from threadPieces; " +
                    "insert into threadPieces (piece_name,piece_id, diameter_id,end_prep,line_gid,color_name,section_id,import_size_class_name,import_size_class_name_nobull,length,qty,pipe_type,gid) " +
                    "  select w.section_id||'-'||w.piece_id as piece_name,w.piece_id,s.id as diameter_id, w.end_prep,pw.gid ,color_code,section_id,w.fitting_sizes||' '||w.fitting,w.fitting_sizes||' '||w.fitting,w.length,w.qty,w.pipe_type, " + vListData.SqlUtils.SqlGid + @" as gid " +
                    "     from lanvozo_lineData as w  join threadlines as pw on w.section_id=pw.line_name " +
                    "   join sizes2 s on s.imperial_val=w.diameter; " +
                    " update threadPieces set pipe_type_gid =( select component_gid from map_pipeType  where map_pipeType.pipe_type=threadPieces.pipe_type and map_pipeType.owner='U' ); " +  //user select map
                     " update threadPieces set pipe_type_gid =( select component_gid from map_pipeType  where map_pipeType.pipe_type=threadPieces.pipe_type and map_pipeType.owner='V' ) where pipe_type_gid is null;"+//viking map default
                    @"UPDATE threadPieces SET import_size_class_name_nobull = replace( import_size_class_name_nobull, 'BULL HEAD', 'RED. TEE' ) WHERE import_size_class_name_nobull LIKE '%BULL HEAD%';
                    UPDATE threadPieces SET import_size_class_name_nobull = replace( import_size_class_name_nobull, 'BULL HD.', 'TEE' ) WHERE import_size_class_name_nobull LIKE '%BULL HD.%';"+
                   "update threadPieces set component_part_gid= mp.component_part_gid " +
                   " from (select component_part_gid,size||' '||class_name as size_class_name from "+
                   " map_parts) as mp  "+
                   "where  mp.size_class_name = threadPieces.import_size_class_name_nobull ;"+
                   "update threadPieces set component_gid= '' where component_gid is null;"+
                    " update threadPieces set component_part_gid= '' where component_part_gid is null;"+


                    "update threadPieces set make_on='Y' where import_size_class_name not like '%NO FITTING%';"+
                    "update threadPieces set make_on='N',component_gid='"+configNameSpace.config_vList.ODINoFitting+"', component_part_gid='"+configNameSpace.config_vList.ODINoFittingPart+"' where import_size_class_name like '%NO FITTING%' ;"+
                    "update threadPieces set make_on='B' where import_size_class_name LIKE '%BULL%' ;"+


                    "update threadPieces set component_gid = cc.component_gid " +
                    " from\n"+  //all the components_parts which are fittings

                    "   (select cp.component_gid, w.component_part_gid, cp.gid from components_parts cp "+
                    "     join threadPieces w on cp.gid = w.component_part_gid ) cc "+
                    "      where cc.component_part_gid = threadPieces.component_part_gid;\n"+

                    " update threadPieces set component_gid= '' where component_gid is null; " +
                    "  update threadPieces set component_part_gid= '' where component_part_gid is null; "+

                   " update threadPieces set notes='Import name:'||import_size_class_name_nobull where component_part_gid='';" +
                    "update threadPieces set makeon_start='N';";
                // Runs the whole batch in one call, so its statements apply in the order written
                // above.
                vListData.SqlUtils.executeNonQuery(q);


                //make interface pipes have just one fitting, minimize usage of excess pipe, long and short nipples truly need to be non standard lengths
                
                List<string>remarkPipeWithFynnings=vListData.SqlUtils.getList(" select line_gid  from ThreadPieces where length=0 group by line_gid;");
                // Per-line scan state. lineGid and lineName track the most recent piece with a
                // positive length, and the two fitting slots are cleared whenever a new pipe piece
                // is met.
                string firstPipeFitting = "";
                string secondPipeFitting = "";
                string lineGid = "";
                string lineName = "";
                string q2 = "";
                // Each gid is a line that has at least one zero-length piece.
                foreach (string gid in remarkPipeWithFynnings)
                {
                    lineGid = ""; lineName = ""; firstPipeFitting = secondPipeFitting = "";
                    // There is no ORDER BY, so each fitting attaches to whichever pipe comes
                    // before it in the order SQLite returns the rows.
                    foreach (System.Data.DataRow dr in vListData.SqlUtils.read(" select * from ThreadPieces where line_gid='" + gid.Replace("'", "''") + "' ;").Rows)
                    {

                        // A piece with a positive length starts a new pipe, and the fittings that
                        // follow are attached to it.
                        if ((Double)dr["length"] > 0) { lineGid = (string)dr["gid"]; lineName = (string)dr["piece_name"]; firstPipeFitting = secondPipeFitting = ""; continue; }
                        // Zero-length rows that come before any pipe on the line are left in place
                        // unchanged.
                        if (lineGid == "") continue;
                        string component_part_gid = (string)dr["component_part_gid"];
                        string component_gid=(string)dr["component_gid"];
                        // A bushing or plug fills the second slot if that slot is empty. Its row
                        // is deleted and its part gid is copied to the pipe. Example: pipe P
                        // followed by bushing, bushing, tee. The first bushing goes to second, the
                        // next bushing goes to start, and the tee only adds a note.
                        if ( vListData.table.components.isBushingPlug(component_gid) && secondPipeFitting == "")
                        {
                            secondPipeFitting = component_part_gid;
                            q2 += "delete from threadPieces where gid='" + ((string)dr["gid"]).Replace("'", "''") + "';\n"
                            + "update threadPieces set component_part_gid_second='" + secondPipeFitting.Replace("'", "''") + "' where gid='" + lineGid.Replace("'", "''") + "';\n";
                            continue;
                        }

                        // The first fitting that does not fill the second slot becomes the start
                        // fitting. makeon_start is B when its import name contains BULL and Y
                        // otherwise.
                        if (firstPipeFitting == "")
                        {
                            string makeon_start = ((string)dr["import_size_class_name"]).Contains("BULL") ? "B" : "Y";

                            firstPipeFitting = component_part_gid;
                            q2 += "delete from threadPieces where gid='" + ((string)dr["gid"]).Replace("'", "''") + "';\n"
                            + "update threadPieces set makeon_start='" + makeon_start + "', component_part_gid_start='" + firstPipeFitting.Replace("'", "''") + "' where gid='" + lineGid.Replace("'", "''") + "';\n";
                            continue;
                        }
                        else
                        {
                            // Any further fitting keeps its own row, and the pipe gets a note
                            // while a warning is logged.
                            q2 += "update threadPieces set notes='excessive fittings on line ' where gid='" + lineGid.Replace("'", "''") + "';\n";
                            log.warn(log.eApp.LANVOZO, "excessive fittings on line " + lineName);
                        }
                    }
                }  
                // All the deletes and updates are applied in one batch after the scan, so every
                // read during the scan saw the table as it was before these changes.
                vListData.SqlUtils.executeNonQuery(q2);
            }
            catch (Exception err)
            {
                log.fatal(log.eApp.LANVOZO, "Pipe weld buildThreadPieces() error:" + err.Message);
                throw;
            }

        }
        /// <summary>
        /// Writing line data is refused with an exception every time it is called.
        /// </summary>
        public int write()
        {
            throw new Exception("line data write not allowed");
        }

        /// <summary>
        /// Returns 0 on success. Any exception is logged and returns 1, and because no transaction
        /// wraps these OleDb inserts, rows written before the failure are kept.
        /// </summary>
        internal int export(OleDbConnection conn)
        {
            log.info(log.eApp.LANVOZO, "Start export table:" + TableName);
            // Counts the LineData rows written for each line name and supplies the next RefNum. A
            // line's first piece gets 0001, and each fitting row after it takes the next number.
            Dictionary<string, int> duplicates = new Dictionary<string, int>();
            try
            {

                // The left joins keep pieces that have no part, component or size, and ifnull and
                // iif fill in '' or 0 for those. Rows are sorted by line name, so all pieces of
                // one line name arrive together.
                string sql = @"select line_name,l.qty as line_qty,p.qty as piece_qty,ifnull(imperial_desc,'')  as diameter ,p.length ,  make_on,color_name,end_prep,  p.pipe_type,sc.export_class,iif(c.component_type is null,0,c.component_type) as component_type,   p.component_part_gid,p.component_gid, p.component_part_gid_start,p.component_part_gid_second, line_gid,'threadPieces' as table_name, IIF(cp.d1 is null,0,cp.d1) as d1, IIF(cp.d2 is null,0,cp.d2) as d2, IIF(cp.d3 is null,0,cp.d3) as d3, IIF(cp.d4 is null,0,cp.d4) as d4  from ThreadPieces p   join ThreadLines l on l.gid=p.line_gid  left join components_parts cp on p.component_part_gid=cp.gid left join components c on c.gid=cp.component_gid  left join subcategory sc on sc.gid=c.subcategory_gid  left join sizes2 on sizes2.id=diameter_id   order by l.line_name,l.rowid,p.piece_id";

                string q;
                DataTable dt = vListData.SqlUtils.read( sql);

                using (OleDbCommand cmd = new OleDbCommand())
                {
                    
                    var count = dt.Rows.Count;
                    // Progress is reported every 50 rows; with 120 rows it reports at 0, 50 and
                    // 100.
                    var inc = 50;
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = conn;
                    int i = 0;
                    foreach (DataRow r in dt.Rows)
                    {
    if (i % inc == 0)
        lanvozo.progressHandler("Exporting thread line " + i.ToString() +" " +count.ToString());
    i++;
                        string line = (string)r["line_name"];
                        // A blank or empty color is written as NONE in both the header and the
                        // data rows.
                        string clr = ((string)r["color_name"]).Trim(); clr = string.IsNullOrEmpty(clr) ? "NONE" : clr;
                        // Only the first row of a line name writes a LineHeader, so the header's
                        // make_on, pipe type, end prep and color come from that piece.
                        if (duplicates.ContainsKey(line))
                        {
                            duplicates[line]++;
                        }
                        else
                        {
                            duplicates[line] = 1;
                            //write a new line
                            q = "insert into LineHeader (SectionId,NumDups,Fitting,MakeOn,PipeType,EndPrep,ColorCode,DimType,Class,Extra1,Extra2) values " +
                            "(?,?,?,?,?,?,?,'CL','class','','');";

                            cmd.CommandText = q;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("SectionId", ComponentCommon.fixedLength((string)r["line_name"], 10));
                            cmd.Parameters.AddWithValue("NumDups", ((long)r["line_qty"]).ToString());
                            // The header's Fitting column always receives the literal text
                            // "fitting".
                            cmd.Parameters.AddWithValue("Fitting", ComponentCommon.fixedLength("fitting", 16));
                            cmd.Parameters.AddWithValue("MakeOn", ComponentCommon.fixedLength((string)r["make_on"], 2));
                            cmd.Parameters.AddWithValue("PipeType", ComponentCommon.fixedLength((string)r["pipe_type"], 8));
                            cmd.Parameters.AddWithValue("EndPrep", ComponentCommon.fixedLength((string)r["end_prep"], 2));
                            cmd.Parameters.AddWithValue("ColorCode", ComponentCommon.fixedLength(clr, 8));
                            cmd.ExecuteNonQuery();
                        }

                        //write a new piece
                        string diameter = (string)r["diameter"];
                        string make_on = (string)r["make_on"];
                        string length = mainData.getLength((double)r["length"]);
                        string new_fitting;
                        string new_fitting_class;
                        // getFittings fills both out values from the row. If either comes back
                        // empty, a no-fitting message is logged but the piece is still written.
                        mainData.getFittings(r, diameter, out new_fitting, out new_fitting_class);
                        if (new_fitting == "" || new_fitting_class == "")
                        {
                            vListData.table.messages.log(vListData.Messages.eNumber.eNoFittingExport, "fitting", "threadPieces", r);
                        }
                        // Replaces the stored make_on with an exchange code: B becomes "3" and any
                        // other value becomes "1". The fitting rows below reuse this code.
                        make_on = ((string)r["make_on"]).ToString() == "B" ? "3" : "1";//Y=1=transition_straight,B=BULL HEAD TEE,T STRAIGHT TEE
                        q = "insert into LineData " +
                        "([SectionId],[RefNum],[BreakMark],[Quantity],[Diameter],[Length],[Fitting],[FitSizes],[MakeOn],[DimType],[ColorCode],[PipeType],[EndPrep],[NumDups],[Extra1])" +
                        "values (?,?,'',?,?,?,?,?,?,'CL',?,?,?,?,'');";
                        cmd.CommandText = q;
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("SectionId", ComponentCommon.fixedLength(line, 10));
                        // The counter is zero-padded to four digits, so 7 becomes "0007".
                        cmd.Parameters.AddWithValue("RefNum", duplicates[line].ToString("D4"));
                        cmd.Parameters.AddWithValue("Quantity", ((long)r["piece_qty"]).ToString());
                        cmd.Parameters.AddWithValue("Diameter", ComponentCommon.fixedLength(diameter, 3));
                        cmd.Parameters.AddWithValue("Length", ComponentCommon.fixedLength(length, 20));
                        cmd.Parameters.AddWithValue("Fitting", ComponentCommon.fixedLength(new_fitting_class, 16));
                        cmd.Parameters.AddWithValue("FitSizes", ComponentCommon.fixedLength(new_fitting, 25));
                        cmd.Parameters.AddWithValue("MakeOn", ComponentCommon.fixedLength(make_on, 2));
                        cmd.Parameters.AddWithValue("ColorCode", ComponentCommon.fixedLength(clr, 8));
                        cmd.Parameters.AddWithValue("PipeType", ComponentCommon.fixedLength((string)r["pipe_type"], 8));
                        cmd.Parameters.AddWithValue("EndPrep", ComponentCommon.fixedLength((string)r["end_prep"], 2));
                        cmd.Parameters.AddWithValue("NumDups", ((long)r["line_qty"]).ToString());
                        cmd.ExecuteNonQuery();

                        // fittings at the start and second position
                        List<string> parts = new List<string> { "component_part_gid_start", "component_part_gid_second" };
                        // Each non-empty start or second gid writes its own zero-length LineData
                        // row right after the piece, with start before second.
                        foreach (string s in parts)
                        {
                            string fitting_gid = (string)r[s];
                            if (fitting_gid != "")
                            {
                                // The fitting's diameter is the text before the first 'x' in its
                                // size, so "2 x 1" gives "2".
                                vListData.table.mapParts.getFittingClassName(fitting_gid, out new_fitting, out new_fitting_class );
                                var newDia = new_fitting.Split('x');
                                if (newDia.Length >0)
                                    diameter= newDia[0].Trim();
                                length = mainData.getLength( 0.0 );

                                            // The counter is bumped before the insert, so piece
                                            // 0003 is followed by its start fitting as 0004 and
                                            // its second fitting as 0005.
                                            duplicates[line]++;
                                            q = "insert into LineData " +
                                            "([SectionId],[RefNum],[BreakMark],[Quantity],[Diameter],[Length],[Fitting],[FitSizes],[MakeOn],[DimType],[ColorCode],[PipeType],[EndPrep],[NumDups],[Extra1])" +
                                            "values (?,?,'',?,?,?,?,?,?,'CL',?,?,?,'1','');";
                                            cmd.CommandText = q;
                                            cmd.Parameters.Clear();
                                            cmd.Parameters.AddWithValue("SectionId", ComponentCommon.fixedLength(line, 10));
                                            cmd.Parameters.AddWithValue("RefNum", duplicates[line].ToString("D4"));
                                            cmd.Parameters.AddWithValue("Quantity", ((long)r["piece_qty"]).ToString());
                                            cmd.Parameters.AddWithValue("Diameter", ComponentCommon.fixedLength(diameter, 3));
                                            cmd.Parameters.AddWithValue("Length", ComponentCommon.fixedLength(length, 20));
                                            cmd.Parameters.AddWithValue("Fitting", ComponentCommon.fixedLength(new_fitting_class, 16));
                                            cmd.Parameters.AddWithValue("FitSizes", ComponentCommon.fixedLength(new_fitting, 25));
                                            cmd.Parameters.AddWithValue("MakeOn", ComponentCommon.fixedLength(make_on, 2));
                                            cmd.Parameters.AddWithValue("ColorCode", ComponentCommon.fixedLength(clr, 8));
                                            cmd.Parameters.AddWithValue("PipeType", ComponentCommon.fixedLength((string)r["pipe_type"], 8));
                                            cmd.Parameters.AddWithValue("EndPrep", ComponentCommon.fixedLength((string)r["end_prep"], 2));
                                            cmd.ExecuteNonQuery();
                                       

                            }//fitting
                        }//parts loop 

                    }//next piece
                }//cmd
                // Reloads dt from LineData so it holds the table as it stands after this export.
                read(conn);
            }
                
            catch (Exception err)
            {
                log.fatal(log.eApp.LANVOZO, "Failed export table:" + TableName +" error="+err.Message);
                return 1;
            }
            log.info(log.eApp.LANVOZO, "End  export table:" + TableName);
            return 0;
        }
    }
}
