/*
 * Provides shared logic for a kind of line table (weld, thread or ISP drop) stored in SQLite. Each
 * instance is aimed at a line table, a pieces table and an outlet table through its virtual name
 * properties, and builds its SQL text against them. Reading fills dtLine and rowMap and picks a
 * current line, whose first piece becomes the current piece; inserts, copies and deletes write
 * rows and then raise the static LineChanged event so listeners can refresh. createLineFromTrace
 * turns a Revit trace into one batch of SQL for the line, its pieces, outlets and hangers, while
 * loose parts, couplings, fabrication rows and messages are written by separate calls as it goes.
 * Subclasses supply defaults and outlet SQL by overriding getDefaults and createOutletsFromTrace.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using BelsaVia;
using LorneBex;
using vListReports;
using static BelsaVia.log;
using static ZenbeRel.res;

using RevitTraceInterface;
using static vListData.table;
using static vListData.Messages;
using System.Data.SQLite;
using RevitCmdNameSpace;

namespace vListData
{
    public class Lines
    {
        //  TABLE NAMES
        public virtual string TableName { get; set; }
        /// <summary>
        /// Table of pieces whose line_gid column holds the gid of a row in TableName; it is used
        /// for copying, first-piece lookup, node maps and trace inserts.
        /// </summary>
        public virtual string TableNamePieces { get; set; }
        /// <summary>
        /// Table that the trace code updates with component_gid, component_part_gid and make_on;
        /// the weld insert in insertNewLinePieceProcess writes to weldOutlets by literal name
        /// instead.
        /// </summary>
        public virtual string TableNameOutlet { get; set; }

        /// <summary>
        /// Captions are rebuilt through Str on every get rather than stored, so each read returns
        /// whatever Str gives at the time of the call.
        /// </summary>
        public static string strSectionId { get { return Str("Line Id"); } }
        public static string strRefNum { get { return Str("Ref Num"); } }
        public static string strBreakMark { get { return Str("Piece Type"); } } //Formerly break mark
        public static string strBreakMarkHdr { get { return Str("New"); } }
        /// <summary>
        /// Two-word captions join their parts with Environment.NewLine so the caption splits across
        /// two lines.
        /// </summary>
        public static string strRunLength { get { return Str("Run") + Environment.NewLine + Str("Length"); } }
        public static string strLength { get { return Str("Length"); } }
        public static string strCenterLength { get { return Str("Center") + Environment.NewLine + Str("Length"); } }
        public static string strFitting { get { return Str("Fitting"); } }
        public static string strFitSizes { get { return Str("Sizes"); } }
        public static string strFitPos { get { return Str("Position"); } }
        public static string strDiameter { get { return Str("Diameter"); } }
        public static string strColorCode { get { return Str("Color Code"); } }
        public static string strPipeType { get { return Str("Pipe Name"); } }
        public static string strEndPrep { get { return Str("End Prep"); } }
        public static string strCoupling { get { return Str("Coupling"); } }
        public static string strCouplingEnd { get { return Str("Coupling End"); } }
        public static string strCouplingEndHdr { get { return Str("Coupling") + Environment.NewLine + Str("End"); } }
        public static string strNumDups { get { return Str("Num Dups"); } }
        public static string strNumDupsHdr { get { return Str("Qty"); } }
        public static string strMakeOn { get { return Str("Make On"); } }
        public static string strNotes { get { return Str("Notes"); } }
        public static string strNotesThread { get { return Str("Notes"); } }
        /// <summary>
        /// Cached result of read(); it is set to null when the table-change event fires, and
        /// isEmpty then treats it as empty.
        /// </summary>
        public DataTable dtLine { get; set; }
        /// <summary>
        /// Counts every row of TableName, soft-deleted ones included, unlike isEmptyCheck, which
        /// filters on deleted_at.
        /// </summary>
        public long count
        {
            get
            {
                return (long)SqlUtils.executeScalar("select count() from "
                     + TableName
                     , true);
            }
        }
        /// <summary>
        /// Looks only at the cached table, so it reports empty both before the first read and after
        /// a table change has cleared the cache.
        /// </summary>
        public virtual bool isEmpty
        {
            get
            {
                return dtLine == null || dtLine.Rows.Count == 0;
            }
        }
        public DataRow row { get; set; }
        /// <summary>
        /// Backing field for CurrentLineIdGid; it starts empty so that the first read(bool) picks
        /// the first row's gid.
        /// </summary>
        private string currentLineGid_ { get; set; } = "";
        /// <summary>
        /// Backing field for CurrentPieceGid, reset whenever the current line changes.
        /// </summary>
        private string currentPieceGid_ { get; set; } = "";
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Maps each row's gid to its DataRow in dtLine; read(bool) builds a new dictionary each
        /// time, so rows from an earlier read never linger.
        /// </summary>
        public Dictionary<string, DataRow> rowMap = new Dictionary<string, DataRow>();
        public Lines()
        {
            // Removing the handler before adding it means this instance's handler is attached at
            // most once.
            table.tableChangedEvent -= Table_tableChangedEvent;
            table.tableChangedEvent += Table_tableChangedEvent;
        }
        /// <summary>
        /// Any table-change action drops the cache and clears the current line; through
        /// CurrentLineIdGid's setter this also sets the current piece to empty. The next read(bool)
        /// then selects the first row again.
        /// </summary>
        private void Table_tableChangedEvent(string action)
        {
            dtLine = null;
            CurrentLineIdGid = "";
        }
        /// <summary>
        /// Queries the database rather than the cache; a null scalar and a zero count of undeleted,
        /// named lines both count as empty.
        /// </summary>
        public bool isEmptyCheck()
        {
            var ret = SqlUtils.executeScalar("select count(line_name) from "
                 + TableName
                 + "  where deleted_at is null;"
                 , true);
            return ret == null || (long)ret == 0;
        }
        /// <summary>
        /// Returns undeleted lines with only their name, quantity, notes, element and pipe type
        /// columns, without the image and error columns that read() adds.
        /// </summary>
        public DataTable readRaw()
        {
            string q = "select line_name,qty,notes,element_id,pipe_type"
            + " from "
            + TableName
            + "  where deleted_at is null;";
            return SqlUtils.read(q);
        }

        /// <summary>
        /// Builds the grid source. The error columns are selected as constants (empty text and 0),
        /// the three image column fragments from configCommon are spliced in, and only the ISP drop
        /// table gets the fabricate column. Rows come back in id order.
        /// </summary>
        public DataTable read()
        {

            string cmd = "select wl.id,wl.gid,wl.line_name "
               + " ,qty"
               + ", '' error_text"
               + ", '' as error_column_name"
               + ",0 as error_number"
               + ", wl.element_id "
               + configNameSpace.configCommon.loc_image
               + configNameSpace.configCommon.add_image
               + configNameSpace.configCommon.del_image
               + (TableName == ispDropLines.TableName ? ",fabricate" : "")
               + " from " + TableName + " wl"
               + " where wl.deleted_at is null "
               + " order by wl.id";

            DataTable dt = SqlUtils.read(cmd);
            dt.TableName = TableName;

            return dt;
        }
        /// <summary>
        /// Reloads dtLine and rowMap. The current line is only set when none is selected and at
        /// least one row exists, so an existing selection is kept. Pass false to refresh without
        /// raising LineChanged.
        /// </summary>
        public void read(bool bEvent = true)
        {

            dtLine = read();
            if (CurrentLineIdGid == "" && dtLine.Rows.Count > 0)
            {
                CurrentLineIdGid = (string)dtLine.Rows[0]["gid"];
            }
            rowMap = new Dictionary<string, DataRow>();
            foreach (DataRow rr in dtLine.Rows)
            {
                rowMap[(string)rr["gid"]] = rr;
            }
            if (bEvent) weldLineChangedEx("read", TableName, CurrentLineIdGid);
        }

        public int pieceCount { get; private set; }


        /// <summary>
        /// Writes the value through Update.saveNowProject for the row with this gid. The value is
        /// cast to string, so callers must pass a string or the cast throws. Renaming a line also
        /// sends the line's element-to-name map from getNodeMap to vListCommands.changeNodeName,
        /// because node names are built from line_name. Always returns true.
        /// </summary>
        internal bool setLineFieldValue(string gid, string fieldName, object value)
        {
            Update.saveNowProject(TableName
                , fieldName
                , (string)value
                , " where gid='" + gid + "'", "");

            if (fieldName == "line_name")
            {
                vListCommands.changeNodeName(getNodeMap(gid));
            }
            return true;
        }

        /// <summary>
        /// Reports a clash only when enforceUniqueLines is "on"; otherwise any name passes. The row
        /// being edited is excluded by gid, so keeping its own name is not a duplicate, and
        /// soft-deleted lines don't count.
        /// </summary>
        internal bool dupLineNameCheck(string rowGid, string v)
        {
            if (configNameSpace.config_vList.enforceUniqueLines != "on")
            {
                return false;
            }
            long cnt = (long)SqlUtils.executeScalar("select count(line_name) from "
                + TableName
                + "  where deleted_at is null and line_name='"
                + SqlUtils.fixText(v)
                + "' and gid!='"
                + rowGid
                + "';", true);
            return cnt > 0;
        }
        /// <summary>
        /// With auto-increment off the new line gets an empty name; otherwise utils.nextLineName
        /// derives it from the table and the current line. Failures are reported through fatal
        /// instead of being thrown to the caller.
        /// </summary>
        internal void insertNewLinePiece()
        {
            try
            {
                if (configNameSpace.config_vList.autoIncrementNewLines != "on")
                {
                    insertNewLinePieceProcess("");
                    return;
                }
                string name = utils.nextLineName(TableName, CurrentLineIdGid);
                insertNewLinePieceProcess(name);

            }
            catch (Exception e)
            {
                fatal(eApp.vList, "line insertNewLinePiece() error:" + e.Message, true);
            }
        }

        internal void duplicateLinePieceOutlets()
        {
            //  copies the lin and all the lines peices
            //  used to copy lines with custom configurations, lots of fittings.
            string prevLineGid = CurrentLineIdGid;
            // The copy gets the next line name and a fresh gid, and only the line row is inserted
            // here; its pieces come from the type-specific duplicate helpers below.
            string newLineName = utils.nextLineName(TableName, CurrentLineIdGid);
            string newLineGid = System.Guid.NewGuid().ToString();
            SqlUtils.executeNonQuery("insert into " + TableName +
                  "  (gid,line_name) values " +
                  "('" + newLineGid + "','" + SqlUtils.fixText(newLineName) + "' ); ");

            // Reads every piece of the source line, soft-deleted ones included, because the query
            // has no deleted_at filter.
            DataTable dt = SqlUtils.read("select * from " + TableNamePieces + " where line_gid='" + prevLineGid + "';");

            foreach (DataRow line in dt.Rows)
            {
                // Only the in-memory row is changed, so each duplicate call receives a piece that
                // already points at the new line.
                line["line_gid"] = newLineGid;
                // Each table kind copies its pieces through its own helper; a table that matches
                // none of the three gets the line row alone.
                if (TableName == weldLines.TableName)
                {
                    weldOutlet.duplicate(line, "h");
                }
                else if (TableName == threadLines.TableName)
                {
                    threadPieces.duplicate(line, "h");
                }
                else if (TableName == ispDropLines.TableName)
                {
                    ispDropPieces.duplicate(line, "h");
                }
            }

            // Selecting the copy also moves CurrentPieceGid to its first piece before listeners
            // are told.
            CurrentLineIdGid = newLineGid;




            weldLineChangedEx("duplicate", TableName, CurrentLineIdGid);

        }

        internal void insertNewLinePieceProcess(string newLineName)
        {
            //  inserts a new line with one pipe piece from the defaults, and for weld lines a single outlet
            try
            {
                // All inserts are concatenated into one command text on the shared project
                // connection and run with a single ExecuteNonQuery.
                using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {


                    // Defaults come from the subclass override of getDefaults; the base version
                    // yields empty strings and a zero diameter id.
                    getDefaults(out string defaultPipeCom
                        , out long diameterId
                        , out string endPrep
                        , out string defaultColor
                        , out string defaultMakeOn
                        , out bool isWeld);

                    // A new line always starts with a single piece numbered 1.
                    long pieceId = 1;
                    string gidComponent = defaultPipeCom;
                    // The length stored on the piece is the pipe length of the default component.
                    table.components.getPipeLength(gidComponent, out string description, out double length);
                    description = SqlUtils.fixText(description);

                    string gidLine = System.Guid.NewGuid().ToString();

                    string q = "insert into " + TableName +
                         "  (gid,line_name) values " +
                         "('" + gidLine + "','" + SqlUtils.fixText(newLineName) + "' ); ";


                    // The piece is tied to the new line through line_gid, so both rows must go out
                    // in the same batch or the piece refers to a line that does not exist.
                    string gidPiece = System.Guid.NewGuid().ToString();
                    q += "insert into  " + TableNamePieces +
                        " (gid,line_gid,diameter_id,end_prep,color_name,piece_id,pipe_type_gid,length,make_on)"
                            + " values "
                            + "('"

                            + gidPiece + "','"
                            + gidLine + "','"
                            + diameterId.ToString() + "','"
                            + endPrep + "','"
                            + defaultColor + "','"
                            + pieceId.ToString() + "','"
                            + gidComponent + "','"
                            + length.ToString() + "','"
                            + defaultMakeOn + "'); ";

                    // Only a table named exactly WeldLines gets the extra outlet row. It is linked
                    // by weld_piece_gid, uses outlet_id 1, sets d1 and diameter_id to the piece's
                    // diameter, and has zero fitting position and lengths.
                    if (TableName == "WeldLines")
                    {
                        //  add a single outlet
                        string gidOutlet = System.Guid.NewGuid().ToString();
                        q += "insert into weldOutlets "
                            + " (gid,weld_piece_gid,piece_id,outlet_id,d1,diameter_id"
                            + ",component_gid"
                            + ",fitting_pos"
                            + ",  center_length,run_length,make_on)"
                            + " values "
                            + "('"

                            + gidOutlet + "','"
                            + gidPiece + "','"
                            + pieceId.ToString() + "',"
                            + "1" + ",'"  //outlet id
                            + diameterId.ToString() + "','"
                            + diameterId.ToString() + "','"
                            + "" + "','"
                            + "0" + "','"
                            + 0.ToString() + "','"
                            + 0.ToString() + "','"
                            + defaultMakeOn + "'); ";
                    }

                    cmd.CommandText = q;
                    cmd.ExecuteNonQuery();

                    // Setting the current line before raising insert lets listeners read the new
                    // line and its first piece.
                    CurrentLineIdGid = gidLine;

                    weldLineChangedEx("insert", TableName, CurrentLineIdGid);
                }

            }
            catch (Exception e)
            {
                fatal(eApp.vList, TableName + " insertNewLinePieceProcess() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Base defaults are empty; subclasses override this to supply the component, diameter, end
        /// prep, color and make-on values that insertNewLinePieceProcess writes.
        /// </summary>
        public virtual void getDefaults(out string defaultPipeComponent, out long diameterId, out string defaultEndPrep, out string defaultColor, out string defaultMakeOn, out bool isWeld)
        {
            defaultPipeComponent = "";
            diameterId = 0;
            defaultEndPrep = "";
            defaultColor = "";
            defaultMakeOn = "";
            isWeld = false;
        }

        /// <summary>
        /// Deletion goes through Update.cascadeDeleteProject. The validation for the matching table
        /// then runs, with thread line validation as the fallback for any other table, followed by
        /// Revit import validation and finally LineChanged with the deleted gid.
        /// </summary>
        internal void delete(string gid)
        {
            Update.cascadeDeleteProject(TableName, new List<string> { gid });
            if (TableName == weldLines.TableName)
            {
                Validate.validateWeldLines();
            }
            else if (TableName == ispDropLines.TableName)
            {
                Validate.validateISPDropLines();
            }
            else
            {
                Validate.validateThreadLines();
            }
            Validate.validateRevitImport();
            LineChanged?.Invoke("delete", TableName, gid);
        }




        /// <summary>
        /// Static event shared by all Lines instances. Handlers receive the action ("read",
        /// "insert", "duplicate" or "delete"), the table name and a gid, so they must check the
        /// table name to tell instances apart.
        /// </summary>
        public delegate void weldLineChangedEventDelegate(string action, string tableName, string gid);
        public static event weldLineChangedEventDelegate LineChanged;
        public void weldLineChangedEx(string action, string tableName, string gid)
        {
            LineChanged?.Invoke(action, tableName, gid);
        }
        /// <summary>
        /// Assigning a different gid looks up that line's first piece and makes it current;
        /// assigning the same gid does nothing, so the piece selection is kept.
        /// </summary>
        public string CurrentLineIdGid
        {
            get { return currentLineGid_; }
            set
            {
                if (currentLineGid_ != value)
                {
                    currentLineGid_ = value;
                    CurrentPieceGid = GetFirstPieceOnLine(currentLineGid_);
                }
            }
        }


        /// <summary>
        /// An empty gid returns an empty string without a query. Otherwise the first undeleted
        /// piece is read as a scalar, with a second query ordered by ROWID and limited to 1 if the
        /// first returns null. Errors go to fatal and the method then returns an empty string.
        /// </summary>
        private string GetFirstPieceOnLine(string lineGid)
        {
            if (lineGid == "")
            {
                return "";
            }
            try
            {
                using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    var n = SqlUtils.executeScalar(
                        "select gid from '" + TableNamePieces + "'  where deleted_at is null and line_gid='" + lineGid + "';"
                        , true);
                    if (n != null)
                    {
                        return n.ToString();
                    }
                    else
                    {
                        n = SqlUtils.executeScalar(
                            "select gid from '" + TableNamePieces + "' where deleted_at is null and line_gid='" + lineGid + "' order by ROWID LIMIT 1"
                            , true);
                        if (n != null)
                        {
                            return n.ToString();
                        }
                    }
                    return "";
                }
            }
            catch (Exception e)
            {
                fatal(eApp.vList, "GetFirstPieceOnLine() error:" + e.Message, true);
            }
            return "";
        }
        public string CurrentPieceGid
        {
            // The setter only stores the value and raises no event; fireEvent raises
            // updatePipePieceImage separately.
            get { return currentPieceGid_; }
            set
            {
                if (currentPieceGid_ != value)
                {
                    currentPieceGid_ = value;
                }
            }
        }
        public delegate void selectedPieceIdChangedEventDelegate(string pieceGid, string pieceName);
        public static event selectedPieceIdChangedEventDelegate updatePipePieceImage;
        /// <summary>
        /// Raises the static updatePipePieceImage event with the given gid and name, if anyone has
        /// subscribed.
        /// </summary>
        public void fireEvent(string value, string pieceName)
        {
            updatePipePieceImage?.Invoke(value, pieceName);
        }

        /// <summary>
        /// Outputs default to "unknown" and 0, and keep those values when no row matches or an
        /// error is reported. An outlet gid is first swapped for its weld_piece_gid. The query
        /// matches the gid as either a piece or a line, and the name is line_name, a dot and
        /// piece_id; for example, line A3 with piece 2 gives A3.2.
        /// </summary>
        public void getPipeName(string pieceGid, out string name, out double pipeLength)
        {
            name = "unknown";
            pipeLength = 0;
            try
            {
                //  if the gid is an outlet, use its piece gid
                object o = SqlUtils.executeScalar("select weld_piece_gid from WeldOutLets where gid='" + pieceGid + "'", true);
                if (o != null)
                {
                    pieceGid = o.ToString();
                }
                DataTable dt = SqlUtils.read(
                    "select c.pipe_length"
                    + ", line_name || '.' || piece_id as pipe_name "
                    + " from " + TableName
                    + " join '" + TableNamePieces
                    + "' on " + TableName + ".gid=" + TableNamePieces + ".line_gid"
                    + " join components c on c.gid=" + TableNamePieces + ".pipe_type_gid "
                    + "  where " + TableNamePieces + ".gid='" + pieceGid + "' or " + TableName + ".gid='" + pieceGid + "' ;");
                if (dt.Rows.Count == 0)
                {
                    return;
                }
                pipeLength = (double)dt.Rows[0]["pipe_length"];
                name = (string)dt.Rows[0]["pipe_name"];

            }
            catch (Exception e)
            {
                fatal(eApp.vList, "getPipeName() error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Queues line, piece, outlet, hanger and update statements in q and runs them once at the
        /// end. Name, color and pipe component come from the weld settings for the weld table and
        /// from the thread settings for any other table.
        /// </summary>
        internal void createLineFromTrace(InterfacePaths p)
        {


            string q = "";
            string lineGid_ = "";
            long pieceId = 0;
            bool isWeldLine = TableName == weldLines.TableName;
            string lineName = isWeldLine ? config.WeldLineName : config.ThreadLineName;
            string endPrep = config.ThreadEndPrep;
            string defaultColor = isWeldLine ? config.WeldColor : config.ThreadColor;
            string defaultPipeCom = isWeldLine ? config.WeldPipeCom : config.ThreadPipeCom;
            // Declared outside the piece loop, so its value carries from one piece to the next.
            bool bFirstMakeOnFlange = false;

            //  import equipment and associated components
            p.ExtraElements.ForEach(e =>
            {
                if(e.FlexLength > 0)
                {
                    var rounded = Math.Ceiling(e.FlexLength * 12);
                    looseParts.insertFromRevit("", lineName, $"{e.FamilyName} {rounded}\"", $"{e.TypeName} {rounded}\"", e.ElementId, sizes.getSizeString(e.Dimensions), e.PartNumber, 1, true);
                }
                else
                    looseParts.insertFromRevit("", lineName, e.FamilyName, e.TypeName, e.ElementId, sizes.getSizeString(e.Dimensions), e.PartNumber, 1, true);

            });



            //  read the Revit and add all pieces as pipe components
            foreach (var w in p.Pieces)
            {
                // The line is looked up once a trace, at the first pipe with a component. A line
                // that already has this name is appended to, and numbering continues from its
                // highest piece_id. For example, a max of 4 means the next piece is 5.
                if (w.ComponentGid != "" && lineGid_ == "")
                {

                    DataTable dtLine = SqlUtils.read(
                        "select t.gid,max(piece_id) " +
                        " from '" + TableName +
                        "' t " +
                        " join '" + TableNamePieces + "' tp on t.gid=tp.line_gid" +
                        " where line_name='" + SqlUtils.fixText(lineName) + "'");

                    // An aggregate query with max() returns one row even when nothing matches, so
                    // the empty gid check, not the row count, decides whether the line exists.
                    if ((dtLine.Rows.Count > 0) && (dtLine.Rows[0][0].ToString() != ""))
                    {
                        lineGid_ = (string)dtLine.Rows[0][0];
                        pieceId = (long)dtLine.Rows[0][1];
                    }
                    else
                    {
                        // The new line row is only queued in q, so it reaches the database when
                        // the batch runs at the end; the piece inserts in the same batch already
                        // use lineGid_.
                        lineGid_ = System.Guid.NewGuid().ToString();
                        q += "insert into '" + TableName +
                              "'  (gid,line_name,element_id) values " +
                              "('" + lineGid_ + "','" + SqlUtils.fixText(lineName) + "','" + w.ElementId.ToString() + "' ); ";
                    }

                    // For an existing line this also selects its first stored piece through
                    // CurrentLineIdGid's setter.
                    CurrentLineIdGid = lineGid_;

                }

                // Example: a diameter of 0.1667 becomes about 2 after multiplying by 12, and that
                // value is used for the size id lookup.
                long diameterId = table.sizes.getSizeIdFromRevitDiameter(w.Diameter * 12); //Diameter as inches

                // Numbering continues from the existing max, or from 0 for a new line, so a new
                // line's first piece is 1.
                pieceId++;


                // Weld end prep is two characters, one for the start and one for the end; the
                // config prep strings must give at least two, since both positions are indexed.
                // Piece 1 gets start+mid, a piece whose number equals the trace's piece count gets
                // mid+end, and the others get mid+mid. Thread and then groove fittings override
                // one side, so a groove wins on a side that has both.
                if (isWeldLine)
                {
                    if (pieceId == 1)
                        endPrep = table.config.WeldStartPrepSingle + table.config.WeldMidPrepSingle;
                    else if (pieceId == p.Pieces.Count)
                        endPrep = table.config.WeldMidPrepSingle + table.config.WeldEndPrepSingle;
                    else
                        endPrep = table.config.WeldMidPrepSingle + table.config.WeldMidPrepSingle;

                    // The start side looks only at FirstFitting, while the end side is set if any
                    // entry in fittings qualifies.
                    bool bStartGroove = w.FirstFitting?.HasGroovedFittings ?? false;
                    bool bEndGroove = w.fittings.Any(f => f.HasGroovedFittings);
                    bool bStartThread = w.FirstFitting?.HasThreadFittings ?? false;
                    bool bEndThread = w.fittings.Any(f => f.HasThreadFittings);

                    if (bStartThread || bEndThread)
                        endPrep = (bStartThread ? "T" : endPrep[0].ToString()) + (bEndThread ? "T" : endPrep[1].ToString());
                    if (bStartGroove || bEndGroove)
                        endPrep = (bStartGroove ? "G" : endPrep[0].ToString()) + (bEndGroove ? "G" : endPrep[1].ToString());
                }
                else
                {
                    // Thread lines reset to the configured prep for every piece, and only thread
                    // fittings override a side; for example, XX with a threaded first fitting
                    // becomes TX.
                    endPrep = config.ThreadEndPrep;
                    bool bStartThread = w.FirstFitting?.HasThreadFittings ?? false;
                    bool bEndThread = w.fittings.Any(f => f.HasThreadFittings);
                    if (bStartThread || bEndThread)
                        endPrep = (bStartThread ? "T" : endPrep[0].ToString()) + (bEndThread ? "T" : endPrep[1].ToString());
                }

                // The family must be a key in PipeMap. When its component gid is empty, the most
                // recently added map row for that family is used; with none, the piece is stored
                // with an empty pipe_type_gid.
                string gidComponent = p.PipeMap[w.FamilyName].ComponentGid;
                if (gidComponent == "")
                {
                    var k = SqlUtils.executeScalar(
                        "select component_gid from map where type_name='" +
                        SqlUtils.fixText(w.FamilyName) + "' order by rowid desc ", true);
                    if (k != null)
                    {
                        gidComponent = (string)k;
                    }
                }

                #region insert pipe pieces

                string gidPiece = System.Guid.NewGuid().ToString();

                // piece_name is written as the piece number in text, which getNodeMap uses to
                // build names such as A3.2.
                q += "insert into  '" + TableNamePieces  +
                        "'  (gid,line_gid,diameter_id,end_prep,color_name,piece_id,piece_name, length,element_id,pipe_type_gid)" +
                        " values " +
                        "('" +

                        gidPiece + "','" +
                        lineGid_ + "','" +
                        diameterId.ToString() + "','" +
                        endPrep + "','" +
                        defaultColor + "','" +
                        pieceId.ToString() + "','" +
                        pieceId.ToString() + "','" +
                        w.Length.ToString() + "','" +
                        w.ElementId.ToString() +
                        "','" + gidComponent + "');";

                // Make-on is on when the weld or thread MakeOn setting contains a Y in any case,
                // for example "yes" or "Y".
                bool makeOn = isWeldLine ? table.config.WeldMakeOn.ToUpper().Contains("Y") : table.config.ThreadMakeOn.ToUpper().Contains("Y");


                // Without make-on, the first fitting is recorded as a loose part and, when it is a
                // grooved VPF family, also as grooved couplings.
                InterfaceFittings w2 = w.FirstFitting;
                if (w2 != null && !makeOn)
                {
                    looseParts.insertFromRevit("", lineName, w2.FamilyName, w2.TypeName, w2.ElementId, sizes.getSizeString(w2.Dimensions), w2.PartNumber, 1, true);
                    addCoupling(gidPiece, lineName, w2.ElementId, w2.Dimensions, w2.FamilyName);
                }

                // Marks such as A3.2 (line name, a dot, then the piece number) tag the messages
                // and hangers for this piece.
                string strMarkLocPiece = lineName + "." + pieceId.ToString();
                // The outlet SQL comes from the subclass override; lastGid, the last outlet it
                // created, is the row that weld make-on updates target.
                q += createOutletsFromTrace(w, w.Diameter, gidPiece, pieceId, lineName, out string lastGid);
                q += traceSql.createHangersFromTrace(w.hangers, strMarkLocPiece);
                #endregion

                // Per-piece state: the previous fitting kind is used to spot back-to-back
                // couplings, the flange counter limits make-on flange handling to one flange, and
                // the fitting counter ignores couplings and notches.
                FabFittings.eFittings lastComponent = 0;
                int nMakeOnFlangeCount = 0;
                int nFittingCount = 0;

                foreach (var f in w.fittings)
                {
                    string revitComponentGid = null;
                    string outletComponentGid = f.ComponentGid;
                    long pieceElementId = 0;


                    //  if this is a coupling or notch, it goes to the looseparts
                    if (f.Component == FabFittings.eFittings.COUPLING || f.Component == FabFittings.eFittings.Notch)
                    {
                        // Couplings and notches go straight to loose parts on this piece and skip
                        // the outlet, make-on and counting steps, though they still count as the
                        // last component.
                        looseParts.insertFromRevit(gidPiece, lineName, f.FamilyName, f.TypeName, f.ElementId, sizes.getSizeString(f.Dimensions), f.PartNumber, 1, true);
                        lastComponent = f.Component;
                        continue;
                    }

                    //else create outlet and pipe rows

                    nFittingCount++;
                    //  see if there is a first peice flange
                    string gidFlangeOutlet = "";
                    if (nMakeOnFlangeCount == 0)
                    {
                        if (bFirstMakeOnFlange || f.Component == FabFittings.eFittings.FLANGE)
                        {
                            nMakeOnFlangeCount++;
                            if (p.isWeldLine && table.config.WeldMakeOnFlange == "Y")
                            {
                                string flangeTypeSearch = table.config.WeldMakeOnFlangeType;
                            }
                            else if (p.isThreadLine && table.config.ThreadMakeOnFlange == "Y")
                            {
                                bFirstMakeOnFlange = f.Component == FabFittings.eFittings.FLANGE;

                                // For thread lines with ThreadMakeOnFlange set to Y, a zero-length
                                // piece row with the same piece number is queued, then given the
                                // make-on flange type, its part for the fitting's dimensions, and
                                // make_on Y.
                                gidFlangeOutlet = System.Guid.NewGuid().ToString();
                                q += "insert into  '" + TableNamePieces + 
                                    "'  (gid,line_gid,diameter_id,end_prep,color_name,piece_id,piece_name, length,element_id) values " +
                                        "('" +

                                        gidFlangeOutlet + "','" +
                                        lineGid_ + "','" +
                                        diameterId.ToString() + "','" +
                                        endPrep + "','" +
                                        defaultColor + "','" +
                                        pieceId.ToString() + "','" +
                                        pieceId.ToString() + "','" +
                                        0.ToString() + "','" +
                                        w.ElementId.ToString() +
                                        "');";


                                string flangeTypeSearch = table.config.ThreadMakeOnFlangeType;
                                string gidFlangeComponentPart = components.getPart(flangeTypeSearch, f.Dimensions);


                                q += $"update {TableNameOutlet} set  component_gid='{flangeTypeSearch}', component_part_gid='{gidFlangeComponentPart}',  make_on='Y'  where gid='{gidFlangeOutlet}';";
 
                            }
                            else
                                bFirstMakeOnFlange = false;
                        }
                    }

                    //  map  size and part
                    if (outletComponentGid == null)
                    {
                        // A fitting whose component gid from the trace is null is looked up by its
                        // kind in the thread fitting subcategory.
                        components.getComponent(f.Component, config.ThreadFittingSubCategoryGID, out outletComponentGid, out pieceElementId);
                    }

                    // A mismatch between the fitting's dimension count and the expected outlet
                    // count is only logged, and processing continues.
                    if (FabFittings.dFittingsOutlets.ContainsKey(f.Component) && outletComponentGid != "")
                    {
                        if (f.Dimensions.Count != FabFittings.dFittingsOutlets[f.Component])
                        {
                            string warnMsg = $"Outlet count mismatch :{f.FamilyName} {f.TypeName}";
                            messages.log(eNumber.eTooManyOutlets, strMarkLocPiece, warnMsg, f.ElementId, lineGid_, "", "");
                        }
                    }
                    if (f.Component == FabFittings.eFittings.ELBOW)
                    {
                        string warnMsg = $"Invalid {f.Info.ElbowAngle.ToString()} degree angle on elbow fitting:{f.FamilyName} {f.TypeName}";
                        messages.log(eNumber.eElbowAngle, strMarkLocPiece, warnMsg, f.ElementId, lineGid_, "", "");
                    }
                    // A fitting with no dimensions is logged but still processed below.
                    if (f.Dimensions.Count == 0)
                    {
                        string warnMsg = $"No fitting dimemsions :{f.FamilyName} {f.TypeName}";
                        messages.log(eNumber.eNoOutlets, strMarkLocPiece, warnMsg, f.ElementId, lineGid_, "", "");

                    } 
                    //  end add error checks

                    if (!(endPrep.EndsWith("T")) && !(endPrep.EndsWith("P") && f.Component == FabFittings.eFittings.FLANGE))
                        makeOn = false;
                    // Make-on is switched off unless the end prep ends in T, or ends in P on a
                    // flange; once false it stays false for the rest of the piece. Only the first
                    // counted fitting on a piece can be made on.
                    if (makeOn && nFittingCount == 1)
                    {
                        if (f.Component == FabFittings.eFittings.FLANGE)
                        {
                            // will not fab flanges on start with flange
                            // they may want another flange at the end 
                            // so use a different one or add a validat alert
                            outletComponentGid = p.isThreadLine ? table.config.ThreadMakeOnFlangeType : table.config.WeldMakeOnFlangeType;
                        }
                        // getPart looks up a part for the component and the fitting's dimensions;
                        // null means nothing matched.
                        string outletComponentPartGid = components.getPart(outletComponentGid, f.Dimensions);
                        string strMakeOn = f.Component == FabFittings.eFittings.COUPLING || f.Component == FabFittings.eFittings.Notch ? "B" : "Y";
                        if (outletComponentPartGid != null)
                        {
                            // Weld lines mark the outlet from createOutletsFromTrace, and other
                            // tables mark the piece row itself.
                            string gidOutlet = isWeldLine ? lastGid : gidPiece;
                            q += $"update {TableNameOutlet} set " +
                                " component_gid='" + outletComponentGid +
                                "', component_part_gid='" + outletComponentPartGid +
                                "',  make_on='" + strMakeOn + "'" +
                                "  where gid='" + gidOutlet + "';";
                            fabrication.add(gidPiece, lineGid_, strMarkLocPiece, f.FamilyName,
                                f.TypeName, f.ElementId, sizes.getSizeString(f.Dimensions), "fitting", TableNameOutlet);
                        }
                        else
                        {
                            //  dont alter the type if its a coupling or notch they are already loose parts 
                            strMakeOn = f.Component == FabFittings.eFittings.COUPLING || f.Component == FabFittings.eFittings.Notch ? "B" : "Y";
                            // When no part matches, the row still gets make_on and a note, a
                            // fitting-not-found message is logged, and the fitting is also
                            // recorded as a loose part.
                            string strProblem = "A fitting was not found for:"
                                + sizes.getSizeString(f.Dimensions) + " " + f.FamilyName + " " + f.TypeName + ". The item will be added to loose.";
                            q += $"update {TableNameOutlet} set make_on='{strMakeOn}',notes='{SqlUtils.fixText(strProblem)}' where gid='{(isWeldLine ? lastGid : gidPiece)}';";
                            table.messages.log(eNumber.eFittingNotFound, strMarkLocPiece, strProblem, f.ElementId, lineGid_, "fitting", TableNameOutlet);
                            looseParts.insertFromRevit(gidPiece, lineName, f.FamilyName, f.TypeName, f.ElementId, sizes.getSizeString(f.Dimensions), f.PartNumber, 1, true);
                        }
                    }
                    else
                    {
                        //  dont add flange after grooved flange starts.
                        if (!(nMakeOnFlangeCount > 0 && f.Component == FabFittings.eFittings.FLANGE))
                        {
                            // Fittings that are not made on become loose parts with quantity 1,
                            // except a flange on a piece whose flange counter is already set,
                            // which is left out.
                            int qty = 1;
                            if (f.Component == FabFittings.eFittings.COUPLING && f.Component == lastComponent)
                            {
                                // double couplings at end remove one but save for validation
                                string strWarning = $"Duplicate coupling found qty will be zero for fitting :{f.FamilyName} {f.TypeName}";
                                messages.log(eNumber.eDuplicateCoupling, strMarkLocPiece, strWarning, f.ElementId, lineGid_, "", "");
                                qty = 0;
                            }
                            looseParts.insertFromRevit(gidPiece, lineName, f.FamilyName, f.TypeName, f.ElementId, sizes.getSizeString(f.Dimensions), f.PartNumber, qty, true);
                            // addCoupling also adds Grooved Coupling rows when the family is a
                            // grooved VPF fitting.
                            addCoupling(gidPiece, lineName, f.ElementId, f.Dimensions, f.FamilyName);
                        }
                    }
                    lastComponent = f.Component;
                }
            }

            // Every queued statement runs together in one call after all pieces are processed; the
            // loose parts and messages were already written during the loop.
            SqlUtils.executeNonQuery(q);


        }

        /// <summary>
        /// Only family names that contain both VPF and GROOVED, and not COUPLING, add anything.
        /// Each distinct nonzero size becomes one Grooved Coupling loose part, with a quantity
        /// equal to how many dimensions match that size within 0.001. For example, sizes 4, 4, 2
        /// give 2 of size 4 and 1 of size 2.
        /// </summary>
        private void addCoupling(string gidPiece, string lineName, long elementId, List<double> dimensions, string familyName)
        {

            //  coupling in the same group "size+size" is totaled 
            const string grooved_coupling_family_name = "Grooved Coupling";

            string  upperFamilyName = familyName.ToUpper();

            if (!upperFamilyName.Contains("VPF") || !upperFamilyName.Contains("GROOVED") || upperFamilyName.Contains("COUPLING"))
                return;

            //  copy list as the problem sizes will be 0
            List<double> l = new List<double>();
            foreach (var d in dimensions)
                l.Add(d);


            // For ADACAP with two sizes, and TEE MPT BRANCH with three, the second size is set to
            // zero so that it gets no coupling.
            if (upperFamilyName.Contains("ADACAP") && l.Count == 2)
                l[1] = 0;
            if (upperFamilyName.Contains("TEE MPT BRANCH") && l.Count == 3)
                l[1] = 0;

            // Create a list to store distinct sizes and their counts
            var sizesWithCounts = new List<KeyValuePair<double, int>>();

            foreach (double d in l)
            {
                if (d == 0)
                    continue;

                bool found = false;

                for (int i = 0; i < sizesWithCounts.Count; i++)
                {
                    if (Math.Abs(sizesWithCounts[i].Key - d) < 0.001) // Use an epsilon for floating-point comparison
                    {
                        sizesWithCounts[i] = new KeyValuePair<double, int>(sizesWithCounts[i].Key, sizesWithCounts[i].Value + 1);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    sizesWithCounts.Add(new KeyValuePair<double, int>(d, 1));
                }
            }



            foreach (var size in sizesWithCounts)
            {
                List<double> dimensions_ = new List<double> { size.Key };
                // Each row uses the coupling family name for both the family and type names, an
                // empty part number, the counted quantity, and false as the last argument.
                looseParts.insertFromRevit(gidPiece, lineName, grooved_coupling_family_name
                    , grooved_coupling_family_name,
                    elementId, sizes.getSizeString(dimensions_)
                    , "", size.Value,false);

            }

            return;

        }

        /// <summary>
        /// The base version adds no outlet SQL and no last outlet gid; subclasses override it to
        /// return SQL for the trace batch and the gid that make-on updates should target.
        /// </summary>
        public virtual string createOutletsFromTrace(InterfacePipeLine pieces, double pipeDiameter, string gidPiece, long pieceId, string lineName, out string lastGid)
        {
            lastGid = "";
            return "";
        }

        /// <summary>
        /// Returns all columns of undeleted lines in id order.
        /// </summary>
        public DataTable getAllLines()
        {
            string c = "select wl.*  from "
                 + TableName + " wl "
                 + " where deleted_at is null"
                 + " order by wl.id";
            return SqlUtils.read(c);
        }

        public Dictionary<string, string> getAllLinesForList()
        {
            DataTable dt = SqlUtils.read(
                "select gid,line_name from " + TableName + " where deleted_at is null order by line_name;");
            // Keys are gids; a duplicate gid would make ToDictionary throw.
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0), row => row.Field<string>(1));
        }
        /// <summary>
        /// Maps Revit element ids to node names (line_name.piece_name) for the line's undeleted
        /// pieces that have a positive element id.
        /// </summary>
        public Dictionary<long, string> getNodeMap(string gid)
        {
            string q =  "select p.element_id,l.line_name||'.'||p.piece_name " +
                        " from " + TableNamePieces + " p " +
                        " join " + TableName + " l on l.gid=p.line_gid " +
                        "  where p.deleted_at is null and " +
                        "  p.line_gid='" + gid + "' and p.element_id>0 ";

            // When a typicalTags table exists, its tags for this line are added, skipping element
            // ids already used by pieces; union also removes identical rows. ToDictionary throws
            // if one element id still maps to two names.
            if (SqlUtils.Exists("typicalTags"))
            {
                q += $@"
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
            }

            return SqlUtils.read(q)  .AsEnumerable().ToDictionary<DataRow, long, string>(row => row.Field<long>(0), row => row.Field<string>(1));
        }

        internal void clearAllErrors(string  tableName)
        {
            // Removes messages with an eid below 500 for this table name; messages with higher
            // eids are kept.
            SqlUtils.executeNonQuery("delete from messages where eid<500 and table_name='"+ tableName+"';");
        }

        internal void clearErrors(string lineGid)
        {
            // Same rule as clearAllErrors, but filtered by line gid instead of table name.
            SqlUtils.executeNonQuery("delete from messages where eid<500 and line_gid='"+ lineGid+ "';");
        }

        internal List<string> getDups(long elementId)
        {
            // Lists the names of undeleted lines that carry this element id; an empty list means
            // there are none.
            string strCommand = " select line_name as name "
                + "  from " + TableName + " tp "
                + " where tp.deleted_at is null and tp.element_id='" + elementId.ToString() + "'";
            return SqlUtils.read(strCommand).AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }
        /// <summary>
        /// Advances the configured trace line name for thread or weld lines so that the next
        /// createLineFromTrace creates a new line instead of appending to the existing one by name.
        /// </summary>
        public static void setNextLineName(bool isThread)
        {
            if (isThread)
                config.ThreadLineName = utils.nextLineName(threadLines.TableName, threadLines.CurrentLineIdGid);
            else
                config.WeldLineName = utils.nextLineName(weldLines.TableName, weldLines.CurrentLineIdGid);
        }

        internal static HashSet<long> getAllElementIds()
        {
            HashSet<long> elementIds = new HashSet<long>();
                // Collects element ids from weld lines, pieces and outlets (pipe_element_id) and
                // from thread lines and pieces; union removes duplicates before the HashSet is
                // built.
                DataTable dt = SqlUtils.read(
                    "select element_id as eid from weldLines where deleted_at is null " +
                    "union select element_id as eid from weldPieces where deleted_at is null " +
                    "union select pipe_element_id as eid from weldOutlets where deleted_at is null " +
                    "union select element_id as eid from threadLines where deleted_at is null " +
                    "union select element_id as eid from threadPieces where deleted_at is null; ");
                return dt.AsEnumerable().Select(p => p.Field<long>(0)).ToHashSet();
        }


        internal static long readLines()
        {
            // Construct the command to get the total count in one query
            string q = @"
                    SELECT 
                        (SELECT COUNT(gid) FROM weldlines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM threadLines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM hangerLines WHERE deleted_at IS NULL) + 
                        (SELECT COUNT(gid) FROM LooseParts) + 
                        (SELECT COUNT(gid) FROM ISPDropLines) AS totalCount;";

            object r = SqlUtils.executeScalar(q, true);

            if (r == null)
                return 0;

            long lines = Convert.ToInt64(r);
            return lines;
        }

        /// <summary>
        /// Gives the same counts as readLines() but separately. Each output stays 0 if the query
        /// fails, and the failure is logged as a warning rather than through fatal.
        /// </summary>
        internal static void readLines(out long weldLines, out long threadLines, out long hangerLines, out long looseParts,out long ISPDropLines)
        {
            weldLines = 0;
            threadLines = 0;
            hangerLines = 0;
            looseParts = 0;
            ISPDropLines = 0;

            try
            {
                // Construct the query to get all counts in one query
                string query = @"
                    SELECT 
                        (SELECT COUNT(gid) FROM weldlines WHERE deleted_at IS NULL) AS weldCount,
                        (SELECT COUNT(gid) FROM threadLines WHERE deleted_at IS NULL) AS threadCount,
                        (SELECT COUNT(gid) FROM hangerLines WHERE deleted_at IS NULL) AS hangerCount,
                        (SELECT COUNT(gid) FROM LooseParts ) AS loosePartsCount,
                        (SELECT COUNT(gid) FROM ISPDropLines) AS ISPDropCount;";

                // Execute the query and retrieve the results as a DataTable
                DataTable dt = SqlUtils.read(query);

                // Assign the values from the DataTable
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    weldLines = Convert.ToInt64(row["weldCount"]);
                    threadLines = Convert.ToInt64(row["threadCount"]);
                    hangerLines = Convert.ToInt64(row["hangerCount"]);
                    looseParts = Convert.ToInt64(row["loosePartsCount"]);
                    ISPDropLines = Convert.ToInt64(row["ISPDropCount"]);
                }
            }
            catch (Exception e)
            {
                warn(eApp.vList, $"Failed to read line counts: {e.Message}");
            }
        }
    }
}
