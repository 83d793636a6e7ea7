/*
 * Checks piping data for errors (thread, ISP drop and weld lines, hanger lines, and duplicate
 * Revit elements) and records each problem on the cached data row and in the messages table. Each
 * bulk method clears the old errors, calls the per-line validator for every line gid with
 * clearLine false, and calls checkforMessages once at the end. A per-line call with clearLine true
 * clears errors itself and, for thread, ISP and weld lines, wraps its work in a SQL transaction.
 * The private checks return 0 on success or the error number from logError, and the first nonzero
 * result ends that row's checks. Weld pieces are walked outlet by outlet: first row, each outlet,
 * last row, then the piece as a whole.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using BelsaVia;
using static System.DBNull;
using static System.String;
using static configNameSpace.config_vList;
using static vListData.Messages;

namespace vListData
{
  /// <summary>
  /// Holds only static methods and keeps no state of its own; everything it reads and writes lives
  /// in the shared table objects and the database.
  /// </summary>
  public class Validate
    {
        #region validateThreadLines
        /// <summary>
        /// validate all thread lines,pieces and outlets for errors
        /// </summary>
        public static void validateThreadLines()
        {
          // The transaction spans every line, so the length updates that processPiece issues are
          // committed together at the end of this method.
          SqlUtils.executeNonQuery($"begin transaction;");
            // Stored errors for the thread pieces table are cleared by table name, and the cached
            // rows are reset below, so results from a previous run cannot remain.
            table.weldLines.clearAllErrors(table.threadPieces.TableName);
            // This sets error_number to 0 on every cached row; the single-line path uses 1
            // instead.
            clearAllErrorsInDataTable(table.threadPieces);
            foreach (DataRow item in table.threadLines.getAllLines().Rows)
            {
              // Because clearLine is false, the per-line method neither opens a transaction nor
              // calls checkforMessages; this method does both once for all lines.
              validateThreadLine((string)item["gid"], false);
            }

            // Messages are gathered once, after every line has logged its errors.
            table.messages.checkforMessages();
          SqlUtils.executeNonQuery($"commit;");
        }
        #endregion

        #region validateThreadLine
        /// <summary>
        /// Validate one line
        /// </summary>
        public static void validateThreadLine(string lineGid, bool clearLine)
        {
            // An empty gid means there is nothing to check, and the method returns before any
            // transaction is opened.
            if (lineGid.ToString() == Empty)
                return;
            // Any exception is logged as fatal and not rethrown, so the caller always continues.
            try
            {
                // For a single line, only this line's stored errors are cleared, but the cached
                // error fields of every row in the table are reset.
                if (clearLine)
                {
                  SqlUtils.executeNonQuery($"begin transaction;");

                  table.threadLines.clearErrors(lineGid);
                    clearErrorsInDataTable(table.threadPieces);
                }
                foreach (DataRow drp in table.threadPieces.getPieces(lineGid).Rows)
                {
                    // The piece row serves as its own last row, so processPiece compares the
                    // piece's length with its own run_length column.
                    DataRow lastRow = drp;
                    // Both checks run for every piece whatever the other returns, so one piece can
                    // log an error from each of them.
                    processPiece(drp, lastRow, table.threadPieces);
                    processFittings(drp, table.threadPieces);
                }
                if (clearLine)
                {
                    // Messages are gathered before the commit so that this line's new errors are
                    // picked up.
                    table.messages.checkforMessages();
                  SqlUtils.executeNonQuery($"commit;");

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vGIS, "validateThreadLine() error=" + ex.Message);
            }

        }
        #endregion

        #region validateISPDropLines
        /// <summary>
        /// validate all ispdrop lines,pieces and outlets for errors
        /// </summary>
        public static void validateISPDropLines()
        {
            // Unlike the thread and weld bulk methods, this one opens no transaction around the
            // per-line work.
            table.weldLines.clearAllErrors(table.ispDropPieces.TableName);
            clearAllErrorsInDataTable(table.ispDropPieces);
            foreach (DataRow item in table.ispDropLines.getAllLines().Rows)
            {
                validateISPLine((string)item["gid"], false);
            }

            table.messages.checkforMessages();

        }
        #endregion

        #region validateISPLine
        /// <summary>
        /// Validate one line
        /// </summary>
        public static void validateISPLine(string lineGid, bool clearLine)
        {
            // An empty gid returns at once, before any transaction is begun.
            if (lineGid.ToString() == Empty)
                return;
            try
            {
                if (clearLine)
                {
                    SqlUtils.executeNonQuery($"begin transaction;");
                    table.ispDropLines.clearErrors(lineGid);
                    // error_number is reset to 1 on every cached ISP row, not only on this line's
                    // rows.
                    clearErrorsInDataTable(table.ispDropPieces);
                }

                foreach (DataRow drp in table.ispDropPieces.getPieces(lineGid).Rows)
                {
                    // As with thread pieces, the piece row is its own last row, so its length is
                    // checked against its own run_length.
                    DataRow lastRow = drp;
                    // ISP pieces go through the same processPiece and processFittings as thread
                    // pieces; processPiece skips the pipe gid checks for this table.
                    processPiece(drp, lastRow, table.ispDropPieces);
                    processFittings(drp, table.ispDropPieces);
                }

                if (clearLine)
                {
                    table.messages.checkforMessages();
                    SqlUtils.executeNonQuery($"commit;");
                   
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; no rollback is issued on this path.
                log.fatal(log.eApp.vGIS, "validateISPLine() error=" + ex.Message);
               

            }

        }
        #endregion

        #region validateWeldLines
        /// <summary>
        /// validate all weld lines,pieces and outlets for errors 
        /// </summary>
        public static void validateWeldLines()
        {
     
            // Errors are cleared by table name before the transaction begins, so this clear is not
            // part of it.
            table.weldLines.clearAllErrors(table.weldOutlet.TableName);
            SqlUtils.executeNonQuery($"begin transaction;");
            // The in-memory outlet rows are reset to error_number 0 before any line is checked.
            clearAllErrorsInDataTable(table.weldOutlet);
            foreach (DataRow item in table.weldLines.getAllLines().Rows)
            {
              validateWeldLine((string)item["gid"], false);
            }

            table.messages.checkforMessages();
            SqlUtils.executeNonQuery($"commit;");
        }
        #endregion

        #region clearAllErrorsInDataTable
        /// <summary>
        /// Resets the error fields of each row in the gid-keyed rowMap cache, the same cache that
        /// logError writes to. The bulk validators use it so that every row starts with
        /// error_number 0.
        /// </summary>
        public static void clearAllErrorsInDataTable(Pieces tbl)
        {

            foreach(DataRow r in tbl.rowMap.Values)
            {
                r["error_column_name"] = "";
                r["error_number"] = 0;
                r["error_text"] = "";
            }
        }
        #endregion
        #region clearErrorsInDataTable
        /// <summary>
        /// Resets the same error fields as clearAllErrorsInDataTable, but sets error_number to 1.
        /// It runs on every cached row, not only on the rows of the line being checked.
        /// </summary>
        public static void clearErrorsInDataTable(Pieces tbl)
        {
            foreach (DataRow r in tbl.rowMap.Values)
            {
                r["error_column_name"] = "";
                r["error_number"] = 1;
                r["error_text"] = "";
            }
        }
        #endregion
        #region validateWeldLine
        /// <summary>
        /// Validate one line
        /// </summary>
        public static void validateWeldLine(string lineGid, bool clearLine)
        {
           
            // The empty-gid check sits inside the try here, so it also returns before any
            // transaction is opened.
            try
            {
                if (lineGid.ToString() == Empty)
                    return;
                if (clearLine)
                {
                    // Only in single-line mode does this method open a transaction, which is why
                    // the catch rolls back only when clearLine is true.
                    SqlUtils.executeNonQuery($"begin transaction;");
                    table.weldLines.clearErrors(lineGid);
                    clearErrorsInDataTable(table.weldOutlet);
                }
                // Each weld piece of the line is checked through its outlet detail rows, visited
                // in the order getOutletsDetails returns them.
                foreach (DataRow drp in table.weldOutlet.getPieces(lineGid).Rows)
                {

                    // index is the 1-based position of the current outlet; after the loop it holds
                    // the number of rows visited.
                    int index = 0;
                    // lastRow is the previous outlet row, and it is null while the first outlet is
                    // being checked.
                    DataRow lastRow = null;
                    DataTable dtblOutletsDetails = table.weldOutlet.getOutletsDetails((string)drp["gid"]);
                    // ret is 0 while checks pass; any nonzero value is an error number and stops
                    // work on this piece.
                    int ret = 0;
                    foreach (DataRow row in dtblOutletsDetails.Rows)
                    {
                        index++;
                        ret = 0;
                        // The first outlet also gets piece-level and start-of-pipe checks before
                        // its own outlet checks.
                        if (index == 1)
                        {
                            ret = processFirstRow(row, drp, dtblOutletsDetails.Rows.Count);// check if there is a fitting 
                            if (ret != 0)
                                break;
                        }
                        // If processFirstRow passed, the first outlet is checked here as well,
                        // together with every later outlet.
                        ret = validateOutlets(index, drp, row, dtblOutletsDetails.Rows.Count, lastRow, table.weldOutlet);
                      
                        // lastRow is updated before the break test, so after a clean loop it holds
                        // the final outlet row.
                        lastRow = row;

                        if (ret != 0)
                            break;
                    }
                  
                    // The end-of-piece checks run only when every outlet passed. Example: three
                    // clean outlets leave index 3, so processLastRow compares rows[1] with
                    // rows[2].
                    if (ret == 0)
                    {
                        if (index > 0)
                            processLastRow(dtblOutletsDetails.Rows, drp, index); // last row
                        
                        // lastRow is the final outlet, whose run_length is taken as the piece
                        // length. With no outlets it is null, and processPiece does nothing.
                        processPiece(drp, lastRow, table.weldOutlet);// process last piece
                    }
                  
                }

                
                if (clearLine)
                {
                    table.messages.checkforMessages();
                    SqlUtils.executeNonQuery($"commit;");
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vGIS, "validateWeldLine() error=" + ex.Message);
                if (clearLine)
                    SqlUtils.executeNonQuery($"rollback;");
            }

        }
        #endregion
        #region validateOutlets
        /// <summary>
        /// Run validation on all outlets.
        /// </summary>
        private static int validateOutlets(int index, DataRow drp, DataRow row, int outletCount, DataRow lastRow, Pieces tbl)
        {
            // Returns the error number of the first failing check, or 0. The order of the checks
            // matters, because an earlier failure hides the later ones. The direct casts require
            // these columns to be non-null.
            long pdgid = (long)row["pipe_diameter_id"];
            double diameter = (double)row["pipe_diameter"];
            double run_length = (double)row["run_length"];
            double centerLength = (double)row["center_length"];
            string fitting_pos = (string)row["fitting_pos"];
            string f_gid = (string)row["fitting"];
            // NoFitting and DoNotFab are marker substrings from config_vList, matched anywhere in
            // the fitting gid.
            bool noFitting = f_gid.Contains(NoFitting);
            long comp_type = (long)row["component_type"];
            // For the first outlet lastRunLength is 0, so the ordering check below cannot fail
            // unless run_length is negative.
            double lastRunLength = lastRow == null ? 0.0 : (double)lastRow["run_length"];
            string componentPartGid=(string)row["component_part_gid"];
          
            // A last outlet with a zero run length and no component part means the piece has no
            // length at all.
            if (run_length == 0.0 && componentPartGid == "" && outletCount == index)
                return logError(tbl, row, "run_length_str", eNumber.ePieceWithNoLength);
            // Run lengths must not decrease along the piece. Example: a previous run of 120
            // followed by 100 gives eFittingRunLength.
            if (run_length < lastRunLength)
                return logError(tbl, row, "run_length_str", eNumber.eFittingRunLength);
            // A non-last outlet with a run length is in the middle of the piece. A make-on fitting
            // or type_code 15 is rejected there.
            if (run_length != 0.0 && index < outletCount)
            {
                if ((string)row["make_on"] != "N" && comp_type == (long)Components.eComponentType.Fitting)
                    return logError(tbl, row, "fitting", eNumber.eMakeOnInMiddle);
                if (row["type_code"] != DBNull.Value && (long)row["type_code"] == 15L)
                    return logError(tbl, row, "fitting", eNumber.eMakeOnInMiddle);

            }
          
            // A DoNotFab fitting is accepted only as the sole outlet. With outletCount 2 and index
            // 2, the second test still fails. A valid DoNotFab returns 0 and skips every remaining
            // check.
            if (f_gid.Contains(DoNotFab))
            {
                if (index < outletCount || outletCount > 1)
                    return logError(tbl, row, "fitting", eNumber.eDoNotFabInMiddle);
                return 0;
            }
            // Beyond the first outlet, a real fitting on a diameter of 1 or less is rejected.
            if (diameter <= 1 && !noFitting && index > 1)
                return logError(tbl, row, "fitting", eNumber.eDiameterTooSmallForWeld);
            if (f_gid == "")
                return logError(tbl, row, "fitting", eNumber.eNoFitting);
            if (componentPartGid == "" && !noFitting)
                return logError(tbl, row, "fitting_sizes", eNumber.eNoFittingSize);
            if (fitting_pos == "0" || fitting_pos == "")
            {
                if (!noFitting)
                    return logError(tbl, row, "fitting_pos", eNumber.eNoFittingPosition);
            }
            if (fitting_pos == "0" && f_gid != "" && !noFitting)
                return logError(tbl, row, "fitting_pos", eNumber.eNoFittingPosition);
            // A make-on fitting cannot have position W.
            if ((string)row["make_on"] != "N" && fitting_pos == "W")
                return logError(tbl, row, "fitting_pos", eNumber.eThreadFitPos);
            // e_type 9 and 1 are the values the end-prep checks treat as weld and thread,
            // respectively.
            long e_type = (long)row["e_type"];
            // A fitting with a run length may not sit in the middle or at the start of a
            // multi-outlet piece. For e_type 9, fittings 26 and 17 need position W; any other
            // fitting must list the pipe diameter id as one of its four size ids.
            if (comp_type == (long)Components.eComponentType.Fitting)
            {
                if (index < outletCount && index > 1 && run_length != 0.0)
                    return logError(table.weldOutlet, row, "fitting", eNumber.eFittingNotLastOutlet);
                if (index == 1 && index < outletCount && run_length != 0.0)
                    return logError(table.weldOutlet, row, "fitting", eNumber.eFittingAtBeginning);
                if (e_type == 9L)
                {
                    if ( (long)row["fitting_id"] == 26L && fitting_pos != "W")
                        return logError(tbl, row, "fitting_pos", eNumber.eWeldFlangeFitPos);
                    if ((long)row["fitting_id"] == 17L && fitting_pos != "W")
                        return logError(tbl, row, "fitting_pos", eNumber.eWeldCapFitPos);
                }
                else if (pdgid != (long)row["fitting_d1"] && pdgid != (long)row["fitting_d2"] && pdgid != (long)row["fitting_d3"] && pdgid != (long)row["fitting_d4"])
                    return logError(tbl, row, "fitting_sizes", eNumber.eFittingD1NotPipeDiameter);
            }
            // An ATR component must have fitting position W.
            if (comp_type == (long)Components.eComponentType.ATR && fitting_pos != "W")
                return logError(tbl, row, "fitting_pos", eNumber.eWeldATRFitPos);
            // A drill hole needs a position from 0 to 8. A blank or single-space value is rejected
            // before the first character is read.
            if ((long)row["component_type"] == (long)Components.eComponentType.DrillHole)
            {
                if (fitting_pos == "" || fitting_pos == " ")
                   return logError(table.weldOutlet, row, "fitting_pos", eNumber.eNoFittingPosition);
                char fitPosition = char.ToUpperInvariant(fitting_pos[0]);
                if (fitPosition < '0' || fitPosition > '8')
                    return logError(table.weldOutlet, row, "fitting_pos", eNumber.eDrillHoleFitPos);
            }
            // A pipe_code of 8 with a weld fitting is rejected unless there is no fitting or the
            // component is a drill hole or mechanical tee. The error goes on the piece row drp,
            // not on the outlet. Convert.ToInt64 accepts any numeric column type.
            if (System.Convert.ToInt64(row["pipe_code"]) == 8L && e_type == 9L && !noFitting && comp_type != (long)Components.eComponentType.DrillHole && comp_type != (long)Components.eComponentType.MechTee)
                return logError(table.weldOutlet, drp, "pipe_name", eNumber.eNoWeldSch80);
            // A real outlet must have a run length, must not be last, and must have its d1 equal
            // to the pipe diameter id.
            if (comp_type == (long)Components.eComponentType.Outlet)
            {
                if (!noFitting)
                {
                    if (run_length == 0.0)
                        return logError(tbl, row, "fitting", eNumber.eOutletNotAtBeginingOfLine);
                    if (outletCount == index)
                        return logError(tbl, row, "fitting", eNumber.eOutletNotAtEndingOfLine);
                    if (pdgid != (long)row["fitting_d1"])
                        return logError(tbl, row, "fitting_sizes", eNumber.eOutletD1NotPipeDiameter);
                    if (lastRow != null)
                    {
                        double fd2 = (double)lastRow["fitting_d2_diameter"];
                        double branchDiameter = (double)row["fitting_d2_diameter"];
                        string lastFittingpos = (string)lastRow["fitting_pos"];
                        // The minimum spacing is half of each branch diameter plus 3. Example:
                        // branches of 2.0 and 4.0 give 1 + 2 + 3 = 6, so a center length of 5 at
                        // the same position fails. Outlets at different positions are exempt.
                        double minCenterLength = fd2 / 2.0 + branchDiameter / 2.0 + 3.0;
                        if (centerLength < minCenterLength && lastFittingpos == fitting_pos)
                            return logError(tbl, row, "run_length_str", eNumber.eMinDistanceBetweenOutlets);
                    }
                    // The position must start with 0 to 8; char.ToUpperInvariant leaves digits
                    // unchanged.
                    char fitPosition = char.ToUpperInvariant(fitting_pos[0]);
                    if (fitPosition < '0' || fitPosition > '8')
                        return logError(tbl, row, "fitting_pos", eNumber.eWeldOutLetFitPos);
                }
                else if (outletCount != index)
                    return logError(tbl, row, "fitting", eNumber.eNoFittingOnlyAtTheEnd);
            }
            // A last outlet whose run length equals the previous one puts two fittings at the same
            // pipe end. Example: 240 followed by 240.
            if (outletCount == index && lastRow != null && lastRunLength == run_length)
                return logError(tbl, row, "fitting", eNumber.eTwoFittingOnPipeEnd);
            return 0;
        }
        #endregion
        #region processFittings
        /// <summary>
        /// Checks a piece's own make-on fitting. A make_on value containing "N", in any case, means
        /// there is none. With a make-on, the fitting gid and part are required, and the pipe
        /// diameter id must be one of the fitting's four size ids.
        /// </summary>
        private static int processFittings(DataRow drp, Pieces tbl)
        {

            try
            {
                double run_length = (double)drp["run_length"];
                string c_gid = (string)drp["component_gid"];
                // make_on is upper-cased first, so both "n" and "N" count as no make-on.
                bool hasMakeOn = !((string)drp["make_on"]).ToUpper().Contains("N");
                long diameter_id = (long)drp["diameter_id"];
                string compPartgid = (string)drp["component_part_gid"];
                if (hasMakeOn)
                {
                    if (c_gid == "")
                        return logError(tbl, drp, "fitting", eNumber.eNoFitting);

                    if (compPartgid == "")
                        return logError(tbl, drp, "fitting_sizes", eNumber.eNoFittingSize);
                    if (diameter_id != (long)drp["fitting_d1"] && diameter_id != (long)drp["fitting_d2"] && diameter_id != (long)drp["fitting_d3"] && diameter_id != (long)drp["fitting_d4"])
                        return logError(tbl, drp, "fitting_sizes", eNumber.eFittingD1NotPipeDiameter);
                }
                // A zero-length piece is an error unless its fitting_id is 26.
                if (run_length == 0.0 && (long)drp["fitting_id"] != 26L)
                    return logError(tbl, drp, "run_length_str", eNumber.ePieceWithNoLength);
                return 0;
            }
            catch (Exception ex)
            {
                // A bad cast or missing column is logged and reported as eUnKnownError on the
                // fitting column instead of being rethrown.
                log.fatal(log.eApp.vGIS, "processFittings() error=" + ex.Message);
                return logError(tbl, drp, "fitting", eNumber.eUnKnownError);
            }

        }
        #endregion
        #region logError
        /// <summary>
        /// log errors in message class
        /// </summary>
        private static int logError(Pieces tbl, DataRow row, string errorColumn,eNumber errorNumber)
        {
            // The table name is captured before any change to the column name, and it is passed on
            // to the message log.
            string tblName = tbl.TableName;
            // Thread and ISP piece tables record length errors under length_str, so run_length_str
            // is renamed for them.
            if (tbl.TableName == table.threadPieces.TableName || tbl.TableName == table.ispDropPieces.TableName)
            {
                if (errorColumn == "run_length_str")
                    errorColumn = "length_str";
            }


            //UPDATE Perfomance Reset the error in the datatable to keep the transaction alive and no loading the whole Table

            string gid = (string)row["gid"];
            // The cached row with the same gid receives the error, so in-memory rows show it
            // without reloading the table. A row that is not cached is only logged.
            if (tbl.rowMap.ContainsKey(gid))
            {
              DataRow dataRow = tbl.rowMap[gid];
              dataRow["error_column_name"] = errorColumn;
              dataRow["error_number"] = (int)errorNumber;
              // The text comes from the MessageText entry for this error number.
              dataRow["error_text"] = Messages.MessageText[errorNumber].Msg;
            }
            

            // The message is always logged, whether or not the row was cached.
            table.messages.log(errorNumber, errorColumn, tblName, row);
            // The returned value is the error number, so callers treat any nonzero result as a
            // failed check.
            return (int)errorNumber;
        }

        #endregion
        #region processLastRow
        /// <summary>
        /// Checks the end of a weld piece once all outlets have passed. index is the outlet count
        /// reached by the caller's loop.
        /// </summary>
        private static int processLastRow(DataRowCollection rows, DataRow dataRowPiece, int index)
        {
            if (index == 0 || rows == null)
                return 0;
            // dataRow2 is the final outlet and dataRow1 the one before it; with a single outlet
            // both are rows[0]. Example: index 3 gives rows[1] and rows[2].
            DataRow dataRow1 = index == 1 ? rows[0] : rows[index - 2];
            DataRow dataRow2 = index == 1 ? rows[0] : rows[index - 1];
            if (dataRow1 == null)
                return 0;
            // A DoNotFab end fitting skips every end check.
            string f_gid = (string)dataRow2["fitting"];
            if (f_gid.Contains(DoNotFab))
                return 0;
            bool noFitting = f_gid.Contains(NoFitting);
            long comp_type = (long)dataRow2["component_type"];
            // Pipe code, e_type and component type come from the second-to-last row, while the
            // fitting and its type come from the last row.
            long pipeCode = System.Convert.ToInt64(dataRow1["pipe_code"]);
            long etype = (long)dataRow1["e_type"];
            long component_type = (long)dataRow1["component_type"];
            if (pipeCode == 8L && etype == 9L && !noFitting && component_type != (long)Components.eComponentType.DrillHole && component_type != (long)Components.eComponentType.MechTee)
                return logError(table.weldOutlet, dataRow1, "pipe_name", eNumber.eNoWeldSch80);
            // For mill-grooved pipe stock, the run length of the last outlet must stay clear of
            // the stock length.
            if ((string)dataRow1["pipe_end_prep"] == "GG")
            {
                int lengthGroovements = validateMillGroovedLength(dataRowPiece, dataRow2, dataRow1);
                if (lengthGroovements != 0)
                    return lengthGroovements;
            }
            // A non-outlet end fitting must match the far-end character of end_prep. If it is
            // NoFitting, its position must be blank or "0".
            if (comp_type != (long)Components.eComponentType.Outlet && comp_type != (long)Components.eComponentType.MechTee && comp_type != (long)Components.eComponentType.DrillHole)
            {
                int prep = checkEndPrep(dataRow2, dataRowPiece, false);
                if (prep != 0)
                    return prep;
                if (noFitting)
                {
                    string fitting_pos = (string)dataRow2["fitting_pos"];
                    if (fitting_pos != "0" && fitting_pos != " " && fitting_pos != "" )
                        return logError(table.weldOutlet, dataRow2, "fitting_pos", eNumber.eWeldNoFittingFitPos);
                }

            }
            if (comp_type == (long)Components.eComponentType.Outlet || comp_type == (long)Components.eComponentType.MechTee || comp_type == (long)Components.eComponentType.DrillHole)
            {
                // A real outlet, mechanical tee or drill hole cannot end the piece. The method
                // returns 1 here instead of the logged error number.
                if (!noFitting && logError(table.weldOutlet, dataRow2, "fitting", eNumber.eOutletNotAtEndingOfLine) != 0)
                    return 1;
            }
            if (component_type == (long)Components.eComponentType.Outlet || component_type == (long)Components.eComponentType.MechTee || component_type == (long)Components.eComponentType.DrillHole)
            {
                // An outlet-like second-to-last row must sit at least half its branch diameter
                // plus 3 from the end. Example: a branch of 4 needs a center length of at least 5.
                // The check is skipped when index is 1, since both rows are then the same row.
                double minCenterLength = (double)dataRow1["fitting_d2_diameter"] / 2.0 + 3.0;
                if ((double)dataRow2["center_length"] < minCenterLength && index != 1)
                    return logError(table.weldOutlet, dataRow1, "run_length_str", eNumber.eMinDistanceBetweenOutletAndEndOfPiece);
            }
            return 0;
        }
        #endregion
        #region validateMillGroovedLength
        /// <summary>
        /// Keeps a mill-grooved piece's run length clear of the stock pipe_length. For end_prep GG,
        /// a run shorter than the stock but within 1.0 of it fails. Example: stock of 240 with a
        /// run of 239.5 fails, while 238.9 passes. A run equal to or longer than the stock is not
        /// rejected here.
        /// </summary>
        private static int validateMillGroovedLength(DataRow dataRowPiece, DataRow rowL, DataRow row)
        {
            string end_prep = (string)dataRowPiece["end_prep"];
            double run_length = (double)rowL["run_length"];
            double pipe_length1 = (double)row["pipe_length"];
            double allowance = 0.0;
            if (end_prep == "GG")
            {
                if (run_length < pipe_length1)
                {
                    allowance = 1.0;
                    if (run_length >= pipe_length1 - allowance)
                        return logError(table.weldOutlet, rowL, "run_length_str", eNumber.eMillGroovedLength);
                }
            }
            else
            {
                // Each end that is not G adds 1.0 of allowance. Example: "PG" gives 1.0, so a run
                // of 239 or more on 240 stock fails, while "PP" gives 2.0.
                if (!end_prep.StartsWith("G"))
                    allowance += 1.0;
                if (!end_prep.EndsWith("G"))
                    allowance += 1.0;
                if (run_length >= pipe_length1 - allowance)
                    return logError(table.weldOutlet, rowL, "run_length_str", eNumber.eMillGroovedLength);
            }
            return 0;
        }
        #endregion

        #region checkEndPrep
        /// <summary>
        /// Compares a fitting's e_type with one end-prep character: index 0 for the start fitting
        /// and index 1 for the end. A missing character becomes char.MinValue, which fails both the
        /// T and P tests. Markers and e_types other than 1 and 9 pass.
        /// </summary>
        private static int checkEndPrep(DataRow row, DataRow dataRowPiece, bool firstFitting)
        {
            string f_gid = (string)row["fitting"];
            if (f_gid.Contains(DoNotFab) || f_gid.Contains(NoFitting))
                return 0;
            long e_type = (long)row["e_type"];
            string end_prep = (string)dataRowPiece["end_prep"];

            // Example: end_prep "TP" with firstFitting false reads 'P', so a thread fitting
            // (e_type 1) fails and a weld fitting (e_type 9) passes.
            char ch = firstFitting ? (end_prep.Length <= 0 ? char.MinValue : end_prep[0]) : (end_prep.Length <= 1 ? char.MinValue : end_prep[1]);
            if (e_type == 1L)
            {
                if (ch != 'T')
                    return logError(table.weldOutlet, row, "fitting", eNumber.eThreadFittingNotOnThreadPrep);
            }
            else if (e_type == 9L && ch != 'P')
                return logError(table.weldOutlet, row, "fitting", eNumber.eWeldFittingNotOnWeldPrep);
            return 0;
        }
        #endregion
        #region checkEndPrepThread
        /// <summary>
        /// Checks thread-piece end fittings against end_prep: e_type 1 checks the end character at
        /// index 1, and e_type_start_fitting 1 checks the start character at index 0.
        /// </summary>
        private static int checkEndPrepThread(DataRow row, DataRow dataRowPiece)
        {
            string str = (string)dataRowPiece["end_prep"];
            if ((long)row["e_type"] == 1L)
            {
                if (str.Length == 0 || str[1] != 'T')
                    return logError(table.threadPieces, row, "fitting", eNumber.eThreadFittingNotOnThreadPrep);
            }
            if ((long)row["e_type_start_fitting"] == 1L && (str.Length == 0 || str[0] != 'T'))
                return logError(table.threadPieces, row, "start_fitting", eNumber.eThreadFittingNotOnThreadPrep);
            return 0;
        }
        #endregion

        #region processFirstRow
        /// <summary>
        /// Runs on the first outlet of a weld piece. It requires a pipe type and pipe part on the
        /// piece, applies the schedule-8 weld check, then checks either the start end prep or the
        /// outlet distance from the start.
        /// </summary>
        private static int processFirstRow(DataRow row, DataRow dataRowPiece, int count)
        {
            if (row == null)
                return 0;
            string fitting = (string)row["fitting"];
            // A DoNotFab first fitting skips every first-row check, including the pipe checks.
            if (fitting.Contains(DoNotFab))
                return 0;
            if (dataRowPiece["pipe_type_gid"].ToString() == "")
                return logError(table.weldOutlet, dataRowPiece,"pipe_name", eNumber.eNoOrInvalidPipe);
            if (dataRowPiece["pipe_part_gid"].ToString() == "")
                return logError(table.weldOutlet, dataRowPiece, "diameter_str", eNumber.eInvalidPipeDiameter);
            long ctype = (long)row["component_type"];
            long pipeCode = System.Convert.ToInt64(row["pipe_code"]);
            long etype = (long)row["e_type"];
            bool noFitting = fitting.Contains(NoFitting);
            if (pipeCode == 8L && etype == 9L && !noFitting && ctype != (long)Components.eComponentType.DrillHole && ctype != (long)Components.eComponentType.MechTee)
                return logError(table.weldOutlet, row, "fitting", eNumber.eNoWeldSch80);


            // A non-outlet start fitting is checked against the start character of end_prep only
            // when there are several outlets. A single outlet is checked as the end fitting in
            // processLastRow.
            if (ctype != (long)Components.eComponentType.Outlet && ctype != (long)Components.eComponentType.MechTee && ctype != (long)Components.eComponentType.DrillHole)
            {
                if (count > 1)
                {
                    int prep = checkEndPrep(row, dataRowPiece, true);
                    if (prep != 0)
                        return prep;
                }
                return 0;
            }
            // Outlet-like first rows are checked for distance only when another row follows and a
            // real fitting is present.
            if (count < 2)
                return 0;
            if (noFitting)
                return 0;
            // Example: a branch diameter of 2 gives a minimum center length of 1 + 3 = 4 from the
            // start of the piece.
            double minCenterLength = (double)row["fitting_d2_diameter"] / 2.0 + 3.0;
            if ((double)row["center_length"] < minCenterLength)
                return logError(table.weldOutlet, row, "run_length_str", eNumber.eMinDistanceBetweenOutletAndEndOfPiece);
            return 0;
        }
        #endregion

        #region processPiece
        /// <summary>
        /// Checks the pipe piece itself, using lastRow's run_length as the piece length, and writes
        /// that length back to the database when it differs. A null lastRow means there were no
        /// outlets, so there is nothing to check.
        /// </summary>
        private static int processPiece(DataRow drp, DataRow lastRow, Pieces tbl)
        {
            if (lastRow == null)
                return 0;
            try
            {
                double pipe_length = (double)drp["pipe_length"];
                string end_prep = (string)drp["end_prep"];
                string pipeEndPrephprep = (string)drp["pipe_end_prep"];
                double run_length = (double)lastRow["run_length"];
                double length = (double)drp["length"];
                long pipeCode = (long)drp["pipe_code"];
                double diameter = (double)drp["pipe_diameter"];
                // Pipe codes 7 and 1 are grouped as schedule here; they forbid thread end prep and
                // diameters of 1 or less.
                bool schedule = pipeCode == 7L || pipeCode == 1L;

                // ISP drop pieces do not require a pipe gid or pipe part.
                if (tbl.TableName != table.ispDropPieces.TableName)
                {
                    if (drp["pipe_gid"].ToString() == "")
                        return logError(tbl, drp, "pipe_name", eNumber.eNoOrInvalidPipe);
                    if (drp["pipe_part_gid"].ToString() == "")
                        return logError(tbl, drp, "diameter_str", eNumber.eInvalidPipeDiameter);
                }

                // Thread pieces are checked against the thread end-prep list; weld and ISP pieces
                // use the weld list.
                if (tbl.TableName == table.threadPieces.TableName)
                {
                    if (!table.config.EndPrepValuesThread.Values.Contains(end_prep))
                        return logError(tbl, drp, "end_prep", eNumber.eEndPrepThreadInvalid);
                }
                else
                {
                    if (!table.config.EndPrepValuesWeld.Values.Contains(end_prep))
                        return logError(tbl, drp, "end_prep", eNumber.eEndPrepWeldInvalid);
                }
                
                // When the last fitting is DoNotFab, the length sync and every length check are
                // skipped. The column test is needed because thread and ISP piece rows may have no
                // fitting column.
                if (lastRow.Table.Columns.Contains("fitting") && ((string)lastRow["fitting"]).Contains(DoNotFab))
                    return 0;
               
                // The stored length is brought into line with the run length of the last row. The
                // checks below use the updated length value.
                if (length != run_length) 
                {
                    // The database row receives the run length, and the local copy is updated so
                    // that the checks below use it. The cached DataRow is not changed here.
                    SqlUtils.executeNonQuery("update " + tbl.TableName + " set length='" + run_length.ToString() + "' where gid='" + drp["gid"].ToString().Replace("'", "''") + "';"); 
                    length = run_length;
                }
                
                // A piece longer than its stock pipe_length is reported on the last row's length
                // column.
                if (length > pipe_length)
                    return logError(tbl, lastRow, "run_length_str", eNumber.ePieceTooLong);
                if (end_prep.Contains("T") & schedule)
                    return logError(tbl, drp, "end_prep", eNumber.eEndPrepThreadNotAllowed);
                if (end_prep.Contains("X") && pipeCode != 4L)
                    return logError(tbl, drp, "end_prep", eNumber.eEndPrepCutGrooveNotAllowed);
                if (diameter <= 1.0 & schedule)
                    return logError(tbl, drp, "diameter_str", eNumber.eInvalidDiameterForSch7);

                // Minimum lengths are 6 for TT unless a nipple is set, 2 when either end is plain,
                // and otherwise 6. Example: "GG" at 5.5 gives ePipeTooSmallGG, while "PG" at 3
                // passes.
                if (end_prep == "TT")// both ends are thread
                {
                    if (length < 6.0 && drp["nipple_gid"].ToString() == "") 
                        return logError(tbl, lastRow, "run_length_str", eNumber.ePipeTooSmallThread);
                }
                else if (end_prep.Contains("P")) // at least one end is plain
                {
                    if (length < 2.0) 
                        return logError(tbl, lastRow, "run_length_str", eNumber.ePipeTooSmallPP);
                }
                else if (length < 6.0) // not a thread meaning weld Minimum 6
                {
                    return logError(tbl, lastRow, "run_length_str", eNumber.ePipeTooSmallGG);
                }
                // A missing part number for the diameter is checked only after the length checks
                // pass.
                if (drp["pipe_part_number_gid"].ToString() == "")
                    return logError(tbl, drp, "diameter_str", eNumber.eNoPartNumberForDiameter);

                if (tbl.TableName == table.threadPieces.TableName)
                {
                    // The piece row is passed both as the fitting row and as the end-prep source,
                    // since thread pieces hold their fittings on the piece row.
                    int endPrep = checkEndPrepThread(drp, drp);
                    if (endPrep != 0)
                        //return error num
                        return endPrep;
                    // This is the same mill-grooved allowance rule as validateMillGroovedLength,
                    // except that for end_prep GG any run that differs from the stock length, not
                    // only a shorter one, is tested against the 1.0 allowance.
                    if (pipeEndPrephprep == "GG") // actual pipe is a grooved pipe
                    {
                        double lastRowRunLength = (double)lastRow["run_length"]; // length of last row
                        double allowance = 0;
                        if (end_prep == "GG")
                        {
                            if (lastRowRunLength != pipe_length)
                            {
                                allowance = 1.0;
                                if (lastRowRunLength >= pipe_length - allowance)
                                    return logError(tbl, drp, "run_length_str", eNumber.eMillGroovedLength);
                            }
                        }
                        else
                        {
                            if (!end_prep.StartsWith("G"))
                                allowance += 1.0;
                            if (!end_prep.EndsWith("G"))
                                allowance += 1.0;
                            if (lastRowRunLength >= pipe_length - allowance)
                                return logError(tbl, drp, "run_length_str", eNumber.eMillGroovedLength);
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and reported as eUnKnownError on pipe_name.
                log.warn(log.eApp.vGIS, "processPiece() error=" + ex.Message);
                return logError(tbl, drp, "pipe_name", eNumber.eUnKnownError);
            }
        }
        #endregion

        #region validateHangerLines
        /// <summary>
        /// validate all hanger lines,pieces and outlets for errors
        /// </summary>
        public static void validateHangerLines()
        {
            // Errors are cleared by name for both the hanger table and its parts table, then for
            // the cached rows; no transaction is opened.
            table.hangers.clearAllErrors(table.hangers.TableName);
            table.hangers.clearAllErrors(table.hangers.TableNameParts);
            clearAllErrorsInDataTable(table.hangers);
            foreach (DataRow item in table.hangers.getAllLines().Rows)
            {
                validateHangerLine((string)item["gid"], false);
            }

            table.messages.checkforMessages();
        }
        #endregion
        #region validateHangerLine
        /// <summary>
        /// Validate one line
        /// </summary>
        public static void validateHangerLine(string lineGid, bool clearLine)
        {
            // An empty gid returns before any errors are cleared.
            if (lineGid.ToString() == Empty)
                return;
            try
            {
                if (clearLine)
                {
                    // Hanger validation opens no transaction and only clears errors.
                    table.hangers.clearErrors(lineGid);
                    clearErrorsInDataTable(table.hangers);
                }

                if(processHangerKit(lineGid) != 0)
                {
                    if (clearLine)
                        table.messages.checkforMessages();
                    return;
                }

                foreach (DataRow drp in table.hangers.getPieces(lineGid).Rows)
                {
                    // Unlike the pipe validators, hanger pieces stop at the first piece that
                    // fails.
                    if (processHangerPiece(drp) != 0)
                        break;
                }

            }
            catch (Exception er)
            {
                log.fatal(log.eApp.vGIS, "validateHangerLine() error=" + er.Message);

            }

            // This also runs after a caught exception, so errors logged before the failure are
            // still gathered.
            if (clearLine)
            {
                table.messages.checkforMessages();
            }

        }
        #endregion

        #region processHangerKit
        /// <summary>
        /// Applies only when the line's hanger kit is component_type 9, which the query comment
        /// calls a dual hanger. It requires a D1 bottom part, at least one top part whose equate is
        /// '?', and at least one top part with a nonzero quantity. It returns eNone if all of these
        /// hold.
        /// </summary>
        private static eNumber processHangerKit(string lineGid)
        {
            // Single quotes are doubled because the gid is placed directly inside the SQL literals
            // below.
            string safeGid = lineGid.Replace("'", "''");
            //check to make sure if its a Dual Hanger its has both kit top and parts bottom level
            DataTable dt = SqlUtils.read("select component_type,hl.gid,line_name from HangerLines hl \n " +
                                             $"join components c on c.gid=hl.hanger_kit_gid \n " +
                                             $" where hl.gid='{safeGid}' and c.component_type='9';"
                                             );
            // A line whose kit is not of type 9 has no kit rules to check.
            if (dt.Rows.Count == 0)
                return eNumber.eNone;
            DataTable parts = SqlUtils.read("select d2,HangerParts.gid,hl.line_name from HangerParts \n " +
                " join HangerLines hl on  hl.gid=HangerParts.hanger_line_gid \n " +
                $" join components_parts c on c.gid=part_gid \n " +
                $"where hanger_line_gid='{safeGid}'" +
                $"  and d_code='D1';");
            if (parts.Rows.Count == 0)
            {
                // The error is attached to the kit query row, whose gid is the hanger line gid.
                logError(table.hangers, dt.Rows[0], "common_name", eNumber.eDoubleHangerNoBottomHanger);
                return eNumber.eDoubleHangerNoBottomHanger;
            }
            DataRow headerline = parts.Rows[0];
            // The interpolation inserts the character '?', so this selects the parts whose equate
            // is '?'.
            DataTable topParts = SqlUtils.read("select h.gid  from HangerParts h \n " +
                " join HangerLines hl on  hl.gid=h.hanger_line_gid \n " +
               
                $"  where hanger_line_gid='{safeGid}'" +
                $"  and equate='{'?'}' ");
            
            if (topParts.Rows.Count == 0)
            {
                logError(table.hangers, headerline, "common_name", eNumber.eDoubleHangerNoTopHanger);
                return eNumber.eDoubleHangerNoTopHanger;
            }
            DataTable topParts2 = SqlUtils.read("select h.qty from HangerParts h \n " +
               $" join components_parts c on c.gid=part_gid \n " +
                " join HangerLines hl on  hl.gid=h.hanger_line_gid \n " +
                $"  where hanger_line_gid='{safeGid}'" +
                $"  and equate='{'?'}' and h.qty=0;");
            // Equal counts mean that every top part has a quantity of 0. Example: two top parts
            // both at 0 fail, while one at 1 leaves counts of 1 and 2 and passes.
            if (topParts2.Rows.Count == topParts.Rows.Count)
            {
                logError(table.hangers, headerline, "common_name", eNumber.eDoubleHangerQtysAreZero);
                return eNumber.eDoubleHangerQtysAreZero;
            }

            return eNumber.eNone;
        }
        #endregion
        #region processHangerPiece
        /// <summary>
        /// Checks one hanger part. A d_code starting with D needs a positive diameter id, and an
        /// l_code starting with L or T needs a nonzero length. Null values count as 0.
        /// </summary>
        private static int processHangerPiece(DataRow drp)
        {
            string dcode = (string)drp["d_code"];
            string lcode = (string)drp["l_code"];
            long diameter = drp["diameter_id"] == DBNull.Value ? 0 
                : (long)drp["diameter_id"];
            double dLength = drp["length"] == DBNull.Value ? 0 
                : (double)drp["length"];
            if (dcode.StartsWith("D") && diameter <= 0)
                return logError(table.hangers, drp, "diameter_str", eNumber.eHangerNoDiameter);
        
            if (lcode.StartsWith("L") && dLength == 0)
                return logError(table.hangers, drp, "length_str", eNumber.eHangerNoLength);

            if (lcode.StartsWith("TR") && dLength == 0)
              return logError(table.hangers, drp, "length_str", eNumber.eHangerNoLength);
            if (lcode.StartsWith("T") && dLength == 0)
               return logError(table.hangers, drp, "length_str", eNumber.eHangerNoLength);

            return 0;
        }
        #endregion

        /// <summary>
        /// Check Revit Import for duplicates pipes and fittings 
        /// </summary>
        internal static void validateRevitImport()
        {
            //Weld Fittings/Slips and closures
          foreach (DataRow row in SqlUtils.read($"delete from messages where table_name='weldPieces' and eid='"
            + eNumber.eRevitElementDuplicated.GetHashCode() +
              $"';" +
            $" select wl.gid,line_gid,line_name,wo.piece_id,outlet_id,wo.element_id,component_gid, count(wo.element_id) as cnt " +
          $" from WeldOutLets wo join WeldPieces wp on wp.gid=weld_piece_gid " +
          $"   join WeldLines wl on wl.gid=line_gid " +
          $"  join components c on c.gid=component_gid " +
          $"  join subcategory s on s.gid=subcategory_gid" +
          $" where s.type_code is not '14" +
          $"' and wo.element_id>0 " +
          $" group by wo.element_id having cnt>1")
            .Rows)
          {
              // Each SQL batch first deletes earlier duplicate messages for this table and error
              // id, then returns one row for each element_id shared by more than one weld outlet,
              // excluding subcategory type_code 14.
              List<string> fitID = table.weldOutlet.getDups((long)row["element_id"]);
              // The message text lists the lines that getDups returns for the shared element id.
              table.messages.log(eNumber.eRevitElementDuplicated,
                  MessageText[eNumber.eRevitElementDuplicated].Msg + " at lines " + String.Join(",", fitID),
                  "fitting", "weldPieces", row);
          }
            //Thread Fittings/Slips and closures
          foreach (DataRow row in SqlUtils.read($"delete from messages where table_name='threadPieces' and eid='"
            + eNumber.eRevitElementDuplicated.GetHashCode() +
              $"';" +
            $" select tp.gid,line_gid,line_name,tp.piece_id,tp.element_id, count(tp.element_id) as cnt " +
          $" from ThreadPieces tp  join ThreadLines tl on tl.gid=line_gid where tp.element_id>0 and tp.length>0 " +
          $"group by tp.element_id having cnt>1")
            .Rows)
          {
              // For thread pieces, only rows with a positive length take part in duplicate
              // grouping.
              List<string> fitID = table.threadPieces.getDups((long)row["element_id"]);
              // Thread duplicates are logged against the fitting column, like weld fittings.
              table.messages.log(eNumber.eRevitElementDuplicated,
                  MessageText[eNumber.eRevitElementDuplicated].Msg + " at lines " + String.Join(",", fitID),
                  "fitting", "threadPieces", row);
          }
            //Weld Pipe
          foreach (DataRow row in SqlUtils.read($"delete from messages where table_name='weldPieces' and eid='"
            + eNumber.eRevitPipeElementDuplicated.GetHashCode() +
              $"';" +
            $" select gid,gid as line_gid,line_name,element_id, count(element_id) as cnt "
          + $" from WeldLines where element_id>0 group by element_id having cnt>1")
            .Rows)
          {
              // Pipe duplicates are grouped on the line tables, where each row's gid also serves
              // as its line_gid.
              List<string> pipeID = table.weldLines.getDups((long)row["element_id"]);
              // The error is logged under the pieces table name for weld lines, on the line_name
              // column.
              table.messages.log(eNumber.eRevitPipeElementDuplicated,
                  MessageText[eNumber.eRevitPipeElementDuplicated].Msg + " at lines " + String.Join(",", pipeID),
                  "line_name", table.weldLines.TableNamePieces, row);
          }
            //Thread Pipe
          foreach (DataRow row in SqlUtils.read($"delete from messages where table_name='threadPieces' and eid='"
            + eNumber.eRevitPipeElementDuplicated.GetHashCode() +
              $"';" +
            $" select gid,gid as line_gid,line_name,element_id, count(element_id) as cnt " +
          $" from threadLines where element_id>0 group by element_id having cnt>1")
            .Rows)
          {
              // Thread lines are grouped on element_id in the same way as weld lines.
              List<string> pipeID = table.threadLines.getDups((long)row["element_id"]);
              // The error is logged under the pieces table name for thread lines, on the line_name
              // column.
              table.messages.log(eNumber.eRevitPipeElementDuplicated,
                  MessageText[eNumber.eRevitPipeElementDuplicated].Msg + " at lines " + String.Join(",", pipeID),
                  "line_name", table.threadLines.TableNamePieces, row);
          }
          // Messages are gathered once, after all four duplicate passes.
          table.messages.checkforMessages();
        }

    }
}
