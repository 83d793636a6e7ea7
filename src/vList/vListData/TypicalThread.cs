/*
 * Finds groups of thread lines whose live pieces are identical, and merges a chosen group into one
 * new typical line. GetMatchingLines fingerprints every live piece in SQL, joins the fingerprints
 * per line in piece_id order, and returns only lines whose fingerprint is shared with at least one
 * other line. CombineLineGroup first writes typicalTags rows through AddToTypicalTags. It then
 * builds one script that copies the first selected line and its pieces under new GIDs, puts the
 * summed qty on the copy and soft-deletes the originals. Each script goes to manager.insert with
 * its undo script under one transaction id before it is executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BelsaVia;

namespace vListData
{
    /// <summary>
    /// Handles typical thread line operations: finding matching lines and combining groups.
    /// </summary>
    class TypicalThread : UtilityFunctions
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
            // Both scripts grow by one statement per qualifying piece, so every insert has a
            // matching delete in the undo script.
            string sqlInsertTag = "";
            string sqlUndoTag = "";
            
            // Each GID is wrapped in single quotes for the IN list, so a and b become 'a','b'.
            // CombineLineGroup passes GIDs that have already been through fixText.
            string lineGidFilter = string.Join(",", lineGids.Select(g => "'" + g + "'"));
            
            // Only live pieces with a positive element_id are tagged. A piece whose element_id is
            // null, zero or negative gets no typicalTags row.
            DataTable idResult = SqlUtils.read($@"
                SELECT 
                    tp.gid,
                    tl.line_name,
                    tp.piece_name,
                    tp.element_id
                FROM ThreadPieces tp
                JOIN ThreadLines tl ON tl.gid = tp.line_gid
                WHERE tp.line_gid IN ({lineGidFilter})
                  AND tp.deleted_at IS NULL
                  AND tp.element_id IS NOT NULL
                  AND tp.element_id > 0");
            
            foreach (DataRow row in idResult.Rows)
            {
                // Each tag row gets its own new GUID as gid, and the matching undo statement
                // deletes by that same key.
                string thisTransactionId = Guid.NewGuid().ToString();
                string lineName = row["line_name"].ToString();
                string pieceName = row["piece_name"] != DBNull.Value ? row["piece_name"].ToString() : "";
                long elementId = (long)row["element_id"];
                string pieceGidOutlet = "null";
                
                // The tag stores the new typical line's GID and name rather than the source
                // line's, so tags from every line in the group point at the combined line.
                // deleted_at is written as SQL NULL through pieceGidOutlet.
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
            
            // When no piece qualifies, nothing is registered or executed and the method returns an
            // empty string.
            if (!string.IsNullOrEmpty(sqlInsertTag))
            {
                // Reusing the caller's transactionId groups these tag inserts with the combine
                // script that CombineLineGroup registers afterwards.
                UtilityFunctions.manager.insert("TypicalThread typicalTags", "typicalTags", UnDo.CurrentTab, sqlInsertTag, sqlUndoTag, transactionId);
                SqlUtils.executeNonQuery(sqlInsertTag);
            }
            
            return sqlInsertTag;
        }

        /// <summary>
        /// Gets thread lines that have matching pieces grouped together.
        /// </summary>
        public static DataTable GetMatchingLines()
        {
            // Each live piece becomes a text fingerprint of diameter_id, end_prep, length to four
            // decimals, the three component part GIDs and the two make-on flags. Nulls are
            // replaced by '', 0.0 or 'N', so a null and its default compare equal.
            try
            {
                // A line's fingerprint is its piece fingerprints joined with ';;;' in piece_id
                // order, so lines match only when they hold equal pieces in the same order. For
                // example, lines A and B, each with pieces of length 100 and 50 and otherwise
                // equal fields, share one fingerprint, get match_count 2 and each report length
                // 150.0. A line with no live pieces has no fingerprint and never appears.
                string sql = @"
                    WITH piece_fingerprints AS (
                        SELECT 
                            tp.line_gid,
                            tp.piece_id,
                            printf('%d|%s|%.4f|%s|%s|%s|%s|%s',
                                tp.diameter_id,
                                IFNULL(tp.end_prep, ''),
                                IFNULL(tp.length, 0.0),
                                IFNULL(tp.component_part_gid, ''),
                                IFNULL(tp.component_part_gid_start, ''),
                                IFNULL(tp.component_part_gid_second, ''),
                                IFNULL(tp.make_on, 'N'),
                                IFNULL(tp.makeon_start, 'N')
                            ) AS piece_fingerprint,
                            tp.length
                        FROM ThreadPieces tp
                        WHERE tp.deleted_at IS NULL
                    ),
                    line_fp AS (
                        SELECT 
                            line_gid,
                            GROUP_CONCAT(piece_fingerprint, ';;;') AS line_fingerprint
                        FROM (
                            SELECT line_gid, piece_id, piece_fingerprint
                            FROM piece_fingerprints
                            ORDER BY line_gid, piece_id
                        )
                        GROUP BY line_gid
                    ),
                    line_lengths AS (
                        SELECT 
                            line_gid,
                            printf('%.4f', SUM(length)) AS total_length
                        FROM piece_fingerprints
                        GROUP BY line_gid
                    ),
                    duplicates AS (
                        SELECT 
                            line_fingerprint,
                            COUNT(*) AS match_count
                        FROM line_fp
                        GROUP BY line_fingerprint
                        HAVING match_count > 1
                    )
                    SELECT 
                        lp.line_gid,
                        tl.line_name,
                        CAST(ll.total_length AS REAL) AS length,
                        d.match_count,
                        lp.line_fingerprint AS fingerprint
                    FROM line_fp lp
                    JOIN duplicates d ON d.line_fingerprint = lp.line_fingerprint
                    LEFT JOIN ThreadLines tl ON tl.gid = lp.line_gid
                    LEFT JOIN line_lengths ll ON ll.line_gid = lp.line_gid
                    WHERE tl.deleted_at IS NULL
                    ORDER BY d.match_count DESC, tl.line_name";

                // The largest groups come first, then rows are sorted by line name. Each length is
                // the piece total formatted to four decimals and cast back to REAL.
                return SqlUtils.read(sql);
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and null is returned, so callers must check
                // for null before using the table.
                log.fatal(log.eApp.elist, "GetMatchingThreadLines error: " + ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Creates a new combined typical line from the first selected line's pieces, summing the quantities.
        /// Soft-deletes original lines and pieces.
        /// </summary>
        public static bool CombineLineGroup(List<string> lineGids, string newLineName, out string error)
        {
            error = "";

            try
            {
                if (lineGids == null || lineGids.Count == 0)
                {
                    error = "No lines provided.";
                    return false;
                }

                // Blank entries are dropped and the rest are trimmed, passed through fixText and
                // deduplicated, so ' a ', 'a' and '' reduce to one GID. Distinct keeps first-seen
                // order, which decides the template line.
                List<string> lineGidsDistinct = lineGids.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => SqlUtils.fixText(g.Trim())).Distinct().ToList();
                if (lineGidsDistinct.Count == 0)
                {
                    error = "No valid line GIDs provided.";
                    return false;
                }

                CreateTypicalTagsTable();
                
                string transactionId = System.Guid.NewGuid().ToString();
                // The first distinct GID is the template: the new line's columns and pieces are
                // copied from this line only, while the others contribute just their qty.
                string firstLineGid = lineGidsDistinct[0];
                string newTypicalLineGid = System.Guid.NewGuid().ToString();
                string safeNewLineName = SqlUtils.fixText(newLineName ?? "");
                AddToTypicalTags(lineGidsDistinct, newTypicalLineGid, newLineName, transactionId);
                string lineGidFilter = string.Join(",", lineGidsDistinct.Select(g => "'" + g + "'"));

                // qty is summed over every selected line, the template included. For lines with
                // qty 2, 3 and 5, the new line gets 10.
                object totalQtyObj = SqlUtils.executeScalar($"SELECT IFNULL(SUM(qty),0) FROM ThreadLines WHERE gid IN ({lineGidFilter});", true);
                long totalQty = 0;
                if (totalQtyObj != null)
                {
                    // If Convert.ToInt64 throws, for instance on the string '7.9', the value is
                    // read as a double and truncated to 7.
                    try { totalQty = Convert.ToInt64(totalQtyObj); }
                    catch { totalQty = (long)Convert.ToDouble(totalQtyObj); }
                }

                // Build forward SQL
                List<string> allLineCols = SqlUtils.columnNames("ThreadLines");
                // These four columns are dropped because the INSERT supplies gid, name and qty
                // itself and does not carry over id. Every other ThreadLines column is copied from
                // the template row.
                allLineCols.Remove("id");
                allLineCols.Remove("gid");
                allLineCols.Remove("line_name");
                allLineCols.Remove("qty");

                List<string> insertCols = new List<string> { "gid", "line_name", "qty" };
                insertCols.AddRange(allLineCols);

                // The leading comma joins the copied columns onto the three literal values. With
                // no other columns, the SELECT ends after qty.
                string selectCols = allLineCols.Count > 0 ? ", " + string.Join(",", allLineCols) : "";

                string combineLines = "";
                combineLines += "INSERT INTO ThreadLines (" + string.Join(",", insertCols) + ")\n";
                combineLines += $"  SELECT '{newTypicalLineGid}', '{safeNewLineName}', {totalQty}{selectCols}\n";
                combineLines += $"  FROM ThreadLines WHERE gid = '{firstLineGid}';\n";
                // The piece inserts come before the soft-delete UPDATE. The copies therefore read
                // the source rows while deleted_at is still null; in the other order, they would
                // inherit the deletion stamp.
                combineLines += CopyPieces(firstLineGid, newTypicalLineGid);
                // One fixed UTC stamp lets the undo restore exactly the pieces deleted here and
                // leave earlier deletions alone.
                string deletedStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                combineLines += $"UPDATE ThreadPieces SET deleted_at = '{deletedStamp}' WHERE line_gid IN ({lineGidFilter}) AND deleted_at IS NULL;\n";
                // Lines use datetime('now') instead of the stamp, and the undo clears deleted_at
                // on every selected line unconditionally.
                combineLines += $"UPDATE ThreadLines SET deleted_at = datetime('now') WHERE gid IN ({lineGidFilter});\n";
                combineLines += $"DELETE FROM messages WHERE line_gid IN ({lineGidFilter});\n";

                // Build undo SQL
                string combineLinesUndo = "";
                // The undo restores the originals first, then removes the copies, pieces before
                // their line.
                combineLinesUndo += $"UPDATE ThreadLines SET deleted_at = NULL WHERE gid IN ({lineGidFilter});\n";
                combineLinesUndo += $"UPDATE ThreadPieces SET deleted_at = NULL WHERE line_gid IN ({lineGidFilter}) AND deleted_at = '{deletedStamp}';\n";
                combineLinesUndo += $"DELETE FROM ThreadPieces WHERE line_gid = '{newTypicalLineGid}';\n";
                combineLinesUndo += $"DELETE FROM ThreadLines WHERE gid = '{newTypicalLineGid}';\n";

                // Register for undo
                UtilityFunctions.manager.insert("CombineTypical", "ThreadLines", UnDo.CurrentTab, combineLines, combineLinesUndo, transactionId);
                
                // Execute
                SqlUtils.executeNonQuery(combineLines);
                RevitCmdNameSpace.vListCommands.changeNodeName(table.threadLines.getNodeMap(newTypicalLineGid));
                UtilityFunctions.utilityFunctionsEvent("typical");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from AddToTypicalTags, is returned as its message
                // with false.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds SQL that copies Pieces from the source line to the new target line with fresh GIDs.
        /// </summary>
        private static string CopyPieces(string sourceLineGid, string targetLineGid)
        {
            string sql = "";
            // Source pieces are read while the script is being built, in piece_id order. A line
            // with no live pieces yields an empty string, and the new line gets no pieces.
            DataTable sourcePieces = SqlUtils.read($"SELECT * FROM ThreadPieces WHERE line_gid = '{sourceLineGid}' AND deleted_at IS NULL ORDER BY piece_id;");
            
            foreach (DataRow pieceRow in sourcePieces.Rows)
            {
                string sourcePieceGid = (string)pieceRow["gid"];
                string newPieceGid = System.Guid.NewGuid().ToString();

                // Whatever columns ThreadPieces has are copied; only id, gid and line_gid are
                // replaced or left out.
                List<string> pieceCols = SqlUtils.columnNames("ThreadPieces");
                pieceCols.Remove("id");
                pieceCols.Remove("gid");
                pieceCols.Remove("line_gid");

                string selectPieceCols = string.Join(",", pieceCols);
                string insertPieceCols = "gid, line_gid, " + selectPieceCols;

                sql += "INSERT INTO ThreadPieces (" + insertPieceCols + ")\n";
                // Each copy reads its values from the source row by gid when the script runs. It
                // gets a new GID and the target line but keeps piece_id and every other column.
                sql += $"  SELECT '{newPieceGid}', '{targetLineGid}', {selectPieceCols}\n";
                sql += $"  FROM ThreadPieces WHERE gid = '{sourcePieceGid}';\n";
            }

            return sql;
        }
    }
}
