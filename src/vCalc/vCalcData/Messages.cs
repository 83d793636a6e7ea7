/*
 * Keeps validation and calculation messages: the static MessageText dictionary maps each eNumber
 * to a level, localized text and an optional help-video URL, and it is rebuilt whenever the
 * language changes. log writes a row to the messages SQLite table with a fresh gid and passes it
 * to createEvent. createEvent records and raises messagesChanged only for the first message since
 * the last reset, so that message stays current until clearAll or messagesInRange empties
 * validationMessage. Validation calls clearAll first so each run starts with no current message.
 * On a project change, announceMessageStatus rereads the stored rows in rec_id order and announces
 * the first one. ShowMeMessage and ShowUrl act on the current message's gid and URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;

namespace vCalcData
{
    public class Messages
    {
        /// <summary>
        /// The numeric values are written to the eid column and compared in clearRange and
        /// messagesInRange. Changing them changes how stored rows and eid ranges are read.
        /// </summary>
        public enum eNumber
        {
            eNone = 0,
            eDarcyWiesbachDensity = 1,
            eUnassignedNodesStart = 2,
            eUnassignedNodesEnd = 3,
            eStartEndMustBeDifferent = 4,
            eStaticPressureGt0 = 5,
            eResidualPressureGt0 = 6,
            eRresidualFlowGt0 = 7,
            eStaticLtResidual = 8,
            eCfactorRoughness = 9,
            eDuplicateStartEndNodes = 10,
            ePipeDiameter = 11,
            eSupplyIsNotDefined = 12,
            eSupplyIsUnassigned = 13,
            eSupplyIsNotAStartNode = 14,
            eNoSprinklersInDesignArea = 15,
            eSprinklerUnassigned = 16,
            eSprinklerDoesNotExist = 17,
            eSprinklerKFactor = 18,
            eSprinklerMinFlow = 19,
            eNoDesignArea = 20,
            eFixedFlowUnassigned = 21,
            eFixedFlowDoesNotExist = 22,
            eFixedFlowGt0 = 23,
            ePRVUnassigned = 24,
            ePRVDoesNotExist = 25,
            ePRVGt0 = 26,
            eCurveNoPoints = 27,
            eCurveOnePoint = 28,
            eCurveDupPoint = 29,
            eComponentUnknown = 30,
            eComponentNoEql = 31,
            eComponentZeroEql = 32,
            eSprinklerNoRealFlow = 33,
            eSprinklerRealFlowLtMinFlow = 34,
            eCalcDisabled = 35,
            eCalcNotAuthorized = 36,
            eNoCalc = 37,
            eCalcError = 38,
            eCalcAutoPeak = 39,
            eCalcDidNotConverge = 40,
            eCalcUnreachableFlowingNodes = 41,
            eCalcOneOrMoreSupply = 42,
            eCalcPipeAlreadyOptimized = 43,
            eCalcPipeNotOptimized = 44,
            eCalcErrors = 45,
            eCalcNoErrors = 46,
            eComponentSizeUnknown = 47,
            eFilledRegionNoSprinklers = 1000,
            eHowToPRV = 1001,
            eDesign3D = 1002,
            ePipeGenerator = 1003,
            eHowToFixedFlow = 1004,
            eHowToSubmittal = 1005
        }

        /// <summary>
        /// Static and shared by all instances. localize replaces it wholesale, so every URL must be
        /// reapplied afterward.
        /// </summary>
        public static Dictionary<eNumber, MD> MessageText;


        /// <summary>
        /// Used only by log's insert; the other queries name the messages table directly.
        /// </summary>
        public string  TableName = "messages";

        public DataTable dtMessages { get; set; }
        public bool isEmpty => dtMessages == null || dtMessages.Rows == null || dtMessages.Rows.Count == 0;
        /// <summary>
        /// An empty string means nothing has been announced since the last reset. createEvent uses
        /// this as its gate.
        /// </summary>
        public string validationMessage { get; set; } = "";
        public string validationMessageGid { get; set; } = "";
        public string validationMessageURL { get; set; } = "";
        public eLevel validationMessageLevel { get; set; }

        public delegate void messagesChangedEventDelegate(string action, string msg = "", string msgGgid = "", string msgUrl = "");
        public static event messagesChangedEventDelegate messagesChanged;

        public delegate void showMeErrorDelegate(string action, string tableName, long recId, string SortMemberPath);
        public static event showMeErrorDelegate showMeError;

        /// <summary>
        /// Maps levels to single letters. none and helpVideo have no entry, so indexing with them
        /// throws KeyNotFoundException.
        /// </summary>
        public Dictionary<eLevel, string> dLevel = new()
        {
            {eLevel.info, "I"},
            {eLevel.warn , "W"},
            {eLevel.fatal ,  "F"}

        };

        public Messages()
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // Rebuilds MessageText on each localization event. The event's name argument is
            // ignored.
            res.localizationEvent += localize;
            // Must run before any log call, because log indexes MessageText directly.
            localize();
            // Fills dtMessages at construction, using a text width of 500.
            read(500);
        }
        /// <summary>
        /// Not every eNumber gets an entry: eHowToPRV through eHowToSubmittal are absent, so
        /// logging them throws KeyNotFoundException. When log receives no message, it fills only
        /// {0} with recId, so texts that contain {1} or {2} need a preformatted message or
        /// String.Format throws. The eFilledRegionNoSprinklers text is not passed through res.Str.
        /// </summary>
        private void localize(string Name = "")
        {
            MessageText = new()
            //                      eNumber                                                                                                       level     Message
            {
                {eNumber.eNone, new MD(eLevel.warn                                     ,"") },
                {eNumber.eDarcyWiesbachDensity, new MD(eLevel.info                     ,res.Str("Darcy Wiesbach density and viscosity must be greater then zero.")) },
                {eNumber.eUnassignedNodesStart, new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Please give the pipe named 'unassigned' a node name. In the pipe tab, use Right-Mouse-Click for additional options")) },
                {eNumber.eUnassignedNodesEnd,   new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Please give the pipe named 'unassigned' a node name.  In the pipe tab, use Right-Mouse-Click for additional options")) },
                {eNumber.eStartEndMustBeDifferent,  new MD(eLevel.info                ,res.Str("Pipe Id:{0} Start and end nodes must be different.  In the pipe tab, use Right-Mouse-Click for additional options")) },
                {eNumber.eStaticPressureGt0,     new MD(eLevel.info                   ,res.Str("Source static pressure must be greater then zero.")) },
                {eNumber.eResidualPressureGt0,  new MD(eLevel.info                    ,res.Str("Source residual pressure must be greater then zero.")) },
                {eNumber.eRresidualFlowGt0,     new MD(eLevel.info                    ,res.Str("Source residual flow must be greater then 0.")) },
                {eNumber.eStaticLtResidual,     new MD(eLevel.info                    ,res.Str("Source static pressure may not be less then residual pressure.")) },
                {eNumber.eCfactorRoughness,     new MD(eLevel.info                    ,res.Str("Pipe Id:{0} cfactor=0 or roughness=0. Change the pipe or fix the pipe in component manager.")) },
                {eNumber.eDuplicateStartEndNodes, new MD(eLevel.info                  ,res.Str("Pipe Id:{0} Start/End node is duplicated.")) },
                {eNumber.ePipeDiameter,         new MD(eLevel.info                    ,res.Str("Pipe Id:{0} The pipe internal diameter is 0. Verify pipe schedule and size assignment.")) },
                {eNumber.eSupplyIsNotDefined,   new MD(eLevel.info                    ,res.Str("Supply is not defined.")) },
                {eNumber.eSupplyIsUnassigned,   new MD(eLevel.info                    ,res.Str("Please assign source node 'unassigned' to a valid pipe section node.")) },
                {eNumber.eSupplyIsNotAStartNode,new MD(eLevel.info                    ,res.Str("Supply node must be present in the Start column of the pipes table")) },
                {eNumber.eNoSprinklersInDesignArea,new MD(eLevel.info                 ,res.Str("Design area {0} Please add a sprinkler.")) },
                {eNumber.eSprinklerUnassigned, new MD(eLevel.info                     ,res.Str("Sprinkler Id:{0} Design area {1}  Has a sprinkler 'unassigned'. Please change to a valid pipe node name")) },
                {eNumber.eSprinklerDoesNotExist,new MD(eLevel.info                    ,res.Str("Sprinkler Id:{0} Design area {1} Has a sprinkler on a node that does not exist in the pipe table.")) },
                {eNumber.eSprinklerKFactor,     new MD(eLevel.info                    ,res.Str("Sprinkler Id:{0} Design Area {1}  KFactor is zero")) },
                {eNumber.eSprinklerMinFlow,     new MD(eLevel.info                    ,res.Str("Sprinkler Id:{0} Design Area {1}  min flow is zero")) },
                {eNumber.eNoDesignArea,         new MD(eLevel.info                    ,res.Str("Please define a design area.")) },
                {eNumber.eFixedFlowUnassigned, new MD(eLevel.info                     ,res.Str("Fixed Flow Id:{0} Please give the fixed flow node named 'unassigned' a valid node name. ")) },
                {eNumber.eFixedFlowDoesNotExist, new MD(eLevel.info                   ,res.Str("Fixed Flow Id:{0} The fixed flow node does not exist in the pipe table")) },
                {eNumber.eFixedFlowGt0,         new MD(eLevel.info                    ,res.Str("Fixed Flow Id:{0} fixed flow pressure or flow must be greater then zero.")) },
                {eNumber.ePRVUnassigned, new MD(eLevel.info                           ,res.Str("PRV Id:{0} Please give the prv node named 'unassigned' a valid node name. ")) },
                {eNumber.ePRVDoesNotExist, new MD(eLevel.info                         ,res.Str("PRV Id:{0} The prv does not exist in the pipe table")) },
                {eNumber.ePRVGt0,               new MD(eLevel.info                    ,res.Str("PRV Id::{0} max pressure must be greater then zero.")) },
                {eNumber.eCurveNoPoints,        new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has no points. Change the pipe /diameter, or fix the curve in component manager")) },
                {eNumber.eCurveOnePoint,        new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has only 1 point, two are required. Change the pipe /diameter, or fix the curve in component manager")) },
                {eNumber.eCurveDupPoint,        new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has duplicated X values. Change the pipe /diameter, or fix the curve in component manager")) },
                {eNumber.eComponentUnknown,     new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component {1} is unknown or has no EQL data.")) },
                {eNumber.eComponentNoEql,       new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1} Diameter: {2} has no EQL data. Change the pipe/diameter or add the EQL value in Component Manager.")) },
                {eNumber.eComponentZeroEql,     new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Has an EQL of zero. Change the pipe /diameter, or fix the curve in component manager")) },
                {eNumber.eComponentSizeUnknown, new MD(eLevel.info                    ,res.Str("Pipe Id:{0} Component: {1} Size Id: {2} has no matching diameter definition.")) },
                {eNumber.eSprinklerNoRealFlow,  new MD(eLevel.info                    ,res.Str("Sprinkler Id:{0} Design Area {1} is not flowing. Real flow=0")) },
                {eNumber.eSprinklerRealFlowLtMinFlow, new MD(eLevel.info              ,res.Str("Sprinkler Id:{0} Design Area {1} is not flowing. Real flow < min flow")) },
                {eNumber.eCalcDisabled,             new MD(eLevel.info                ,res.Str("Calculations disabled")) },
                {eNumber.eCalcNotAuthorized,        new MD(eLevel.warn                ,res.Str("Calculations not authorized")) },
                {eNumber.eNoCalc,                   new MD(eLevel.warn                ,res.Str("Calculations did not run - an error occurred")) },
                {eNumber.eCalcError,                new MD(eLevel.warn                ,res.Str("Calculations did not run - an error occurred")) },
                {eNumber.eCalcErrors,               new MD(eLevel.warn                ,res.Str("Calculations did not run - an error occurred")) },
                {eNumber.eCalcNoErrors,             new MD(eLevel.none                ,"") },
                {eNumber.eCalcAutoPeak,             new MD(eLevel.warn                ,res.Str("Autopeaking did not run on one or more design areas - error finding branch edges.")) },
                {eNumber.eCalcDidNotConverge,       new MD(eLevel.warn                ,res.Str("Calculation likely did not converge. Try a higher maximum iterations or revise input.")) },
                {eNumber.eCalcUnreachableFlowingNodes, new MD(eLevel.warn             ,res.Str("Unreachable flowing nodes - check piping + check valve orientation (toggle Exclude Check Valve).")) },
                {eNumber.eCalcOneOrMoreSupply,      new MD(eLevel.warn                ,res.Str("One or more supply curves were exhausted (flow exceeds max possible flow given curve inputs).")) },
                {eNumber.eCalcPipeNotOptimized,     new MD(eLevel.warn                ,res.Str("Your piping network could not be optimized. Unable to achieve valid sizes to meet required flows.")) },
                {eNumber.eCalcPipeAlreadyOptimized, new MD(eLevel.warn                ,res.Str("Your piping network was not optimized as it already achieves the required flows.")) },

                { eNumber.eFilledRegionNoSprinklers, new MD(eLevel.helpVideo          ,"Selected filled region did not contain any sprinklers, or the sprinklers within it did not share a level with the filled region.\r\n\r\nPlease use the Select Sprinklers option to specify the sprinklers to flow if you continue to encounter issues with the filled region based extraction.")},
            };
            // The freshly built MD objects start with empty URLs, so the video links have to be
            // reattached after every rebuild.
            processVideoUrls();
        }

        private void processVideoUrls()
        {
            foreach (HelpVideos.Video vid in HelpVideos.getList(configNameSpace.configHA.title))
            {
                // Each video's error value is cast to eNumber. Videos with no matching dictionary
                // key are skipped, and a later video for the same key overwrites an earlier URL.
                Messages.eNumber enumError = (Messages.eNumber)(int)vid.error;
                if (MessageText.Keys.Contains(enumError))
                {
                    MessageText[enumError].url = vid.video;
                }
            }
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {   //fires when a project is opened or closed
            // Runs for every action, including close, and re-announces the first stored message.
            announceMessageStatus("init");
        }
        public DataTable read(long textWidth)
        {
            // name is blank when rec_id is 0. loc_image_width is 0 when table_name is empty and 10
            // otherwise, and video_image_width follows the same rule for url. text_width repeats
            // the argument, so read(500) gives every row text_width 500. The two config fragments
            // are inserted between * and from.
            var sql = "select iif(rec_id!=0,rec_id,'') as name, *  " +
                configNameSpace.configCommon.loc_image +
                configNameSpace.configCommon.play_video +
                ",iif(table_name='',0,10) as  loc_image_width " +
                ",iif(url='',0,10) as  video_image_width " +
                "," + textWidth.ToString() + " as text_width " +
                " from messages m order by rec_id";
            dtMessages = SqlUtils.read(sql);
            return dtMessages;
        }
        public void announceMessageStatus(string action)
        {
            read(500);
            // With no stored messages, nothing is announced.
            if (dtMessages.Rows == null || dtMessages.Rows.Count == 0) { return; }
            // eid is stored as a long and narrowed before comparing. A leading eCalcDisabled row
            // is not announced on init, but it is on other actions.
            if ((int)(long)dtMessages.Rows[0]["eid"] == (int)(eNumber.eCalcDisabled) && action == "init") { return; }
            // A gid is passed on only when rec_id is positive, so ShowMeMessage can locate only
            // messages tied to a record.
            long rec_id = (long)dtMessages.Rows[0]["rec_id"];

            createEvent("insert", (eLevel)(int)(long)dtMessages.Rows[0]["level"],
                (string)dtMessages.Rows[0]["message"], (rec_id > 0 ? (string)dtMessages.Rows[0]["gid"] : ""),
                (string)dtMessages.Rows[0]["url"]);
        }
        /// <summary>
        /// Uses the stored text as the message with no formatting. tableName is empty, so the event
        /// carries no gid, and recId is -1.
        /// </summary>
        internal long log(eNumber en)
        {
            var msg = MessageText[en].Msg;
            return log(en, "", -1, "", msg);
        }
        public long log(eNumber eNumber, string tableName, long recId = -1, string errorColumn = "", string message = "", long element_id = 0)
        {
            // Each inserted row gets a new gid, which is what createEvent and ShowMeMessage use to
            // find it.
            string gid = Guid.NewGuid().ToString();
            string msg;
            if (message == "")
            {
                // Fills {0} with recId; ePipeDiameter with recId 7 becomes "Pipe Id:7 The pipe
                // internal diameter is 0. …".
                msg = String.Format(MessageText[eNumber].Msg, recId);
            }
            else
            {
                msg = message;
            }
            // The level and URL come from MessageText for this eNumber, not from the caller.
            SqlUtils.executeNonQuery("insert into " + TableName + " ('gid','eid','message','element_id','level','table_name','rec_id','column','url') values('" + gid + "','" +
                ((int)eNumber).ToString() + "','" + SqlUtils.fixText(msg) + "','" + element_id.ToString() + "','" +
                ((int)MessageText[eNumber].ELevel).ToString() + "','" +
                SqlUtils.fixText(tableName) + "','" + recId.ToString() + "','" + SqlUtils.fixText(errorColumn) + "','" + SqlUtils.fixText(MessageText[eNumber].url) + "'); ");
            // Warn-level messages are also written to the application log.
            if (MessageText[eNumber].ELevel == eLevel.warn) { BelsaVia.log.warn(BelsaVia.log.eApp.rp, msg); }

            // A gid is passed only when tableName is non-empty, so record-less messages cannot be
            // located by ShowMeMessage.
            createEvent("insert", MessageText[eNumber].ELevel, msg, tableName != "" ? gid : "", MessageText[eNumber].url);
            // Always returns 1 once the insert has run.
            return 1;
        }

        internal void clearCellErrors(string gid, string columnName)
        {
            // Removes rows whose rec_id equals the given value and whose column matches. It does
            // not reset the current message or raise an event.
            SqlUtils.executeNonQuery("delete from messages where rec_id='" + SqlUtils.fixText(gid) + "' and column='" + SqlUtils.fixText(columnName) + "';");
        }

        /// <summary>
        /// The first message wins: if eNoDesignArea is logged and then eCalcError, only the first
        /// sets the fields and raises messagesChanged.
        /// </summary>
        public void createEvent(string action, eLevel el, string msg, string msgGid, string msgURL)
        {
            if (validationMessage == "")
            {
                validationMessage = msg;
                validationMessageGid = msgGid;
                validationMessageLevel = el;
                validationMessageURL = msgURL;
                messagesChanged?.Invoke(action, msg, msgGid, msgURL);
            }
        }
        internal void clearRange(eNumber eExportMin, eNumber eExportMax)
        {
            // Both bounds are inclusive. The current message state is left unchanged and no event
            // is raised.
            SqlUtils.executeNonQuery("delete from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';");
        }
        internal void clearAll()
        {
            // Empties the table and resets the gate fields, so the next createEvent announces
            // again, then raises "clear".
            SqlUtils.executeNonQuery("delete from messages;");
            validationMessage = "";
            validationMessageGid = "";
            validationMessageLevel = eLevel.none;
            messagesChanged?.Invoke("clear");
        }
        internal bool messagesInRange(eNumber eExportMin, eNumber eExportMax)
        {
            // As a side effect, clears the current message state and raises "clear" before
            // checking. The method returns true when any row's eid lies in the inclusive range.
            validationMessage = "";
            validationMessageGid = "";
            validationMessageLevel = eLevel.none;
            messagesChanged?.Invoke("clear");
            return SqlUtils.executeScalar("select eid from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';") != null;
        }
        public void ShowMeMessage()
        {
            using var reader = SqlUtils.reader("select * from messages where gid='" + SqlUtils.fixText(validationMessageGid) + "';");
            // Advances to the first row matching the current gid; without one nothing is shown.
            if (!reader.Read())
                return;
            // Reads the column, table and record of the located row for the showMeError listeners.
            var SortMemberPath = (string)reader["column"];
            var tableName = (string)reader["table_name"];
            var recId = (long)reader["rec_id"];
            // Zooms to the stored element before raising showMeError.
            Zoom.to((long)reader["element_id"]);
            showMeError?.Invoke("show", tableName, recId, SortMemberPath);
        }
        public void ShowUrl()
        {
            goToUrl.go(validationMessageURL);
        }
        internal string getCurrentMessage()
        {
            return validationMessage;
        }
        /// <summary>
        /// Pairs a level with its text. url stays empty until processVideoUrls assigns a video for
        /// that eNumber.
        /// </summary>
        public class MD
        {
            public eLevel ELevel { get; set; }
            public string Msg { get; set; } = "";
            public string url { get; set; } = "";

            public MD(eLevel e, string msg)
            {
                ELevel = e; Msg = msg;
            }
        }
        /// <summary>
        /// Declaration order fixes the integers stored in the level column, starting at none = 0.
        /// </summary>
        public enum eLevel
        {
            none,
            info,
            warn,
            fatal,
            helpVideo
        }
    }
}
