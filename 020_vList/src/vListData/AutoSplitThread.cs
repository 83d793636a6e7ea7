/*
 * Splits thread pieces that are longer than their pipe type's stock length into several shorter
 * pieces joined by couplings, and logs undo SQL for every change. Process reads every over-length
 * piece and groups the pieces by line. For each piece it asks GetCouplingComponent for a coupling,
 * and the first pick for a pipe type is cached in couplingCache for the rest of the run.
 * SplitPiece then replaces the piece with new rows sized by CalculatePieceLengths, and couplings
 * that are not stored on a piece row go to LooseParts through AddCouplingToLooseParts. After each
 * line, RenumberPieces makes its piece_id values run from 1 upward, and all entries share
 * masterTransactionId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BelsaVia;

namespace vListData
{
    public class AutoSplitThread : UtilityFunctions
    {
        /// <summary>
        /// Shortest piece length that CalculatePieceLengths tries to leave, in the same units as
        /// the length and pipe_length columns.
        /// </summary>
        private const double MIN_REMAINING_LENGTH = 12.0;

        /// <summary>
        /// Maps a pipe_type_gid to the chosen coupling component gid, or to "" when none was
        /// chosen. A pipe type found here never opens the wizard again, so the user is asked at
        /// most once per pipe type per run. Process clears it at the start of every run.
        /// </summary>
        private static readonly Dictionary<string, string> couplingCache = new Dictionary<string, string>();

        /// <summary>
        /// Returns the number of over-length pieces visited, or -1 when no piece exceeds its pipe
        /// length or when any exception occurs. An exception is logged as fatal and shown in a
        /// message box, and it ends the whole run, so later lines are left unsplit.
        /// </summary>
        public static int Process(string masterTransactionId)
        {
            try
            {
                couplingCache.Clear();
                
                // Only non-deleted pieces longer than their component's pipe_length are returned,
                // ordered by line name and then piece_id. The piece_id values read here go stale
                // once an earlier piece on the same line has been split.
                DataTable pipes = SqlUtils.read(@"
                    SELECT 
                        tp.gid, 
                        tp.line_gid,
                        tp.piece_id,
                        tp.length,
                        tp.diameter_id,
                        tp.pipe_type_gid,
                        tp.component_part_gid,
                        tp.component_part_gid_start,
                        tp.component_part_gid_second,
                        tp.makeon_start,
                        tp.notes,
                        tp.end_prep,
                        c.pipe_length as max_length,
                        c.name as pipe_name,
                        tl.line_name,
                        cat.type as pipe_category,
                        sc.name as pipe_subcategory,
                        sz.imperial_desc as diameter_str
                    FROM threadPieces tp
                    JOIN threadLines tl ON tl.gid = tp.line_gid
                    JOIN components c ON c.gid = tp.pipe_type_gid
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    LEFT JOIN sizes2 sz ON sz.id = tp.diameter_id
                    WHERE tp.deleted_at IS NULL 
                      AND tp.length > c.pipe_length
                    ORDER BY tl.line_name, tp.piece_id");

                if (pipes.Rows.Count == 0)
                {
                    return -1;
                }

                int totalCouplingsAdded = 0;
                int totalPiecesProcessed = 0;

                // GroupBy keeps the query's order inside each group, so a line's pieces are split
                // in ascending piece_id order.
                var linesToProcess = pipes.AsEnumerable()
                    .GroupBy(row => (string)row["line_gid"])
                    .ToList();

                foreach (var lineGroup in linesToProcess)
                {
                    string lineGid = lineGroup.Key;
                    string lineName = (string)lineGroup.First()["line_name"];

                    foreach (DataRow piece in lineGroup)
                    {
                        totalPiecesProcessed++;
                        // A null diameter_id makes this cast throw, which ends the run through the
                        // catch below.
                        long diameterId = (long)piece["diameter_id"];
                        
                        // The first piece of a pipe type can open the coupling wizard. Later
                        // pieces of that type reuse the cached choice and resolve only the part
                        // for their own diameter.
                        var (couplingComponentGid, couplingPartGid) = GetCouplingComponent(
                            (string)piece["pipe_type_gid"], 
                            diameterId, 
                            piece);
                        
                        totalCouplingsAdded += SplitPiece(piece, couplingComponentGid, couplingPartGid, masterTransactionId);
                    }

                    // Runs after every piece of the line is split. New pieces take pieceId + i
                    // after later pieces move up, and this closes any remaining gaps and
                    // duplicates.
                    RenumberPieces(lineGid, masterTransactionId);
                }

                // Raised only when every line has been processed without an exception.
                UtilityFunctions.utilityFunctionsEvent("autosplit");

                return totalPiecesProcessed;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VLISTDATA, $"AutoSplit.Process error: {ex.Message}", true);
                MsgBox.Show($"AutoSplit error: {ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }

        /// <summary>
        /// Returns the number of joints created, which is one less than the number of new pieces.
        /// It returns 0 when the piece ends up as a single piece, and then it changes nothing in
        /// the database.
        /// </summary>
        private static int SplitPiece(DataRow piece, string couplingComponentGid, string couplingPartGid, string masterTransactionId)
        {
            string pieceGid = (string)piece["gid"];
            string lineGid = (string)piece["line_gid"];
            // piece_id is read again from the database because an earlier split on the same line
            // has already shifted this piece. For example, if piece 3 becomes three pieces, the
            // old piece 5 is now piece 7.
            long pieceId = Convert.ToInt64(SqlUtils.executeScalar($"SELECT piece_id FROM threadPieces WHERE gid = '{SqlUtils.fixText(pieceGid)}'", true));
            double totalLength = (double)piece["length"];
            double maxLength = (double)piece["max_length"];
            string mainComponentPartGid = piece["component_part_gid"] as string ?? "";
            string startComponentPartGid = piece["component_part_gid_start"] as string ?? "";
            string secondComponentPartGid = piece["component_part_gid_second"] as string ?? "";
            string makeonStart = (string)piece["makeon_start"];
            string notes = piece["notes"] as string;
            string endPrep = (string)piece["end_prep"];

            int couplingsAdded = 0;
            var pieceLengths = CalculatePieceLengths(totalLength, maxLength);

            // For example, a total of 20 with a max of 15 gives [20] (see CalculatePieceLengths),
            // so the original row stays as it is.
            if (pieceLengths.Count <= 1)
            {
                return 0;
            }

            // Check if the coupling component is flagged as a tool
            bool isCouplingTool = false;
            if (!string.IsNullOrEmpty(couplingComponentGid))
            {
                object isTool = SqlUtils.executeScalar($@"
                    SELECT cat.e_type
                    FROM components c
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    WHERE c.gid = '{SqlUtils.fixText(couplingComponentGid)}'", true);
                // isCouplingTool becomes true only when the coupling's category e_type converts to
                // 1. A null result or a value that cannot be converted leaves it false.
                if (isTool != null)
                {
                    try {
                        isCouplingTool = Convert.ToInt64(isTool) == 1;
                    } catch {}
                }
            }

            // The INSERT ... SELECT statements below copy line_gid, diameter_id, pipe_type_gid,
            // color_name and qty from this same gid. They therefore depend on the row still being
            // selectable after this call.
            Update.cascadeDeleteProject("threadPieces", new List<string> { pieceGid }, masterTransactionId);

            List<string> newPieceGids = new List<string>();
            StringBuilder combinedSql = new StringBuilder();
            StringBuilder combinedUndoSql = new StringBuilder();
            bool hasMainMaterials = !string.IsNullOrEmpty(mainComponentPartGid);
            // Pieces after this one on the line move up by the number of extra pieces, which frees
            // ids pieceId to pieceId + shift. For example, pieceId 4 split into three pieces gives
            // shift 2: old piece 5 becomes 7 and the new rows take 4, 5 and 6. This UPDATE runs
            // first because it leads combinedSql.
            int shift = pieceLengths.Count - 1;
            combinedSql.Append($"UPDATE threadPieces SET piece_id = piece_id + {shift} WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId} AND deleted_at IS NULL;");

            for (int i = 0; i < pieceLengths.Count; i++)
            {
                string newGid = Guid.NewGuid().ToString();
                newPieceGids.Add(newGid);
                
                double length = pieceLengths[i];
                bool isFirst = i == 0;
                bool isLast = i == pieceLengths.Count - 1;

                string targetComponentPartGid = ""; 
                string notesToUse = notes ?? ""; 
                string startCommainGid = ""; 
                string secondCommainGid = ""; 
                string makeonStartToUse = ""; 

                // Only the first piece keeps the original start part and makeon_start. Every other
                // piece gets empty strings for these.
                if (isFirst)
                {
                    startCommainGid = startComponentPartGid;
                    makeonStartToUse = makeonStart;
                }

                string componentGidToUse;
                string makeOnToUse;

                // The last piece keeps the original end fitting. component_gid and make_on are
                // column names here, so INSERT ... SELECT copies them from the original row, while
                // the other branches give quoted literals.
                if (isLast)
                {
                    targetComponentPartGid = mainComponentPartGid;
                    secondCommainGid = secondComponentPartGid;
                    componentGidToUse = "component_gid";
                    makeOnToUse = "make_on";
                }
                else if (isCouplingTool && hasMainMaterials && !string.IsNullOrEmpty(couplingPartGid))
                {
                    targetComponentPartGid = couplingPartGid;
                    componentGidToUse = "'" + SqlUtils.fixText(couplingComponentGid) + "'";
                    makeOnToUse = "'Y'";
                    notesToUse = "";
                }
                else
                {
                    targetComponentPartGid = "";
                    componentGidToUse = "''";
                    makeOnToUse = "'Y'";
                    if (string.IsNullOrEmpty(couplingPartGid))
                    {
                        // This note marks a joint that has no coupling part, whether none was
                        // chosen or none was found for this diameter.
                        notesToUse = "AutoSplit: No coupling selected for this piece.";
                    }
                    else
                    {
                        notesToUse = "";
                    }
                }

                // end_prep holds one character for each end. The original start character stays on
                // the first piece and the original far-end character stays on the last, and each
                // cut end gets T for tool couplings or G otherwise. For example, "PB" split three
                // ways without a tool gives "PG", "GG" and "GB". An end_prep shorter than two
                // characters makes Substring throw.
                string newEndPrep;
                if (isFirst)
                {
                    newEndPrep = endPrep.Substring(0, 1) + (isCouplingTool ? "T" : "G");
                }
                else if (isLast)
                {
                    newEndPrep = (isCouplingTool ? "T" : "G") + endPrep.Substring(1, 1);
                }
                else
                {
                    newEndPrep = isCouplingTool ? "TT" : "GG";
                }

                // The length is formatted with the invariant culture so that the SQL literal
                // always uses '.' as the decimal separator.
                string insertSql = $@"
                    INSERT INTO threadPieces (
                        gid, line_gid, piece_id, length, diameter_id, 
                        pipe_type_gid, color_name, end_prep, notes, 
                        component_gid, component_part_gid, 
                        component_part_gid_start, component_part_gid_second,
                        makeon_start, make_on, qty
                    )
                    SELECT 
                        '{SqlUtils.fixText(newGid)}',
                        line_gid,
                        {pieceId + i},
                        {length.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                        diameter_id,
                        pipe_type_gid,
                        color_name,
                        '{newEndPrep}',
                        '{SqlUtils.fixText(notesToUse)}',
                        {componentGidToUse},
                        '{SqlUtils.fixText(targetComponentPartGid)}',
                        '{SqlUtils.fixText(startCommainGid)}',
                        '{SqlUtils.fixText(secondCommainGid)}',
                        '{SqlUtils.fixText(makeonStartToUse)}',
                        {makeOnToUse},
                        qty
                    FROM threadPieces 
                    WHERE gid = '{SqlUtils.fixText(pieceGid)}';";

                combinedSql.Append(insertSql);

                // Undo removes each new piece by its own gid.
                string undoSql = $@"DELETE FROM threadPieces WHERE gid = '{SqlUtils.fixText(newGid)}';";
                combinedUndoSql.Append(undoSql);

                // Counts pieces, not joints. The return value subtracts one for this reason.
                couplingsAdded++;

                // Each joint gets one loose coupling, but only when the coupling is not already
                // stored on the piece row. It is tagged with the id of the piece before the joint,
                // so no joint follows the last piece.
                if (!isLast && !string.IsNullOrEmpty(couplingPartGid))
                {
                    if (!isCouplingTool || !hasMainMaterials)
                    {
                        AddCouplingToLooseParts(lineGid, couplingPartGid, (int)pieceId + i, masterTransactionId);
                    }
                }
            }

            // This runs after the undo deletes. It moves later pieces back down by shift.
            // Continuing the example: pieces above 6 drop by 2, so the old piece 5, now at 7,
            // returns to 5.
            combinedUndoSql.Append($"UPDATE threadPieces SET piece_id = piece_id - {shift} WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId + shift} AND deleted_at IS NULL;");

            if (combinedSql.Length > 0)
            {
                // The undo entry is logged before the SQL is executed, and it deletes every new
                // gid and moves later pieces back. The cascade delete is recorded separately under
                // the same transaction id.
                manager.insert("AutoSplit pieces", "threadPieces", UnDo.CurrentTab, combinedSql.ToString(), combinedUndoSql.ToString(), masterTransactionId);
                SqlUtils.executeNonQuery(combinedSql.ToString());
            }

            return couplingsAdded - 1;
        }

        /// <summary>
        /// Greedily cuts full maxLength pieces while the remainder would still be at least
        /// MIN_REMAINING_LENGTH. Otherwise it halves what is left into two equal pieces. For
        /// example, 50 with a max of 21 gives [21, 14.5, 14.5]. A totalLength of 0 or less gives an
        /// empty list.
        /// </summary>
        private static List<double> CalculatePieceLengths(double totalLength, double maxLength)
        {
            var lengths = new List<double>();
            double remaining = totalLength;

            while (remaining > 0)
            {
                if (remaining <= maxLength)
                {
                    lengths.Add(remaining);
                    remaining = 0;
                }
                else if (remaining - maxLength >= MIN_REMAINING_LENGTH)
                {
                    lengths.Add(maxLength);
                    remaining -= maxLength;
                }
                else
                {
                    double splitLength = remaining / 2.0;
                    lengths.Add(splitLength);
                    lengths.Add(splitLength);
                    remaining = 0;
                }
            }

            // Fixes a last piece shorter than the minimum by taking length from earlier pieces,
            // from the back, but never taking a donor below the minimum. For example, 42 with a
            // max of 20 first gives [20, 11, 11]. The middle 11 cannot give, and the first piece
            // gives 1, which yields [19, 11, 12].
            if (lengths.Count > 1)
            {
                int lastIndex = lengths.Count - 1;
                double lastPieceLength = lengths[lastIndex];

                if (lastPieceLength < MIN_REMAINING_LENGTH)
                {
                    double deficit = MIN_REMAINING_LENGTH - lastPieceLength;
                    
                    for (int i = lastIndex - 1; i >= 0 && deficit > 0; i--)
                    {
                        double donatable = lengths[i] - MIN_REMAINING_LENGTH;
                        if (donatable > 0)
                        {
                            double donation = Math.Min(donatable, deficit);
                            lengths[i] -= donation;
                            lengths[lastIndex] += donation;
                            deficit -= donation;
                        }
                    }

                    // When the donors cannot cover the shortfall, the last piece is merged into
                    // the one before it. The merged piece may then exceed maxLength. For example,
                    // 20 with a max of 15 gives [10, 10] and then [20].
                    if (deficit > 0 && lengths.Count >= 2)
                    {
                        lengths[lastIndex - 1] += lengths[lastIndex];
                        lengths.RemoveAt(lastIndex);
                    }
                }
            }

            return lengths;
        }

        /// <summary>
        /// Returns the coupling component gid and its part gid for the given diameter, or ("", "")
        /// when no coupling was chosen for this pipe type. A cached component still has its part
        /// resolved for each diameter.
        /// </summary>
        private static (string componentGid, string partGid) GetCouplingComponent(string pipeTypeGid, long diameterId, DataRow pieceInfo)
        {
            string pipeKey = pipeTypeGid ?? "";
            string selectedComponentGid;
            
            if (couplingCache.ContainsKey(pipeKey))
            {
                selectedComponentGid = couplingCache[pipeKey];
                if (string.IsNullOrEmpty(selectedComponentGid))
                {
                    log.info(log.eApp.VLISTDATA, $"AutoSplit: Reusing empty coupling selection for pipe type {pipeTypeGid}");
                    return ("", "");
                }
                log.info(log.eApp.VLISTDATA, $"AutoSplit: Reusing coupling component {selectedComponentGid} for pipe type {pipeTypeGid}, resolving part for diameter ID {diameterId}");
            }
            else
            {
                // We are here because the pipe type is not in couplingCache
                DataTable pipeData = new DataTable();
                pipeData.Columns.Add("diameter_id", typeof(long));
                pipeData.Columns.Add("pipe_name", typeof(string));
                pipeData.Columns.Add("pipe_category", typeof(string));
                pipeData.Columns.Add("pipe_subcategory", typeof(string));
                pipeData.Columns.Add("diameter_str", typeof(string));
                pipeData.Columns.Add("line_name", typeof(string));
                pipeData.Columns.Add("piece_id", typeof(long));

                DataRow newRow = pipeData.NewRow();
                newRow["diameter_id"] = diameterId;
                newRow["pipe_name"] = pieceInfo["pipe_name"];
                newRow["pipe_category"] = pieceInfo["pipe_category"];
                newRow["pipe_subcategory"] = pieceInfo["pipe_subcategory"];
                newRow["diameter_str"] = pieceInfo["diameter_str"];
                newRow["line_name"] = pieceInfo["line_name"];
                newRow["piece_id"] = pieceInfo["piece_id"];
                pipeData.Rows.Add(newRow);

                vListWizard.vWizard wizardWindow = DalsaVia.appInfo.wizardWindow;
                var args = new vListWizard.Page80_PickACoupling.Args("autosplitCoupling", newRow);
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickACoupling, true, args);
                // Puts back the wizard window reference saved before goToPage, replacing whatever
                // the navigation left there.
                DalsaVia.appInfo.wizardWindow = wizardWindow;

                // After the wizard returns, the choice is read from table.config. An empty FitSub
                // or FitCom caches "", so later pieces of this pipe type get no coupling without
                // another prompt.
                if (string.IsNullOrEmpty(table.config.FitSub))
                {
                    couplingCache[pipeKey] = "";
                    return ("", "");
                }

                selectedComponentGid = table.config.FitCom;
                if (string.IsNullOrEmpty(selectedComponentGid))
                {
                    couplingCache[pipeKey] = "";
                    return ("", "");
                }

                couplingCache[pipeKey] = selectedComponentGid;
            }

            string resolvedPartGid = table.componentParts.getPartGid(selectedComponentGid, diameterId);
            
            // A component with no part for this diameter is returned with an empty part.
            // SplitPiece treats that as no coupling: it writes the note and adds no loose part.
            if (string.IsNullOrEmpty(resolvedPartGid))
            {
                log.info(log.eApp.VLISTDATA, $"AutoSplit: No coupling part found for component {selectedComponentGid} and diameter ID {diameterId}");
                return (selectedComponentGid, "");
            }
            
            return (selectedComponentGid, resolvedPartGid);
        }

        /// <summary>
        /// Keeps one LooseParts row per coupling part and joint label, with origin 'AutoSplit'. The
        /// label is the line name, a dot and the piece id, so line L1 and piece 4 give "L1.4". A
        /// repeat adds 1 to qty. A line that cannot be found is labelled "Unknown".
        /// </summary>
        private static void AddCouplingToLooseParts(string lineGid, string couplingPartGid, int pieceId, string transactionId)
        {
            object lineNameObj = SqlUtils.executeScalar($"SELECT line_name FROM threadLines WHERE gid = '{SqlUtils.fixText(lineGid)}'", true);
            string lineName = lineNameObj?.ToString() ?? "Unknown";

            // The description joins the subcategory short name, component name and part name. The
            // part number comes from the project's location, and COALESCE turns a missing part
            // number into ''.
            DataTable partDetails = SqlUtils.read($@"
                SELECT 
                    sc.short_name || '-' || c.name || ' ' || cp.name as description,
                    COALESCE(pn.part_number, '') as part_number
                FROM components_parts cp
                JOIN components c ON c.gid = cp.component_gid
                JOIN subcategory sc ON sc.gid = c.subcategory_gid
                LEFT JOIN part_numbers pn ON pn.component_part_gid = cp.gid 
                    AND pn.location_gid = (SELECT location_gid FROM project)
                WHERE cp.gid = '{SqlUtils.fixText(couplingPartGid)}'");

            // A coupling part gid that matches nothing records no loose part.
            if (partDetails.Rows.Count == 0)
            {
                return;
            }

            string description = (string)partDetails.Rows[0]["description"];
            string partNumber = (string)partDetails.Rows[0]["part_number"];

            DataTable existingRecords = SqlUtils.read($@"
                SELECT gid, qty 
                FROM LooseParts 
                WHERE component_part_gid = '{SqlUtils.fixText(couplingPartGid)}'
                  AND line_name = '{SqlUtils.fixText(lineName)}.{pieceId}'
                  AND origin = 'AutoSplit'");

            // Only the first matching row is used. Its undo puts back the qty that was read here.
            if (existingRecords.Rows.Count > 0)
            {
                string existingGid = (string)existingRecords.Rows[0]["gid"];
                long currentQty = (long)existingRecords.Rows[0]["qty"];
                long newQty = currentQty + 1;

                string updateSql = $@"
                    UPDATE LooseParts 
                    SET qty = {newQty}
                    WHERE gid = '{SqlUtils.fixText(existingGid)}';";

                string undoSql = $@"
                    UPDATE LooseParts 
                    SET qty = {currentQty}
                    WHERE gid = '{SqlUtils.fixText(existingGid)}';";

                manager.insert("AutoSplit increment coupling qty", "LooseParts", UnDo.CurrentTab, updateSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(updateSql);
            }
            else
            {
                string newGid = Guid.NewGuid().ToString();
                string insertSql = $@"
                    INSERT INTO LooseParts (
                        gid, component_part_gid, line_name, description, 
                        part_number, qty, origin
                    )
                    VALUES (
                        '{newGid}', '{SqlUtils.fixText(couplingPartGid)}', '{SqlUtils.fixText(lineName)}.{pieceId}', 
                        '{SqlUtils.fixText(description)}', '{SqlUtils.fixText(partNumber)}', 1, 'AutoSplit'
                    );";

                string undoSql = $@"
                    DELETE FROM LooseParts 
                    WHERE gid = '{newGid}';";

                manager.insert("AutoSplit add coupling to loose parts", "LooseParts", UnDo.CurrentTab, insertSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(insertSql);
            }
        }

        /// <summary>
        /// Reads the line's non-deleted pieces in piece_id order and assigns 1, 2, 3 and so on. It
        /// writes updates only for rows whose id changes, so ids 2, 3 and 5 become 1, 2 and 3 with
        /// three updates. Pieces that share a piece_id come back in no set order, so which one gets
        /// the lower number is not fixed.
        /// </summary>
        private static void RenumberPieces(string lineGid, string transactionId)
        {
            DataTable pieces = SqlUtils.read($@"
                SELECT gid, piece_id 
                FROM threadPieces 
                WHERE line_gid = '{SqlUtils.fixText(lineGid)}' 
                  AND deleted_at IS NULL
                ORDER BY piece_id");

            StringBuilder combinedSql = new StringBuilder("BEGIN TRANSACTION;");
            StringBuilder combinedUndoSql = new StringBuilder("BEGIN TRANSACTION;");
            int newPieceId = 1;

            foreach (DataRow row in pieces.Rows)
            {
                string gid = (string)row["gid"];
                long currentPieceId = (long)row["piece_id"];

                if (currentPieceId != newPieceId)
                {
                    string updateSql = $"UPDATE threadPieces SET piece_id = {newPieceId} WHERE gid = '{SqlUtils.fixText(gid)}';";
                    combinedSql.Append(updateSql);

                    string undoSql = $"UPDATE threadPieces SET piece_id = {currentPieceId} WHERE gid = '{SqlUtils.fixText(gid)}';";
                    combinedUndoSql.Append(undoSql);
                }

                newPieceId++;
            }

            combinedSql.Append("COMMIT;");
            combinedUndoSql.Append("COMMIT;");

            // When no id changes, the batch holds only BEGIN and COMMIT. In that case nothing is
            // executed and no undo entry is logged.
            if (combinedSql.Length > "BEGIN TRANSACTION;COMMIT;".Length)
            {
                manager.insert("AutoSplit renumber pieces", "threadPieces", UnDo.CurrentTab, combinedSql.ToString(), combinedUndoSql.ToString(), transactionId);
                SqlUtils.executeNonQuery(combinedSql.ToString());
            }
        }
    }
}
