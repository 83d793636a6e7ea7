/*
 * Keeps validation and calculation messages as rows of a SQL "messages" table and tells listeners
 * about them through static events. MessageText maps each eNumber to a level and a localized
 * format text, and is rebuilt whenever res raises its localization event, with help video links
 * attached afterwards. log formats a text, inserts a row and passes it to createEvent, which
 * raises messagesChanged only while no current message is held. clearAll and messagesInRange empty
 * the current message so the next logged one is announced. ShowMeMessage finds the row of the
 * current message by gid and raises showMeError with its table, record and column.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using static vCalcDataReports.Messages;
using System;
using BelsaVia;
using ZenbeRel;

namespace vCalcDataReports
{

    public class Messages
    {

        //
        // for user notifications  
        //
        public static event messagesChangedEventDelegate messagesChanged;
        /// <summary>
        /// In this code action is "insert" when a message is announced and "clear" when it is
        /// reset.
        /// </summary>
        public delegate void messagesChangedEventDelegate(string action,string msg = "",string msgGgid ="", string msgUrl ="" );



        /// <summary>
        /// Static, so every instance and log(eNumber) share one map; each constructor and each
        /// localization event replace it wholesale.
        /// </summary>
        public static Dictionary<eNumber, MD> MessageText;
        

        
        /// <summary>
        /// The message currently shown; an empty string means none, which is the gate createEvent
        /// checks.
        /// </summary>
        public string validationMessage { get; set; } = "";
        public string validationMessageGid { get; set; } = "";
        public string validationMessageURL { get; set; } = "";

        public DataTable dtMessages { get; set; }
        /// <summary>
        /// True for a missing table as well as for one with no rows.
        /// </summary>
        public bool isEmpty{ get { return dtMessages == null || dtMessages.Rows == null || dtMessages.Rows.Count == 0; } }

        public eLevel validationMessageLevel { get; set; }

        /// <summary>
        /// Used only by log's insert; the delete and select statements name the table directly.
        /// </summary>
        public string TableName = "messages";

        public class MD { 

            /// <summary>
            /// Pairs a level with a format text; url stays empty unless processVideoUrls sets it,
            /// so log stores "" when there is no video.
            /// </summary>
            public MD(eLevel e,string msg){ ELevel = e; Msg = msg; }
            public Messages.eLevel ELevel { get; set; }
            public string Msg { get; set; } = "";
            public string url { get; set; } = "";
        }


        public enum eLevel
        {
            none,
            info,
            warn,
            fatal,
            helpVideo,
        }

        public enum eNumber
        {
            /// <summary>
            /// Members without explicit values are numbered by position from 0 and stored as eid.
            /// Inserting a member earlier in the list shifts the numbers that stored rows and range
            /// checks rely on.
            /// </summary>
            eNone,

            eDarcyWiesbachDensity,
            eUnassignedNodesStart,
            eUnassignedNodesEnd,
            eStartEndMustBeDifferent,
            eStaticPressureGt0,
            eResidualPressureGt0,
            eRresidualFlowGt0,
            eStaticLtResidual,
            eCfactorRoughness,
            eDuplicateStartEndNodes,
            ePipeDiameter,
            eSupplyIsNotDefined,
            eSupplyIsUnassigned,
            eSupplyIsNotAStartNode,
            eNoSprinklersInDesignArea,
            eSprinklerUnassigned,
            eSprinklerDoesNotExist,
            eSprinklerKFactor,
            eSprinklerMinFlow,
            eNoDesignArea,
            eFixedFlowUnassigned,
            eFixedFlowDoesNotExist,
            eFixedFlowGt0,
            ePRVUnassigned,
            ePRVDoesNotExist,
            ePRVGt0,

            eCurveNoPoints,

            eCurveOnePoint,
            eCurveDupPoint,
            eComponentUnknown,
            eComponentNoEql,
            eComponentZeroEql,
            eSprinklerNoRealFlow,
            eSprinklerRealFlowLtMinFlow,

            eCalcDisabled, //info
            eCalcNotAuthorized, // warn
            eNoCalc, // warn

            eCalcError, // warn
            eCalcAutoPeak,   //warn - autopeak did not run
            eCalcDidNotConverge, // warn - calc did not converge
            eCalcUnreachableFlowingNodes, // warn - unreachable nodes -where not included in calc
            eCalcOneOrMoreSupply, // warn - one or more supply curves exhausted
            eCalcPipeAlreadyOptimized,
            eCalcPipeNotOptimized, // warn

            eCalcErrors,  // do this last to indicate an error - invalid pipe , invalid component, etc , no supply/node
            eCalcNoErrors, // no errors

            /// <summary>
            /// Declared after eCalcNoErrors, so its number follows that member's.
            /// </summary>
            eComponentSizeUnknown,

            /// <summary>
            /// Fixed numbers that stay stable regardless of the list above. Of these, only
            /// eFilledRegionNoSprinklers has a MessageText entry, so log on the others throws
            /// KeyNotFoundException.
            /// </summary>
            eFilledRegionNoSprinklers = 1000,
            eHowToPRV = 1001,
            eDesign3D = 1002,
            ePipeGenerator = 1003,
            eHowToFixedFlow = 1004,
            eHowToSubmittal = 1005,
        }

        /// <summary>
        /// Short letters for three levels; none and helpVideo have no entry.
        /// </summary>
        public Dictionary<eLevel, String> dLevel = new Dictionary<eLevel, string> { { eLevel.info, "I" }, { eLevel.warn, "W" }, { eLevel.fatal, "F" } };

        public Messages()
        {
            // Rebuilds the texts in the new language each time res raises localizationEvent. The
            // read that follows loads dtMessages so isEmpty is meaningful right after
            // construction.
            ZenbeRel.res.localizationEvent += localize;
            localize();
            read(500);
        }

        // localizable 
        private  void localize(string Name= "")
        {
            // log fills placeholders with string.Format and only recId, so texts that use {1} or
            // {2} need the caller to pass a finished message, or Format throws FormatException.
            // eFilledRegionNoSprinklers is not passed through res.Str.
            MessageText = new Dictionary<eNumber, MD> {
                { eNumber.eNone, new MD(eLevel.warn, "") },
                { eNumber.eDarcyWiesbachDensity, new MD(eLevel.info, res.Str("Darcy Wiesbach density and viscosity must be greater then zero.")) },
                { eNumber.eUnassignedNodesStart, new MD(eLevel.info, res.Str("Pipe Id:{0} Please give the pipe named 'unassigned' a node name. In the pipe tab, use Right-Mouse-Click for additional options")) },
                { eNumber.eUnassignedNodesEnd, new MD(eLevel.info, res.Str("Pipe Id:{0} Please give the pipe named 'unassigned' a node name.  In the pipe tab, use Right-Mouse-Click for additional options")) },
                { eNumber.eStartEndMustBeDifferent, new MD(eLevel.info, res.Str("Pipe Id:{0} Start and end nodes must be different.  In the pipe tab, use Right-Mouse-Click for additional options")) },
                { eNumber.eStaticPressureGt0, new MD(eLevel.info, res.Str("Source static pressure must be greater then zero.")) },
                { eNumber.eResidualPressureGt0, new MD(eLevel.info, res.Str("Source residual pressure must be greater then zero.")) },
                { eNumber.eRresidualFlowGt0, new MD(eLevel.info, res.Str("Source residual flow must be greater then 0.")) },
                { eNumber.eStaticLtResidual, new MD(eLevel.info, res.Str("Source static pressure may not be less then residual pressure.")) },
                { eNumber.eCfactorRoughness, new MD(eLevel.info, res.Str("Pipe Id:{0} cfactor=0 or roughness=0. Change the pipe or fix the pipe in component manager.")) },
                { eNumber.eDuplicateStartEndNodes, new MD(eLevel.info, res.Str("Pipe Id:{0} Start/End node is duplicated.")) },
                { eNumber.ePipeDiameter, new MD(eLevel.info, res.Str("Pipe Id:{0} The pipe internal diameter is 0. Verify pipe schedule and size assignment.")) },
                { eNumber.eSupplyIsNotDefined, new MD(eLevel.info, res.Str("Supply is not defined.")) },
                { eNumber.eSupplyIsUnassigned, new MD(eLevel.info, res.Str("Please assign source node 'unassigned' to a valid pipe section node.")) },
                { eNumber.eSupplyIsNotAStartNode, new MD(eLevel.info, res.Str("Supply node must be present in the Start column of the pipes table")) },
                { eNumber.eNoSprinklersInDesignArea, new MD(eLevel.info, res.Str("Design area {0} Please add a sprinkler.")) },
                { eNumber.eSprinklerUnassigned, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design area {1}  Has a sprinkler 'unassigned'. Please change to a valid pipe node name")) },
                { eNumber.eSprinklerDoesNotExist, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design area {1} Has a sprinkler on a node that does not exist in the pipe table.")) },
                { eNumber.eSprinklerKFactor, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design Area {1}  KFactor is zero")) },
                { eNumber.eSprinklerMinFlow, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design Area {1}  min flow is zero")) },
                { eNumber.eNoDesignArea, new MD(eLevel.info, res.Str("Please define a design area.")) },
                { eNumber.eFixedFlowUnassigned, new MD(eLevel.info, res.Str("Fixed Flow Id:{0} Please give the fixed flow node named 'unassigned' a valid node name. ")) },
                { eNumber.eFixedFlowDoesNotExist, new MD(eLevel.info, res.Str("Fixed Flow Id:{0} The fixed flow node does not exist in the pipe table")) },
                { eNumber.eFixedFlowGt0, new MD(eLevel.info, res.Str("Fixed Flow Id:{0} fixed flow pressure or flow must be greater then zero.")) },
                { eNumber.ePRVUnassigned, new MD(eLevel.info, res.Str("PRV Id:{0} Please give the prv node named 'unassigned' a valid node name. ")) },
                { eNumber.ePRVDoesNotExist, new MD(eLevel.info, res.Str("PRV Id:{0} The prv does not exist in the pipe table")) },
                { eNumber.ePRVGt0, new MD(eLevel.info, res.Str("PRV Id::{0} max pressure must be greater then zero.")) },
                { eNumber.eCurveNoPoints, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has no points. Change the pipe /diameter, or fix the curve in component manager")) },
                { eNumber.eCurveOnePoint, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has only 1 point, two are required. Change the pipe /diameter, or fix the curve in component manager")) },
                { eNumber.eCurveDupPoint, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Curve has duplicated X values. Change the pipe /diameter, or fix the curve in component manager")) },
                { eNumber.eComponentUnknown, new MD(eLevel.info, res.Str("Pipe Id:{0} Component {1} is unknown or has no EQL data.")) },
                { eNumber.eComponentNoEql, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1} Diameter: {2} has no EQL data. Change the pipe/diameter or add the EQL value in Component Manager.")) },
                { eNumber.eComponentZeroEql, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1}  Diameter: {2}  Has an EQL of zero. Change the pipe /diameter, or fix the curve in component manager")) },
                { eNumber.eComponentSizeUnknown, new MD(eLevel.info, res.Str("Pipe Id:{0} Component: {1} Size Id: {2} has no matching diameter definition."))},
                { eNumber.eSprinklerNoRealFlow, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design Area {1} is not flowing. Real flow=0")) },
                { eNumber.eSprinklerRealFlowLtMinFlow, new MD(eLevel.info, res.Str("Sprinkler Id:{0} Design Area {1} is not flowing. Real flow < min flow")) },
                { eNumber.eCalcDisabled, new MD(eLevel.info, res.Str("Calculations disabled")) },
                { eNumber.eCalcNotAuthorized, new MD(eLevel.warn, res.Str("Calculations not authorized")) },
                { eNumber.eNoCalc, new MD (eLevel.warn, res.Str("Calculations did not run - an error occurred"))},
                { eNumber.eCalcError, new MD(eLevel.warn, res.Str("Calculations did not run - an error occurred")) },
                { eNumber.eCalcErrors, new MD(eLevel.warn, res.Str("Calculations did not run - an error occurred")) },
                { eNumber.eCalcNoErrors, new MD(eLevel.none, "") },
                { eNumber.eCalcAutoPeak, new MD(eLevel.warn, res.Str("Autopeaking did not run on one or more design areas - error finding branch edges.")) },
                { eNumber.eCalcDidNotConverge, new MD(eLevel.warn, res.Str("Calculation likely did not converge. Try a higher maximum iterations or revise input."))},
                { eNumber.eCalcUnreachableFlowingNodes, new MD(eLevel.warn, res.Str("Unreachable flowing nodes - check piping + check valve orientation (toggle Exclude Check Valve)."))},
                { eNumber.eCalcOneOrMoreSupply, new MD(eLevel.warn, res.Str("One or more supply curves were exhausted (flow exceeds max possible flow given curve inputs)."))},
                { eNumber.eCalcPipeAlreadyOptimized, new MD(eLevel.warn, res.Str("Your piping network was not optimized as it already achieves the required flows."))},
                { eNumber.eCalcPipeNotOptimized, new MD(eLevel.warn, res.Str("Your piping network could not be optimized. Unable to achieve valid sizes to meet required flows."))},


                {eNumber.eFilledRegionNoSprinklers, new MD(eLevel.helpVideo,
                        "Selected filled region did not contain any sprinklers, or the sprinklers within it did not share a level with the filled region.\r\n\r\nPlease use the Select Sprinklers option to specify the sprinklers to flow if you continue to encounter issues with the filled region based extraction."
                    )
                }

            };

            // Must follow the rebuild, because the new MD objects start with empty urls.
            processVideoUrls();

        }

        void processVideoUrls()
        {
            // insert video urls
            foreach (BelsaVia.HelpVideos.Video v in BelsaVia.HelpVideos.getList(configNameSpace.configHA.title))
            {
                // The video's error number is cast to eNumber, and only entries present in
                // MessageText get the link. For example, a video for eHowToPRV (1001) is skipped
                // because that member has no text.
                eNumber todo = (eNumber)v.error;
                if (MessageText.Keys.Contains(todo))
                {
                    MessageText[todo].url = v.video;
                }
            }
        }


        // read all messages and join with message table
        public DataTable read( long textWidth)
        {
            // rec_id 0 yields an empty name. The width columns become 10 when table_name or url is
            // non-empty and 0 otherwise, and text_width is the given constant on every row. Rows
            // are ordered by rec_id.
            string sql = "select iif(rec_id!=0,rec_id,'') as name, *" +
                configNameSpace.configCommon.loc_image +
                configNameSpace.configCommon.play_video +",iif(table_name='',0,10) as  loc_image_width " +",iif(url='',0,10) as  video_image_width " +"," +textWidth.ToString() + " as text_width "+ 
                " from messages m order by rec_id";
            // Replaces the previous table; isEmpty covers a null result.
            dtMessages = SqlUtils.read(sql);
            return dtMessages;
        }

        //
        // raise message on initial load to client
        //
        public void announceMessageStatus(string action)
        {

            // Reloads, so row 0 is the message with the lowest rec_id.
            read(500);
            // no messages
            if (dtMessages.Rows == null || dtMessages.Rows.Count == 0)
                return;

            // ignore info eCalcDisabled message on init 
            if (((int)(long)dtMessages.Rows[0]["eid"]) == (int)eNumber.eCalcDisabled && action == "init")
            {
                return;
            }
            


            // zero indicates calc message
            string msggid = (long)dtMessages.Rows[0]["rec_id"] > 0 ? (string)dtMessages.Rows[0]["gid"] : "";
            // Goes through createEvent, so nothing is raised while another message is current.
            createEvent("insert", ((eLevel)(int)(long)dtMessages.Rows[0]["level"]), (string)dtMessages.Rows[0]["message"], msggid,(string)dtMessages.Rows[0]["url"]);
        }

        /// <summary>
        /// Uses the text unformatted, with no table and recId -1, so the announcement carries no
        /// gid.
        /// </summary>
        internal long log(eNumber en)
        {
            string msg = Messages.MessageText[en].Msg;  // throws if not valid
            return log(en, "", -1, "", msg);
        }


        // may log the same message>1, eid is unique
        // second log user notifications
        //
        public long log(eNumber eNumber, string tableName, long recId = -1, string errorColumn = "", string message = "",long element_id=0)
        {
            // A new gid on each call, so logging the same eNumber twice stores two rows.
            string gid = Guid.NewGuid().ToString();
            string msg = "";
            if (message == "")
            {
                // For example, ePipeDiameter with recId 12 gives "Pipe Id:12 The pipe internal
                // diameter is 0. …".
                msg = string.Format(MessageText[eNumber].Msg, recId);

            }
            else
                msg = message;

            // Text values pass through SqlUtils.fixText; the level is stored as the int value of
            // the entry's eLevel.
            string sql = "insert into " + TableName + " ('gid','eid','message','element_id','level','table_name','rec_id','column','url') values('" + gid + "','" + ((int)eNumber).ToString() + "','" + SqlUtils.fixText(msg) + "','" + element_id .ToString()+"','" + ((int)MessageText[eNumber].ELevel).ToString() + "','" + SqlUtils.fixText(tableName) + "','" + recId.ToString() + "','" + SqlUtils.fixText(errorColumn) + "','"+SqlUtils.fixText(MessageText[eNumber].url) + "'); ";

            SqlUtils.executeNonQuery(sql);
            // The switch has a single shared branch, so every warn-level message is also written
            // to BelsaVia.log.
            if (MessageText[eNumber].ELevel == eLevel.warn)
            {
                // not important messages
                switch (eNumber)
                {
                    case eNumber.eCalcPipeAlreadyOptimized:
                    default:
                        BelsaVia.log.warn(BelsaVia.log.eApp.generic, msg);
                        break;
                }


            }
            // A gid is passed only when the message names a table, which is what ShowMeMessage
            // needs to find its row.
            createEvent("insert", MessageText[eNumber].ELevel, msg, tableName != "" ? gid : "",MessageText[eNumber].url);
            return 1;
        }

        /// <summary>
        /// Removes the messages that belong to one cell, matched on the row's id, which log stores
        /// as rec_id, and the column name.
        /// </summary>
        internal void clearCellErrors(string gid, string columnName)
        {
            // remove errors from table related to gid/column
            string sql = "delete from messages where rec_id='" + SqlUtils.fixText(gid) + "' and column='" + SqlUtils.fixText(columnName) + "';";
            SqlUtils.executeNonQuery(sql);
        }





        /// <summary>
        /// The first message wins: once validationMessage holds text, later calls are ignored until
        /// clearAll or messagesInRange empties it. An empty msg, as eCalcNoErrors has, leaves it
        /// empty so the next message is still announced.
        /// </summary>
        public void createEvent(string action, eLevel el, string msg, string msgGid,string msgURL)
        {
            if (validationMessage == "")
            {
                validationMessage = msg;
                validationMessageGid = msgGid;
                validationMessageLevel = el;
                validationMessageURL = msgURL;
                messagesChanged?.Invoke( action, msg,msgGid, msgURL);
            }
            
        }

        /// <summary>
        /// Bounds are inclusive. The current message is left as it is and no event is raised.
        /// </summary>
        internal void clearRange(eNumber eExportMin, eNumber eExportMax)
        {
            // remove messages whose eid lies in the range
            string sql = "delete from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';";
            SqlUtils.executeNonQuery(sql);

        }
        /// <summary>
        /// Besides deleting every row, it resets the current message and raises "clear" so
        /// listeners drop what they show.
        /// </summary>
        internal void clearAll()
        {
            // remove all errrors
            string sql = "delete from messages;";
            SqlUtils.executeNonQuery(sql);
            validationMessage = "";
            validationMessageGid = "";
            validationMessageLevel = eLevel.none;
            messagesChanged?.Invoke("clear", "", "", "");

        }

        /// <summary>
        /// Resets the current message and raises "clear" before querying, even when the range holds
        /// messages. It returns true when any row has an eid between the bounds, inclusive.
        /// </summary>
        internal bool messagesInRange(eNumber eExportMin, eNumber eExportMax)
        {   
            
            // clear the errors 
            validationMessage = "";
            validationMessageGid = "";
            validationMessageLevel = eLevel.none;
            messagesChanged?.Invoke("clear", "", "", "");
            // see if we have an error in the range
            string sql = "select eid from messages where eid>='" + ((int)eExportMin).ToString() + "' and eid<='" + ((int)eExportMax).ToString() + "';";
            return SqlUtils.executeScalar(sql, true) != null;

        }

        public static event showMeErrorDelegate showMeError;
        /// <summary>
        /// Receives the table name, record id and column of the message to show.
        /// </summary>
        public delegate void showMeErrorDelegate(string action, string tableName, long recId, string SortMemberPath);

        /// <summary>
        /// Expects the current gid to match a stored row; nothing is shown when no row exists.
        /// </summary>
        public void ShowMeMessage()
        {
            // Looks up the stored row of the current message by its gid.
            using (DbDataReader r = SqlUtils.reader("select * from messages where gid='" + SqlUtils.fixText(validationMessageGid) + "';"))
            {
                if (!r.Read())
                    return;

                // activate the correct tab in configuration and show the user what the error is.
                string errorColumn = (string)r["column"];
                string tableName = (string)r["table_name"];
                long recId = (long)r["rec_id"];
                long element_id = (long)r["element_id"];
                // Static event, so listeners attached through any instance receive it.
                Messages.showMeError?.Invoke("show", tableName, recId, errorColumn);
            }
        }

        public void ShowUrl()
        {
             
            // The link of the current message; it is empty when that message has no video.
            BelsaVia.goToUrl.go(validationMessageURL);
        }

        internal string getCurrentMessage()
        {
            return validationMessage;
        }


    }
}
