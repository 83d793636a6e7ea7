/*
 * Finds weld lines whose live pieces and outlets are identical, and merges a chosen group into one
 * new typical line. GetMatchingLines builds a fingerprint per piece that includes its ordered
 * outlets, joins those per line in piece_id order, and keeps only fingerprints shared by two or
 * more lines. CombineLineGroup writes typicalTags rows first. It then builds one script that
 * copies the first selected line, with its pieces and their outlets, under new GIDs, puts the
 * summed qty on the copy and soft-deletes the originals. The script is registered with its undo
 * script and then run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace vListData
{
    /// <summary>
    /// Handles typical weld line operations: finding matching lines and combining groups.
    /// </summary>
    class TypicalWeld : UtilityFunctions
    {
        /// <summary>
        /// Ensures the typicalTags table exists.
        /// </summary>
        private static void CreateTypicalTagsTable()
        {
            SqlUtils.executeNonQuery(@"
                CREATE TABLE IF NOT EXISTS typicalTags (
                    gid TEXT PRIMARY KEY,
                    line_gid TEXT,
                    line_name TEXT,
                    piece_name TEXT,
                    element_id LONG,
                    deleted_at TEXT
                );");
        }

        /// <summary>
        /// Saves typical tag records for all members of a typical line group.
        /// </summary>
        private static string AddToTypicalTags(List<string> lineGids, string newTypicalLineGid, string typicalLineName, string transactionId)
        {
            // One insert and one matching delete are appended per tagged piece, keeping the two
            // scripts in step.
            string sqlInsertTag = "";
            string sqlUndoTag = "";
            
            // The GIDs are quoted and comma-joined for the IN clause; CombineLineGroup has already
            // run them through fixText.
            string lineGidFilter = string.Join(",", lineGids.Select(g => "'" + g + "'"));
            
            // Weld pieces qualify only when they are live and carry a positive element_id; others
            // get no tag.
            DataTable idResult = SqlUtils.read($@"
                SELECT 
                    wp.gid,
                    wl.line_name,
                    wp.piece_name,
                    wp.element_id
                FROM WeldPieces wp
                JOIN WeldLines wl ON wl.gid = wp.line_gid
                WHERE wp.line_gid IN ({lineGidFilter})
                  AND wp.deleted_at IS NULL
                  AND wp.element_id IS NOT NULL
                  AND wp.element_id > 0");
            
            foreach (DataRow row in idResult.Rows)
            {
                // A fresh GUID per tag row is the key that the paired undo delete targets.
                string thisTransactionId = Guid.NewGuid().ToString();
                string lineName = row["line_name"].ToString();
                string pieceName = row["piece_name"] != DBNull.Value ? row["piece_name"].ToString() : "";
                long elementId = (long)row["element_id"];
                string pieceGidOutlet = "null";
                
                // line_gid and line_name refer to the new typical line, not the source line, so
                // all tags in the group point at the combined line. deleted_at receives SQL NULL.
                sqlInsertTag += $@"
                    INSERT INTO typicalTags (gid, line_gid, line_name, piece_name, element_id, deleted_at) 
                    VALUES (
                        '{thisTransactionId}',
                        '{newTypicalLineGid}',
                        '{SqlUtils.fixText(typicalLineName)}',
                        '{SqlUtils.fixText(pieceName)}',
                        {elementId},
                        {pieceGidOutlet}
                    );";
                
                sqlUndoTag += $"DELETE FROM typicalTags WHERE gid = '{thisTransactionId}';";
            }
            
            // With no qualifying pieces, nothing is registered or run and an empty string is
            // returned.
            if (!string.IsNullOrEmpty(sqlInsertTag))
            {
                // The caller's transactionId is passed on, so these tag inserts share their id
                // with the combine script registered later.
                UtilityFunctions.manager.insert("TypicalWeld typicalTags", "typicalTags", UnDo.CurrentTab, sqlInsertTag, sqlUndoTag, transactionId);
                // The tags are written immediately, before CombineLineGroup builds its own script.
                SqlUtils.executeNonQuery(sqlInsertTag);
            }
            
            return sqlInsertTag;
        }

        /// <summary>
        /// Gets weld lines that have matching pieces (same diameter, length, end prep and outlets) grouped together.
        /// </summary>
        public static DataTable GetMatchingLines()
        {
            // A piece with null or zero length takes the largest run_length of its live outlets,
            // or 0.0 when it has none. With outlets of 50 and 75, that gives 75, which also counts
            // toward the line total. Each outlet joins component_part_gid, component_gid,
            // diameter_id, make_on, run_length to four decimals and fitting_pos with '~'. Outlets
            // are joined by '||' in outlet_id order, and the piece fingerprint is
            // diameter|end_prep|length|outlets. Pieces therefore match only when their outlets
            // agree in the same order.
            string cteSql = @"WITH piece_outlets AS ( 
  SELECT wp.gid AS piece_gid, wp.line_gid, wp.piece_id, wp.diameter_id, wp.end_prep, 
    CASE WHEN wp.length IS NULL OR wp.length = 0.0 THEN 
         IFNULL((SELECT MAX(wo.run_length) FROM weldOutlets wo WHERE wo.deleted_at IS NULL AND wo.weld_piece_gid = wp.gid), 0.0) 
    ELSE wp.length END AS piece_length, 
    (SELECT group_concat(o_fp, '||') FROM ( 
       SELECT (
         ifnull(wo.component_part_gid,'') || '~' || 
         ifnull(wo.component_gid,'') || '~' || 
         ifnull(wo.diameter_id,'') || '~' || 
         ifnull(wo.make_on,'') || '~' || 
         printf('%.4f', IFNULL(wo.run_length,0.0)) || '~' || 
         ifnull(wo.fitting_pos,'')
       ) AS o_fp 
       FROM weldOutlets wo 
       WHERE wo.deleted_at IS NULL AND wo.weld_piece_gid = wp.gid 
       ORDER BY wo.outlet_id 
    )) AS outlets_fp 
  FROM WeldPieces wp 
  WHERE wp.deleted_at IS NULL 
), 
piece_fp AS ( 
  SELECT piece_gid, line_gid, piece_id, piece_length, 
    printf('%d|%s|%.4f|%s', diameter_id, ifnull(end_prep,''), ifnull(piece_length,0.0), ifnull(outlets_fp,'')) AS piece_fingerprint 
  FROM piece_outlets 
), 
line_fp AS ( 
  SELECT line_gid, group_concat(piece_fingerprint, ';;;') AS line_fingerprint 
  FROM ( 
    SELECT line_gid, piece_id, piece_fingerprint 
    FROM piece_fp 
    ORDER BY line_gid, piece_id 
  ) 
  GROUP BY line_gid 
), 
line_lengths AS ( 
  SELECT line_gid, printf('%.4f', SUM(piece_length)) AS total_length 
  FROM piece_fp 
  GROUP BY line_gid 
), 
duplicates AS ( 
  SELECT line_fingerprint, count(*) AS match_count 
  FROM line_fp 
  GROUP BY line_fingerprint 
  HAVING match_count > 1 
) 
SELECT lp.line_gid, wl.line_name, CAST(ll.total_length AS REAL) AS length, d.match_count, lp.line_fingerprint AS fingerprint 
FROM line_fp lp 
JOIN duplicates d ON d.line_fingerprint = lp.line_fingerprint 
LEFT JOIN WeldLines wl ON wl.gid = lp.line_gid 
LEFT JOIN line_lengths ll ON ll.line_gid = lp.line_gid 
WHERE wl.deleted_at IS NULL 
ORDER BY d.match_count DESC, wl.line_name;";

            // Line fingerprints join piece fingerprints with ';;;' in piece_id order, and only
            // groups of two or more are returned, largest first, then by line name. There is no
            // exception handling here, so a failing query reaches the caller rather than returning
            // null.
            return SqlUtils.read(cteSql);
        }

        /// <summary>
        /// Creates a new combined typical line from the first selected line's pieces and outlets, summing the quantities.
        /// Soft-deletes original lines and outlets/pieces.
        /// </summary>
        public static bool CombineLineGroup(List<string> lineGids, string newLineName, out string error)
        {
            // An out parameter must be assigned on every path, so error starts empty and stays
            // empty on success.
            error = "";

            try
            {
                if (lineGids == null || lineGids.Count == 0)
                {
                    error = "No lines provided.";
                    return false;
                }

                // Empty or whitespace GIDs are dropped and the rest are trimmed, run through
                // fixText and deduplicated in first-seen order. For example, ' x ', 'x' and ' '
                // leave just 'x'.
                List<string> lineGidsDistinct = lineGids.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => SqlUtils.fixText(g.Trim())).Distinct().ToList();
                if (lineGidsDistinct.Count == 0)
                {
                    error = "No valid line GIDs provided.";
                    return false;
                }

                CreateTypicalTagsTable();
                
                string transactionId = System.Guid.NewGuid().ToString();
                // The first GID is the template: only its columns, pieces and outlets are copied,
                // while the other lines add only their qty.
                string firstLineGid = lineGidsDistinct[0];
                string newTypicalLineGid = System.Guid.NewGuid().ToString();
                string safeNewLineName = SqlUtils.fixText(newLineName ?? "");
                // Tags go in before the combine script is built; the raw name is passed because
                // AddToTypicalTags applies fixText itself.
                AddToTypicalTags(lineGidsDistinct, newTypicalLineGid, newLineName, transactionId);
                string lineGidFilter = string.Join(",", lineGidsDistinct.Select(g => "'" + g + "'"));

                // The qty of all selected lines is summed, with IFNULL giving 0 when every qty is
                // null. For qty 1 and 4, the new line gets 5.
                object totalQtyObj = SqlUtils.executeScalar($"SELECT IFNULL(SUM(qty),0) FROM WeldLines WHERE gid IN ({lineGidFilter});", true);
                long totalQty = 0;
                if (totalQtyObj != null)
                {
                    // When Convert.ToInt64 rejects the value, for example the string '4.6', it is
                    // parsed as a double and truncated to 4.
                    try { totalQty = Convert.ToInt64(totalQtyObj); }
                    catch { totalQty = (long)Convert.ToDouble(totalQtyObj); }
                }

                // Build forward SQL
                List<string> allLineCols = SqlUtils.columnNames("WeldLines");
                // id, gid, line_name and qty are excluded because the INSERT provides gid, name
                // and qty and does not carry over id. All remaining WeldLines columns come from
                // the template.
                allLineCols.Remove("id");
                allLineCols.Remove("gid");
                allLineCols.Remove("line_name");
                allLineCols.Remove("qty");

                List<string> insertCols = new List<string> { "gid", "line_name", "qty" };
                insertCols.AddRange(allLineCols);

                // With no remaining columns, the SELECT stops after qty; otherwise the comma links
                // the copied columns to the three literals.
                string selectCols = allLineCols.Count > 0 ? ", " + string.Join(",", allLineCols) : "";

                string combineLines = "";
                combineLines += "INSERT INTO WeldLines (" + string.Join(",", insertCols) + ")\n";
                combineLines += $"  SELECT '{newTypicalLineGid}', '{safeNewLineName}', {totalQty}{selectCols}\n";
                combineLines += $"  FROM WeldLines WHERE gid = '{firstLineGid}';\n";
                // Copies are inserted before the soft-deletes below, so they pick up the source
                // rows' null deleted_at rather than the stamp.
                combineLines += CopyPiecesAndOutlets(firstLineGid, newTypicalLineGid);
                // A single UTC stamp marks exactly the pieces and outlets deleted here, so the
                // undo can tell them apart from earlier deletions.
                string deletedStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                combineLines += $"UPDATE WeldPieces SET deleted_at = '{deletedStamp}' WHERE line_gid IN ({lineGidFilter}) AND deleted_at IS NULL;\n";
                // The subquery lists every piece of the source lines without a deleted_at filter,
                // so it still finds them after the previous statement has stamped them. Outlets of
                // the new line's pieces fall outside it.
                combineLines += $"UPDATE WeldOutlets SET deleted_at = '{deletedStamp}' WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid IN ({lineGidFilter})) AND deleted_at IS NULL;\n";
                // Lines are stamped with datetime('now'), and the undo restores every selected
                // line regardless of that time.
                combineLines += $"UPDATE WeldLines SET deleted_at = datetime('now') WHERE gid IN ({lineGidFilter});\n";
                combineLines += $"DELETE FROM messages WHERE line_gid IN ({lineGidFilter});\n";

                // Build undo SQL
                string combineLinesUndo = "";
                // The undo first restores the source lines, pieces and outlets, then removes the
                // copies.
                combineLinesUndo += $"UPDATE WeldLines SET deleted_at = NULL WHERE gid IN ({lineGidFilter});\n";
                combineLinesUndo += $"UPDATE WeldPieces SET deleted_at = NULL WHERE line_gid IN ({lineGidFilter}) AND deleted_at = '{deletedStamp}';\n";
                // Only outlets carrying this run's stamp are restored.
                combineLinesUndo += $"UPDATE WeldOutlets SET deleted_at = NULL WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid IN ({lineGidFilter})) AND deleted_at = '{deletedStamp}';\n";
                // New outlets must go before the new pieces, because once those pieces are deleted
                // this subquery would find nothing and the outlets would remain.
                combineLinesUndo += $"DELETE FROM WeldOutlets WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid = '{newTypicalLineGid}');\n";
                combineLinesUndo += $"DELETE FROM WeldPieces WHERE line_gid = '{newTypicalLineGid}';\n";
                combineLinesUndo += $"DELETE FROM WeldLines WHERE gid = '{newTypicalLineGid}';\n";

                // Register for undo
                UtilityFunctions.manager.insert("CombineTypical", "WeldLines", UnDo.CurrentTab, combineLines, combineLinesUndo, transactionId);
                
                // Execute
                SqlUtils.executeNonQuery(combineLines);
                RevitCmdNameSpace.vListCommands.changeNodeName(table.weldLines.getNodeMap(newTypicalLineGid));
                UtilityFunctions.utilityFunctionsEvent("typical");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from validation onward, is reported through error with a false
                // result.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds SQL that copies Pieces and Outlets from the source line to the new target line with fresh GIDs.
        /// </summary>
        private static string CopyPiecesAndOutlets(string sourceLineGid, string targetLineGid)
        {
            string sql = "";
            // Source pieces are read while the script is built, in piece_id order. A line without
            // live pieces yields an empty script, so the new line gets no pieces or outlets.
            DataTable sourcePieces = SqlUtils.read($"SELECT * FROM WeldPieces WHERE line_gid = '{sourceLineGid}' AND deleted_at IS NULL ORDER BY piece_id;");
            
            foreach (DataRow pieceRow in sourcePieces.Rows)
            {
                string sourcePieceGid = (string)pieceRow["gid"];
                string newPieceGid = System.Guid.NewGuid().ToString();

                // All WeldPieces columns are copied except id, gid and line_gid, which are
                // replaced or left out.
                List<string> pieceCols = SqlUtils.columnNames("WeldPieces");
                pieceCols.Remove("id");
                pieceCols.Remove("gid");
                pieceCols.Remove("line_gid");

                string selectPieceCols = string.Join(",", pieceCols);
                string insertPieceCols = "gid, line_gid, " + selectPieceCols;

                sql += "INSERT INTO WeldPieces (" + insertPieceCols + ")\n";
                // The new piece takes a new GID and the target line; piece_id and every other
                // value are read from the source row when the script runs.
                sql += $"  SELECT '{newPieceGid}', '{targetLineGid}', {selectPieceCols}\n";
                sql += $"  FROM WeldPieces WHERE gid = '{sourcePieceGid}';\n";

                // Get outlets for this source piece
                DataTable sourceOutlets = SqlUtils.read($"SELECT * FROM WeldOutlets WHERE weld_piece_gid = '{sourcePieceGid}' AND deleted_at IS NULL ORDER BY outlet_id;");
                // Each source piece's live outlets are read in outlet_id order; a piece without
                // outlets gets no outlet inserts.
                foreach (DataRow outletRow in sourceOutlets.Rows)
                {
                    string sourceOutletGid = (string)outletRow["gid"];
                    string newOutletGid = System.Guid.NewGuid().ToString();

                    // Every WeldOutlets column except id, gid and weld_piece_gid is copied.
                    List<string> outletCols = SqlUtils.columnNames("WeldOutlets");
                    outletCols.Remove("id");
                    outletCols.Remove("gid");
                    outletCols.Remove("weld_piece_gid");

                    string selectOutletCols = string.Join(",", outletCols);
                    string insertOutletCols = "gid, weld_piece_gid, " + selectOutletCols;

                    sql += "INSERT INTO WeldOutlets (" + insertOutletCols + ")\n";
                    // Each outlet copy hangs off newPieceGid, the copy of its own piece, so the
                    // new line reproduces the source structure. outlet_id and the other columns
                    // come from the source outlet by gid.
                    sql += $"  SELECT '{newOutletGid}', '{newPieceGid}', {selectOutletCols}\n";
                    sql += $"  FROM WeldOutlets WHERE gid = '{sourceOutletGid}';\n";
                }
            }

            // The returned text holds each piece insert followed by its outlet inserts, in source
            // order.
            return sql;
        }
    }
}
