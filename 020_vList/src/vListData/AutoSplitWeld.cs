using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using vListQuoteManager;
using vListWizard;
using BelsaVia;
using VikingProject;
using System.Text;
using System.Linq.Expressions;
using static vListData.configNameSpace;
using static vListData.Bookmark;
using FenmeRia;
using static vListData.Update;
using System.Reflection.Emit;
using System.Transactions;
using vListData;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Interop;



namespace vListData
{
    public class AutoSplitWeld : UtilityFunctions
    {
        /// <summary>
        /// Lower bound, in inches, for a cut piece or leftover end. Both the outlet-driven cuts and
        /// the end-piece balancing in CalculatePieceLengths test against it.
        /// </summary>
        private const double MIN_REMAINING_LENGTH = 12.0; // 1 foot in inches
        
        /// <summary>
        /// One outlet as read from weldOutlets or as rebuilt for a new piece. RunLength is measured
        /// from the start of its piece, and CenterLength from the previous outlet on the same
        /// piece.
        /// </summary>
        private class OutletInfo
        {
            public double RunLength { get; set; }
            public double CenterLength { get; set; }
            public long DiameterId { get; set; }
            public double OutletDiameter { get; set; }
            public string ComponentGid { get; set; }
            public string ComponentPartGid { get; set; }
            public string MakeOn { get; set; }
            public string FittingPos { get; set; }
            public int OutletId { get; set; }
            public bool IsLastOutlet { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// One planned piece: its length and the outlets it will carry. Outlet positions are
        /// relative to this piece's own start.
        /// </summary>
        private class PieceLengthInfo
        {
            public double Length { get; set; }
            public List<OutletInfo> Outlets { get; set; } = new List<OutletInfo>();
        }

        /// <summary>
        /// Entry point. Any exception is logged, shown to the user and turned into -1, which is
        /// also what ProcessInternal returns when no piece is over length. Callers therefore cannot
        /// use -1 to tell an error from "nothing to split".
        /// </summary>
        public static int Process(string masterTransactionId)
        {
            try
            {
                return ProcessInternal(masterTransactionId);
            }
            catch (Exception ex)
            {
                // The last argument is passed as true here and in the other log calls.
                log.fatal(log.eApp.vList_revit, "AutoSplitWeld.Process error: " + ex.Message, true);
                MsgBox.Show("AutoSplit error: " + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return -1;
            }
        }


        /// <summary>
        /// Maps a pipe type gid to the coupling component chosen for it, so the user is asked only
        /// once per pipe type in a run. An empty value records that the user picked no coupling. It
        /// is static, so ProcessInternal clears it at the start of every run.
        /// </summary>
        private static readonly Dictionary<string, string> couplingCache = new Dictionary<string, string>();
        /// <summary>
        /// Processes all weld pieces that exceed their component's maximum length and splits them
        /// into multiple pieces while maintaining proper outlet positions and couplings
        /// </summary>
        /// <param name="masterTransactionId">Master transaction ID for database operations</param>
        /// <returns>Number of pieces processed, or -1 if no piece exceeds its maximum length</returns>
        private static int ProcessInternal(string masterTransactionId)
        {
            // Clear the cache at the start of processing
            couplingCache.Clear();

            // Enhanced query to get all necessary pipe information in one go
            DataTable dt = SqlUtils.read($@"
                    SELECT 
                        wp.gid, 
                        wp.line_gid,
                        wp.piece_id,
                        wp.length,
                        wp.diameter_id,
                        wp.pipe_type_gid,
                        wp.notes,
                        wp.end_prep,
                        wp.color_name,
                        c.pipe_length as max_length,
                        c.name as pipe_name,
                        wl.line_name,
                        cat.type as pipe_category,
                        sc.name as pipe_subcategory,
                        sz.imperial_desc as diameter_str,
                        sz.imperial_val as pipe_diameter
                    FROM weldPieces wp
                    JOIN weldLines wl ON wl.gid = wp.line_gid
                    JOIN components c ON c.gid = wp.pipe_type_gid
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    LEFT JOIN sizes2 sz ON sz.id = wp.diameter_id
                    WHERE wp.deleted_at IS NULL 
                      AND wp.length > c.pipe_length
                    ORDER BY wl.line_name, wp.piece_id");


            // The query returns only pieces longer than their component's pipe_length, so an empty
            // result means there is nothing to split.
            if (dt.Rows.Count == 0)
                return -1;

            // Counts every over-length row, including ones SplitPiece later leaves whole because
            // its plan came out as a single piece.
            int splitCount = 0;

            // Group pieces by line for efficiency
            foreach (var lineGroup in dt.AsEnumerable().GroupBy(row => (string)row["line_gid"]).ToList())
            {
                // The line is renumbered from 1 before its pieces are split, and each split moves
                // later pieces up to make room, so the numbers given to new pieces stay final.
                string lineGid = lineGroup.Key;
                RenumberPieces(lineGid, masterTransactionId);

                foreach (var pieceRow in lineGroup)
                {
                    // Incremented before the split is tried, so this is the number of candidate
                    // pieces, not the number of pieces created.
                    splitCount++;

                    // Get all relevant data from the query
                    long diameterId = (long)pieceRow["diameter_id"];
                    // The coupling prompt and cache are keyed by this pipe type, so every piece of
                    // the same type reuses the first answer.
                    string pipeTypeGid = (string)pieceRow["pipe_type_gid"];
                    // A missing size gives 0. CalculatePieceLengths then works with a coupling
                    // adjustment of ceil(0 + 3) = 3.
                    double pipeDiameter = pieceRow["pipe_diameter"] == DBNull.Value ? 0 : (double)pieceRow["pipe_diameter"];


                    // Get coupling component with enhanced prompt
                    var (couplingComponentGid, couplingPartGid) = GetCouplingComponent(pipeTypeGid, diameterId, pieceRow);

                    // Process this piece
                    SplitPiece(pieceRow, couplingComponentGid, couplingPartGid, pipeDiameter, masterTransactionId);
                }

                // Renumber the pieces after all splits in this line
                RenumberPieces(lineGid, masterTransactionId);
            }

            // Raised once after all lines are done, not once per piece.
            UtilityFunctions.utilityFunctionsEvent("autosplit");

            return splitCount;

        }

        /// <summary>
        /// Splits a single weld piece that exceeds maximum length
        /// </summary>
        /// <param name="piece">Database row containing piece information</param>
        /// <param name="couplingComponentGid">Component ID for the coupling</param>
        /// <param name="couplingPartGid">Part ID for the coupling (if any)</param>
        /// <param name="pipeDiameter">Diameter of the pipe</param>
        /// <param name="masterTransactionId">Transaction ID for database operations</param>
        private static void SplitPiece(DataRow piece, string couplingComponentGid, string couplingPartGid, double pipeDiameter, string masterTransactionId)
        {
            // The direct casts assume these columns are non-null. Only notes is read with "as
            // string", so a null note becomes null and is written later as an empty string.
            string pieceGid = (string)piece["gid"];
            string lineGid = (string)piece["line_gid"];
            // Renumbering and earlier splits on the same line may have changed this piece's
            // number, so its current value is read again.
            long pieceId = Convert.ToInt64(SqlUtils.executeScalar($"SELECT piece_id FROM weldPieces WHERE gid = '{SqlUtils.fixText(pieceGid)}'", true));
            double totalLength = (double)piece["length"];
            double maxLength = (double)piece["max_length"];
            string notes = piece["notes"] as string;
            // end_prep is read as two characters: the first is for the start of the pipe and the
            // second for its end. The Substring calls below need at least two characters.
            string endPrep = (string)piece["end_prep"];
            long diameterId = (long)piece["diameter_id"];
            string colorName = (string)piece["color_name"];
            string pipeTypeGid = (string)piece["pipe_type_gid"];

            // Get outlets for this piece
            List<OutletInfo> outlets = GetOutlets(pieceGid);

            // Calculate new piece lengths with outlet positions
            List<PieceLengthInfo> millLengths = CalculatePieceLengths(totalLength, maxLength, outlets, pipeDiameter);

            // A plan with one piece means the balancing and outlet rules left nothing to cut. The
            // original piece is then kept untouched, because nothing has been deleted yet.
            if (millLengths.Count <= 1)
                return; // No split needed after all

            // Determine endprep characters
            bool isCoupling = false;
            // With no coupling chosen, isCoupling stays false and the joints get 'G' with the
            // no-fitting outlet.
            if (!string.IsNullOrEmpty(couplingComponentGid))
            {
                object typeObj = SqlUtils.executeScalar($@"
                    SELECT cat.e_type
                    FROM components c
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    WHERE c.gid = '{SqlUtils.fixText(couplingComponentGid)}'", true);

                // Only a category e_type of 1 counts as a coupling. A null result, or a value
                // Convert cannot turn into a long, leaves isCoupling false.
                if (typeObj != null)
                {
                    try
                    {
                        isCoupling = Convert.ToInt64(typeObj) == 1;
                    }
                    catch { }
                }
            }

            // The joint end-prep letter: 'T' when the chosen component is a coupling category, 'G'
            // otherwise.
            char couplingChar = isCoupling ? 'T' : 'G';

            // Determine if we need to add loose part
            bool needsLoosePart = !string.IsNullOrEmpty(couplingComponentGid) && string.IsNullOrEmpty(couplingPartGid);

            // Cascade delete the original piece and its outlets using the new built-in method
            DataTable outletsTable = SqlUtils.read($@"
                SELECT gid 
                FROM weldOutlets 
                WHERE weld_piece_gid = '{SqlUtils.fixText(pieceGid)}' 
                  AND deleted_at IS NULL");

            // The outlet gids are collected so they can be deleted through cascadeDeleteProject
            // under the same master transaction, which lets undo restore them.
            List<string> outletGids = new List<string>();
            foreach (DataRow outletRow in outletsTable.Rows)
            {
                outletGids.Add((string)outletRow["gid"]);
            }

            // Outlets are deleted before their piece, and both are deleted before the new rows are
            // inserted. The new rows get fresh gids, so they never clash with the deleted ones.
            if (outletGids.Count > 0)
            {
                Update.cascadeDeleteProject("weldOutlets", outletGids, masterTransactionId);
            }

            // Delete the piece itself
            Update.cascadeDeleteProject("weldPieces", new List<string> { pieceGid }, masterTransactionId);

            // Build SQL for the new pieces
            StringBuilder insertSqlBatch = new StringBuilder();
            // Each INSERT appended to the insert batch gets a matching DELETE by gid here, so the
            // undo batch removes exactly the rows this call created.
            StringBuilder undoSqlBatch = new StringBuilder();

            // Later pieces on the line, and their outlets, move up by the number of extra
            // segments so the new piece_id values do not collide with them.
            int extraPieces = millLengths.Count - 1;
            insertSqlBatch.Append($@"
                UPDATE weldOutlets SET piece_id = piece_id + {extraPieces}
                WHERE weld_piece_gid IN (SELECT gid FROM weldPieces WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId} AND deleted_at IS NULL);
                UPDATE weldPieces SET piece_id = piece_id + {extraPieces}
                WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId} AND deleted_at IS NULL;");
            undoSqlBatch.Append($@"
                UPDATE weldOutlets SET piece_id = piece_id - {extraPieces}
                WHERE weld_piece_gid IN (SELECT gid FROM weldPieces WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId + extraPieces} AND deleted_at IS NULL);
                UPDATE weldPieces SET piece_id = piece_id - {extraPieces}
                WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId + extraPieces} AND deleted_at IS NULL;");

            // Create new pieces and outlets
            for (int i = 0; i < millLengths.Count; i++)
            {
                // Every new piece gets a new gid. Its piece_id starts at the original id and goes
                // up by one per segment, into the room made above for the extra segments.
                string newPieceGid = Guid.NewGuid().ToString();
                double pieceLength = millLengths[i].Length;
                bool isFirstPiece = i == 0;
                bool isLastPiece = i == millLengths.Count - 1;

                // Determine endprep for this segment
                string notes2 = notes ?? "";
                string newEndPrep;
                

                // The first piece keeps the original start prep and the last keeps the original
                // end prep. Every inner joint gets couplingChar on both sides. Example with "BB"
                // and 'T': three pieces give "BT", "TT", "TB".
                if (isFirstPiece)
                    newEndPrep = endPrep.Substring(0, 1) + couplingChar;
                else if (isLastPiece)
                    newEndPrep = couplingChar + endPrep.Substring(1, 1);
                else
                    newEndPrep = couplingChar + couplingChar.ToString();

                // These are the planned outlets for this segment. CalculatePieceLengths has
                // already made their positions relative to the segment and numbered them from 1.
                List<OutletInfo> pieceLengths = millLengths[i].Outlets;
                string pieceInsertSql = $@"
                    INSERT INTO weldPieces (
                        gid, line_gid, piece_id, piece_name, length, diameter_id, 
                        pipe_type_gid, color_name, end_prep, notes, make_on
                    )
                    VALUES (
                        '{SqlUtils.fixText(newPieceGid)}',
                        '{SqlUtils.fixText(lineGid)}',
                        {pieceId + i},
                        '',
                        {pieceLength},
                        {diameterId},
                        '{SqlUtils.fixText(pipeTypeGid)}',
                        '{SqlUtils.fixText(colorName)}',
                        '{newEndPrep}',
                        '{SqlUtils.fixText(notes2)}',
                        'x'
                    );";

                // Nothing is run yet. The whole batch is recorded for undo and executed after the
                // loop.
                insertSqlBatch.Append(pieceInsertSql);
                undoSqlBatch.Append($"DELETE FROM weldPieces WHERE gid = '{SqlUtils.fixText(newPieceGid)}';");

                // Process existing outlets for this piece
                int nextOutletId = 1;
                foreach (var outlet in pieceLengths)
                {
                    InsertOutlet(newPieceGid, pieceId + i, outlet, insertSqlBatch, undoSqlBatch);
                    // The joint outlet added below takes the next id after the last moved outlet,
                    // or 1 when the segment has none.
                    nextOutletId = outlet.OutletId + 1;
                }

                // Add coupling outlet at the end (except for last piece)
                if (!isLastPiece)
                {
                    // Every piece except the last gets one extra outlet at its far end (RunLength
                    // equal to the piece length) to mark the joint. Its CenterLength is the gap
                    // from the last moved outlet, or the full length when there are none. Example:
                    // a 238 piece whose last outlet is at 100 gives 138.
                    OutletInfo couplingOutlet;

                    // Checked first, so a missing part always gets this noted outlet, whatever the
                    // category.
                    if (needsLoosePart)
                    {
                        // Special case when coupling part not found for diameter
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = pieceLength,
                            CenterLength = pieceLengths.Count > 0 ? pieceLength - pieceLengths[pieceLengths.Count - 1].RunLength : pieceLength,
                            DiameterId = diameterId,
                            ComponentGid = couplingComponentGid,
                            ComponentPartGid = "", // No part found
                            MakeOn = "Y",
                            FittingPos = "",
                            OutletId = nextOutletId,
                            IsLastOutlet = true,
                            Notes = "Coupling part not found for pipe diameter"
                        };
                    }
                    else if (isCoupling)
                    {
                        // Standard coupling case
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = pieceLength,
                            CenterLength = pieceLengths.Count > 0 ? pieceLength - pieceLengths[pieceLengths.Count - 1].RunLength : pieceLength,
                            DiameterId = diameterId,
                            ComponentGid = couplingComponentGid,
                            ComponentPartGid = couplingPartGid,
                            MakeOn = "Y",
                            FittingPos = "",
                            OutletId = nextOutletId,
                            IsLastOutlet = true,
                            Notes = ""
                        };
                    }
                    else
                    {
                        // Non-coupling case - use special no-fitting part
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = pieceLength,
                            CenterLength = pieceLengths.Count > 0 ? pieceLength - pieceLengths[pieceLengths.Count - 1].RunLength : pieceLength,
                            DiameterId = diameterId,
                            ComponentGid = configNameSpace.config_vList.ODINoFitting,
                            ComponentPartGid = configNameSpace.config_vList.ODINoFittingPart,
                            MakeOn = "N",
                            FittingPos = "",
                            OutletId = nextOutletId,
                            IsLastOutlet = true,
                            Notes = ""
                        };
                    }

                    // Uses the same piece_id as the segment's own outlets.
                    InsertOutlet(newPieceGid, pieceId + i, couplingOutlet, insertSqlBatch, undoSqlBatch);
                }

                // Add coupling to loose parts
                if (!isLastPiece && !isCoupling && !string.IsNullOrEmpty(couplingPartGid))
                {
                    // A loose part is added only for joints that are not coupling-category outlets
                    // and that have a resolved part.
                    AddCouplingToLooseParts(lineGid, couplingPartGid, (int)pieceId + i, masterTransactionId);
                }
            }

            // The undo entry is registered before the SQL runs, with the same insert text that is
            // executed next.
            if (insertSqlBatch.Length > 0)
            {
                manager.insert("AutoSplit weld pieces", "weldPieces", UnDo.CurrentTab, insertSqlBatch.ToString(), undoSqlBatch.ToString(), masterTransactionId);
                SqlUtils.executeNonQuery(insertSqlBatch.ToString());
            }
        }

        /// <summary>
        /// Inserts an outlet into the database and tracks it for undo
        /// </summary>
        private static void InsertOutlet(string pieceGid, long pieceId, OutletInfo outlet,
            StringBuilder insertSqlBatch, StringBuilder undoSqlBatch)
        {
            // The outlet's own gid is new. Only the undo DELETE refers to it.
            string outletGid = Guid.NewGuid().ToString();

            // The empty strings set by GetOutlets for null columns are written back as empty
            // strings, not as NULL.
            string componentPartGidVal = $"'{SqlUtils.fixText(outlet.ComponentPartGid)}'";
            string componentGidVal = $"'{SqlUtils.fixText(outlet.ComponentGid)}'";
            string notesVal = $"'{SqlUtils.fixText(outlet.Notes ?? "")}'";

            string outletInsertSql = $@"
                INSERT INTO weldOutlets (
                    gid, weld_piece_gid, piece_id, outlet_id, center_length, run_length,
                    diameter_id, component_gid, component_part_gid, make_on, fitting_pos, notes
                )
                VALUES (
                    '{SqlUtils.fixText(outletGid)}',
                    '{SqlUtils.fixText(pieceGid)}',
                    {pieceId},
                    {outlet.OutletId},
                    {outlet.CenterLength},
                    {outlet.RunLength},
                    {outlet.DiameterId},
                    {componentGidVal},
                    {componentPartGidVal},
                    '{SqlUtils.fixText(outlet.MakeOn)}',
                    '{SqlUtils.fixText(outlet.FittingPos)}',
                    {notesVal}
                );";

            insertSqlBatch.Append(outletInsertSql);
            undoSqlBatch.Append($"DELETE FROM weldOutlets WHERE gid = '{SqlUtils.fixText(outletGid)}';");
        }

        /// <summary>
        /// Gets all outlets for a specific piece
        /// </summary>
        private static List<OutletInfo> GetOutlets(string pieceGid)
        {
            // Rows come sorted by run_length. CalculatePieceLengths walks them in that order and
            // assumes it.
            DataTable dt = SqlUtils.read($@"
                SELECT wo.run_length, wo.center_length, wo.diameter_id, sz.imperial_val,
                       wo.component_gid, wo.component_part_gid, wo.make_on, wo.fitting_pos, wo.outlet_id
                FROM weldOutlets wo
                LEFT JOIN sizes2 sz ON sz.id = wo.diameter_id
                WHERE weld_piece_gid = '{SqlUtils.fixText(pieceGid)}'
                  AND deleted_at IS NULL
                ORDER BY run_length");

            List<OutletInfo> outlets = new List<OutletInfo>();

            for (int i = 0, iMax = dt.Rows.Count; i < iMax; i++)
            {
                var row = dt.Rows[i];

                // IsLastOutlet marks the outlet furthest along the run. CalculatePieceLengths uses
                // it to skip an outlet sitting exactly at the pipe end.
                outlets.Add(new OutletInfo
                {
                    RunLength = (double)row["run_length"],
                    CenterLength = (double)row["center_length"],
                    DiameterId = (long)row["diameter_id"],
                    OutletDiameter = row["imperial_val"] == DBNull.Value ? 0 : (double)row["imperial_val"],
                    ComponentGid = row["component_gid"] == DBNull.Value ? "" : (string)row["component_gid"],
                    ComponentPartGid = row["component_part_gid"] == DBNull.Value ? "" : (string)row["component_part_gid"],
                    MakeOn = row["make_on"] == DBNull.Value ? "N" : (string)row["make_on"],
                    FittingPos = row["fitting_pos"] == DBNull.Value ? "" : (string)row["fitting_pos"],
                    OutletId = (int)((long)row["outlet_id"]),
                    IsLastOutlet = (i == iMax - 1),
                    Notes = ""
                });

            }
            return outlets;
        }

        /// <summary>
        /// Calculates how to split a piece based on max length and outlet positions
        /// </summary>
        private static List<PieceLengthInfo> CalculatePieceLengths(double totalLength, double maxLength,
            List<OutletInfo> outlets, double pipeDiameter)
        {


            // This method only plans the cuts. It reads nothing from and writes nothing to the
            // database.
            List<PieceLengthInfo> result = new List<PieceLengthInfo>();
            // currentPos is the distance already assigned to earlier pieces. currentOutlet points
            // to the first outlet not yet placed on a piece.
            double currentPos = 0;
            int currentOutlet = 0;

            // Calculate coupling adjustment factor once
            double couplingAdjustment = Math.Ceiling((pipeDiameter / 2) + 3);

            // The loop ends once the lengths add up to totalLength. Every piece is at most
            // maxLength, except where the outlet rule or the halving below changes it.
            while (currentPos < totalLength)
            {
                double remainingTotal = totalLength - currentPos;
                // By default a piece takes maxLength, or whatever is left if that is less.
                double pieceMax = Math.Min(maxLength, remainingTotal);

                // Find if any outlet is within range where we should extend/reduce to fit it
                for (int i = currentOutlet; i < outlets.Count; i++)
                {
                    // An outlet is considered only if it lies in (currentPos, currentPos +
                    // maxLength + couplingAdjustment]. That covers the stretch a normal cut could
                    // land on or just past.
                    double outletPos = outlets[i].RunLength;

                    // Skip last outlet that matches total length
                    if (outlets[i].IsLastOutlet && Math.Abs(outletPos - totalLength) < 0.01)
                        continue;

                    // Example: diameter 4 gives an adjustment of ceil(2 + 3) = 5. With maxLength
                    // 240 and currentPos 0, outlets from just above 0 up to 245 are looked at.
                    if (outletPos > currentPos && outletPos <= currentPos + maxLength + couplingAdjustment)
                    {
                        // The outlet is just past the normal cut. The cut moves back so the joint
                        // stays couplingAdjustment clear of it. Example: outlet at 243 gives a 238
                        // piece, and the outlet moves to the next piece.
                        if (outletPos > currentPos + maxLength)
                        {
                            // Outlet is slightly beyond max length, cut before it
                            double cutLength = outletPos - currentPos - couplingAdjustment;

                            // Check if remaining piece after this cut would be too small
                            if (cutLength < MIN_REMAINING_LENGTH)
                            {
                                // Skip this outlet if it would create too small a remainder
                                continue;
                            }

                            // The first outlet that forces a cut wins. Later outlets are dealt
                            // with when the next piece is planned.
                            pieceMax = cutLength;
                            break;
                        }
                        else if (currentPos + maxLength - outletPos < couplingAdjustment)
                        {
                            // Outlet would be too close to piece end, adjust to fit
                            double cutLength = outletPos - currentPos - couplingAdjustment;

                            // Check if remaining piece after this cut would be too small
                            if (cutLength >= MIN_REMAINING_LENGTH)
                            {
                                // The outlet would sit within couplingAdjustment of the normal
                                // cut. The cut moves before it, but only if the piece is still at
                                // least MIN_REMAINING_LENGTH. Example: outlet at 237 with limit
                                // 240 and adjustment 5 gives a 232 piece.
                                pieceMax = cutLength;
                                break;
                            }
                        }
                    }
                }

                // Prevent creation of tiny end pieces (less than 1 foot)
                double remainingAfterCut = remainingTotal - pieceMax;
                // Example: 250 left with a limit of 240 would leave 10, which is under 12, so this
                // piece becomes 125 and the next one takes the other 125.
                if (remainingAfterCut > 0.001 && remainingAfterCut < MIN_REMAINING_LENGTH)
                {
                    // If remaining would be too small, make this piece longer to evenly distribute
                    pieceMax = remainingTotal / 2.0;
                }

                // Create this piece segment
                var pieceOutlets = new List<OutletInfo>();
                // An outlet exactly at the cut goes on this piece, because the test is <=.
                double segmentEnd = currentPos + pieceMax;
                // Outlet ids restart at 1 on each new piece.
                int outletId = 1;

                // Assign outlets to this piece
                double lastOutletPos = 0;
                for (int i = currentOutlet; i < outlets.Count; i++)
                {
                    double outletPos = outlets[i].RunLength;

                    // The outlets are sorted, so the first one past the segment end ends the scan.
                    if (outletPos > segmentEnd)
                        break;

                    if (outletPos >= currentPos && outletPos <= segmentEnd)
                    {
                        // Calculate center length (distance from previous outlet)
                        double adjustedOutletPos = outletPos - currentPos;
                        // For the first outlet on a piece, the center length is its distance from
                        // the piece start. After that it is the gap to the previous outlet on the
                        // same piece.
                        double centerLength = lastOutletPos == 0 ? adjustedOutletPos : adjustedOutletPos - lastOutletPos;

                        outletPos = outletPos - currentPos; // Make relative to piece start

                        // Create new outlet for this piece segment
                        var newOutlet = new OutletInfo
                        {
                            RunLength = outletPos,
                            CenterLength = centerLength,
                            DiameterId = outlets[i].DiameterId,
                            OutletDiameter = outlets[i].OutletDiameter,
                            ComponentGid = outlets[i].ComponentGid,
                            ComponentPartGid = outlets[i].ComponentPartGid,
                            MakeOn = outlets[i].MakeOn,
                            FittingPos = outlets[i].FittingPos,
                            OutletId = outletId++,
                            IsLastOutlet = outlets[i].IsLastOutlet,
                            Notes = ""
                        };

                        pieceOutlets.Add(newOutlet);
                        lastOutletPos = outletPos;
                        // Only outlets placed on a piece move the pointer. An outlet before
                        // currentPos, such as the skipped one at the pipe end, is never placed.
                        currentOutlet++;
                    }
                }

                result.Add(new PieceLengthInfo
                {
                    Length = pieceMax,
                    Outlets = pieceOutlets
                });

                // The next piece starts exactly where this one ends. The pieces are laid end to
                // end, and no length is taken off for the coupling.
                currentPos += pieceMax;
            }

            return result;
        }

        /// <summary>
        /// Gets or prompts for coupling component information with enhanced wizard
        /// </summary>
        private static (string componentGid, string partGid) GetCouplingComponent(
            string pipeTypeGid,
            long diameterId,
            DataRow pieceInfo)
        {
            // First, check if we already have a coupling cached for this pipe type
            string cachedPipeTypeGid = pipeTypeGid ?? "";
            string couplingComponentGid;

            // A cached pipe type skips the wizard, but the part is still looked up for this
            // piece's own diameter, because one component can have a different part per size.
            if (couplingCache.ContainsKey(cachedPipeTypeGid))
            {
                couplingComponentGid = couplingCache[cachedPipeTypeGid];
                if (string.IsNullOrEmpty(couplingComponentGid))
                {
                    // Previously selected "No" - reuse that choice
                    log.info(log.eApp.vList_revit, $"AutoSplitWeld: Reusing empty coupling selection for pipe type {pipeTypeGid}");
                    return ("", "");
                }
                else
                {
                    // Reuse cached coupling for pipe type
                    log.info(log.eApp.vList_revit, $"AutoSplitWeld: Reusing coupling component {couplingComponentGid} for pipe type {pipeTypeGid}, resolving part for diameter ID {diameterId}");

                    // Need to get the correct part for this diameter
                    string cachedPartGid = table.componentParts.getPartGid(couplingComponentGid, diameterId);
                    if (string.IsNullOrEmpty(cachedPartGid))
                    {
                        log.info(log.eApp.vList_revit, $"AutoSplitWeld: No coupling part found for component {couplingComponentGid} and diameter ID {diameterId}");
                        return (couplingComponentGid, "");
                    }
                    return (couplingComponentGid, cachedPartGid);
                }
            }

            // Create temporary wizard entry for prompt page
            DataTable promptTable = new DataTable
            {
                Columns =
                {
                    { "diameter_id", typeof(long) },
                    { "pipe_name", typeof(string) },
                    { "pipe_category", typeof(string) },
                    { "pipe_subcategory", typeof(string) },
                    { "diameter_str", typeof(string) },
                    { "line_name", typeof(string) },
                    { "piece_id", typeof(long) }
                }
            };

            // A one-row table carrying the piece's details for the coupling page to show.
            DataRow row = promptTable.NewRow();
            row["diameter_id"] = diameterId;
            row["pipe_name"] = pieceInfo["pipe_name"];
            row["pipe_category"] = pieceInfo["pipe_category"];
            row["pipe_subcategory"] = pieceInfo["pipe_subcategory"];
            row["diameter_str"] = pieceInfo["diameter_str"];
            row["line_name"] = pieceInfo["line_name"];
            row["piece_id"] = pieceInfo["piece_id"];
            promptTable.Rows.Add(row);

            // The current wizard window is saved and put back after the page closes, so the prompt
            // does not replace it.
            var oldWizardWindow = DalsaVia.appInfo.wizardWindow;
            // Show wizard
            vWizard.goToPage(vWizard.eWizardPage.p80_PickACoupling, true,
                new Page80_PickACoupling.Args("autosplitCoupling", row));
            DalsaVia.appInfo.wizardWindow = oldWizardWindow;
            // Check if user selected a coupling
            if (string.IsNullOrEmpty(configNameSpace.table.config.FitSub))
            {
                couplingCache[cachedPipeTypeGid] = ""; // Cache "no coupling" choice
                return ("", "");
            }

            couplingComponentGid = configNameSpace.table.config.FitCom;
            if (string.IsNullOrEmpty(couplingComponentGid))
            {
                couplingCache[cachedPipeTypeGid] = ""; // Cache "no coupling" choice
                return ("", "");
            }

            // Cache this coupling for the pipe type
            couplingCache[cachedPipeTypeGid] = couplingComponentGid;

            // Find part for this diameter using the new method for single diameter
            string partGid = table.componentParts.getPartGid(couplingComponentGid, diameterId);

            if (string.IsNullOrEmpty(partGid))
            {
                log.info(log.eApp.vList_revit, $"AutoSplitWeld: No coupling part found for component {couplingComponentGid} and diameter ID {diameterId}");
                return (couplingComponentGid, "");
            }

            return (couplingComponentGid, partGid);
        }

        /// <summary>
        /// Adds coupling to loose parts list
        /// </summary>
        private static void AddCouplingToLooseParts(string lineGid, string couplingPartGid, int pieceId, string transactionId)
        {
            // First get the line name
            string lineName = SqlUtils.executeScalar($"SELECT line_name FROM weldLines WHERE gid = '{SqlUtils.fixText(lineGid)}'", true)?.ToString() ?? "Unknown";

            // Get part description and part number
            DataTable partInfo = SqlUtils.read($@"
                SELECT 
                    sc.short_name || '-' || c.name || ' ' || cp.name as description,
                    COALESCE(pn.part_number, '') as part_number
                FROM components_parts cp
                JOIN components c ON c.gid = cp.component_gid
                JOIN subcategory sc ON sc.gid = c.subcategory_gid
                LEFT JOIN part_numbers pn ON pn.component_part_gid = cp.gid 
                    AND pn.location_gid = (SELECT location_gid FROM project)
                WHERE cp.gid = '{SqlUtils.fixText(couplingPartGid)}'");

            // A part with no component or subcategory row gets no loose part entry.
            if (partInfo.Rows.Count == 0)
                return;

            string description = (string)partInfo.Rows[0]["description"];
            string partNumber = (string)partInfo.Rows[0]["part_number"];

            // Check if this part already exists in loose parts with this line name
            DataTable existing = SqlUtils.read($@"
                SELECT gid, qty 
                FROM LooseParts 
                WHERE component_part_gid = '{SqlUtils.fixText(couplingPartGid)}'
                  AND line_name = '{SqlUtils.fixText(lineName)}.{pieceId}'
                  AND origin = 'AutoSplit'");

            // A matching AutoSplit entry for the same label gets its qty raised by one, so
            // repeated joints on one label share one row. The undo sets qty back to the value read
            // here.
            if (existing.Rows.Count > 0)
            {
                // Update quantity
                string gid = (string)existing.Rows[0]["gid"];
                long currentQty = (long)existing.Rows[0]["qty"];
                long newQty = currentQty + 1;

                string updateSql = $@"
                    UPDATE LooseParts 
                    SET qty = {newQty}
                    WHERE gid = '{SqlUtils.fixText(gid)}';";

                string undoSql = $@"
                    UPDATE LooseParts 
                    SET qty = {currentQty}
                    WHERE gid = '{SqlUtils.fixText(gid)}';";

                manager.insert("AutoSplit increment coupling qty", "LooseParts", UnDo.CurrentTab, updateSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(updateSql);
            }
            else
            {
                // Insert new loose part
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

                // Undo removes the row by the gid it was inserted with.
                string undoSql = $@"
                    DELETE FROM LooseParts 
                    WHERE gid = '{newGid}';";

                manager.insert("AutoSplit add coupling to loose parts", "LooseParts", UnDo.CurrentTab, insertSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(insertSql);
            }
        }

        /// <summary>
        /// Renumbers all pieces in a line sequentially
        /// </summary>
        private static void RenumberPieces(string lineGid, string transactionId)
        {
            // Get all pieces for this line in order
            DataTable pieces = SqlUtils.read($@"
                SELECT gid, piece_id 
                FROM weldPieces 
                WHERE line_gid = '{SqlUtils.fixText(lineGid)}' 
                  AND deleted_at IS NULL
                ORDER BY piece_id");

            // The updates and their undo are each wrapped in a transaction, so a renumber is
            // applied or reverted as a whole.
            StringBuilder renumberSql = new StringBuilder("BEGIN TRANSACTION;");
            StringBuilder undoRenumberSql = new StringBuilder("BEGIN TRANSACTION;");

            // Pieces are renumbered 1, 2, 3 … in their current piece_id order. Only rows whose
            // number changes get an UPDATE.
            int newNumber = 1;
            foreach (DataRow row in pieces.Rows)
            {
                string gid = (string)row["gid"];
                long currentNumber = (long)row["piece_id"];

                if (currentNumber != newNumber)
                {
                    renumberSql.Append($"UPDATE weldPieces SET piece_id = {newNumber} WHERE gid = '{SqlUtils.fixText(gid)}';");
                    renumberSql.Append($"UPDATE weldOutlets SET piece_id = {newNumber} WHERE weld_piece_gid = '{SqlUtils.fixText(gid)}';");
                    undoRenumberSql.Append($"UPDATE weldPieces SET piece_id = {currentNumber} WHERE gid = '{SqlUtils.fixText(gid)}';");
                    undoRenumberSql.Append($"UPDATE weldOutlets SET piece_id = {currentNumber} WHERE weld_piece_gid = '{SqlUtils.fixText(gid)}';");
                }

                newNumber++;
            }

            renumberSql.Append("COMMIT;");
            undoRenumberSql.Append("COMMIT;");

            // Text longer than the bare BEGIN/COMMIT pair means at least one UPDATE was added.
            // Otherwise nothing is recorded or run.
            if (renumberSql.Length > "BEGIN TRANSACTION;COMMIT;".Length)
            {
                manager.insert("AutoSplit renumber weld pieces", "weldPieces", UnDo.CurrentTab, renumberSql.ToString(), undoRenumberSql.ToString(), transactionId);
                SqlUtils.executeNonQuery(renumberSql.ToString());
            }
        }
    }
}
