/*
 * Manages the line tables of a SQLite project database for weld, thread and ISP drop lines, and is
 * meant to be subclassed: overrides supply the table names, the piece defaults (getDefaults) and
 * the outlet SQL for traces (createOutletsFromTrace). The class reads the line table into dtLine
 * and rowMap, and keeps a current line gid and piece gid. It inserts, duplicates and deletes lines
 * and reports each change through the static LineChanged event. createLineFromTrace turns a traced
 * Revit path into line, piece and outlet rows, loose parts, couplings and messages. Most of its
 * SQL goes into one batch that runs at the end, while loose parts, messages and fabrication
 * entries are written at once through their own objects. A table-changed event clears the cached
 * dtLine and the current selection, so a later read(bool) must reload them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using OxyPlot;
using Viking.vListReports;
using vListQuoteManager;
using MessageBox = System.Windows.MessageBox;
using configNameSpace;
using RevitCmdNameSpace;
using RevitTraceInterface;
using BelsaVia;
using System.Data.SQLite;

namespace vListData
{
    //  base class for weld and thread lines
    public class Lines
    {
        /// <summary>
        /// Name of the line table; it is joined as text into every query below, so overrides must
        /// return the exact table name.
        /// </summary>
        public virtual string TableName { get; set; }

        /// <summary>
        /// Piece table whose rows point to a line through line_gid; used in joins, piece inserts
        /// and duplication.
        /// </summary>
        public virtual string TableNamePieces { get; set; }
        /// <summary>
        /// Table that createLineFromTrace updates with component_gid, component_part_gid and
        /// make_on for make-on fittings and flanges.
        /// </summary>
        public virtual string TableNameOutlet { get; set; }
        public System.Data.DataRow row { get; set; }
        public System.Data.DataTable dtLine { get; set; }
        /// <summary>
        /// Counts every row of the line table, soft-deleted ones included, unlike isEmptyCheck,
        /// which filters on deleted_at; the SQLite count comes back as a long.
        /// </summary>
        public long count { get { return (long)SqlUtils.executeScalar("select count() from " + TableName, true); } }
        /// <summary>
        /// Column labels come from ZenbeRel.res.Str on each get, so they follow the current
        /// resource set; the two-word headers below put a line break between their words.
        /// </summary>
        public static string strSectionId { get { return ZenbeRel.res.Str("Line Id"); } }
        public static string strRefNum { get { return ZenbeRel.res.Str("Ref Num"); } }
        public static string strBreakMark
        { get { return ZenbeRel.res.Str("Piece Type"); } }
        public static string strBreakMarkHdr { get { return ZenbeRel.res.Str("New"); } }
        public static string strRunLength { get { return ZenbeRel.res.Str("Run") + Environment.NewLine + ZenbeRel.res.Str("Length"); } }
        public static string strLength { get { return ZenbeRel.res.Str("Length"); } }
        public static string strCenterLength { get { return ZenbeRel.res.Str("Center") + Environment.NewLine + ZenbeRel.res.Str("Length"); } }
        public static string strFitting { get { return ZenbeRel.res.Str("Fitting"); } }
        public static string strFitSizes { get { return ZenbeRel.res.Str("Sizes"); } }
        public static string strFitPos { get { return ZenbeRel.res.Str("Position"); } }
        public static string strDiameter { get { return ZenbeRel.res.Str("Diameter"); } }
        public static string strColorCode { get { return ZenbeRel.res.Str("Color Code"); } }
        public static string strPipeType { get { return ZenbeRel.res.Str("Pipe Name"); } }
        public static string strEndPrep { get { return ZenbeRel.res.Str("End Prep"); } }
        public static string strCoupling { get { return ZenbeRel.res.Str("Coupling"); } }
        public static string strCouplingEnd { get { return ZenbeRel.res.Str("Coupling End"); } }
        public static string strCouplingEndHdr { get { return ZenbeRel.res.Str("Coupling") + Environment.NewLine + ZenbeRel.res.Str("End"); } }
        public static string strNumDups { get { return ZenbeRel.res.Str("Num Dups"); } }
        public static string strNumDupsHdr { get { return ZenbeRel.res.Str("Qty"); } }
        public static string strMakeOn { get { return ZenbeRel.res.Str("Make On"); } }
        public static string strNotes { get { return ZenbeRel.res.Str("Notes"); } }
        public static string strNotesThread { get { return ZenbeRel.res.Str("Notes"); } }
        
        /// <summary>
        /// Saves the value as text for the line with this gid, so a value that isn't a string fails
        /// the cast and throws. Renaming (line_name) also rebuilds the element-to-name map through
        /// getNodeMap so the Revit node names follow the new name. Returns true in every case that
        /// doesn't throw.
        /// </summary>
        internal bool setLineFieldValue(string gid, string fieldName, object value)
        {
            Update.saveNowProject(TableName, fieldName, (string)value, " where gid='" + gid + "'");
            if (fieldName == "line_name")
                RevitCmdNameSpace.vListCommands.changeNodeName(getNodeMap(gid));
            return true;
        }
        /// <summary>
        /// Selecting a different line also selects that line's first piece; assigning the same gid
        /// again leaves the current piece as it is.
        /// </summary>
        public string CurrentLineIdGid
        {
            get { return currentLineGid_; }
            set
            {
                if (currentLineGid_ != value)
                {
                    currentLineGid_ = value;
                    // GetFirstPieceOnLine yields "" for an empty gid, a line without pieces or a
                    // query error, so the piece selection is cleared in those cases.
                    CurrentPieceGid = GetFirstPieceOnLine(currentLineGid_);
                }
            }
        }
        /// <summary>
        /// The setter only stores the gid and raises no event; image updates go through fireEvent.
        /// </summary>
        public string CurrentPieceGid
        {
            get { return currentPieceGid_; }
            set
            {
                if (currentPieceGid_ != value)
                {
                    currentPieceGid_ = value;

                }
            }
        }

        /// <summary>
        /// Static, so one subscriber list serves every line table; the action string passed in this
        /// class is "read", "insert", "duplicate" or "delete".
        /// </summary>
        public static event weldLineChangedEventDelegate LineChanged;
        public delegate void weldLineChangedEventDelegate(string action, string tableName, string gid);
        /// <summary>
        /// Lets instance code raise the static event; nothing happens when there are no
        /// subscribers.
        /// </summary>
        public void weldLineChangedEx(string action, string tableName, string gid)
        {
            LineChanged?.Invoke(action, tableName, gid);
        }
        /// <summary>
        /// Static event that passes a piece gid and its display name, raised only through
        /// fireEvent.
        /// </summary>
        public static event selectedPieceIdChangedEventDelegate updatePipePieceImage;

        public delegate void selectedPieceIdChangedEventDelegate(string pieceGid, string pieceName);
        public void fireEvent(string value, string pieceName)
        {
            updatePipePieceImage?.Invoke(value, pieceName);
        }

        /// <summary>
        /// Checks only the cached dtLine: null, meaning not read yet or dropped by a table change,
        /// counts as empty just like zero rows. isEmptyCheck asks the database instead.
        /// </summary>
        public virtual bool isEmpty
        {
            get
            {
                return dtLine == null ? true : dtLine.Rows.Count == 0;
            }
        }

        #region local variables
        private string currentLineGid_ { get; set; } = "";
        private string currentPieceGid_ { get; set; } = "";
        /// <summary>
        /// Gid-to-row lookup over dtLine, rebuilt by each read(bool), so its rows belong to the
        /// latest dtLine.
        /// </summary>
        public Dictionary<string, System.Data.DataRow> rowMap = new Dictionary<string, System.Data.DataRow>();
        #endregion
        public int pieceCount { get; private set; }

        /// <summary>
        /// class constructor
        /// </summary>
        public Lines()
        {
            // Removing before adding means this instance's handler is attached only once, even if
            // this code runs again.
            table.tableChangedEvent -= Table_tableChangedEvent;
            table.tableChangedEvent += Table_tableChangedEvent;
        }

        /// <summary>
        /// Any table change drops the cached rows and clears the current line; through the
        /// CurrentLineIdGid setter this also clears the current piece, unless the line was already
        /// "".
        /// </summary>
        private void Table_tableChangedEvent(string action)
        {
            dtLine = null;
            CurrentLineIdGid = "";
        }
        public void setRow(System.Data.DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Counts non-deleted rows with a non-null line_name; a null scalar result also counts as
        /// empty.
        /// </summary>
        public bool isEmptyCheck()
        {
            object o = SqlUtils.executeScalar("select count(line_name) from " + TableName + "  where deleted_at is null;", true);
            return o == null || (long)o == 0;
        }
        /// <summary>
        /// Plain export of the non-deleted line fields with no extra columns, ordering or table
        /// name set.
        /// </summary>
        public System.Data.DataTable readRaw()
        {
            return SqlUtils.read("select line_name,qty,notes,element_id,pipe_type from " + TableName + "  where deleted_at is null;");

        }
        /// <summary>
        /// Adds placeholder error columns (empty text, 0 number) for validation to fill, then the
        /// image columns from configCommon. A fabricate column is added only for the ISP drop lines
        /// table. Rows come back in id order, and dt.TableName is set so consumers can tell which
        /// table the rows came from.
        /// </summary>
        public System.Data.DataTable read()
        {
            System.Data.DataTable dt = SqlUtils.read("select wl.id,wl.gid,wl.line_name ,qty, '' error_text, '' as error_column_name,0 as error_number, wl.element_id " + configCommon.loc_image + configCommon.add_image + configCommon.del_image + (TableName == table.ispDropLines.TableName?",fabricate":"")  + " from " + TableName + " wl where wl.deleted_at is null  order by wl.id");
            dt.TableName = TableName;
            return dt;
        }

        /// <summary>
        /// Reloads dtLine, picks the first row as current when no line is selected, rebuilds rowMap
        /// and, unless bEvent is false, raises "read". An existing selection is kept even if that
        /// gid is no longer in the new rows.
        /// </summary>
        public void read(bool bEvent = true)
        {
            dtLine = read();
            // For example, after a table change has reset the selection to "", the next read
            // selects Rows[0]'s gid and, through the setter, its first piece.
            if (CurrentLineIdGid == "" && dtLine.Rows.Count > 0)
                CurrentLineIdGid = (string)dtLine.Rows[0]["gid"];
            rowMap = new Dictionary<string, System.Data.DataRow>();
            foreach (System.Data.DataRow r in dtLine.Rows)
                rowMap[(string)r["gid"]] = r;

            if (bEvent)
                weldLineChangedEx("read", TableName, CurrentLineIdGid);

        }
        /// <summary>
        /// A true result means a clash. When enforceUniqueLines isn't "on", the check is skipped
        /// and returns false. Otherwise it counts other non-deleted rows with the same name,
        /// leaving out rowGid itself: with lines g1 and g2 both named "A", checking g1 against "A"
        /// finds g2 and returns true.
        /// </summary>
        internal bool dupLineNameCheck(string rowGid, string v)
        {
            if (config_vList.enforceUniqueLines != "on")
                return false;
            return (long)SqlUtils.executeScalar("select count(line_name) from " + TableName + "  where deleted_at is null and line_name='" + SqlUtils.fixText(v) + "' and gid!='" + rowGid + "';", true) > 0;
        }
        /// <summary>
        /// With auto-increment off the new line gets an empty name; otherwise utils.nextLineName
        /// derives the name from the table and current line. Failures are logged as fatal and not
        /// rethrown.
        /// </summary>
        internal void insertNewLinePiece()
        {
            try
            {
                if (config_vList.autoIncrementNewLines != "on")
                {
                    insertNewLinePieceProcess("");
                    return;
                }
                insertNewLinePieceProcess(utils.nextLineName(TableName,CurrentLineIdGid));           
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, "line insertNewLinePiece() error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Creates a line with the next name and copies every piece row of the current line onto
        /// it. Each row is handed to the duplicate method of the weld outlet, thread piece or ISP
        /// drop piece table that matches TableName. Any other table name inserts the line but
        /// copies no pieces. The new line then becomes current and "duplicate" is raised.
        /// </summary>
        internal void duplicateLinePieceOutlets()
        {
            string oldLine = CurrentLineIdGid;
            string newLine = utils.nextLineName(TableName, CurrentLineIdGid);
            string newGid = Guid.NewGuid().ToString();
            // Only gid and line_name are written, so the new line's other columns (qty, notes,
            // element_id) take their column defaults.
            SqlUtils.executeNonQuery("insert into " + TableName + "  (gid,line_name) values ('" + newGid + "','" + SqlUtils.fixText(newLine) + "' ); ");
            DataTable dt = SqlUtils.read("select * from " + TableNamePieces + " where line_gid='" + oldLine + "';");
            foreach( DataRow r in dt.Rows)
            {
                // The change is made only on the in-memory row, so the duplicate call receives a
                // copy that already points at the new line gid.
                r["line_gid"] = newGid;
                if(TableName == table.weldLines.TableName)
                    table.weldOutlet.duplicate(r, "h");
                else if (TableName == table.threadLines.TableName)
                    table.threadPieces.duplicate(r, "h");
                else if (TableName == table.ispDropLines.TableName)
                    table.ispDropPieces.duplicate(r, "h");

            }
            // This runs after the copies are inserted, so the setter's first-piece lookup can find
            // one of the new pieces.
            CurrentLineIdGid= newGid;
            weldLineChangedEx("duplicate", TableName, CurrentLineIdGid);


        }
        /// <summary>
        /// Builds one SQL batch: a line row, one piece with piece_id 1 filled from getDefaults and
        /// the default component's pipe length, and, for weld lines only, an outlet numbered 1 on
        /// that piece. Running it as one command writes all rows together before the new line is
        /// selected and "insert" is raised. Errors are logged with the table name.
        /// </summary>
        internal void insertNewLinePieceProcess(string newLineName)
        {
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vListPojectSqlConnection))
                {
                    string defaultPipeComponent, colorCode, endPrep, makeOn;
                    long diameterId;
                    bool iswWld;
                    // The values come from the subclass override; the base version throws, which
                    // would be caught and logged below.
                    getDefaults(out defaultPipeComponent, out diameterId, out endPrep, out colorCode, out makeOn, out iswWld);
                    long pieceId = 1;

                    string pipeName;
                    double pipeLength;
                    table.components.getPipeLength(defaultPipeComponent, out pipeName, out pipeLength);
                    pipeName = SqlUtils.fixText(pipeName);
                    string gidLine = Guid.NewGuid().ToString();
                    string sql = "insert into " + TableName + "  (gid,line_name) values ('" + gidLine + "','" + SqlUtils.fixText(newLineName) + "' ); ";
                    string gidPiece = Guid.NewGuid().ToString();
                    sql += "insert into  " + TableNamePieces + " (gid,line_gid,diameter_id,end_prep,color_name,piece_id,pipe_type_gid,length,make_on) values ('" + gidPiece + "','" + gidLine + "','" + diameterId.ToString() + "','" + sqlText(endPrep) + "','" + sqlText(colorCode) + "','" + pieceId.ToString() + "','" + sqlText(defaultPipeComponent) + "','" + pipeLength.ToString() + "','" + sqlText(makeOn) + "'); ";
                    // Compares against the literal "WeldLines" with case-sensitive string
                    // equality, unlike the table.weldLines.TableName checks elsewhere.
                    if (TableName == "WeldLines")
                    {
                        string gidOutlet = Guid.NewGuid().ToString();
                        // The outlet takes the piece's diameter id for both d1 and diameter_id,
                        // has no component yet, fitting position '0' and zero center and run
                        // lengths.
                        sql += "insert into weldOutlets  (gid,weld_piece_gid,piece_id,outlet_id,d1,diameter_id,component_gid,fitting_pos,  center_length,run_length,make_on) values ('" + gidOutlet + "','" + gidPiece + "','" + pieceId.ToString() + "',1,'" + diameterId.ToString() + "','" + diameterId.ToString() + "','','0','" + (0).ToString() + "','" + (0).ToString() + "','" + sqlText(makeOn) + "'); ";
                    }
                    // The command text holds several semicolon-separated inserts, which SQLite
                    // runs in sequence on this single ExecuteNonQuery.
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    CurrentLineIdGid = gidLine;
                    weldLineChangedEx("insert", TableName, CurrentLineIdGid);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, TableName + " insertNewLinePieceProcess() error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Overrides must assign all six out values; isWeld is not read by
        /// insertNewLinePieceProcess.
        /// </summary>
        public virtual void getDefaults(out string defaultPipeComponent, out long diameterId, out string defaultEndPrep, out string defaultColor, out string defaultMakeOn, out bool isWeld)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Maps null to "" before escaping, so missing config values are written as empty strings
        /// instead of failing.
        /// </summary>
        private static string sqlText(string value)
        {
            return SqlUtils.fixText(value ?? "");
        }
        /// <summary>
        /// Deletes the line and its dependents through Update.cascadeDeleteProject, then
        /// revalidates: weld lines, ISP drop lines, or else thread lines, which covers any other
        /// table name. Revit import validation runs after that, and "delete" is raised with the
        /// removed gid. The current line selection is not changed here.
        /// </summary>
        internal void delete(string gid)
        {
            Update.cascadeDeleteProject(TableName, new List<string>() { gid });
            if ( TableName == table.weldLines.TableName)
                Validate.validateWeldLines();
            else if (TableName == table.ispDropLines.TableName)
                Validate.validateISPDropLines();
            else
              Validate.validateThreadLines();
            Validate.validateRevitImport();
            LineChanged?.Invoke("delete", TableName, gid);
        }

        /// <summary>
        /// Returns the gid of a non-deleted piece on the line, or "" for an empty gid, no match or
        /// a query error (errors are logged). The first query has no ORDER BY, so the row it
        /// returns is whichever one SQLite yields first.
        /// </summary>
        private string GetFirstPieceOnLine(string lineGid)
        {
            if (lineGid == "")
                return "";
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vListPojectSqlConnection))
                {
                    object o = SqlUtils.executeScalar("select gid from '" + TableNamePieces + "'  where deleted_at is null and line_gid='" + lineGid + "';");
                    if (o != null)
                        return o.ToString();
                    o = SqlUtils.executeScalar("select gid from '" + TableNamePieces + "' where deleted_at is null and line_gid='" + lineGid + "' order by ROWID LIMIT 1");
                    if (o != null)
                        return o.ToString();
                    return "";
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, "GetFirstPieceOnLine() error:" + ex.Message, true);
            }
            return "";
        }
        /// <summary>
        /// Accepts a weld outlet gid, a piece gid or a line gid. An outlet gid is first swapped for
        /// its weld_piece_gid. The join then matches on either piece gid or line gid and returns
        /// the component's pipe_length and a name such as "A.3" (line_name.piece_id). For a line
        /// gid with several pieces, the first returned row wins. With no row or an error, the
        /// outputs stay "unknown" and 0.
        /// </summary>
        public void getPipeName(string pieceGid, out string name, out double pipeLength)
        {
            name = "unknown";
            pipeLength = 0;
            try
            {
                object o = SqlUtils.executeScalar("select weld_piece_gid from WeldOutLets where gid='" + pieceGid + "'");
                if (o != null)
                    pieceGid = o.ToString();

                DataTable dt = SqlUtils.read("select c.pipe_length, line_name || '.' || piece_id as pipe_name from " + TableName + " join '" + TableNamePieces + "' on " + TableName + ".gid=" + TableNamePieces + ".line_gid join components c on c.gid=" + TableNamePieces + ".pipe_type_gid   where " + TableNamePieces + ".gid='" + pieceGid + "' or " + TableName + ".gid='" + pieceGid + "' ;");
                if (dt.Rows.Count == 0)
                    return;
                pipeLength = (double)dt.Rows[0]["pipe_length"];
                name = (string)dt.Rows[0]["pipe_name"];

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, "getPipeName() error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Imports one traced path. Extra elements become loose parts. Each traced pipe becomes a
        /// piece on the line named in the config, with end preps worked out from position and
        /// fitting kinds. Its fittings become make-on updates, fabrication entries, loose parts or
        /// grooved couplings, and its hangers become SQL from traceSql. Line and piece inserts pile
        /// up in sqlBatch and run once at the end.
        /// </summary>
        internal void createLineFromTrace(InterfacePaths p)
        {
            string sqlBatch = "";
            string currentPipeCom = "";
            string currentPrep = "";
            string currentLineGid = "";
            // Shadows the pieceCount property; it numbers pieces and starts after the highest
            // piece_id already on a matching line.
            long pieceCount = 0;
            bool isWeld = TableName == table.weldLines.TableName;
            // Only the weld lines table counts as weld here; ISP drop lines take the thread config
            // values.
            string lineName = isWeld ? table.config.WeldLineName : table.config.ThreadLineName;
            // Starting end prep; on weld lines it is replaced for each piece, while thread lines
            // reuse whatever value the previous piece left.
            string sprep = table.config.ThreadEndPrep;
            string sColor = isWeld ? table.config.WeldColor : table.config.ThreadColor;
            string makeOn = isWeld ? table.config.WeldPipeCom : table.config.ThreadPipeCom;
            bool skipFlange = false;
            // Returning inside the lambda only moves on to the next element. A positive FlexLength
            // is multiplied by 12, rounded up and added to the names with an inch mark; for
            // example, 2.05 gives 24.6, then 25, so the name ends in 25". These parts get an
            // explicit quantity of 1.
            p.ExtraElements.ForEach(e=> {
                if(e.FlexLength> 0)
                {
                    double length = Math.Ceiling(e.FlexLength * 12);
                    table.looseParts.insertFromRevit("", lineName, e.FamilyName + " " + length.ToString() + "\"", e.TypeName + " " + length.ToString() + "\"", e.ElementId, table.sizes.getSizeString(e.Dimensions), e.PartNumber, 1);
                    return;
                }
                table.looseParts.insertFromRevit("", lineName, e.FamilyName, e.TypeName, e.ElementId, table.sizes.getSizeString(e.Dimensions), e.PartNumber);
            });
            foreach (InterfacePipeLine place in p.Pieces)
            {
                // The line is looked up again only when the pipe component changes from the
                // previous piece. The aggregate query always returns one row; without a matching
                // line its gid is null, ToString gives "", and the else branch runs. If a line
                // exists, numbering continues after its max piece_id (max 4 makes the next piece
                // 5). If not, one new line gid is made and its insert is queued, and later
                // component changes in this call keep that gid because the queued insert isn't in
                // the database yet.
                if (place.ComponentGid != currentPipeCom)
                {
                    DataTable dt = SqlUtils.read("select t.gid,max(piece_id)  from '" + TableName + "' t  join '" + TableNamePieces + "' tp on t.gid=tp.line_gid where line_name='" + SqlUtils.fixText(lineName) + "'");
                    if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString() != "")
                    {
                        currentLineGid = sqlText((string)dt.Rows[0][0]);
                        pieceCount = (long)dt.Rows[0][1];
                    }
                    else if (currentLineGid == "")
                    {
                        currentLineGid = Guid.NewGuid().ToString();
                        sqlBatch += "insert into '" + TableName + "'  (gid,line_name,element_id) values ('" + currentLineGid + "','" + SqlUtils.fixText(lineName) + "','" + place.ElementId.ToString() + "' ); ";
                    }
                    currentPipeCom = place.ComponentGid;
                    // Setting this runs the first-piece lookup; for a line created in this call
                    // the pieces are still only in sqlBatch, so the current piece becomes "".
                    CurrentLineIdGid = currentLineGid;
                }
                // The trace diameter is multiplied by 12 before it is mapped to a size id.
                long diameterId = table.sizes.getSizeIdFromRevitDiameter(place.Diameter * 12, 0);

                pieceCount++;
                // Weld end prep is two characters, start end then finish end, read below as
                // sprep[0] and sprep[1]. The first piece gets start+mid, the piece whose count
                // equals the number of traced pieces gets mid+end, and the rest get mid+mid. For a
                // new three-piece line: piece 1 start+mid, piece 2 mid+mid, piece 3 mid+end. When
                // the line already has pieces, pieceCount starts higher, which shifts these cases.
                if (isWeld)
                {
                    if (pieceCount == 1)
                        sprep = table.config.WeldStartPrepSingle + table.config.WeldMidPrepSingle;
                    else if (pieceCount == p.Pieces.Count)
                        sprep = table.config.WeldMidPrepSingle + table.config.WeldEndPrepSingle;
                    else
                        sprep = table.config.WeldMidPrepSingle + table.config.WeldMidPrepSingle;

                    bool forceStart = place.FirstFitting?.HasGroovedFittings ?? false;
                    bool forceEnd = place.fittings.Any(f => f.HasGroovedFittings);
                    bool forceThreadStart = place.FirstFitting?.HasThreadFittings ?? false;
                    bool forceThreadEnd = place.fittings.Any(f => f.HasThreadFittings);
                    // Threaded fittings force "T" at the end they sit on (FirstFitting for the
                    // start, any fitting in the list for the end). Grooved fittings then force "G"
                    // and run second, so they win when both apply: "BB" with a thread start and a
                    // grooved end becomes "TB", then "TG".
                    if (forceThreadStart || forceThreadEnd)
                        sprep = (forceThreadStart ? "T" : sprep[0].ToString()) + (forceThreadEnd ? "T" : sprep[1].ToString());

                    if (forceStart || forceEnd)
                        sprep = (forceStart ? "G" : sprep[0].ToString()) + (forceEnd ? "G" : sprep[1].ToString());
                }
                else
                {
                    bool forceStart = place.FirstFitting?.HasThreadFittings ?? false;
                    bool forceEnd = place.fittings.Any(f => f.HasThreadFittings);
                    if (forceStart || forceEnd)
                        sprep = (forceStart ? "T" : sprep[0].ToString()) + (forceEnd ? "T" : sprep[1].ToString());
                }

                // When the family's map entry has an empty component gid, the newest row in the
                // map table whose type_name equals the family name is used; with no such row the
                // gid stays "".
                string pipeComponentGid = p.PipeMap[place.FamilyName].ComponentGid;

                if (pipeComponentGid == "")
                {
                    // attempt to look up by passed family name and pull the most recent one
                    object o = SqlUtils.executeScalar("select component_gid from map where type_name='" + SqlUtils.fixText(place.FamilyName) + "' order by rowid desc ");
                    if (o != null)
                        pipeComponentGid = (string)o;

                }
                string pipeGid = Guid.NewGuid().ToString();
                // The piece row uses the running count for both piece_id and piece_name and stores
                // the traced length and Revit element id.
                sqlBatch += "insert into  '" + TableNamePieces + "'  (gid,line_gid,diameter_id,end_prep,color_name,piece_id,piece_name, length,element_id,pipe_type_gid) values ('" + pipeGid + "','" + currentLineGid + "','" + diameterId.ToString() + "','" + sqlText(sprep) + "','" + sqlText(sColor) + "','" + pieceCount.ToString() + "','" + pieceCount.ToString() + "','" + place.Length.ToString() + "','" + place.ElementId.ToString() + "','" + sqlText(pipeComponentGid) + "');";

                // Make-on is enabled when the weld or thread make-on setting contains "Y" in any
                // case; the fitting loop below can switch it off for this piece.
                bool makeItPiece = isWeld ? table.config.WeldMakeOn.ToUpper().Contains("Y") : table.config.ThreadMakeOn.ToUpper().Contains("Y");
                var firstFitting = place.FirstFitting;
                // Without make-on, the piece's first fitting is recorded as a loose part with
                // quantity 1 and may also add grooved couplings.
                if (firstFitting != null && !makeItPiece)
                {
                    table.looseParts.insertFromRevit("", lineName, firstFitting.FamilyName, firstFitting.TypeName, firstFitting.ElementId, table.sizes.getSizeString(firstFitting.Dimensions), firstFitting.PartNumber, 1);
                    addCoupling(pipeGid, lineName, firstFitting.ElementId, firstFitting.Dimensions, firstFitting.FamilyName);
                }


                // Label such as "L1.5", used to tag hangers and validation messages for this
                // piece.
                string linePieceId = lineName + "." + pieceCount.ToString();

                string lastWeldGid;
                // Subclass SQL for the piece's outlets; lastWeldGid receives the outlet gid that
                // weld make-on updates target.
                sqlBatch += createOutletsFromTrace(place, place.Diameter, pipeGid, pieceCount, lineName, out lastWeldGid);

                sqlBatch += traceSql.createHangersFromTrace(place.hangers, linePieceId);

                // prevFit catches back-to-back grooved couplings, MOCount counts flange handling
                // per piece so a later flange is dropped, and fitNum counts only fittings that
                // aren't sent straight to loose parts, so make-on applies to the first such
                // fitting.
                FabFittings.eFittings prevFit = 0;
                int MOCount = 0;
                int fitNum = 0;
                foreach (InterfaceFittings e in place.fittings)
                {
                    string pieceType = null;
                    string compoennGid = e.ComponentGid;
                    long matid = 0;
                    // only put connectors in the loose bucket. technically you should never
                    // get elbow and tee on the same id, but double headers do happen.
                    if (e.Component == FabFittings.eFittings.Double || e.Component == FabFittings.eFittings.Elbow90D)
                    {
                        table.looseParts.insertFromRevit(pipeGid, lineName, e.FamilyName, e.TypeName, e.ElementId, table.sizes.getSizeString(e.Dimensions), e.PartNumber);
                        prevFit = e.Component;
                        continue;
                    }
                    fitNum++;
                    string flangeGid = "";

                    // Flange handling runs once per piece, either when skipFlange is still set
                    // from an earlier piece or when this fitting is a flange. For thread lines
                    // with flange make-on set to "Y", it queues a zero-length piece at the same
                    // piece id and then sets that row's flange component, resolved part and
                    // make_on 'Y' in the outlet table.
                    if (MOCount == 0)
                    {
                        if (skipFlange || e.Component == FabFittings.eFittings.Flange)
                        {
                            MOCount++;
                            if (p.isWeldLine && table.config.WeldMakeOnFlange == "Y")
                                pieceType = table.config.WeldMakeOnFlangeType;
                            else if (p.isThreadLine && table.config.ThreadMakeOnFlange == "Y")
                            {
                                // skipFlange is declared outside the pipe loop, so a flange here
                                // makes the next piece's first counted fitting go through this
                                // block too.
                                skipFlange = e.Component == FabFittings.eFittings.Flange;
                                flangeGid = Guid.NewGuid().ToString();
                                sqlBatch += "insert into  '" + TableNamePieces + "'  (gid,line_gid,diameter_id,end_prep,color_name,piece_id,piece_name, length,element_id) values ('" + flangeGid + "','" + currentLineGid + "','" + diameterId.ToString() + "','" + sqlText(sprep) + "','" + sqlText(sColor) + "','" + pieceCount.ToString() + "','" + pieceCount.ToString() + "','" + (0).ToString() + "','" + place.ElementId.ToString() + "');";


                                string flangeGidAlt = table.config.ThreadMakeOnFlangeType;
                                pipeComponentGid = table.components.getPart(flangeGidAlt, e.Dimensions);
                                sqlBatch += "update " + TableNameOutlet + " set  component_gid='" + sqlText(flangeGidAlt) + "', component_part_gid='" + sqlText(pipeComponentGid) + "',  make_on='Y'  where gid='" + flangeGid + "';";

                            }
                            else
                                skipFlange = false;
                        }
                    }
                    // A fitting without a component gid is resolved by its fitting kind within the
                    // configured thread fitting subcategory.
                    if (compoennGid == null)
                        table.components.getComponent(e.Component, table.config.ThreadFittingSubCategoryGID, out compoennGid, out matid);

                    // Validation messages, logged against the line and piece label, flag a
                    // dimension count that differs from the expected outlet count for the fitting
                    // kind, an Elbow22D fitting with its angle, and a fitting without dimensions.
                    if (FabFittings.dFittingsOutlets.ContainsKey(e.Component) && compoennGid != "" && e.Dimensions.Count != FabFittings.dFittingsOutlets[e.Component])
                    {
                        string msg = "Outlet count mismatch :" + e.FamilyName + " " + e.TypeName;
                        table.messages.log(Messages.eNumber.eTooManyOutlets, linePieceId, msg, e.ElementId, currentLineGid);
                    }
                    if (e.Component == FabFittings.eFittings.Elbow22D)
                    {
                        string msg = "Invalid " + e.Info.ElbowAngle.ToString() + " degree angle on elbow fitting:" + e.FamilyName + " " + e.TypeName;
                        table.messages.log(Messages.eNumber.eElbowAngle, linePieceId, msg, e.ElementId, currentLineGid);
                    }
                    if (e.Dimensions.Count == 0)
                    {
                        string msg = "No fitting dimemsions :" + e.FamilyName + " " + e.TypeName;
                        table.messages.log(Messages.eNumber.eNoOutlets, linePieceId, msg, e.ElementId, currentLineGid);
                    }
                    // convert all to necessary pipe if one of the ends is threaded or if the fitting is a flange and at least one end is plain
                    if (!sprep.EndsWith("T") && !(sprep.EndsWith("P") && e.Component == FabFittings.eFittings.Flange))
                        makeItPiece = false;

                    // Only the first counted fitting can be made on; flanges take the configured
                    // make-on flange component. Couplings and reducing couplings get make_on 'B',
                    // other fittings 'Y'. The update targets lastWeldGid on weld lines and pipeGid
                    // otherwise. If no part matches the dimensions, a note and message are written
                    // and the fitting goes to loose parts instead of fabrication.
                    if (makeItPiece && fitNum == 1)
                    {
                        if (e.Component == FabFittings.eFittings.Flange)
                            compoennGid = p.isThreadLine ? table.config.ThreadMakeOnFlangeType : table.config.WeldMakeOnFlangeType;

                        pipeComponentGid = table.components.getPart(compoennGid, e.Dimensions);
                        string defaultMakeOn = e.Component == FabFittings.eFittings.Coupling || e.Component == FabFittings.eFittings.ReducingCoupling ? "B" : "Y";
                        if (pipeComponentGid != null)
                        {
                            sqlBatch += "update " + TableNameOutlet + " set  component_gid='" + sqlText(compoennGid) + "', component_part_gid='" + sqlText(pipeComponentGid) + "',  make_on='" + defaultMakeOn + "'  where gid='" + sqlText(isWeld ? lastWeldGid : pipeGid) + "';";
                            table.fabrication.add(pipeGid, currentLineGid, linePieceId, e.FamilyName, e.TypeName, e.ElementId, table.sizes.getSizeString(e.Dimensions), "fitting", TableNameOutlet);
                        }
                        else
                        {
                            defaultMakeOn = e.Component == FabFittings.eFittings.Coupling || e.Component == FabFittings.eFittings.ReducingCoupling ? "B" : "Y";
                            string notes = "A fitting was not found for:" + table.sizes.getSizeString(e.Dimensions) + " " + e.FamilyName + " " + e.TypeName + ". The item will be added to loose.";
                            sqlBatch += $"update {TableNameOutlet} set make_on='{defaultMakeOn}',notes='{SqlUtils.fixText(notes)}' where gid='{sqlText(isWeld ? lastWeldGid : pipeGid)}';";
                            table.messages.log(Messages.eNumber.eFittingNotFound, linePieceId, notes, e.ElementId, currentLineGid, "fitting", TableNameOutlet);
                            table.looseParts.insertFromRevit(pipeGid, lineName, e.FamilyName, e.TypeName, e.ElementId, table.sizes.getSizeString(e.Dimensions), e.PartNumber);
                        }

                    }
                    // a second flange on the end of one pipe is discarded.
                    else if (MOCount == 0 || e.Component != FabFittings.eFittings.Flange)
                    {
                        int qty = 1;
                        if (e.Component == FabFittings.eFittings.GroovedCoupling && e.Component == prevFit)
                        {
                            string msg = "Duplicate coupling found qty will be zero for fitting :" + e.FamilyName + " " + e.TypeName;
                            table.messages.log(Messages.eNumber.eDuplicateCoupling, linePieceId, msg, e.ElementId, currentLineGid);
                            qty = 0;
                        }
                        table.looseParts.insertFromRevit(pipeGid, lineName, e.FamilyName, e.TypeName, e.ElementId, table.sizes.getSizeString(e.Dimensions), e.PartNumber, qty);
                        addCoupling(pipeGid, lineName, e.ElementId, e.Dimensions, e.FamilyName);
                    }
                    prevFit = e.Component;

                }
            }
            // All queued line, piece and outlet SQL runs in one call, after the loose parts,
            // messages and fabrication rows written during the loop.
            SqlUtils.executeNonQuery(sqlBatch);
        }

        /// <summary>
        /// Only families whose upper-cased name contains "VPF" and "GROOVED" but not "COUPLING"
        /// qualify. On a copy of the dimensions, ADACAP fittings with two sizes and TEE MPT BRANCH
        /// fittings with three sizes have their second size zeroed. Non-zero sizes within 0.001 of
        /// each other are counted together, and one "Grooved Coupling" loose part per size carries
        /// that count. For example, a tee with [2, 1, 2] becomes [2, 0, 2] and yields one 2-inch
        /// entry with quantity 2.
        /// </summary>
        private void addCoupling(string gidPiece, string lineName, long elementId, List<double> dimensions, string familyName)
        {
            string upperName = familyName.ToUpper();
            if (upperName.Contains("VPF") && upperName.Contains("GROOVED") && !upperName.Contains("COUPLING"))
            {
                List<double> d = new List<double>();
                foreach (double dim in dimensions)
                    d.Add(dim);
                if (upperName.Contains("ADACAP") && d.Count == 2) d[1] = 0;
                if (upperName.Contains("TEE MPT BRANCH") && d.Count == 3) d[1] = 0;
                List<KeyValuePair<double, int>> couplingSizes = new List<KeyValuePair<double, int>>();

                foreach (double couplingSize in d)
                {
                    if (couplingSize != 0)
                    {
                        bool found = false;
                        for (int i = 0; i < couplingSizes.Count; i++)
                        {
                            if (Math.Abs(couplingSizes[i].Key - couplingSize) < .001)
                            {
                                couplingSizes[i] = new KeyValuePair<double, int>(couplingSizes[i].Key, couplingSizes[i].Value + 1);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                            couplingSizes.Add(new KeyValuePair<double, int>(couplingSize, 1));
                    }
                }

                foreach (var coupling in couplingSizes)
                {                    //junctions must get Grooved coupling no dim
                    List<double> cdim = new List<double> { coupling.Key };
                    table.looseParts.insertFromRevit(gidPiece, lineName, "Grooved Coupling", "Grooved Coupling", elementId, table.sizes.getSizeString(cdim), "", coupling.Value, false);
                }
            }


        }

        /// <summary>
        /// Base version queues no outlets and returns an empty lastGid; weld-style subclasses
        /// override it to supply outlet SQL.
        /// </summary>
        public virtual string createOutletsFromTrace(RevitTraceInterface.InterfacePipeLine pieces, double pipeDiameter, string gidPiece, long pieceId, string lineName, out string lastGid)
        {
            lastGid = "";
            return "";
        }

        public DataTable getAllLines()
        {
            // Returns every column of the non-deleted lines in id order.
            return SqlUtils.read("select wl.*  from " + TableName + " wl  where deleted_at is null order by wl.id");
        }

        /// <summary>
        /// Maps gid to line name for non-deleted lines; ToDictionary throws if a gid repeats.
        /// </summary>
        public Dictionary<string, string> getAllLinesForList()
        {
            return SqlUtils.read("select gid,line_name from " + TableName + " where deleted_at is null order by line_name;")
            .AsEnumerable()
            .ToDictionary(row => row.Field<string>(0), // key is id
            row => row.Field<string>(1));
        }
        /// <summary>
        /// Maps Revit element ids to "line.piece_name" for non-deleted pieces on the line that have
        /// a positive element id. When a typicalTags table exists, tags on the same line are added
        /// only if a piece doesn't already cover that element. UNION removes only identical rows,
        /// so one element id with two names makes ToDictionary throw.
        /// </summary>
        public Dictionary<long, string> getNodeMap(string gid)
        {
            string sql = "select p.element_id,l.line_name||'.'||p.piece_name  from " + TableNamePieces + " p  join " + TableName + " l on l.gid=p.line_gid   where p.deleted_at is null and  p.line_gid='" + gid + "' and p.element_id>0 ";
            if(SqlUtils.Exists("typicalTags"))
            sql +=    $@"
                    union 
                    select tt.element_id,l.line_name||'.'||tt.piece_name
                    from typicalTags tt
                    left join {TableName} l on l.gid = tt.line_gid 
                    where tt.line_gid='{gid}' and tt.element_id > 0 and tt.deleted_at IS NULL 
                    and l.line_name is not null
                    and tt.element_id not in (
                        select p2.element_id 
                        from {TableNamePieces} p2 
                        where p2.deleted_at is null and p2.line_gid='{gid}' and p2.element_id > 0
                    )
                   

";
            return SqlUtils.read(sql)
            .AsEnumerable()
            .ToDictionary(row => row.Field<long>(0), // key is id
            row => row.Field<string>(1));

        }

        /// <summary>
        /// Removes validation messages with eid below 500 for the whole table; higher eids are
        /// kept.
        /// </summary>
        internal void clearAllErrors(string tableName)
        {
            SqlUtils.executeNonQuery("delete from messages where eid<500 and table_name='" + tableName + "';");
        }
        /// <summary>
        /// Same removal as clearAllErrors, limited to the messages of one line.
        /// </summary>
        internal void clearErrors(string lineGid)
        {
            SqlUtils.executeNonQuery("delete from messages where eid<500 and line_gid='" + lineGid + "';");
        }

        /// <summary>
        /// Names of non-deleted lines tied to this Revit element id; more than one name shows the
        /// element is used more than once.
        /// </summary>
        internal List<string> getDups(long elementId)
        {
            return SqlUtils.read(" select line_name as name" + "   from " + TableName + " tp  where tp.deleted_at is null and tp.element_id='" + elementId.ToString() + "'").AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }

        /// <summary>
        /// Advances the configured default line name from the current line of the thread or weld
        /// table.
        /// </summary>
        public static void setNextLineName(bool isThread)
        {
            if (isThread)
                table.config.ThreadLineName = utils.nextLineName(table.threadLines.TableName, table.threadLines.CurrentLineIdGid);
            else
                table.config.WeldLineName = utils.nextLineName(table.weldLines.TableName, table.weldLines.CurrentLineIdGid);
        }

        /// <summary>
        /// Gets all Element IDs associated with the trace. This is done to clear and rebuild the trace to revit link most efficiently, rather than wiping out all revit elements and rebuilding the entire upload.
        /// </summary>
        /// <returns></returns>
        internal static HashSet<long> getAllElementIds()
        {
            // UNION also drops repeated ids across the weld, thread and outlet tables; outlets
            // contribute pipe_element_id.
            return SqlUtils.read("select element_id as eid from weldLines where deleted_at is null union " +
                            "select element_id as eid from weldPieces where deleted_at is null union " +
                            "select pipe_element_id as eid from weldOutlets where deleted_at is null union " +
                            "select element_id as eid from threadLines where deleted_at is null union " +
                            "select element_id as eid from threadPieces where deleted_at is null; ").AsEnumerable().Select(p => p.Field<long>(0)).ToHashSet();
        }

        internal static long readLines()
        {
            // Total count in one scalar query; weld, thread and hanger lines exclude soft-deleted
            // rows, while loose parts and ISP drop lines are counted in full.
            object ssss = SqlUtils.executeScalar(@"
                    SELECT 
                        (SELECT COUNT(gid) FROM weldlines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM threadLines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM hangerLines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM LooseParts) + 
                        (SELECT COUNT(gid) FROM ISPDropLines) AS totalCount;", true);

            // A null result counts as 0; otherwise the value is converted to long.
            if (ssss == null)
                return 0;
            else return Convert.ToInt64(ssss);
        }
        #region lineCount
        // Method to read line counts from the database
        internal static void readLines(out long weldLines, out long threadLines, out long hangerLines, out long looseParts, out long ISPDropLines)
        {
            // Outputs are zeroed first, so a failed query leaves zeros and only logs a warning.
            weldLines = 0;
            threadLines = 0;
            hangerLines = 0;
            looseParts = 0;
            ISPDropLines = 0;

            try
            {
                // SQL query to get all counts in a single call
                DataTable result = SqlUtils.read(@"
                    SELECT 
                        (SELECT COUNT(gid) FROM weldlines WHERE deleted_at IS NULL) AS weldCount,
                        (SELECT COUNT(gid) FROM threadLines WHERE deleted_at IS NULL) AS threadCount,
                        (SELECT COUNT(gid) FROM hangerLines WHERE deleted_at IS NULL) AS hangerCount,
                        (SELECT COUNT(gid) FROM LooseParts ) AS loosePartsCount,
                        (SELECT COUNT(gid) FROM ISPDropLines) AS ISPDropCount;");

                if (result != null && result.Rows.Count > 0)
                {
                    DataRow row = result.Rows[0];
                    weldLines = Convert.ToInt64(row["weldCount"]);
                    threadLines = Convert.ToInt64(row["threadCount"]);
                    hangerLines = Convert.ToInt64(row["hangerCount"]);
                    looseParts = Convert.ToInt64(row["loosePartsCount"]);
                    ISPDropLines = Convert.ToInt64(row["ISPDropCount"]);
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevit, "Failed to read line counts: " + ex.Message);
            }
        }
        #endregion
    }
}
