/*
 * Moves hanger rows between an OleDb HangerData table and the project's SQLite database, in both
 * directions. For import, read loads HangerData into dt, import walks its rows through setRow and
 * the read-only properties, and insert stores each one in the lanvozo_hangerData staging table
 * with parsed length and diameter values. process then calls buildHangerLines, which rebuilds
 * HangerLines from that staging table and creates parts for each line. Export reads HangerLines
 * with mapped hanger codes and the first diameter and length found in HangerParts, writes header
 * and data rows to the OleDb tables, then reloads dt with read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;

using BelsaVia;

using vListData;
using vListUtils;

using ZenbeRel;

namespace LANVOZO
{
    /// <summary>
    /// Row-at-a-time view over a loaded HangerData table: callers point it at a row with setRow and
    /// read the fields through the string properties, whose setters all go to write and so throw.
    /// </summary>
    internal class hangerData
    {
        /// <summary>
        /// Replaced on every call to read, including the reload at the end of export, so rows held
        /// from an earlier load belong to the old table.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Current row for all property getters; it is null until setRow is called, so any property
        /// read before that fails.
        /// </summary>
        DataRow row;

        public string SectionId
        {
            // SectionId, RefNum, NumDups and ColorCode cast straight to string, so a DBNull in
            // those columns throws InvalidCastException, unlike the getters below that map DBNull
            // to an empty string.
            get { return (string)row["SectionId"]; }
            set { write("SectionId", value); }
        }
        public string RefNum
        {
            get { return (string)row["RefNum"]; }
            set { write("RefNum", value); }
        }
        public string Quan
        {
            get
            {
                // A DBNull column value is returned as "", so callers such as insert get a string
                // to Trim or parse rather than a null.
                if (row["Quan"].GetType().Name != "DBNull")
                    return (string)row["Quan"];
                else
                    return "";
            }
            set { write("Quan", value); }
        }
        public string Code
        {
            get
            {
                if (row["Code"].GetType().Name != "DBNull")
                    return (string)row["Code"];
                else
                    return "";
            }
            set { write("Code", value); }
        }
        public string Size
        {
            get
            {
                if (row["Size"].GetType().Name != "DBNull")
                    return (string)row["Size"];
                else
                    return "";
            }
            set { write("Size", value); }
        }
        public string Dim
        {
            get
            {
                if (row["Dim"].GetType().Name != "DBNull")
                    return (string)row["Dim"];
                else
                    return "";
            }
            set { write("Dim", value); }
        }
        public string DimType
        {
            get
            {
                if (row["DimType"].GetType().Name != "DBNull")
                    return (string)row["DimType"];
                else
                    return "";
            }
            set { write("DimType", value); }
        }
        public string Note
        {
            get
            {
                if (row["Note"].GetType().Name != "DBNull")
                    return (string)row["Note"];
                else
                    return "";
            }
            set { write("Note", value); }
        }
        public string NumDups
        {
            get { return (string)row["NumDups"]; }
            set { write("NumDups", value); }
        }
        public string Extra1
        {
            get
            {
                if (row["Extra1"].GetType().Name != "DBNull")
                    return (string)row["Extra1"];
                else
                    return "";
            }
            set { write("Extra1", value); }
        }

        public string ColorCode { get => (string)row["ColorCode"]; set => write("ColorCode", value); }

        /// <summary>
        /// Every property setter routes here, so assigning any property throws; rows are only read,
        /// never written back through this class.
        /// </summary>
        private void write(string index, object newVal) { throw new Exception("hanger data write not allowed"); }

        public void setRow(DataRow r) { row = r; }

        /// <summary>
        /// Loads the whole HangerData table, ordered by sectionId then refnum, into a new
        /// DataTable; DataTable.Load reads the reader to its end.
        /// </summary>
        public void read(OleDbConnection conn)
        {
            using (OleDbCommand sqlW = new OleDbCommand())
            {
                sqlW.Connection = conn;
                sqlW.CommandText = "Select * from HangerData order by sectionId,refnum";
                OleDbDataReader dr = sqlW.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
        }

        #region "import"

        /// <summary>
        /// Reads the source table, then inserts each row into the staging table inside one SQLite
        /// transaction on the shared project connection; it returns 0 when it finishes.
        /// </summary>
        public int import(OleDbConnection conn)
        {
            read(conn);
            Dictionary<string, int> sectionsCount = new Dictionary<string, int>();
            // The transaction is committed only after every row has been inserted; if an insert
            // throws, the exception leaves the using block and disposing the uncommitted
            // transaction rolls the batch back.
            using (var myTransaction = table.vListPojectSqlConnection.BeginTransaction())
            {
                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);
                    try
                    {
                        // Tallies rows per section id; an exception while reading SectionId here
                        // is swallowed by the empty catch.
                        if (sectionsCount.ContainsKey(SectionId))
                            sectionsCount[SectionId]++;
                        else
                            sectionsCount[SectionId] = 1;
                    }
                    catch { }
                    // Property values are passed in column order of the insert parameters;
                    // nullable columns arrive as "" through their getters.
                    insert(SectionId, RefNum, Quan, Code, Size, Dim, DimType, Note, NumDups, Extra1, ColorCode);
                }
                myTransaction.Commit();
            }
            return 0;

        }
        #endregion "import"

        #region "process"

        /// <summary>
        /// Runs the second import step after import has filled the staging table, showing the wait
        /// cursor around the rebuild and logging start and end.
        /// </summary>
        public int process()
        {
            log.info(log.eApp.TCMA, "Start import process table:" + TableName);
            res.waitCursor();
            buildHangerLines();
            res.normalCursor();
            log.info(log.eApp.TCMA, "End   import process table:" + TableName);
            return 0;
        }
        #endregion "process"

        /// <summary>
        /// Staging table name used by insert and in log lines; buildHangerLines and export's log
        /// text rely on the same literal table name.
        /// </summary>
        private readonly string TableName = "lanvozo_hangerData";

        /// <summary>
        /// Converts one source row into staging columns, keeping the raw size and dim text beside
        /// their parsed numeric and re-formatted string forms.
        /// </summary>
        private void insert(string sectionId, string refNum, string quantity, string code, string size, string dim, string dimType, string note, string numDups, string extra1, string colorCode)
        {
            try
            {
                using (SQLiteCommand sql = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    string sSql = "Insert into " + TableName +
                        "       (section_id,ref_num,quan, code, size,size_str,size_raw, dim,dim_str,dim_raw, dim_type, note,num_dups,extra1,  color_code) values (:section_id,:ref_num,:quan, :code, :size, :size_str,:size_raw,:dim,:dim_str,:dim_raw, :dim_type, :note,:num_dups,:extra1,  :color_code);";

                    string message = "";

                    double lengthValue;
                    string lengthString;
                    // "3/8" is taken as 0.375 directly instead of going through the feet parser.
                    if (size == "3/8")
                    {
                        lengthValue = 0.375;
                        lengthString = "3/8";
                    }
                    else
                    {
                        lengthValue = convert.feetStringToDouble(size);
                        lengthString = convert.DoubleToFeetString(lengthValue);
                        // Round-trips the size through feetStringToDouble and DoubleToFeetString;
                        // when the re-formatted text differs from the source text, "Check length "
                        // is appended to message.
                        if (lengthString != size)
                            message += "Check length ";
                    }

                    // The diameter is parsed with the feet parser but re-formatted as inches; the
                    // single-character inch form is what gets compared with the raw dim text.
                    double dimValue = convert.feetStringToDouble(dim);
                    string dimString = convert.DoubleToInchesString(dimValue);
                    if (convert.DoubleToInchesStringSingleChar(dimValue) != dim)
                        message += "Check diameter ";

                    // A quantity that does not parse as a long leaves q at 0, and that 0 is
                    // stored.
                    long.TryParse(quantity, out var q);

                    // Section id, code and color code are trimmed, while the other text values are
                    // stored as they came.
                    sql.Parameters.Add("section_id", DbType.String).Value = sectionId.Trim();
                    sql.Parameters.Add("ref_num", DbType.String).Value = refNum;
                    sql.Parameters.Add("quan", DbType.String).Value = q;
                    sql.Parameters.Add("code", DbType.String).Value = code.Trim();
                    sql.Parameters.Add("size", DbType.Double).Value = lengthValue;
                    sql.Parameters.Add("size_str", DbType.String).Value = lengthString;
                    sql.Parameters.Add("size_raw", DbType.String).Value = size;
                    sql.Parameters.Add("dim", DbType.String).Value = dimValue;
                    sql.Parameters.Add("dim_str", DbType.String).Value = dimString;
                    sql.Parameters.Add("dim_raw", DbType.String).Value = dim;
                    sql.Parameters.Add("dim_type", DbType.String).Value = dimType;
                    sql.Parameters.Add("note", DbType.String).Value = note;
                    sql.Parameters.Add("num_dups", DbType.String).Value = numDups;
                    sql.Parameters.Add("extra1", DbType.String).Value = extra1;
                    sql.Parameters.Add("color_code", DbType.String).Value = colorCode.Trim();
                    sql.Parameters.Add("error_message", DbType.String).Value = message;
                    sql.CommandText = sSql;
                    sql.ExecuteNonQuery();
                }
            }
            catch { throw; }
        }

        internal void buildHangerLines()
        {
            try
            {
                // Clears HangerLines and refills it from the staging table in one statement; the
                // column list is positional, so w.size lands in import_diameter and w.dim in
                // import_length, and qty is quan times num_dups, e.g. 2 and 3 give 6.
                SqlUtils.executeNonQuery("delete  from HangerLines;" +
             "insert into HangerLines " +
             "(line_name, hanger_kit_gid,qty,import_diameter, import_length,color_name, notes,import_length_type, gid) " +
             "select section_id, IIF(cu.gid is not null, cu.gid,cv.gid) as gid, w.quan*num_dups,w.size,w.dim,w.color_code,w.note,w.dim_type," + SqlUtils.SqlGid + " as gid " +
             " from lanvozo_hangerData w " +
             " left join map_hangers mu on w.code= mu.hanger_code and mu.owner='U' " +
             " left join components cu on mu.component_gid =cu.gid " +
             " left join subcategory scu on scu.gid=cu.subcategory_gid and scu.type_code='500'" +
             " left join map_hangers mv on w.code= mv.hanger_code and mv.owner='V' " +
             " left join components cv on mv.component_gid =cv.gid " +
             " left join subcategory scv on scv.gid=cv.subcategory_gid and scv.type_code='500';");
                // A null hanger_kit_gid is turned into '' so the string cast in the loop below
                // does not fail on unmapped lines.
                DataTable dt = SqlUtils.read("select gid,IIF(hanger_kit_gid is null,'',hanger_kit_gid) as hanger_kit_gid,import_diameter,import_length,import_length_type from hangerLines");
                foreach (DataRow row in dt.Rows)
                {
                    // Creates the parts for each line from its kit, length and diameter; the fifth
                    // argument is true only when import_length_type is exactly "CC".
                    table.hangers.insertParts((string)row["gid"], (string)row["hanger_kit_gid"], (double)row["import_length"], (double)row["import_diameter"], false, (string)row["import_length_type"] == "CC", 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as fatal and rethrown, so process does not reach its end log
                // line.
                log.fatal(log.eApp.TCMA, "buildHangerLines() error:" + ex.Message);
                throw;
            }
        }
        #region "export"
        /// <summary>
        /// Writes HangerLines back to the OleDb HangerData and hangerHeader tables; it returns 0 on
        /// success and 1 after logging any exception, and rows already inserted stay because no
        /// transaction wraps them.
        /// </summary>
        internal int export(OleDbConnection conn)
        {

            log.info(log.eApp.TCMA, "Start export table:" + TableName);
            try
            {
                // get the table
                string sql = @"select h.*,
                    IIF(mu.hanger_code is not null,mu.hanger_code,IIF(mv.hanger_code is not null,mv.hanger_code,'')) as hanger_code,
                    IIF(mu.owner is not null,mu.owner, IIF(mv.owner is not null,mv.owner,'U')) as owner,
                    h.gid as line_gid
                    from hangerlines h
                    left join map_hangers mu on mu.component_gid=h.hanger_kit_gid and mu.owner='U' and mu.hanger_code!=''
                    left join map_hangers mv on mv.component_gid=h.hanger_kit_gid and mv.owner='V' and mv.hanger_code!='';";
                DataTable dt = SqlUtils.read(sql);
                long numRows = dt.Rows.Count;
                // Progress is reported every 50 rows, at i = 0, 50, 100 and so on.
                long blockSize = 50;
                // to find existing data for messages
                sql = @"Select HangerLines.gid as line_gid, imperial_desc from HangerParts
                    join HangerLines on HangerParts.hanger_line_gid=HangerLines.gid
                    join sizes2 on sizes2.id=diameter_id
                    where (d_code='D1' and diameter_id>0) or (d_code='' and diameter_id>0);";
                // Maps each line gid to the imperial_desc of the first matching part with
                // diameter_id above 0 and d_code 'D1' or ''; later parts of the same line are
                // ignored.
                Dictionary<string, string> diamDictionary = new Dictionary<string, string>();
                DataTable dtS = SqlUtils.read(sql);
                foreach (DataRow rowS in dtS.Rows)
                {
                    string gid = (string)rowS["line_gid"];
                    if (!diamDictionary.ContainsKey(gid)) { diamDictionary[gid] = (string)rowS["imperial_desc"]; }
                }
                sql = @"Select HangerLines.gid as line_gid, length from HangerParts
                    join HangerLines on HangerParts.hanger_line_gid=HangerLines.gid
                    where  length!='';";
                Dictionary<string, double> LengthValueDictionary = new Dictionary<string, double>();
                DataTable dtL = SqlUtils.read(sql);
                foreach (DataRow rowL in dtL.Rows)
                {
                    string gid = (string)rowL["line_gid"];
                    // Keeps the first nonzero part length per line gid, so a line with only zero
                    // lengths has no entry and exports length 0.
                    if (((double)rowL["length"] != 0) && !LengthValueDictionary.ContainsKey(gid)) { LengthValueDictionary[gid] = (double)rowL["length"]; }
                }
                // then export
                using (OleDbCommand sqlW = new OleDbCommand())
                {
                    sqlW.CommandType = CommandType.Text;
                    sqlW.Connection = conn;
                    int refNum = 1;
                    string currentSectionId = "";
                    long i = 0;
                    // A header row is written whenever line_name differs from the previous row's,
                    // so lines of one section share a header and a running RefNum only when they
                    // arrive consecutively in dt.
                    foreach (DataRow r in dt.Rows)
                    {
                        if (i % blockSize == 0)
                        {
                            // update screen
                            lanvozo.progressHandler("Exporting Hanger line " + i.ToString() + " " + numRows.ToString());
                        }
                        i++;
                        string SectionId = (string)r["line_name"];  // line name
                        // An empty or blank color name is exported as "NONE" in both the header
                        // and the data row.
                        string colorCode = ((string)r["color_name"]).Trim(); if (string.IsNullOrEmpty(colorCode)) { colorCode = "NONE"; }
                        if (SectionId == currentSectionId)
                        {
                            refNum++;
                        }
                        else
                        {
                            // section header
                            refNum = 1;
                            // Section headers carry fixed values: NumDups '1', DimType 'CL' and
                            // Code '01'.
                            sql = @"insert into hangerHeader (SectionId,NumDups,DimType,Code,ColorCode)
                                values (?,'1','CL','01',?);";
                            sqlW.CommandText = sql;
                            sqlW.Parameters.Clear();
                            sqlW.Parameters.AddWithValue("@SectionId", (string)r["line_name"]);
                            sqlW.Parameters.AddWithValue("@ColorCode", ComponentCommon.fixedLength(colorCode, 8));
                            sqlW.ExecuteNonQuery();
                        }
                        // data row
                        currentSectionId = SectionId;
                        string id0 = (string)r["hanger_code"];
                        string gid = (string)r["gid"];
                        string sSize;
                        // The Size column receives the diameter description, mirroring how
                        // buildHangerLines reads Size into import_diameter.
                        sSize = diamDictionary.TryGetValue(gid, out string dv) ? dv : "";
                        double lengthValue;
                        lengthValue = LengthValueDictionary.TryGetValue(gid, out double lv) ? lv : 0;
                        // Length 0 is used when the line has no recorded part length, and that
                        // value is still formatted and exported.
                        string sLength = convert.DoubleToLANVOZOLengthString(lengthValue);
                        if (LengthValueDictionary.ContainsKey(gid) && (lengthValue == 0)) { table.messages.log(Messages.eNumber.eHangerLength, "length", "HangerParts", r); }
                        // A line whose matching part has an empty imperial_desc is exported with
                        // an empty size and logged as a hanger size message.
                        if (diamDictionary.ContainsKey(gid) && (sSize == "")) { table.messages.log(Messages.eNumber.eHangerSize, "diameter", "HangerParts", r); }

                        // OleDb binds ? placeholders by position, not by name, so the AddWithValue
                        // calls below must stay in the same order as the columns; DimType 'CL' and
                        // NumDups '1' are literals in the statement.
                        sql = @"insert into HangerData
                            ([SectionId],[RefNum],[Quan],[Code],[Size],[Dim],[DimType],[NumDups],[Note],[ColorCode])
                            values (?,?,?,?,
                            ?,?,'CL','1',?,?);";
                        sqlW.CommandText = sql;
                        sqlW.Parameters.Clear();
                        sqlW.Parameters.AddWithValue("@SectionId", ComponentCommon.fixedLength((string)r["line_name"], 10));
                        // RefNum restarts at 1 for each new section and is zero-padded to four
                        // digits, e.g. the third line of a section gets "0003".
                        sqlW.Parameters.AddWithValue("@RefNum", refNum.ToString("D4"));
                        sqlW.Parameters.AddWithValue("@Quan", ((long)r["qty"]).ToString());
                        sqlW.Parameters.AddWithValue("@Code", ComponentCommon.fixedLength(id0, 5));
                        sqlW.Parameters.AddWithValue("@Size", ComponentCommon.fixedLength(sSize, 25));
                        sqlW.Parameters.AddWithValue("@Dim", ComponentCommon.fixedLength(sLength, 20));
                        sqlW.Parameters.AddWithValue("@Note", ComponentCommon.fixedLength((string)r["notes"], 32));
                        sqlW.Parameters.AddWithValue("@ColorCode", ComponentCommon.fixedLength(colorCode, 8));
                        sqlW.ExecuteNonQuery();

                    }
                }
                // get the new file in hangerData object
                read(conn);
            }
            catch (Exception ex)
            {
                // Errors are logged and reported by returning 1 instead of rethrowing, unlike
                // buildHangerLines.
                log.fatal(log.eApp.TCMA, "Failed export table:" + TableName + " error=" + ex.Message);
                return 1;
            }
            log.info(log.eApp.TCMA, "End  export table:" + TableName);
            return 0;
        }
        #endregion "export"
    }
}
