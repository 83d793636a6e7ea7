using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using vListData;
using BelsaVia;

namespace vListData
{
    public class AutoSplitThread : UtilityFunctions
    {
        private const double MIN_REMAINING_LENGTH = 12.0; // 1 feet
        /// <summary>
        /// One choice per pipe type gid for a whole run, cleared at the start of each Process. An
        /// empty string means the user declined, so that pipe type is not asked about again.
        /// </summary>
        private static readonly Dictionary<string, string> couplingCache = new Dictionary<string, string>();

        /// <summary>
        /// Returns the number of over-length pieces handled, or -1 when none were found or an error
        /// was caught. Callers cannot tell those two cases apart by the value alone.
        /// </summary>
        public static int Process(string masterTransactionId)
        {
            try
            {
                // Clear cache at start of process
                couplingCache.Clear();

                // Get all pieces grouped by line that need splitting
                DataTable dt = SqlUtils.read(@"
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

                // Only pieces longer than their pipe type's pipe_length are selected, ordered by
                // line name and piece id.
                if (dt.Rows.Count == 0)
                    return -1;  // No rows to process

                int totalPiecesSplit = 0;
                int pieceCounter = 0;

                // Group by line to handle renumbering per line
                foreach (var lineGroup in dt.AsEnumerable().GroupBy(row => (string)row["line_gid"]).ToList())
                {
                    var lineGid = lineGroup.Key;
                    var lineName = (string)lineGroup.First()["line_name"];

                    // Track pieces to split in a separate list to avoid collection modification
                    var pieces = lineGroup.Reverse().ToList();

                    // The coupling is chosen per pipe type but resolved per diameter, so pipes of
                    // one type with different sizes can get different parts.
                    foreach (var piece in pieces)
                    {
                        pieceCounter++;  // Increment counter for each piece processed
                        // A NULL diameter_id or a NULL text column throws on these casts and ends
                        // up in the catch below, which stops the whole run.
                        var diameterId = (long)piece["diameter_id"];
                        var (couplingComponentGid, couplingPartGid) = GetCouplingComponent(
                            (string)piece["pipe_type_gid"], diameterId, piece);

                        int piecesCreated = SplitPiece(piece, couplingComponentGid, couplingPartGid,
                            masterTransactionId);
                        totalPiecesSplit += piecesCreated;
                    }

                    // After processing all pieces in this line, renumber them
                    RenumberPieces(lineGid, masterTransactionId);
                }

                // Trigger utility functions event after auto split processing
                utilityFunctionsEvent("autosplit");

                // Return count of pieces processed, not just split
                return pieceCounter;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VIKINGVDC, "AutoSplit.Process error: " + ex.Message);
                MsgBox.Show("AutoSplit error: " + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return -1;  // Return error code
            }
        }

        private static int SplitPiece(DataRow piece, string couplingComponentGid, string couplingPartGid,
            string masterTransactionId)
        {
            var gid = (string)piece["gid"];
            var lineGid = (string)piece["line_gid"];
            // The line's pieces run from the last, so no earlier split has moved this one.
            var pieceId = (long)piece["piece_id"];
            var totalLength = (double)piece["length"];
            var maxLength = (double)piece["max_length"];
            var componentGid = piece["component_part_gid"] as string ?? "";
            var componentGidStart = piece["component_part_gid_start"] as string ?? "";
            var componentGidSecond = piece["component_part_gid_second"] as string ?? "";
            var makeonStart = (string)piece["makeon_start"];
            var notes = piece["notes"] as string;
            var endPrep = (string)piece["end_prep"];
            int pieceCount = 0;

            var pieceLengths = CalculatePieceLengths(totalLength, maxLength);

            // Only process if we're actually splitting into multiple pieces
            if (pieceLengths.Count <= 1)
                return 0;

            // Check if the coupling component is a grooved coupling (etype=1)
            bool isCoupling = false;
            // An empty couplingComponentGid means the user chose none or cancelled. The joints
            // then get G preps and no coupling parts.
            if (!string.IsNullOrEmpty(couplingComponentGid))
            {
                var query = $@"
                    SELECT cat.e_type
                    FROM components c
                    JOIN subcategory sc ON sc.gid = c.subcategory_gid
                    JOIN category cat ON cat.gid = sc.category_gid
                    WHERE c.gid = '{SqlUtils.fixText(couplingComponentGid)}'";
                var result = SqlUtils.executeScalar(query);
                if (result != null)
                {
                    try
                    {
                        // Any e_type other than 1, or a value that is not numeric, counts as not a
                        // coupling.
                        isCoupling = Convert.ToInt64(result) == 1;
                    }
                    catch
                    {
                        // If the result isn't a valid number, assume it's not a coupling
                        isCoupling = false;
                    }
                }
            }

            // First, delete the original piece and any related items
            Update.cascadeDeleteProject("threadPieces", new List<string> { gid }, masterTransactionId);

            // Create list of new piece GIDs
            var newPieceGids = new List<string>();

            var builderInsert = new System.Text.StringBuilder();
            var builderDelete = new System.Text.StringBuilder();
            bool hasComponentPart = !string.IsNullOrEmpty(componentGid);
            // Later pieces on the line move up to make room for the new pieces.
            builderInsert.Append($"UPDATE threadPieces SET piece_id = piece_id + {pieceLengths.Count - 1} WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId} AND deleted_at IS NULL;");

            for (int i = 0; i < pieceLengths.Count; i++)
            {
                var newGid = Guid.NewGuid().ToString();
                newPieceGids.Add(newGid);  // Store the full GID
                var length = pieceLengths[i];
                bool isFirst = (i == 0);
                bool isLast = (i == pieceLengths.Count - 1);
                var notesValue = notes ?? "";

                string pieceComponent;
                string pieceComponent2 = "";  // Second coupling part for the last piece
                string makeonValue = "";
                string componentGidStartValue = "";
                string componentGidValue;
                string makeOnValue;

                if (isFirst)
                {
                    componentGidStartValue = componentGidStart;
                    makeonValue = makeonStart;
                } 

                // Only the last piece keeps the original end fittings (component part and second
                // part). The original start fittings go to the first piece above, so a single
                // piece carries both ends only when there is one piece, which returns before this
                // point.
                if (isLast)
                {
                    pieceComponent = componentGid;
                    pieceComponent2 = componentGidSecond;
                    // Unquoted, so the insert copies the original row's component_gid column; the
                    // middle and first branches insert a quoted literal instead. make_on below
                    // works the same way.
                    componentGidValue = "component_gid";
                    makeOnValue = "make_on";
                } else if (isCoupling & hasComponentPart && !string.IsNullOrEmpty(couplingPartGid)) {
                    // Middle sections of new pieces get the same coupling as original's middle section
                    pieceComponent = couplingPartGid;
                    componentGidValue = $"'{SqlUtils.fixText(couplingComponentGid)}'";
                    makeOnValue = "'Y'";

                    notesValue = "";
                } else {
                    pieceComponent = "";
                    componentGidValue = "''";
                    makeOnValue = "'Y'";
                    if (string.IsNullOrEmpty(couplingPartGid))
                        notesValue = $"AutoSplit: No coupling selected for this piece.";
                    else
                        notesValue = "";
                }

                // Update prepRule calculation
                string newPrepRule;
                // endPrep must have at least two characters. The first piece keeps the original
                // start prep and the last keeps the original end prep. Every new joint gets T when
                // the coupling category's e_type is 1, and G otherwise.
                if (isFirst)
                    newPrepRule = endPrep.Substring(0, 1) + (isCoupling ? "T" : "G");
                else if (isLast)
                    newPrepRule = (isCoupling ? "T" : "G") + endPrep.Substring(1, 1);
                else
                    newPrepRule = isCoupling ? "TT" : "GG";

                // Copies line, diameter, pipe type, color and qty from the original row by gid.
                // That row must therefore still be readable after the cascade delete above, or the
                // insert adds nothing.
                var insertQuery = $@"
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
                        '{SqlUtils.fixText(newPrepRule)}',
                        '{SqlUtils.fixText(notesValue)}',
                        {componentGidValue},
                        '{SqlUtils.fixText(pieceComponent)}',
                        '{SqlUtils.fixText(componentGidStartValue)}',
                        '{SqlUtils.fixText(pieceComponent2)}',
                        '{SqlUtils.fixText(makeonValue)}',
                        {makeOnValue},
                        qty
                    FROM threadPieces 
                    WHERE gid = '{SqlUtils.fixText(gid)}';";

                builderInsert.Append(insertQuery);
                pieceCount++;
                // The undo for each new piece is a delete by its fresh gid. These are collected in
                // parallel with the inserts and recorded as a single undo entry.
                builderDelete.Append("DELETE FROM threadPieces WHERE gid = '" + SqlUtils.fixText(newGid) + "';");

                // Add the coupling part to the loose parts only if:
                // - Not the last piece
                // - We have a valid coupling part
                // - This isn't a coupling we've already embedded in pieces
                if (!isLast && !string.IsNullOrEmpty(couplingPartGid))
                {
                    // A coupling already embedded in the piece is not listed again as a loose
                    // part, so it is not counted twice.
                    if (!isCoupling || !hasComponentPart)
                    {
                        // Keyed by the piece id before renumbering, so the loose part's line.piece
                        // label can differ from the final piece numbers.
                        AddCouplingToLooseParts(lineGid, couplingPartGid, (int)pieceId + i, masterTransactionId);
                    }
                }
            }

            builderDelete.Append($"UPDATE threadPieces SET piece_id = piece_id - {pieceLengths.Count - 1} WHERE line_gid = '{SqlUtils.fixText(lineGid)}' AND piece_id > {pieceId} AND deleted_at IS NULL;");

            // Execute all piece insertions in one manager.insert call
            if (builderInsert.Length > 0)
            {
                // Records the redo/undo pair first, then runs the same insert SQL.
                manager.insert("AutoSplit pieces", "threadPieces", UnDo.CurrentTab, builderInsert.ToString(),
                    builderDelete.ToString(), masterTransactionId);
                SqlUtils.executeNonQuery(builderInsert.ToString());
            }

            // The original piece counts as one of pieceCount, so 3 resulting pieces report 2 new
            // ones.
            return pieceCount - 1; // Return number of new pieces created (totalPieces - 1 original piece)
        }

        /// <summary>
        /// Splits totalLength into pieces no longer than maxLength, none shorter than
        /// MIN_REMAINING_LENGTH where possible. With max 240: 500 gives 240, 240, 20; 250 gives
        /// 125, 125, because a 240 + 10 split would leave a stub under 12.
        /// </summary>
        private static List<double> CalculatePieceLengths(double totalLength, double maxLength)
        {
            var pieces = new List<double>();
            double remainingLength = totalLength;

            while (remainingLength > 0)
            {
                if (remainingLength <= maxLength)
                {
                    pieces.Add(remainingLength);
                    remainingLength = 0;
                    break;
                }

                // Takes a full stock length only if what is left afterwards is still at least
                // MIN_REMAINING_LENGTH. Otherwise the rest is halved so neither end becomes a
                // short stub.
                if (remainingLength - maxLength >= MIN_REMAINING_LENGTH)
                {
                    pieces.Add(maxLength);
                    remainingLength -= maxLength;
                    continue;
                }

                // If we get here, we need to split the remaining length
                double splitLength = remainingLength / 2;
                pieces.Add(splitLength);
                pieces.Add(splitLength);
                remainingLength = 0;
                break;
            }

            // Adjust the last two pieces if they're too small
            if (pieces.Count > 1)
            {
                int lastIndex = pieces.Count - 1;
                double lastPiece = pieces[lastIndex];

                // Moves length into a short last piece from earlier pieces, but never takes a
                // donor below MIN_REMAINING_LENGTH. If that still leaves a deficit, the last piece
                // is merged into the one before it, which can then exceed maxLength.
                if (lastPiece < MIN_REMAINING_LENGTH)
                {
                    double deficit = MIN_REMAINING_LENGTH - lastPiece;

                    // Try to take length from preceding pieces
                    for (int i = lastIndex - 1; i >= 0 && deficit > 0; i--)
                    {
                        double availableLength = pieces[i] - MIN_REMAINING_LENGTH;
                        if (availableLength > 0)
                        {
                            double amountToMove = Math.Min(availableLength, deficit);
                            pieces[i] -= amountToMove;
                            pieces[lastIndex] += amountToMove;
                            deficit -= amountToMove;
                        }
                    }

                    // If we still couldn't accommodate the minimum length, combine with the previous piece
                    if (deficit > 0 && pieces.Count >= 2)
                    {
                        pieces[lastIndex - 1] += pieces[lastIndex];
                        pieces.RemoveAt(lastIndex);
                    }
                }
            }

            return pieces;
        }

        /// <summary>
        /// Gets a cached coupling component or prompts the user to select one.
        /// Returns a tuple of (componentGid, partGid) for the coupling.
        /// </summary>
        private static (string, string) GetCouplingComponent(string pipeTypeGid, long diameterId, DataRow pieceInfo)
        {
            // A null pipe type shares the empty key with any other null, so it is asked about only
            // once.
            string key = pipeTypeGid ?? "";

            string componentGid;

            // Check if this pipe type already has a cached selection
            if (couplingCache.ContainsKey(key))
            {
                // Only the component is cached, never the part. The part is looked up again below
                // for each diameter.
                componentGid = couplingCache[key];

                // If an empty string was cached, the user chose to cancel
                if (string.IsNullOrEmpty(componentGid))
                {
                    log.info(log.eApp.VIKINGVDC, $"AutoSplit: Reusing empty coupling selection for pipe type {pipeTypeGid}");
                    return ("", "");
                }

                log.info(log.eApp.VIKINGVDC, $"AutoSplit: Reusing coupling component {componentGid} for pipe type {pipeTypeGid}, resolving part for diameter ID {diameterId}");
            }
            else
            {
                // First time seeing this pipe type - prompt user
                DataTable dtPieces = new DataTable()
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
                    },
                };

                DataRow dr = dtPieces.NewRow();
                dr["diameter_id"] = diameterId;
                dr["pipe_name"] = pieceInfo["pipe_name"];
                dr["pipe_category"] = pieceInfo["pipe_category"];
                dr["pipe_subcategory"] = pieceInfo["pipe_subcategory"];
                dr["diameter_str"] = pieceInfo["diameter_str"];
                dr["line_name"] = pieceInfo["line_name"];
                dr["piece_id"] = pieceInfo["piece_id"];
                dtPieces.Rows.Add(dr);

                // The wizard window reference is saved and put back around the modal coupling
                // page, which may replace it.
                vListWizard.vWizard wiz = DalsaVia.appInfo.wizardWindow;
                vListWizard.vWizard.goToPage(
                    vListWizard.vWizard.eWizardPage.p80_PickACoupling,
                    true,
                    new vListWizard.Page80_PickACoupling.Args("autosplitCoupling", dr));
                DalsaVia.appInfo.wizardWindow = wiz;

                // Check subcategory and component selection
                if (string.IsNullOrEmpty(table.config.FitSub))
                {
                    // User selected "none for this pipe type"
                    couplingCache[key] = "";
                    return ("", "");
                }

                componentGid = table.config.FitCom;
                if (string.IsNullOrEmpty(componentGid))
                {
                    // User canceled the coupling selection
                    couplingCache[key] = "";
                    return ("", "");
                }

                // Store component selection for this pipe type
                couplingCache[key] = componentGid;
            }

            // Now resolve the component and part for this specific diameter
            string partGid = table.componentParts.getPartGid(componentGid, diameterId);

            if (string.IsNullOrEmpty(partGid))
            {
                log.info(log.eApp.VIKINGVDC, $"AutoSplit: No coupling part found for component {componentGid} and diameter ID {diameterId}");
                // Returns the component with an empty part. SplitPiece then neither embeds nor
                // lists a coupling, and it writes the "no coupling" note on the joints.
                return (componentGid, "");
            }

            return (componentGid, partGid);
        }

        private static void AddCouplingToLooseParts(string lineGid, string couplingPartGid, int pieceId, string transactionId)
        {
            // First get the line name for tracking
            var lineNameScalar = SqlUtils.executeScalar($"SELECT line_name FROM threadLines WHERE gid = '{SqlUtils.fixText(lineGid)}'");
            // The line name is part of the loose-part key as "line.pieceId". "Unknown" keeps the
            // insert possible when the line row is missing.
            var lineName = lineNameScalar != null ? lineNameScalar.ToString() : "Unknown";

            // Get details about the coupling part
            var dt = SqlUtils.read($@"
                SELECT 
                    sc.short_name || '-' || c.name || ' ' || cp.name as description,
                    COALESCE(pn.part_number, '') as part_number
                FROM components_parts cp
                JOIN components c ON c.gid = cp.component_gid
                JOIN subcategory sc ON sc.gid = c.subcategory_gid
                LEFT JOIN part_numbers pn ON pn.component_part_gid = cp.gid 
                    AND pn.location_gid = (SELECT location_gid FROM project)
                WHERE cp.gid = '{SqlUtils.fixText(couplingPartGid)}'");

            // An unknown coupling part adds nothing to the loose parts.
            if (dt.Rows.Count == 0)
                return;

            var description = (string)dt.Rows[0]["description"];
            var partNumber = (string)dt.Rows[0]["part_number"];

            // Check if coupling part already exists in Loose Parts
            var existingParts = SqlUtils.read($@"
                SELECT gid, qty 
                FROM LooseParts 
                WHERE component_part_gid = '{SqlUtils.fixText(couplingPartGid)}'
                  AND line_name = '{SqlUtils.fixText(lineName)}.{pieceId}'
                  AND origin = 'AutoSplit'");

            // Repeated calls for the same part, line and piece within the AutoSplit origin raise
            // qty by one instead of adding rows. Undo restores the exact previous qty.
            if (existingParts.Rows.Count > 0)
            {
                // Part exists, increment quantity
                var existingGid = (string)existingParts.Rows[0]["gid"];
                var currentQty = (long)existingParts.Rows[0]["qty"];
                var newQty = currentQty + 1;

                // Generate redo and undo SQL
                var redoSql = $@"
                    UPDATE LooseParts 
                    SET qty = {newQty}
                    WHERE gid = '{SqlUtils.fixText(existingGid)}';";

                var undoSql = $@"
                    UPDATE LooseParts 
                    SET qty = {currentQty}
                    WHERE gid = '{SqlUtils.fixText(existingGid)}';";

                // Track the change
                manager.insert("AutoSplit increment coupling qty", "LooseParts", UnDo.CurrentTab, redoSql, undoSql,
                    transactionId);
                SqlUtils.executeNonQuery(redoSql);
            }
            else
            {
                // Part doesn't exist, insert new row
                var newGid = Guid.NewGuid().ToString();
                var redoSql = $@"
                    INSERT INTO LooseParts (
                        gid, component_part_gid, line_name, description, 
                        part_number, qty, origin
                    )
                    VALUES (
                        '{newGid}', '{SqlUtils.fixText(couplingPartGid)}', '{SqlUtils.fixText(lineName)}.{pieceId}', 
                        '{SqlUtils.fixText(description)}', '{SqlUtils.fixText(partNumber)}', 1, 'AutoSplit'
                    );";

                var undoSql = $@"
                    DELETE FROM LooseParts 
                    WHERE gid = '{newGid}';";

                // Track the addition
                manager.insert("AutoSplit add coupling to loose parts", "LooseParts", UnDo.CurrentTab, redoSql, undoSql,
                    transactionId);
                SqlUtils.executeNonQuery(redoSql);
            }
        }

        /// <summary>
        /// Renumbers the remaining pieces on the line as 1, 2, 3... in their current piece_id
        /// order. Pieces that already carry the right id produce no statement.
        /// </summary>
        private static void RenumberPieces(string lineGid, string transactionId)
        {
            // Get all remaining pieces for this line after deletion
            var remainingPieces = SqlUtils.read($@"
                SELECT gid, piece_id 
                FROM threadPieces 
                WHERE line_gid = '{SqlUtils.fixText(lineGid)}' 
                  AND deleted_at IS NULL
                ORDER BY piece_id");

            // Prepare redo and undo SQL
            var redoBuilder = new System.Text.StringBuilder("BEGIN TRANSACTION;");
            var undoBuilder = new System.Text.StringBuilder("BEGIN TRANSACTION;");

            // Update numbers to be sequential starting from 1
            int newId = 1; // Start at 1
            foreach (DataRow row in remainingPieces.Rows)
            {
                var gid = row["gid"] as string;
                var currentPieceId = (long)row["piece_id"];

                // Generate UnDo entries ONLY if the piece_id changes
                if (currentPieceId != newId)
                {
                    // Redo SQL sets new ID
                    redoBuilder.Append($"UPDATE threadPieces SET piece_id = {newId} WHERE gid = '{SqlUtils.fixText(gid)}';");

                    // Undo SQL restores current ID
                    undoBuilder.Append($"UPDATE threadPieces SET piece_id = {currentPieceId} WHERE gid = '{SqlUtils.fixText(gid)}';");
                }

                newId++;
            }

            // End transaction statement properly
            redoBuilder.Append("COMMIT;");
            undoBuilder.Append("COMMIT;");

            // Execute the changes if any updates were generated
            if (redoBuilder.Length > "BEGIN TRANSACTION;COMMIT;".Length)
            {
                manager.insert("AutoSplit renumber pieces", "threadPieces", UnDo.CurrentTab, redoBuilder.ToString(),
                               undoBuilder.ToString(), transactionId);
                SqlUtils.executeNonQuery(redoBuilder.ToString());
            }
        }
    }
}
