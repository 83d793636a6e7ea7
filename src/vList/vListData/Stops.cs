/*
 * Keeps two tables of the project database in step with the host application: a list of stops
 * keyed by element id, and a list of validation messages. Both classes subscribe to the file
 * manager's project-changed event in their constructors. On every action other than close, Stops
 * reloads its table and Messages raises a WarningOn or WarningOff signal. Each write raises a
 * static changed event so listeners can refresh. Messages pairs each numeric code with a level, a
 * text and a report flag in a static table, writes rows carrying that level and flag, and reads
 * them back grouped and sorted by tab and by dotted line name. The last three classes only hold
 * data.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using ZenbeRel;
using BelsaVia;
using FenmeRia;

namespace vListData
{
    /// <summary>
    /// Each row of the stops table holds a gid, a display name and an element id, and an element
    /// becomes a stop or stops being one through processElement.
    /// </summary>
    public class Stops {
        public DataTable dtStops { get; set; }
        public string TableName = "stops";
        /// <summary>
        /// Each evaluation runs read() first, so checking emptiness queries the database and
        /// replaces dtStops as a side effect.
        /// </summary>
        public bool isEmpty
        {
            get
            {
                read();
                return dtStops.Rows == null || dtStops.Rows.Count == 0;
            }
        }

        public Stops()
        {

            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        /// <summary>
        /// The event is static, so one subscription hears inserts and deletes from every Stops
        /// instance; the action passed is "insert" or "delete".
        /// </summary>
        public delegate void stopsChangedEventDelegate(string action);
        public static event stopsChangedEventDelegate stopsChanged;

        public DataTable read()
        {
            // The two configured strings are spliced in right after the star, so whatever text
            // they hold becomes extra select-list entries.
            string sql = "select * " + configNameSpace.configCommon.del_image + configNameSpace.configCommon.loc_image + " from " + TableName;
            dtStops = SqlUtils.read(sql);
            return dtStops;
        }

        /// <summary>
        /// Reloads dtStops on every project action except "close", so the cached table follows the
        /// newly opened project.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
                return;
            read();
        }

        /// <summary>
        /// Reads only the element ids, so duplicate ids collapse into one entry; a null element_id
        /// would make Field&lt;long&gt; throw.
        /// </summary>
        public HashSet<long> getAllStops()
        {
            string sql = "select element_id " +  " from " + TableName;
            return new HashSet<long>(SqlUtils.read(sql).AsEnumerable().Select(p=>p.Field<long>("element_id")));
          
        }

        /// <summary>
        /// Toggles the stop for an element: if a row with this element id exists, every such row is
        /// deleted and an empty string is returned; otherwise a new stop is inserted and its name
        /// returned.
        /// </summary>
        internal string processElement(long eId)
        {

            string sql = @"select element_id from " + TableName + @" where element_id='" + eId.ToString() + "'";
            object o = SqlUtils.executeScalar(sql, true);
            if (o == null)
                return insert(eId);
            else
                return delete(eId);
        }

        /// <summary>
        /// Inserts with the element id text as a provisional name, then reads the new ROWID back
        /// through the fresh gid and renames the row. For example, element 123456 stored at ROWID 7
        /// ends up named "Stop 7", and that name is returned.
        /// </summary>
        public string insert(long elementId)
        {
            string gid = System.Guid.NewGuid().ToString();
            string stopName = elementId.ToString(); 

            SqlUtils.executeNonQuery(" insert into " + TableName + " (gid,name,element_id)  values ('" + gid + "','" + stopName + "','" + elementId.ToString() + "'); ");

            // The random gid is the only value known to identify just this row, so the ROWID
            // lookup goes through it rather than through the element id.
            object o = SqlUtils.executeScalar(" select ROWID from " + TableName + " where gid='" + gid + "'; ", true);
            // If the lookup finds nothing, the name stays the element id text. The cast assumes
            // the scalar comes back boxed as a long.
            if (o != null)
            {
                stopName = "Stop " +  ((long)o).ToString();
                SqlUtils.executeNonQuery("Update " + TableName + " set name='" + stopName + "' where gid='" + gid + "'; ");
            }
            // Raised after the writes whether or not the rename happened.
            stopsChanged?.Invoke("insert");
            return stopName;
        }

        /// <summary>
        /// Removes every row for the element and always returns an empty string, which
        /// processElement hands on to signal a removal.
        /// </summary>
        public string delete(long elementId)
        {
            SqlUtils.executeNonQuery(" delete from " + TableName + " where element_id='" + elementId.ToString() + "'; ");
            stopsChanged?.Invoke("delete");
            return "";
        }

        internal void deleteList(List<long> removedKeys)
        {

            // The keys are tag ids, not element ids. Stops are matched to them through
            // vikingTagInformation.element_id. An empty list gives in(''), which removes only
            // stops whose tag id is an empty string.
            string keys = "'" + string.Join("','", removedKeys) + "'";
             // The table name is written out here rather than taken from TableName. The changed
             // event is raised even when no rows matched.
             SqlUtils.executeScalar(@"delete from stops where ROWID in ( select s.ROWID from stops s join vikingTagInformation t on s.element_id=t.element_id" +
                                    @" where t.tag_id in(" + keys + @") );", true);
            stopsChanged?.Invoke("delete");

        }

        /// <summary>
        /// Passes the table, the column, the new value and a where clause on gid to
        /// Update.saveNowProject, so only the stop row with that gid is targeted.
        /// </summary>
        internal void setLineFieldValue(string lineGid, string fieldName, string value)
        {
            Update.saveNowProject(TableName, fieldName, value, " where gid='"+ lineGid + "'",  "");
        }
    }

    /// <summary>
    /// Messages stored here carry a numeric code (eid), a level, an optional line name and gid, a
    /// table and column, and can_ignore and hidden flags. Reads group and order them for display.
    /// </summary>
    public class Messages
    {
        public DataTable dtMessages { get; set; } 
        /// <summary>
        /// Unlike Stops.isEmpty this does not query; it reflects whatever the last read left in
        /// dtMessages, and it is true before any read.
        /// </summary>
        public bool isEmpty => dtMessages == null || dtMessages.Rows == null || dtMessages.Rows.Count==0;

        /// <summary>
        /// Returns a fixed column list with no tab name, grouping or filter, and leaves dtMessages
        /// untouched.
        /// </summary>
        public DataTable readRaw()
        {
            return SqlUtils.read("select eid,message,level,line_name,table_name,column,element_id,family_name,fitting_name,can_ignore,hidden from " + TableName + ";");
        }

        /// <summary>
        /// For each help video of this add-in title, the video's error value is cast through int to
        /// eNumber. When MessageText has that key, its url is set and its text is replaced by the
        /// video title. Because MessageText is static, every new Messages instance repeats this on
        /// the shared entries.
        /// </summary>
        private void processVideoUrls()
        {
            HelpVideos.Video  [] vids = HelpVideos.getList(configNameSpace.config_vList.title).ToArray();
            foreach (HelpVideos.Video video in vids)
            {
                eNumber eVideo = (eNumber)((int)video.error);
                if (MessageText.Keys.Contains(eVideo))
                {
                    MessageText[eVideo].url = video.video;
                    MessageText[eVideo].Msg = video.title;
                }
            }
        }

        public string TableName = "messages";
        /// <summary>
        /// Only info, warn and fatal have letters; looking up none or helpVideo would throw.
        /// </summary>
        public Dictionary<eLevel, string> dLevel = new Dictionary<eLevel, string> { {eLevel.info, "I"},{eLevel.warn, "W"},{eLevel.fatal, "F"} };

        public Messages()
        {
            vList.helpers.fileManager.projectChangedEvent-=FileManager_projectChangedEvent;
            vList.helpers.fileManager.projectChangedEvent+=FileManager_projectChangedEvent;
            // Runs on every construction, so the help-video entries in MessageText, which start
            // with no text, get their title and url here.
            processVideoUrls();
        }

        /// <summary>
        /// Any action other than "close" recounts the messages and signals WarningOn or WarningOff.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action != "close")
                checkforMessages();
        }

        public delegate void messagesChangedEventDelegate(string action);
        public static event messagesChangedEventDelegate messagesChanged;

        /// <summary>
        /// One entry of MessageText: the level and report flag that log writes, the message text
        /// and an optional help-video url.
        /// </summary>
        public class MD
        {
            public eLevel ELevel { get; set; }
            private string msg;
            public string Msg
            {
                // The raw text is stored and passed through res.Str on every read, so callers
                // receive the converted string, not the stored key.
                get { return res.Str(msg); }
                set { msg = value; }
            }

            public MD(eLevel e, bool showOnReports, string msg)
            {
                ELevel = e;
                Msg = msg;
                ShowOnReports = showOnReports;
            }

            /// <summary>
            /// Used for help-video entries, which start with a null Msg and ShowOnReports false
            /// until processVideoUrls fills them.
            /// </summary>
            public MD(eLevel e)
            {
                ELevel = e;
            }
            /// <summary>
            /// log writes this as can_ignore: "Y" when true, "N" when false.
            /// </summary>
            public bool ShowOnReports { get; set; }
            public string url { get; internal set; }
        }

        /// <summary>
        /// log indexes this table directly, so every code passed to log needs an entry here; a code
        /// without one raises KeyNotFoundException before anything is written.
        /// </summary>
        public static Dictionary<eNumber, MD> MessageText = new Dictionary<eNumber, MD>
        {
            { eNumber.eNone,new MD(eLevel.warn,false,""  )}, 

            { eNumber.eFeetBad,new MD(eLevel.warn,false,"Feet must be between 0 and 25.  For example 11'11\" 3/4, or just 11 11 3/4"  )},
            { eNumber.eInchesBad,new MD(eLevel.warn,false,"Inches must be between > 0 and < 12. For example 11'11\" 3/4, or just 11 11 3/4" )},
            { eNumber.eFractsBad,new MD(eLevel.warn,false,"Fraction of inch must be 1/4,1/2,3/4" )},
            { eNumber.eNoFractBad,new MD(eLevel.warn,false,"Invalid fraction format. Use 1/4,1/2,3/4 or single character fraction" )},
            { eNumber.eInvalidChars,new MD(eLevel.warn,false,"Please enter length as  5'4\" 3/4, or just 5 4 3/4." )},
            { eNumber.eNoDupLineName,new MD(eLevel.warn,false,"Duplicate line names are not permitted.")},
            { eNumber.eNoLineId,new MD(eLevel.warn,false,"Line Id must be between 1 and 10 characters" )},
            { eNumber.eNoQty,new MD(eLevel.warn,false,"Quantity must be an integer > = 0" )},
            { eNumber.eNotUsed9,new MD(eLevel.warn,false,"" )},
            { eNumber.eFittingNotLastOutlet,new MD(eLevel.warn,false,"Fittings must be at the beginning or end of a piece." )},
            { eNumber.eFittingAtBeginning,new MD(eLevel.warn,false,"Fittings at the beginning of a piece must have a run length of 0’0" )},
            { eNumber.eEndPrepThreadInvalid,new MD(eLevel.warn,false,"Thread end prep is invalid, likely due to import issues" )},
            { eNumber.eEndPrepWeldInvalid,new MD(eLevel.warn,false,"Weld end prep is invalid, likely due to import issues" )},
            { eNumber.eFittingRunLength,new MD(eLevel.warn,false,"Run Length must be greater than or equal to the previous run length.         " )},
            { eNumber.ePieceTooLong,new MD(eLevel.warn,false,"Piece length > Line pipe length")},
            { eNumber.eOutletNotAtBeginingOfLine,new MD(eLevel.warn,false,"An outlet may not be at the beginning of a piece. Use No Fitting"  )},
            { eNumber.eOutletNotAtEndingOfLine,new MD(eLevel.warn,false,"An outlet may not be on the end of a piece. Add a make on fitting or use weld 'No Fitting'" )},
            { eNumber.ePieceWithNoLength,new MD(eLevel.warn,false,"Run length = 0 is not permitted. Add a fitting or run length" )},
            { eNumber.eNoFittingPosition,new MD(eLevel.warn,false,"Please set the fitting position " )},
            { eNumber.eNoFitting,new MD(eLevel.warn,false,"Please enter a fitting")},
            { eNumber.eNoFittingSize,new MD(eLevel.warn,false,"Please enter a fitting size")},
            { eNumber.eMinDistanceBetweenOutlets,new MD(eLevel.warn,false,"The minimum distance between outlets is (outlet diameter A / 2) + (outlet diameter B /2) + 3 ")},
            { eNumber.eMinDistanceBetweenOutletAndEndOfPiece,new MD(eLevel.warn,false,"Outlet is too close to the end of pipe. The min distance=(outlet diameter / 2) + 3 ")},
            { eNumber.eDiameterTooSmallForWeld,new MD(eLevel.warn,false,"For pieces with outlets, The pipe diameter must be greater than one inch" )},
            { eNumber.ePipeTooSmallPP,new MD(eLevel.warn,false,"The min length for P_ & _P is 2\""  )},
            { eNumber.ePipeTooSmallGG,new MD(eLevel.warn,false,"The min length for non P is 6\""  )},
            { eNumber.ePipeTooSmallThread,new MD(eLevel.warn,false,"The min length for a thread pipe is 6\" (no nipple found)" )},
            { eNumber.eEndPrepThreadNotAllowed,new MD(eLevel.warn,false,"Thread is not allowed on Sch 7 or Sch 10" )},
            { eNumber.eEndPrepCutGrooveNotAllowed,new MD(eLevel.warn,false,"Cut Groove is only allowed on Sch 40" )},
            { eNumber.eEndPrepIGSNotAllowed, new MD(eLevel.warn,false,"IGS is only allowed on Sch 40" )},
            { eNumber.eInvalidDiameterForSch7,new MD(eLevel.warn,false,"Sch 7 or Sch 10 is not allowed for 1\" diameter and smaller pipe" )},
            { eNumber.eNoFittingOnlyAtTheEnd,new MD(eLevel.warn,false,"'No Fitting' can only be at the end of a pipe"   )},
            { eNumber.eTwoFittingOnPipeEnd,new MD(eLevel.warn,false,"Multiple fittings on pipe end"  )},
            { eNumber.eHangerNoDiameter,new MD(eLevel.warn,false,"Please select a diameter"  )},
            { eNumber.eHangerNoLength,new MD(eLevel.warn,false,"Please enter a length" )},
            { eNumber.eMakeOnInMiddle,new MD(eLevel.warn,false,"Fittting in middle of pipe."  )},
            { eNumber.eNoPartNumberForDiameter,new MD(eLevel.warn,false,"A part number for this pipe diameter was not found. Change diameter or add a part number in parts manager pipe data tab." )},
            { eNumber.ePnCMin,new MD(eLevel.warn,false,"Extra fittings on line will be ignored for plug count." )}, 
            { eNumber.eMillGroovedLength,new MD(eLevel.warn,false,"Piece length within 1\" of end of pipe and would cut through mill grooved end." )},
            { eNumber.eDoNotFabInMiddle,new MD(eLevel.warn,false,"Do Not Fab must be the only outlet")},
            { eNumber.eDoubleHangerQtysAreZero,new MD(eLevel.warn,false,"All top hangers have qty=0. Select a bottom hanger size?" )},
            { eNumber.eDoubleHangerNoBottomHanger,new MD(eLevel.warn,false,"No bottom hangers were found. No d_code='D1' was found.")},
            { eNumber.eDoubleHangerNoTopHanger,new MD(eLevel.warn,false,"No top hangers were found. No equate='?' was found")},
            { eNumber.eThreadFittingNotOnThreadPrep, new MD(eLevel.warn,false,"Thread fittings should be on a 'T' thread end prep")},
            { eNumber.eWeldFittingNotOnWeldPrep, new MD(eLevel.warn,false,"Weld fittings should be on a 'P' plain end prep") },
            { eNumber.eWeldOutLetFitPos, new MD(eLevel.warn,false,"Weld outlet fit position must be Up,Right,Down,Left,45,135,225,315 (0,1-8)") },
            { eNumber.eWeldNoFittingFitPos, new MD(eLevel.warn,false,"No Fitting must have a blank position. Reselect No Fitting to remove the invalid position") },
            { eNumber.eWeldFlangeFitPos, new MD(eLevel.warn,false,"Weld flange fitting position must be Weld")},
            { eNumber.eWeldATRFitPos, new MD(eLevel.warn,false,"ATR fitting position must be Weld")},
            { eNumber.eWeldCapFitPos, new MD(eLevel.warn,false,"CAP fitting position must be Weld")},
            { eNumber.eThreadFitPos, new MD(eLevel.warn,false,"Thread fitting position must NOT be Weld")},
            { eNumber.eDrillHoleFitPos, new MD(eLevel.warn,false,"Drill Hole fit postition must be Up,Right,Down,Left,45,135,225,315 (0,1-8)" ) },
            { eNumber.eNoWeldSch80, new MD(eLevel.warn,false,"Welding is not allowed on sch 80 pipe" ) },
            { eNumber.eNoOrInvalidPipe, new MD(eLevel.warn,false,"Pipe is not valid. Please select another pipe" ) },
            { eNumber.eInvalidPipeDiameter, new MD(eLevel.warn,false,"Pipe / diameter is invalid. Please select another diameter or change the pipe" ) },
            { eNumber.eOutletD1NotPipeDiameter, new MD(eLevel.warn,false,"Outlet D1 does not match pipe diameter" ) },
            { eNumber.eFittingD1NotPipeDiameter, new MD(eLevel.warn,false,"Fitting outlets  do not match pipe diameter" ) },

            { eNumber.ePnCNoCap, new MD(eLevel.warn,false,"No cap for pipe size." ) },
            { eNumber.ePnCNoPlug, new MD(eLevel.warn,false,"No plug for pipe size." ) },
            { eNumber.eRevitElementDuplicated, new MD(eLevel.warn,false,"Duplicate Revit fitting/outlet " ) },
            { eNumber.eRevitPipeElementDuplicated, new MD(eLevel.warn,false,"Duplicate Revit pipe found" ) },
            { eNumber.eNoOutlets, new MD(eLevel.warn,false,"No outlets were found." ) },
            { eNumber.eTooManyOutlets, new MD(eLevel.warn,false,"More outlets then expected." ) },
            { eNumber.eFittingNotFound, new MD(eLevel.warn,false,"Fitting was not found" ) },
            { eNumber.eNoFittingsFound, new MD(eLevel.warn,false,"No fittings were found for the pipe diameter and fitting." ) },
            { eNumber.eElbowAngle, new MD(eLevel.warn,false,"Invalid elbow angle on fitting." ) },
            { eNumber.eDuplicateCoupling, new MD(eLevel.info,true,"Duplicate coupling found qty will be zero for fitting") },
            { eNumber.eInvalidHangerDiameter , new MD(eLevel.warn,false,"Hanger for pipe diameter {0} does not exist") },
            { eNumber.eInvalidPartDiameter , new MD(eLevel.warn,false," {0} {1} does not exist. Add the size {1} for the part using part manager components->parts tab") },
            
            { eNumber.eExportMin, new MD(eLevel.warn,false,"generatedincode" ) },
            { eNumber.eExportNoFittingFound, new MD(eLevel.warn,false,"generatedincode" ) },
            { eNumber.eHangerLength, new MD(eLevel.warn,false,"EXPORT No hanger length" ) },
            { eNumber.eHangerSize, new MD(eLevel.warn,false,"EXPORT No hanger size" ) },
            { eNumber.eHangerNoL1, new MD(eLevel.warn,false,"EXPORT L1 is not defined in the hanger kit. Length will be blank" ) },
            { eNumber.eHangerNoD1, new MD(eLevel.warn,false,"EXPORT D1 is not defined in the hanger kit. Size will be blank" ) },
            { eNumber.eNoFittingExport, new MD(eLevel.warn,false,"EXPORT no size/class/fitting was found" ) },

            { eNumber.eHelpCreateHanger,new MD(eLevel.helpVideo)},
            { eNumber.eHelpCreateTrapeze,new MD(eLevel.helpVideo)},
            { eNumber.eHelpHangersInRevit,new MD(eLevel.helpVideo)},
            { eNumber.eHelpCreatePipeStand,new MD(eLevel.helpVideo)},

            { eNumber.eUnKnownError,new MD(eLevel.warn,false,"Unknown error. Please contact Zenvizo support." )}
     

        };

        /// <summary>
        /// log stores the integer value in the level column: none 0, info 1, warn 2, fatal 3,
        /// helpVideo 4.
        /// </summary>
        public enum eLevel { none, info, warn, fatal, helpVideo };

        /// <summary>
        /// Some names share a value: eNotUsed9 and eCellErrors are both 9, ePnCMin and
        /// ePnCIgnoringFitting both 550, eExportMin and eExportMultipleToOneVlist both 600. A
        /// lookup by either name reaches the same MessageText entry, and only one of each pair
        /// could be a key. The Min/Max pairs bound the inclusive ranges used by clearRange and
        /// messagesInRange.
        /// </summary>
        public enum eNumber
        {
            eNone = 0,
            eFeetBad = 1,
            eInchesBad = 2,
            eFractsBad = 3,
            eNoFractBad = 4,
            eInvalidChars = 5,
            eNoDupLineName = 6,
            eNoLineId = 7,
            eNoQty = 8,
     
            /// <summary>
            /// Because both names are 9, the eNotUsed9 entry with empty text is the one found for
            /// eCellErrors.
            /// </summary>
            eNotUsed9=9,
            eCellErrors = 9,
            eFittingNotLastOutlet = 10,
            eFittingRunLength = 11,
            ePieceTooLong = 12,
            eOutletNotAtBeginingOfLine = 13,
            eOutletNotAtEndingOfLine =14,
            ePieceWithNoLength =15,
            eNoFittingPosition = 16,
            eNoFitting = 17,
            eNoFittingSize =18,
            eMinDistanceBetweenOutlets =19,
            eMinDistanceBetweenOutletAndEndOfPiece = 20,
            eDiameterTooSmallForWeld =21,
            ePipeTooSmallPP =22,
            ePipeTooSmallGG =23,
            ePipeTooSmall =24,
            ePipeTooSmallThread =25,
            eEndPrepThreadNotAllowed =26,
            eEndPrepCutGrooveNotAllowed =27,
            eEndPrepIGSNotAllowed = 28,
            eInvalidDiameterForSch7 =29,
            eNoFittingOnlyAtTheEnd  =30,
            eTwoFittingOnPipeEnd = 31,
            eHangerNoDiameter = 32,
            eHangerNoLength = 33,
            eMakeOnInMiddle = 34,
            eNoPartNumberForDiameter = 35,
            eMillGroovedLength = 36,
            eDoNotFabInMiddle = 37,
            eDoubleHangerQtysAreZero= 38,
            eDoubleHangerNoBottomHanger=39,
            eDoubleHangerNoTopHanger = 40,
            eThreadFittingNotOnThreadPrep = 41,
            eWeldFittingNotOnWeldPrep = 42,
            eWeldOutLetFitPos = 43,
            eWeldFlangeFitPos = 44,
            eWeldATRFitPos = 45,
            eWeldCapFitPos = 46,
            eThreadFitPos = 47,
            eWeldNoFittingFitPos = 48,
            eDrillHoleFitPos = 49,
            eNoWeldSch80 = 50,
            eNoOrInvalidPipe = 51,
            eInvalidPipeDiameter = 52,
            eOutletD1NotPipeDiameter = 53,
            eFittingD1NotPipeDiameter = 54,
            eFittingAtBeginning = 55,
            eEndPrepThreadInvalid = 56,
            eEndPrepWeldInvalid = 57,



            eNoOutlets = 500,
            eTooManyOutlets = 501,
            eFittingNotFound = 502,
            eNoFittingsFound = 503,
            eElbowAngle = 504,
            eDuplicateCoupling = 505,
            eInvalidHangerDiameter= 506,
            eInvalidPartDiameter = 507,

            eRevitElementDuplicated = 510,
            eRevitPipeElementDuplicated = 511,

            /// <summary>
            /// The range runs from 550 to 560 inclusive; only 550 through 552 are named inside it.
            /// </summary>
            ePnCMin = 550,
            ePnCIgnoringFitting = 550,
            ePnCNoCap = 551,
            ePnCNoPlug =552,
            ePnCMax = 560,

            /// <summary>
            /// clearRange(eExportMin, eExportMax) removes codes 600 through 609, which covers every
            /// export code from 600 to 606.
            /// </summary>
            eExportMin = 600,
            eExportMultipleToOneVlist = 600,
            eExportNoFittingFound = 601,
            eHangerLength  = 602,
            eHangerSize = 603,
            eHangerNoL1   = 604,
            eHangerNoD1 = 605,
            eNoFittingExport = 606,
            eExportMax = 609,

            eHelpCreateHanger = 1000,
            eHelpCreateTrapeze = 1001,
            eHelpHangersInRevit = 1002,
            eHelpCreatePipeStand = 1003,

            eUnKnownError = 9999,
        }

        /// <summary>
        /// Writes one row with a new gid. Message and line name go through SqlUtils.fixText; the
        /// gid, column and table arguments are spliced in as given. Level and can_ignore come from
        /// MessageText[number]. For example, eDuplicateCoupling with element 55 stores eid '505',
        /// level '1' and can_ignore 'Y'. The row is then written to the application log and an
        /// "insert" event is raised.
        /// </summary>
        public void log(eNumber number, string lineName, string message, long element_id, string lineGid = "", string errorColumn = "", string tableName = "")
        {
            string gid = System.Guid.NewGuid().ToString(); 
            string sql = "insert into "+TableName+" ('gid','message','eid','element_id','level',line_name,'can_ignore','line_gid','table_name','column') " +   
                                    " values('" + gid + "','" +  SqlUtils.fixText( message) + "','" + ((int)number).ToString() + "','" + element_id.ToString() + "','" + ((int)MessageText[number].ELevel).ToString() +
                                    "','" + SqlUtils.fixText( lineName) + "','" + (MessageText[number].ShowOnReports?"Y":"N") + "','" + lineGid + "','"+tableName+"','"+errorColumn+"'); ";
            SqlUtils.executeNonQuery(sql);
            BelsaVia.log.info(BelsaVia.log.eApp.chkmar, message);
                messageEvent("insert");
        }

        /// <summary>
        /// Hides rather than deletes: it shows one of two notices chosen by the row's can_ignore
        /// flag, then sets hidden='Y' for that gid and raises "delete". A missing row counts as not
        /// ignorable; otherwise the cast expects can_ignore to be text.
        /// </summary>
        internal void delete(string gid)
        {
            string sql = "select can_ignore from " + TableName + "  where gid='" + gid + "'";
            object o = SqlUtils.executeScalar(sql,true);
            bool bCanignore;
            if (o == null)
                bCanignore=false;
            else
                bCanignore = ((string)o)=="Y";

            if (!bCanignore)
                MsgBox.Show(res.Str("This message can not be removed from the reports. It can be deleted/hidden on this tab.") ,MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
                MsgBox.Show(res.Str("This message will not be in the reports and it can be deleted/hidden on this tab."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            Update.saveNowProject(TableName, "hidden", "Y", " where gid='" + gid + "'", "");
            messageEvent("delete");
        }

        /// <summary>
        /// Unlike delete, this really removes rows: every message for the line gid and column goes,
        /// hidden or not, and then "delete" is raised.
        /// </summary>
        internal void clearCellErrors(string gid,string columnName)
        {
       

            SqlUtils.executeNonQuery("delete from messages where line_gid='"+gid+"' and column='"+columnName+"';");
            messageEvent("delete");
        }

        /// <summary>
        /// All class instances share one static event, so each raise reaches every subscriber;
        /// nothing happens when there are none.
        /// </summary>
        public void messageEvent(string action)
        {
            if (messagesChanged != null)
                messagesChanged(action);

        }

        /// <summary>
        /// Builds a dotted name from whichever id columns the row's table has. For example, line
        /// "A3", piece 2 and outlet 5 give "A3.2.5". The gid comes from line_gid, else gid, else
        /// stays empty. The element id is logged as -1 and the text is the code's MessageText
        /// entry.
        /// </summary>
        internal void log(eNumber errorNumber, string errorColumn, string tableName, DataRow dr)
        {
            string lineName = (string)dr["line_name"];
            string lineGid = "";
            if (dr.Table.Columns.Contains("piece_id"))
                lineName += "." + ((long)dr["piece_id"]).ToString();
            if(dr.Table.Columns.Contains("outlet_id"))
                lineName += "." + ((long)dr["outlet_id"]).ToString();
            if (dr.Table.Columns.Contains("line_gid"))
                lineGid = (string)dr["line_gid"];
            else if(dr.Table.Columns.Contains("gid"))
                lineGid = (string)dr["gid"];
            log(errorNumber, lineName, MessageText[errorNumber].Msg, -1,lineGid,errorColumn,tableName);
        }
        /// <summary>
        /// Takes the message text from the caller instead of MessageText. It reads line_gid
        /// unconditionally, so a row whose table lacks that column makes the DataRow indexer throw
        /// ArgumentException.
        /// </summary>
        internal void log(eNumber errorNumber, string errorMessage, string errorColumn, string tableName, DataRow dr)
        {
            string lineName = (string)dr["line_name"];
            if (dr.Table.Columns.Contains("piece_id"))
                lineName += "." + ((long)dr["piece_id"]).ToString();
            if (dr.Table.Columns.Contains("outlet_id"))
                lineName += "." + ((long)dr["outlet_id"]).ToString();

            log(errorNumber, lineName, errorMessage, -1, (string)dr["line_gid"], errorColumn, tableName);
        }

        /// <summary>
        /// Includes hidden rows but still collapses rows that share a message text.
        /// </summary>
        public DataTable getAllErrors()
        {
            return read(true,false);
        }

        /// <summary>
        /// Adds a tab_name derived from table_name, checked in order, so a name containing both
        /// Weld and Hanger is labelled Weld. Hidden rows are dropped unless bShowHide is set.
        /// Unless bShowAll is set, rows are grouped by message text, and in SQLite the other
        /// columns then come from one row of each group. Tabs sort Weld, Thread, ISP Drop, Hanger,
        /// then the rest, and within a tab by natural line name.
        /// </summary>
        public DataTable read(bool bShowHide, bool bShowAll)
        {
            string sql = @"select *, 
                CASE 
                  WHEN table_name LIKE '%Weld%' THEN 'Weld' 
                  WHEN table_name LIKE '%Thread%' THEN 'Thread' 
                  WHEN table_name LIKE '%Hanger%' THEN 'Hanger' 
                  WHEN table_name LIKE '%ISPDrop%' THEN 'ISP Drop' 
                  ELSE '' 
                END as tab_name" + configNameSpace.configCommon.del_image + configNameSpace.configCommon.loc_image + @"
                from "
                + TableName+" ";

            if (!bShowHide)
                sql += " where hidden='N' ";

            if (!bShowAll)
                sql += " group by message ";

            sql += @" order by 
                CASE 
                  WHEN table_name LIKE '%Weld%' THEN 1 
                  WHEN table_name LIKE '%Thread%' THEN 2 
                  WHEN table_name LIKE '%ISPDrop%' THEN 3 
                  WHEN table_name LIKE '%Hanger%' THEN 4 
                  ELSE 5 
                END, "+naturalLineNameOrderBy;


            // The result also replaces dtMessages, which isEmpty then reports on.
            dtMessages = SqlUtils.read(sql);


            return dtMessages;
        }

        /// <summary>
        /// Three sort keys: the text before the first dot, the integer between the first and second
        /// dots, and the integer after the second dot. Missing parts count as 0. "A10.2.15" sorts
        /// on ("A10", 2, 15) and "A10" on ("A10", 0, 0), so "L.2" comes before "L.10". The first
        /// key compares as text, so "A10" still sorts before "A9", and a non-numeric part casts to
        /// 0 in SQLite.
        /// </summary>
        private static string naturalLineNameOrderBy
        {
            get
            {
                return @"
                    CASE WHEN instr(line_name,'.')=0 THEN line_name ELSE substr(line_name,1,instr(line_name,'.')-1) END,
                    CASE WHEN instr(line_name,'.')=0 THEN 0
                         ELSE CAST(CASE WHEN instr(substr(line_name, instr(line_name,'.')+1),'.')=0 THEN substr(line_name, instr(line_name,'.')+1) ELSE substr(substr(line_name, instr(line_name,'.')+1),1,instr(substr(line_name, instr(line_name,'.')+1),'.')-1) END AS INTEGER)
                    END,
                    CASE WHEN instr(line_name,'.')=0 THEN 0
                         WHEN instr(substr(line_name, instr(line_name,'.')+1),'.')=0 THEN 0
                         ELSE CAST(substr(substr(line_name, instr(line_name,'.')+1), instr(substr(line_name, instr(line_name,'.')+1),'.')+1) AS INTEGER)
                    END";
            }
        }

        /// <summary>
        /// Keeps only rows whose can_ignore is not 'Y', which excludes entries whose MD has
        /// ShowOnReports set, and in SQL also rows where the flag is null. Hidden rows are not
        /// filtered. Rows are grouped by message and sorted only by natural line name, with no
        /// tab_name column.
        /// </summary>
        public DataTable read()
        {
            string sql = "select *  from " + TableName ;
            sql += " where  can_ignore!='Y' ";

            sql += " group by message ";

            sql += " order by " + naturalLineNameOrderBy;


            dtMessages = SqlUtils.read(sql);
            return dtMessages;
        }

        /// <summary>
        /// Deletes every message whose eid lies between the two codes, both ends included. No
        /// changed event is raised here.
        /// </summary>
        internal void clearRange(eNumber eExportMin, eNumber eExportMax)
        {
        
            SqlUtils.executeNonQuery("delete from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';");
 
        }
        /// <summary>
        /// True when at least one message has an eid in the inclusive range, using the same
        /// comparison as clearRange.
        /// </summary>
        internal bool messagesInRange(eNumber eExportMin, eNumber eExportMax)
        {
        
            return SqlUtils.executeScalar("select eid from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';", true) != null;
 
        }
        

        /// <summary>
        /// Counts every row, hidden ones included, so hiding a message does not turn the warning
        /// off; only deleting rows does.
        /// </summary>
        public void checkforMessages()
        {
            object o = SqlUtils.executeScalar("select count(eid) from messages;", true);
            messageEvent(((o != null && (long)o > 0)
                ? "WarningOn"
                : "WarningOff"));

        }
    }

    /// <summary>
    /// Defaults are false for Single and -1 for both Before and After.
    /// </summary>
    public class LineOrder
    {
        public bool Single = false;
        public long Before = -1;
        public long After = -1;
    }

    /// <summary>
    /// The constructor creates the outlet list and the property has no setter, so Outlets is never
    /// null and keeps the same list; only its contents change.
    /// </summary>
    internal class Design3DLineDetail
    {
        public Design3DLineDetail()
        {
            Outlets = new List<Design3DOutletDetail>();
        }

        public long ElementId { get; set; }
        public string Name { get; set; }
        public double? Length { get; set; }
        public string Diameter { get; set; }

        public List<Design3DOutletDetail> Outlets { get; } 
    }

    /// <summary>
    /// Both lengths are nullable and stay null until set.
    /// </summary>
    internal class Design3DOutletDetail
    {
        public long OutletId { get; set; }
        public string Description { get; set; }
        public string Size { get; set; }
        public double? RunLength { get; set; }
        public double? CenterLength { get; set; }
    }
}
