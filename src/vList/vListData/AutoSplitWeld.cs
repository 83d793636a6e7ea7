/*
 * Splits over-length weld pieces into shorter pieces joined by a coupling outlet, and writes every
 * change to the database together with SQL that undoes it. Process reads each piece whose length
 * exceeds its pipe component's maximum, groups them by line and renumbers each line before and
 * after splitting it. For each piece, GetCouplingComponent finds the coupling: it asks the user
 * once per pipe type and keeps the answer in a static cache. SplitPiece then uses GetOutlets and
 * CalculatePieceLengths to plan the cuts, deletes the original piece and inserts the new pieces
 * and outlets, and AddCouplingToLooseParts counts grooved couplings as loose parts.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace vListData
{
    public class AutoSplitWeld : UtilityFunctions
    {
        /// <summary>
        /// Maps a pipe type gid to the coupling component the user chose for it, or to "" when no
        /// choice was made, so each pipe type prompts at most once per Process run. Process clears
        /// it at the start of each run.
        /// </summary>
        private static readonly Dictionary<string, string> couplingCache = new Dictionary<string, string>();

        /// <summary>
        /// One outlet on a piece, either read from weldOutlets or planned for a new piece and
        /// written back by InsertOutlet.
        /// </summary>
        private class OutletInfo
        {
            /// <summary>
            /// Distance of the outlet from the start of its piece. GetOutlets fills it from the
            /// stored run_length, and CalculatePieceLengths rebases it onto the new piece that
            /// holds the outlet.
            /// </summary>
            public double RunLength { get; set; }
            /// <summary>
            /// Distance from the previous outlet on the same piece, or from the start of the piece
            /// for the first outlet.
            /// </summary>
            public double CenterLength { get; set; }
            public long DiameterId { get; set; }
            public double OutletDiameter { get; set; }
            public string ComponentGid { get; set; }
            public string ComponentPartGid { get; set; }
            public string MakeOn { get; set; }
            public string FittingPos { get; set; }
            public int OutletId { get; set; }
            /// <summary>
            /// True only for the outlet with the greatest run length on the original piece, because
            /// GetOutlets sorts by run_length. CalculatePieceLengths uses it to ignore an outlet
            /// sitting at the very end of the pipe.
            /// </summary>
            public bool IsLastOutlet { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// One planned piece: its length and the outlets that fall on it, with run lengths measured
        /// from that piece's start.
        /// </summary>
        private class PieceLengthInfo
        {
            public double Length { get; set; }
            public List<OutletInfo> Outlets { get; set; } = new List<OutletInfo>();
        }

        private const double MIN_REMAINING_LENGTH = 12.0; // Minimum length for remaining pipe after a split

        /// <summary>
        /// Splits weld pieces that exceed their pipe's maximum length. Returns the number of pieces processed, or -1.
        /// </summary>
        public static int Process(string masterTransactionId)
        {
            // Any exception in the run is logged and shown to the user, and -1 is returned. This
            // handler does not roll back statements that already ran.
            try
            {
                // Clear the cache at the start of each process run
                couplingCache.Clear();

                // Query all weld pieces that exceed their pipe component max length
                DataTable pieces = SqlUtils.read(@"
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

                // -1 is returned both here and on error, so a caller cannot tell "nothing to
                // split" from a failure.
                if (pieces.Rows.Count == 0)
                    return -1; // No pieces to split

                // Counts every over-length piece visited, including any that SplitPiece leaves
                // whole because its plan has only one piece.
                int splitCount = 0;
                
                // Group pieces by line_gid to handle renumbering per line
                var piecesByLine = pieces.AsEnumerable().GroupBy(row => (string)row["line_gid"]).ToList();

                // Lines are handled one at a time, so SplitPiece's piece_id shifting only affects
                // pieces on the same line.
                foreach(var lineGroup in piecesByLine)
                {
                    string lineGid = lineGroup.Key;
                    // Numbered 1, 2, 3 first, so each split below can give its pieces their final numbers.
                    RenumberPieces(lineGid, masterTransactionId);

                    // Process each piece that needs splitting
                    foreach (DataRow piece in lineGroup)
                    {
                        // Incremented before the split, so a piece is counted even if SplitPiece
                        // returns early.
                        splitCount++;
                        long diameterId = (long)piece["diameter_id"];
                        string pipeTypeGid = (string)piece["pipe_type_gid"];
                        // A piece without a size row gets diameter 0, which gives a boundary
                        // buffer of Math.Ceiling(0 / 2 + 3) = 3 in CalculatePieceLengths.
                        double pipeDiameter = (piece["pipe_diameter"] == DBNull.Value) ? 0 : (double)piece["pipe_diameter"];
                        // May open the coupling wizard page the first time a pipe type is seen.
                        // Later pieces of the same type reuse the cached component and only look
                        // up the part for their own diameter.
                        var couplingInfo = GetCouplingComponent(pipeTypeGid, diameterId, piece);
                        string couplingComponentGid = couplingInfo.Item1;
                        string couplingPartGid = couplingInfo.Item2;
                        // The DataRow still holds the piece_id from the initial query. SplitPiece
                        // reads the current value itself.
                        SplitPiece(piece, couplingComponentGid, couplingPartGid, pipeDiameter, masterTransactionId);
                    }

                    // After splitting all pieces for this line, renumber them sequentially
                    RenumberPieces(lineGid, masterTransactionId);
                }

                // Raised once after all lines are processed, not once per piece.
                UtilityFunctions.utilityFunctionsEvent("autosplit");

                return splitCount;
            }
            catch (Exception ex)
            {
                // showMessage is false here because the message box on the next line already
                // informs the user.
                BelsaVia.log.fatal(BelsaVia.log.eApp.Hyprison, "AutoSplitWeld.Process error: " + ex.Message, showMessage: false);
                BelsaVia.MsgBox.Show("AutoSplit error: " + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return -1;
            }
        }

        /// <summary>
        /// Replaces one piece with the pieces planned by CalculatePieceLengths. The original piece
        /// and its outlets are deleted at once through cascadeDeleteProject. The line's later
        /// pieces are shifted, the new pieces are inserted, and a coupling outlet is written at the
        /// end of every new piece but the last. The inserts run as one batch registered with the
        /// undo manager.
        /// </summary>
        private static void SplitPiece(DataRow piece, string couplingComponentGid, string couplingPartGid, double pipeDiameter, string masterTransactionId)
        {
            string pieceGid = (string)piece["gid"];
            string lineGid = (string)piece["line_gid"];
            // Read again, as the renumbering and earlier splits on the line may have moved it.
            long pieceId = Convert.ToInt64(SqlUtils.executeScalar("SELECT piece_id FROM weldPieces WHERE gid = '" + SqlUtils.fixText(pieceGid) + "'", true));
            // Casts assume the query's column types (double lengths, long diameter_id). A null
            // notes value becomes "" when written.
            double totalLength = (double)piece["length"];
            double maxLength = (double)piece["max_length"];
            string notes = piece["notes"] as string;
            // end_prep must hold at least two characters, because the Substring calls below read
            // the first and the second.
            string endPrep = (string)piece["end_prep"];
            long diameterId = (long)piece["diameter_id"];
            string colorName = (string)piece["color_name"];
            string pipeTypeGid = (string)piece["pipe_type_gid"];

            // Get outlet information if any
            var outlets = GetOutlets(pieceGid);

            // Calculate piece lengths, accounting for clocked outlets
            var pieceLengths = CalculatePieceLengths(totalLength, maxLength, outlets, pipeDiameter);
            
            // Returning here happens before any delete, so a piece that needs no cut keeps its row
            // and outlets unchanged.
            if (pieceLengths.Count <= 1)
                return; // No splitting needed

            // Determine if connection is 'T' (screwed) or 'G' (grooved) type based on the coupling component's category
            bool isScrewed = false;
            if (!string.IsNullOrEmpty(couplingComponentGid))
            {
                // The coupling's category e_type decides the joint type. Only the value 1 means
                // screwed.
                object eType = SqlUtils.executeScalar(@"
                    SELECT cat.e_type
                    FROM components c
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    WHERE c.gid = '" + SqlUtils.fixText(couplingComponentGid) + "'", true);
                if (eType != null)
                {
                    try
                    {
                        // A value that cannot be converted to a number is swallowed, leaving the
                        // joint grooved.
                        isScrewed = Convert.ToInt64(eType) == 1;
                    }
                    catch { }
                }
            }
            // This character fills the cut ends of end_prep. 'T' marks screwed joints and 'G'
            // grooved ones, as the comment above states.
            char connectionType = isScrewed ? 'T' : 'G';

            // Coupling component found, but no part for this diameter
            bool skipCouplingAddition = !string.IsNullOrEmpty(couplingComponentGid) && string.IsNullOrEmpty(couplingPartGid);

            // Collect child GIDs before deleting
            DataTable existingOutlets = SqlUtils.read(@"
                SELECT gid 
                FROM weldOutlets 
                WHERE weld_piece_gid = '" + SqlUtils.fixText(pieceGid) + @"' 
                  AND deleted_at IS NULL");
            // Gids are collected first so the delete below can take them as one list.
            var outletGids = new List<string>();
            foreach (DataRow row in existingOutlets.Rows)
                outletGids.Add((string)row["gid"]);

            // Delete the outlets of the original piece
            if (outletGids.Count > 0)
                Update.cascadeDeleteProject("weldOutlets", outletGids, masterTransactionId);

            // Delete the original piece record
            Update.cascadeDeleteProject("weldPieces", new List<string> { pieceGid }, masterTransactionId);

            // Both batches grow in the same order. The shift statements go first, then each new
            // piece followed by its outlets. The undo batch restores the shift and then deletes
            // each inserted row by gid.
            var insertSqlBatch = new System.Text.StringBuilder();
            var undoSqlBatch = new System.Text.StringBuilder();

            // Later pieces of the line, and their outlets, move up to make room for the new ones.
            int extra = pieceLengths.Count - 1;
            // The original piece matches neither shift, because the filter keeps only rows with
            // piece_id greater than pieceId.
            string later = "FROM weldPieces WHERE line_gid = '" + SqlUtils.fixText(lineGid) + "' AND deleted_at IS NULL AND piece_id > ";
            insertSqlBatch.Append($"UPDATE weldOutlets SET piece_id = piece_id + {extra} WHERE weld_piece_gid IN (SELECT gid {later}{pieceId});UPDATE weldPieces SET piece_id = piece_id + {extra} WHERE gid IN (SELECT gid {later}{pieceId});");
            // Undo selects piece_id > pieceId + extra, which is where the shifted pieces end up.
            // The new pieces at pieceId..pieceId + extra are left for the delete statements that
            // follow.
            undoSqlBatch.Append($"UPDATE weldOutlets SET piece_id = piece_id - {extra} WHERE weld_piece_gid IN (SELECT gid {later}{pieceId + extra});UPDATE weldPieces SET piece_id = piece_id - {extra} WHERE gid IN (SELECT gid {later}{pieceId + extra});");

            // Create new weld pieces with proper splits
            for (int i = 0; i < pieceLengths.Count; i++)
            {
                // Each new piece gets a fresh gid. Its undo statement and its outlets'
                // weld_piece_gid refer to that gid.
                string newPieceGid = Guid.NewGuid().ToString();
                double length = pieceLengths[i].Length;
                bool isFirst = (i == 0);
                bool isLast = (i == pieceLengths.Count - 1);
                
                // Calculate the end_prep based on position
                string notesValue = notes ?? "";
                string newEndPrep;
                // The first piece keeps the original start prep and the last keeps the original
                // end prep. Every cut end gets connectionType. Example with end_prep "XY" and a
                // grooved joint: "XG", then "GG" for each middle piece, then "GY".
                if (isFirst)
                {
                    newEndPrep = endPrep.Substring(0, 1) + connectionType;
                }
                else if (isLast)
                {
                    newEndPrep = connectionType + endPrep.Substring(1, 1);
                }
                else
                {
                    newEndPrep = connectionType.ToString() + connectionType;
                }

                // These outlets already have run lengths relative to this piece and ids numbered
                // from 1 by CalculatePieceLengths.
                var pieceOutlets = pieceLengths[i].Outlets;

                // Create the new piece
                string insertSql = $@"
                    INSERT INTO weldPieces (
                        gid, line_gid, piece_id, piece_name, length, diameter_id, 
                        pipe_type_gid, color_name, end_prep, notes, make_on
                    )
                    VALUES (
                        '{SqlUtils.fixText(newPieceGid)}',
                        '{SqlUtils.fixText(lineGid)}',
                        {pieceId + i},
                        '',
                        {length},
                        {diameterId},
                        '{SqlUtils.fixText(pipeTypeGid)}',
                        '{SqlUtils.fixText(colorName)}',
                        '{newEndPrep}',
                        '{SqlUtils.fixText(notesValue)}',
                        'x'
                    );";

                insertSqlBatch.Append(insertSql);

                // Undo: delete the new piece
                undoSqlBatch.Append("DELETE FROM weldPieces WHERE gid = '" + SqlUtils.fixText(newPieceGid) + "';");

                // Add outlets that fall within this piece
                int currentOutletId = 1;
                // After the loop, currentOutletId is one past the last planned outlet id. It stays
                // 1 when the piece has no outlets, so the coupling outlet takes the next free
                // number.
                foreach (var outlet in pieceOutlets)
                {
                    InsertOutlet(newPieceGid, pieceId + i, outlet, insertSqlBatch, undoSqlBatch);
                    currentOutletId = outlet.OutletId + 1;
                }

                // Add coupling/tubing outlet at end of each piece except the last one
                if (!isLast)
                {
                    // The coupling outlet sits at the cut, with run length equal to the piece
                    // length. Its center length is measured from the piece's last outlet, or from
                    // the start if the piece has none.
                    OutletInfo couplingOutlet;
                    // The three branches differ only in component, part, make_on and notes. A
                    // missing coupling choice (empty gid) leaves isScrewed false and falls through
                    // to the configured default fitting.
                    if (skipCouplingAddition)
                    {
                        // Coupling component exists but no part found - still insert outlet but with no part
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = length,
                            CenterLength = (pieceOutlets.Count > 0) ? (length - pieceOutlets[pieceOutlets.Count - 1].RunLength) : length,
                            DiameterId = diameterId,
                            ComponentGid = couplingComponentGid,
                            ComponentPartGid = "",
                            MakeOn = "Y",
                            FittingPos = "",
                            OutletId = currentOutletId,
                            IsLastOutlet = true,
                            Notes = "Coupling part not found for pipe diameter"
                        };
                    }
                    else if (isScrewed)
                    {
                        // Screwed connection: use the selected coupling component and part
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = length,
                            CenterLength = (pieceOutlets.Count > 0) ? (length - pieceOutlets[pieceOutlets.Count - 1].RunLength) : length,
                            DiameterId = diameterId,
                            ComponentGid = couplingComponentGid,
                            ComponentPartGid = couplingPartGid,
                            MakeOn = "Y",
                            FittingPos = "",
                            OutletId = currentOutletId,
                            IsLastOutlet = true,
                            Notes = ""
                        };
                    }
                    else
                    {
                        // Fallback to default coupling and tubing
                        couplingOutlet = new OutletInfo
                        {
                            RunLength = length,
                            CenterLength = (pieceOutlets.Count > 0) ? (length - pieceOutlets[pieceOutlets.Count - 1].RunLength) : length,
                            DiameterId = diameterId,
                            ComponentGid = configNameSpace.config_vList.ODINoFitting,
                            ComponentPartGid = configNameSpace.config_vList.ODINoFittingPart,
                            MakeOn = "N",
                            FittingPos = "",
                            OutletId = currentOutletId,
                            IsLastOutlet = true,
                            Notes = ""
                        };
                    }

                    // The coupling outlet is added to the same batches as the piece, so undoing
                    // the split removes it too.
                    InsertOutlet(newPieceGid, pieceId + i, couplingOutlet, insertSqlBatch, undoSqlBatch);

                    // if not screwed and we have a coupling part to add to loose parts, add it
                    if (!isLast && !isScrewed && !string.IsNullOrEmpty(couplingPartGid))
                    {
                        // Only grooved joints with a resolved part get a loose-part entry, keyed
                        // by line name and this new piece's id. Unlike the piece inserts, this
                        // runs and registers its own undo immediately, within the loop.
                        AddCouplingToLooseParts(lineGid, couplingPartGid, (int)pieceId + i, masterTransactionId);
                    }
                }
            }

            // Register and execute
            if (insertSqlBatch.Length > 0)
            {
                // The batch is registered with the undo manager before it runs, under the same
                // master transaction as the deletes and the loose-part changes.
                UtilityFunctions.manager.insert("AutoSplit weld pieces", "weldPieces", UnDo.CurrentTab, insertSqlBatch.ToString(), undoSqlBatch.ToString(), masterTransactionId);
                SqlUtils.executeNonQuery(insertSqlBatch.ToString());
            }
        }

        /// <summary>
        /// Appends one INSERT for the outlet, under a fresh gid, to the insert batch, and the
        /// matching DELETE by that gid to the undo batch. It does not run anything itself.
        /// </summary>
        private static void InsertOutlet(string pieceGid, long pieceId, OutletInfo outlet, System.Text.StringBuilder insertSqlBatch, System.Text.StringBuilder undoSqlBatch)
        {
            string newOutletGid = Guid.NewGuid().ToString();
            
            // Component and part gids are always written as quoted strings, so an empty part
            // becomes '' rather than NULL.
            string componentPartGidValue = "'" + SqlUtils.fixText(outlet.ComponentPartGid) + "'";
            string componentGidValue = "'" + SqlUtils.fixText(outlet.ComponentGid) + "'";
            string notesValue = "'" + SqlUtils.fixText(outlet.Notes ?? "") + "'";
            
            string insertSql = $@"
                INSERT INTO weldOutlets (
                    gid, weld_piece_gid, piece_id, outlet_id, center_length, run_length,
                    diameter_id, component_gid, component_part_gid, make_on, fitting_pos, notes
                )
                VALUES (
                    '{SqlUtils.fixText(newOutletGid)}',
                    '{SqlUtils.fixText(pieceGid)}',
                    {pieceId},
                    {outlet.OutletId},
                    {outlet.CenterLength},
                    {outlet.RunLength},
                    {outlet.DiameterId},
                    {componentGidValue},
                    {componentPartGidValue},
                    '{outlet.MakeOn}',
                    '{outlet.FittingPos}',
                    {notesValue}
                );";

            insertSqlBatch.Append(insertSql);

            undoSqlBatch.Append("DELETE FROM weldOutlets WHERE gid = '" + SqlUtils.fixText(newOutletGid) + "';");
        }

        /// <summary>
        /// Reads the live outlets of a piece, sorted by run_length, which CalculatePieceLengths
        /// needs because it walks them in order. Null columns get defaults: diameter 0, empty gids
        /// and fitting position, and make_on "N".
        /// </summary>
        private static List<OutletInfo> GetOutlets(string pieceGid)
        {
            DataTable outletsTable = SqlUtils.read($@"
                SELECT wo.run_length, wo.center_length, wo.diameter_id, sz.imperial_val,
                       wo.component_gid, wo.component_part_gid, wo.make_on, wo.fitting_pos, wo.outlet_id
                FROM weldOutlets wo
                LEFT JOIN sizes2 sz ON sz.id = wo.diameter_id
                WHERE weld_piece_gid = '{SqlUtils.fixText(pieceGid)}'
                  AND deleted_at IS NULL
                ORDER BY run_length");

            var result = new List<OutletInfo>();
            int rowCount = outletsTable.Rows.Count;
            for (int rowIdx = 0; rowIdx < rowCount; rowIdx++)
            {
                DataRow row = outletsTable.Rows[rowIdx];
                result.Add(new OutletInfo
                {
                    RunLength = (double)row["run_length"],
                    CenterLength = (double)row["center_length"],
                    DiameterId = (long)row["diameter_id"],
                    OutletDiameter = (row["imperial_val"] == DBNull.Value) ? 0 : (double)row["imperial_val"],
                    ComponentGid = (row["component_gid"] == DBNull.Value) ? "" : (string)row["component_gid"],
                    ComponentPartGid = (row["component_part_gid"] == DBNull.Value) ? "" : (string)row["component_part_gid"],
                    MakeOn = (row["make_on"] == DBNull.Value) ? "N" : (string)row["make_on"],
                    FittingPos = (row["fitting_pos"] == DBNull.Value) ? "" : (string)row["fitting_pos"],
                    OutletId = (int)((long)row["outlet_id"]),
                    IsLastOutlet = (rowIdx == rowCount - 1),
                    Notes = ""
                });
            }

            return result;
        }

        // Splits the total length into pieces, moving split points away from outlets near a boundary
        private static List<PieceLengthInfo> CalculatePieceLengths(double totalLength, double maxLength, List<OutletInfo> outlets, double pipeDiameter)
        {
            var result = new List<PieceLengthInfo>();
            double startPos = 0.0;
            int outletIndex = 0;

            // Buffer kept between a cut and an outlet. Example: a 4" pipe gives Math.Ceiling(2 +
            // 3) = 5, and a 2.5" pipe gives Math.Ceiling(4.25) = 5.
            double halfDiameterPlus3 = Math.Ceiling(pipeDiameter / 2.0 + 3.0);

            // Every pass advances startPos by a positive length as long as maxLength is positive,
            // so the loop ends when the total length is used up.
            while (startPos < totalLength)
            {
                double remaining = totalLength - startPos;

                // Default to maximum allowed length
                double currentLength = Math.Min(maxLength, remaining);

                // Check outlets near the default split position to avoid boundary issues
                // We're checking for outlets that fall between (splitPoint - (pipeDiameter/2 + 3")) and (splitPoint + (pipeDiameter/2 + 3"))
                for (int i = outletIndex; i < outlets.Count; i++)
                {
                    double runLength = outlets[i].RunLength;

                    // small fix to avoid weirdness if the last outlet happens to be perfectly on the very end of the pipe
                    if (outlets[i].IsLastOutlet == true && Math.Abs(runLength - totalLength) < 0.01)
                        continue;

                    // If this outlet is beyond our piece's end (including buffer), ignore it
                    if (runLength <= startPos || runLength > (startPos + maxLength + halfDiameterPlus3))
                        continue;
                    else if (runLength > (startPos + maxLength))
                    {
                        // clamp off the end cause we bigger than our max length
                        double supposedLength = runLength - startPos - halfDiameterPlus3;
                        // A shortened piece under 12" is rejected, and the next outlet in the
                        // window is tried instead.
                        if (supposedLength < MIN_REMAINING_LENGTH)
                            continue;
                        
                        // The cut moves to one buffer before the outlet. Example: start 0, max
                        // 240, buffer 5, outlet at 243 gives 243 - 0 - 5 = 238.
                        currentLength = supposedLength;
                        
                        // The first acceptable outlet decides the cut, so later outlets in the
                        // window are not considered.
                        break;
                    }
                    else if (((startPos + maxLength) - runLength) < halfDiameterPlus3)
                    {
                        // the outlet starts falling "off" the end of the pipe - clamp it to
                        double supposedLength = runLength - startPos - halfDiameterPlus3;
                        if (supposedLength < MIN_REMAINING_LENGTH)
                            continue;
                        
                        currentLength = supposedLength;

                        break;
                    }
                }

                // If this split would leave too little remaining, make this the last piece
                double projectedRemaining = remaining - currentLength;
                // Instead of leaving a stub, the remainder is shared equally by this piece and the
                // next. Example: total 250 and max 240 leaves 10 < 12, so this piece becomes 125
                // and the next pass takes the other 125.
                if (projectedRemaining > 0.001 && projectedRemaining < MIN_REMAINING_LENGTH)
                    currentLength = remaining / 2;

                // Create a new piece with properly adjusted outlets
                var pieceLengthInfo = new PieceLengthInfo { Length = currentLength };
                var pieceOutlets = new List<OutletInfo>();

                // Find outlets that belong in this piece
                double endPos = startPos + currentLength;
                // Outlet ids restart at 1 on every new piece, replacing the stored ids.
                int currentOutletId = 1;
                double prevOutletDistance = 0.0;
                
                // An outlet exactly at endPos stays on this piece. Advancing outletIndex past it
                // keeps the next piece, which starts at that point, from taking it again.
                for (int i = outletIndex; i < outlets.Count && outlets[i].RunLength <= endPos; i++)
                {
                    if (outlets[i].RunLength >= startPos)
                    {
                        double runLength = outlets[i].RunLength;                            
                        double centerDistance = (runLength - startPos);
                        // The first outlet on a piece measures from the piece start, and each
                        // later one measures from the outlet before it. Example: outlets at 5 and
                        // 20 from the start give center lengths 5 and 15.
                        double centerLength = (prevOutletDistance == 0.0) ? centerDistance : (centerDistance - prevOutletDistance);

                        // Clone the outlet with adjusted run length
                        var newOutlet = new OutletInfo 
                        { 
                            RunLength = centerDistance,
                            CenterLength = centerLength,
                            DiameterId = outlets[i].DiameterId,
                            OutletDiameter = outlets[i].OutletDiameter,
                            ComponentGid = outlets[i].ComponentGid,
                            ComponentPartGid = outlets[i].ComponentPartGid,
                            MakeOn = outlets[i].MakeOn,
                            FittingPos = outlets[i].FittingPos,
                            OutletId = currentOutletId++,
                            IsLastOutlet = outlets[i].IsLastOutlet,
                            Notes = ""
                        };

                        pieceOutlets.Add(newOutlet);

                        prevOutletDistance = centerDistance;

                        // outletIndex only advances for outlets placed on a piece, so the next
                        // pass begins at the first unplaced outlet.
                        outletIndex++;
                    }
                }
                
                pieceLengthInfo.Outlets = pieceOutlets;
                result.Add(pieceLengthInfo);
                // The next piece starts exactly where this one ends, so the planned lengths add up
                // to totalLength.
                startPos += currentLength;
            }

            return result;
        }

        /// <summary>
        /// Retrieves the coupling component GID, part GID for connecting split pieces
        /// </summary>
        private static (string, string) GetCouplingComponent(string pipeTypeGid, long diameterId, DataRow pieceInfo)
        {
            string cacheKey = pipeTypeGid ?? "";

            string couplingGid;
            if (couplingCache.ContainsKey(cacheKey))
            {
                couplingGid = couplingCache[cacheKey];

                // An earlier prompt for this pipe type ended without a choice, so the user is not
                // asked again in this run.
                if (string.IsNullOrEmpty(couplingGid))
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.Hyprison, $"AutoSplitWeld: Reusing empty coupling selection for pipe type {pipeTypeGid}");
                    return ("", "");
                }

                BelsaVia.log.info(BelsaVia.log.eApp.Hyprison, $"AutoSplitWeld: Reusing coupling component {couplingGid} for pipe type {pipeTypeGid}, resolving part for diameter ID {diameterId}");
            }
            else
            {
                // Create piece info structure for page 80
                DataTable pieceTable = new DataTable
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

                DataRow row = pieceTable.NewRow();
                row["diameter_id"] = diameterId;
                row["pipe_name"] = pieceInfo["pipe_name"];
                row["pipe_category"] = pieceInfo["pipe_category"];
                row["pipe_subcategory"] = pieceInfo["pipe_subcategory"];
                row["diameter_str"] = pieceInfo["diameter_str"];
                row["line_name"] = pieceInfo["line_name"];
                row["piece_id"] = pieceInfo["piece_id"];
                pieceTable.Rows.Add(row);

                // Prompt for coupling component using the pick-a-coupling wizard page
                var wizardWindow = DalsaVia.appInfo.wizardWindow;
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickACoupling, true, new vListWizard.Page80_PickACoupling.Args("autosplitCoupling", row));
                DalsaVia.appInfo.wizardWindow = wizardWindow;

                // Get the selected coupling component
                if (string.IsNullOrEmpty(table.config.FitSub))
                {
                    couplingCache[cacheKey] = "";
                    return ("", "");
                }
                
                couplingGid = table.config.FitCom;
                
                if (string.IsNullOrEmpty(couplingGid))
                {
                    couplingCache[cacheKey] = "";
                    return ("", "");
                }
                
                // Store the successful selection in the cache
                couplingCache[cacheKey] = couplingGid;
            }

            // Looked up on every call, even for a cached component, because pieces of one pipe
            // type can differ in diameter.
            string couplingPartGid = table.componentParts.getPartGid(couplingGid, diameterId);

            if (string.IsNullOrEmpty(couplingPartGid))
            {
                BelsaVia.log.info(BelsaVia.log.eApp.Hyprison, $"AutoSplitWeld: No coupling part found for component {couplingGid} and diameter ID {diameterId}");
                return (couplingGid, "");
            }

            return (couplingGid, couplingPartGid);
        }

        /// <summary>
        /// Records one coupling for a cut on a grooved piece. The entry's line_name is the line
        /// name, a dot and the piece id, for example "L1.3". An existing AutoSplit row for the same
        /// part and name has its qty raised by one; otherwise a row with qty 1 is inserted. Each
        /// change is registered with its undo and run immediately.
        /// </summary>
        private static void AddCouplingToLooseParts(string lineGid, string couplingPartGid, int pieceId, string transactionId)
        {
            // Get line name for description
            object lineNameObj = SqlUtils.executeScalar($"SELECT line_name FROM weldLines WHERE gid = '{SqlUtils.fixText(lineGid)}'", true);
            // A missing line row gives the name "Unknown" instead of failing.
            string lineName = lineNameObj?.ToString() ?? "Unknown";

            // Get coupling part details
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

            // An unknown part gid adds nothing to loose parts.
            if (partInfo.Rows.Count == 0)
                return;

            string description = (string)partInfo.Rows[0]["description"];
            string partNumber = (string)partInfo.Rows[0]["part_number"];
            string looseLineName = $"{lineName}.{pieceId}";

            // Check for an existing loose part with the same coupling part and line_name, origin='AutoSplit'
            DataTable existingLoosePart = SqlUtils.read($@"
                SELECT gid, qty 
                FROM LooseParts 
                WHERE component_part_gid = '{SqlUtils.fixText(couplingPartGid)}'
                  AND line_name = '{SqlUtils.fixText(looseLineName)}'
                  AND origin = 'AutoSplit'");

            if (existingLoosePart.Rows.Count > 0)
            {
                // Increment quantity
                string loosePartGid = (string)existingLoosePart.Rows[0]["gid"];
                long currentQty = (long)existingLoosePart.Rows[0]["qty"];
                long newQty = currentQty + 1;

                string updateSql = $@"
                    UPDATE LooseParts 
                    SET qty = {newQty}
                    WHERE gid = '{loosePartGid}';";
                // Undo restores the exact quantity read before the increment.
                string undoSql = $@"
                    UPDATE LooseParts 
                    SET qty = {currentQty}
                    WHERE gid = '{loosePartGid}';";
                UtilityFunctions.manager.insert("AutoSplit increment coupling qty", "LooseParts", UnDo.CurrentTab, updateSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(updateSql);
            }
            else
            {
                // Create new loose part
                string newLoosePartGid = Guid.NewGuid().ToString();
                
                string insertSql = $@"
                    INSERT INTO LooseParts (
                        gid, component_part_gid, line_name, description, 
                        part_number, qty, origin
                    )
                    VALUES (
                        '{newLoosePartGid}', '{SqlUtils.fixText(couplingPartGid)}', '{SqlUtils.fixText(looseLineName)}', 
                        '{SqlUtils.fixText(description)}', '{SqlUtils.fixText(partNumber)}', 1, 'AutoSplit'
                    );";

                string undoSql = $@"
                    DELETE FROM LooseParts 
                    WHERE gid = '{newLoosePartGid}';";

                UtilityFunctions.manager.insert("AutoSplit add coupling to loose parts", "LooseParts", UnDo.CurrentTab, insertSql, undoSql, transactionId);
                SqlUtils.executeNonQuery(insertSql);
            }
        }

        /// <summary>
        /// Gives the line's live pieces consecutive ids from 1, in current piece_id order, and
        /// copies each new id onto the piece's outlets. Only rows whose id changes get statements.
        /// Example: ids 2, 5, 5 become 1, 2, 3.
        /// </summary>
        private static void RenumberPieces(string lineGid, string transactionId)
        {
            // Get all pieces for the line ordered by their current piece_id
            DataTable pieces = SqlUtils.read(@"
                SELECT gid, piece_id 
                FROM weldPieces 
                WHERE line_gid = '" + lineGid + @"' 
                  AND deleted_at IS NULL
                ORDER BY piece_id, rowid");

            // Both batches run inside their own transaction, so a renumbering is applied as a
            // single unit.
            var updateSqlBatch = new System.Text.StringBuilder("BEGIN TRANSACTION;");
            var undoSqlBatch = new System.Text.StringBuilder("BEGIN TRANSACTION;");

            // Renumber pieces starting from 1
            int newPieceId = 1;
            foreach (DataRow row in pieces.Rows)
            {
                string pieceGid = (string)row["gid"];
                long oldPieceId = (long)row["piece_id"];
                
                if (oldPieceId != newPieceId)
                {
                    updateSqlBatch.Append($"UPDATE weldPieces SET piece_id = {newPieceId} WHERE gid = '{pieceGid}';UPDATE weldOutlets SET piece_id = {newPieceId} WHERE weld_piece_gid = '{pieceGid}';");
                    // Undo writes back each piece's old id, for both the piece and its outlets.
                    undoSqlBatch.Append($"UPDATE weldPieces SET piece_id = {oldPieceId} WHERE gid = '{pieceGid}';UPDATE weldOutlets SET piece_id = {oldPieceId} WHERE weld_piece_gid = '{pieceGid}';");
                }
                
                newPieceId++;
            }
            
            updateSqlBatch.Append("COMMIT;");
            undoSqlBatch.Append("COMMIT;");
            
            // Nothing is registered or run when no piece changes id, since the batch then holds
            // only the transaction wrapper.
            if (updateSqlBatch.Length > "BEGIN TRANSACTION;COMMIT;".Length)
            {
                UtilityFunctions.manager.insert("AutoSplit renumber weld pieces", "weldPieces", UnDo.CurrentTab, updateSqlBatch.ToString(), undoSqlBatch.ToString(), transactionId);
                SqlUtils.executeNonQuery(updateSqlBatch.ToString());
            }
        }
    }
}
