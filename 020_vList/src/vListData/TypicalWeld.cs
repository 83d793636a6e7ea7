/*
 * Finds weld lines with identical piece and outlet geometry, and merges a chosen group of them
 * into a new typical line. GetMatchingLines fingerprints each piece together with its outlets in
 * order, joins those fingerprints per line in piece_id order, and returns lines that share a
 * fingerprint, with the group size and total length. CombineLineGroup makes sure typicalTags
 * exists and writes the tagged elements of every combined line against the new line gid. It then
 * builds one script that copies the first line with its pieces and outlets, soft-deletes the
 * originals and removes their messages, stores it with an undo script and runs it. The tag rows
 * form a separate undo entry under the same transaction id and run before the main script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace vListData {
    /// <summary>
    /// Finds and combines typical lines. Matching is based on piece/outlet attributes only
    /// (diameter, length, end_prep, outlets).
    /// </summary>
    internal class TypicalWeld : UtilityFunctions {

        /// <summary>
        /// Ensures the typicalTags staging table exists (populated with line/tag data when lines are combined).
        /// </summary>
        private static void CreateTypicalTagsTable() {
            // IF NOT EXISTS lets this run on every combine without failing when the table is
            // already there.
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
        /// Copies tag info (element_id + piece name) from the source lines into the
        /// typicalTags staging table, pointing at the new typical line. Returns the
        /// SQL applied (empty if there was nothing to copy).
        /// </summary>
        private static string AddToTypicalTags(List<string> lineGids, string newTypicalLineGid, string typicalLineName, string transactionId) {
            // Only live pieces with an element_id above zero produce a row. Each row gets a new
            // gid, points at the new line and carries the typical line name. For example,
            // combining three lines with two tagged pieces each writes six rows, all with line_gid
            // set to the new line. Returns the script that was executed, or an empty string if
            // there was none.
            string query = "";
            string undo = "";
            string inClause = string.Join(",", lineGids.Select(g => $"'{g}'"));

            // Pull every tagged piece/element from the lines being combined.
            DataTable taggedPieces = SqlUtils.read($@"
                SELECT 
                    wp.gid,
                    wl.line_name,
                    wp.piece_name,
                    wp.element_id
                FROM WeldPieces wp
                JOIN WeldLines wl ON wl.gid = wp.line_gid
                WHERE wp.line_gid IN ({inClause})
                  AND wp.deleted_at IS NULL
                  AND wp.element_id IS NOT NULL
                  AND wp.element_id > 0");

            foreach (DataRow taggedPiece in taggedPieces.Rows) {
                string newTagGid = Guid.NewGuid().ToString();
                string lineName = (string)taggedPiece["line_name"];
                string pieceName = taggedPiece["piece_name"] != DBNull.Value ? (string)taggedPiece["piece_name"] : "";
                long elementId = (long)taggedPiece["element_id"];
                
                query += $@"
                    INSERT INTO typicalTags (gid, line_gid, line_name, piece_name, element_id, deleted_at) 
                    VALUES (
                        '{newTagGid}',
                        '{newTypicalLineGid}',
                        '{SqlUtils.fixText(typicalLineName)}',
                        '{SqlUtils.fixText(pieceName)}',
                        {elementId},
                        {"null"}
                    );";

                // Each inserted tag row is undone by its own gid.
                undo += $@"DELETE FROM typicalTags WHERE gid = '{newTagGid}';";
            }

            // Nothing is recorded or executed when no piece has a tag.
            if (!string.IsNullOrEmpty(query)) {
                manager.insert("TypicalWeld typicalTags", "typicalTags", UnDo.CurrentTab, query, undo, transactionId);
                SqlUtils.executeNonQuery(query);
            }
            return query;
        }

        /// <summary>
        /// There is no try/catch here, so query errors reach the caller. A piece whose length is
        /// null or zero takes the longest live run_length among its outlets. Outlet fingerprints
        /// are joined with '||' in outlet_id order, and piece fingerprints are joined in piece_id
        /// order, so the same pieces in a different order do not match.
        /// </summary>
        public static DataTable GetMatchingLines() {
            // The piece fingerprint holds diameter, end_prep, length to four decimals and the
            // outlet list. total_length sums the piece lengths, so pieces of 10.0 and 2.5 give
            // 12.5. Lines without live pieces never appear.
            return SqlUtils.read(@"WITH piece_outlets AS ( 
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
ORDER BY d.match_count DESC, wl.line_name;");
        }

        /// <summary>
        /// Combines the supplied matching lines into a single new typical line. The first
        /// gid is used as the source: its line, pieces and outlets are copied
        /// (with new gids) into one new line.
        /// </summary>
        public static bool CombineLineGroup(List<string> lineGids, string newLineName, out string error) {
            // Returns false with a message for a null or empty list, for a list with only blank
            // gids, or for any exception. Gids are trimmed and deduplicated, and the first
            // remaining gid is the template that gets copied.
            error = "";
            try {
                if (lineGids == null || lineGids.Count == 0) {
                    error = "No lines provided.";
                    return false;
                }

                List<string> cleaned = lineGids
                    .Where(g => !string.IsNullOrWhiteSpace(g))
                    .Select(g => g.Trim())
                    .Distinct()
                    .ToList();

                if (cleaned.Count == 0) {
                    error = "No valid line GIDs provided.";
                    return false;
                }

                // Must run before AddToTypicalTags, which inserts into this table.
                CreateTypicalTagsTable();
                var transactionId = Guid.NewGuid().ToString();

                string sourceLineGid = cleaned[0];
                string newLineGid = Guid.NewGuid().ToString();
                // newName is escaped for the main script, while AddToTypicalTags receives the raw
                // newLineName and escapes it itself.
                string newName = SqlUtils.fixText(newLineName ?? "");

                // Record the tag mapping (old line/tag -> new line) before the copies are made.
                AddToTypicalTags(cleaned, newLineGid, newLineName, transactionId);

                string inClause = string.Join(",", cleaned.Select(g => $"'{g}'"));

                // Schema is dynamic, so compute columns at runtime.
                object oTotalQty = SqlUtils.executeScalar(
                    $"SELECT IFNULL(SUM(qty),0) FROM WeldLines WHERE gid IN ({inClause});", true);
                // Sum of qty over the combined lines; for example, qty 2 and 4 give 6. If
                // Convert.ToInt64 throws, the value goes through double and is truncated toward
                // zero.
                long totalQty = 0;
                if (oTotalQty != null) {
                    try { totalQty = Convert.ToInt64(oTotalQty); }
                    catch { totalQty = (long)Convert.ToDouble(oTotalQty); }
                }

                // gid, line_name and qty are supplied explicitly and id is dropped, and every
                // other WeldLines column is copied from the source row. lineSelectCols starts with
                // a comma so it follows qty.
                List<string> lineCols = SqlUtils.columnNames("WeldLines");
                lineCols.Remove("id");
                lineCols.Remove("gid");
                lineCols.Remove("line_name");
                lineCols.Remove("qty");
                var lineInsertCols = new List<string> { "gid", "line_name", "qty" };
                lineInsertCols.AddRange(lineCols);
                string lineSelectCols = lineCols.Count > 0 ? ", " + string.Join(",", lineCols) : "";

                // The new line, its pieces and its outlets carry fresh gids, so the soft-deletes
                // below, which select by inClause, leave them alone.
                string query = "";
                query += $"INSERT INTO WeldLines ({string.Join(",", lineInsertCols)})\n";
                query += $"  SELECT '{newLineGid}', '{newName}', {totalQty}{lineSelectCols}\n";
                query += $"  FROM WeldLines WHERE gid = '{sourceLineGid}';\n";

                // Copy pieces + outlets from the source line to the new line with new gids
                query += CopyPiecesAndOutlets(sourceLineGid, newLineGid);

                // Delete pieces/outlets/lines under the old (combined) lines.
                string deletedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The shared stamp lets the undo script restore only the pieces and outlets
                // deleted by this combine. The outlet subquery has no deleted_at filter, so it
                // still finds pieces that were just soft-deleted.
                query += $"UPDATE WeldPieces SET deleted_at = '{deletedAt}' WHERE line_gid IN ({inClause}) AND deleted_at IS NULL;\n";
                query += $"UPDATE WeldOutlets SET deleted_at = '{deletedAt}' WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid IN ({inClause})) AND deleted_at IS NULL;\n";
                // Lines get datetime('now') rather than the stamp, and undo restores every listed
                // line unconditionally.
                query += $"UPDATE WeldLines SET deleted_at = datetime('now') WHERE gid IN ({inClause});\n";
                // Messages of the old lines are hard-deleted, and the undo script does not
                // recreate them.
                query += $"DELETE FROM messages WHERE line_gid IN ({inClause});\n";

                // Undo: restore pieces/outlets/lines, delete the new copies of pieces/outlets/lines.
                string undoQuery = "";
                undoQuery += $"UPDATE WeldLines SET deleted_at = NULL WHERE gid IN ({inClause});\n";
                undoQuery += $"UPDATE WeldPieces SET deleted_at = NULL WHERE line_gid IN ({inClause}) AND deleted_at = '{deletedAt}';\n";
                undoQuery += $"UPDATE WeldOutlets SET deleted_at = NULL WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid IN ({inClause})) AND deleted_at = '{deletedAt}';\n";
                // New outlets are found through the new pieces, so they must be deleted before
                // those pieces; in the other order the subquery would match nothing and the
                // outlets would remain.
                undoQuery += $"DELETE FROM WeldOutlets WHERE weld_piece_gid IN (SELECT gid FROM WeldPieces WHERE line_gid = '{newLineGid}');\n";
                undoQuery += $"DELETE FROM WeldPieces WHERE line_gid = '{newLineGid}';\n";
                undoQuery += $"DELETE FROM WeldLines WHERE gid = '{newLineGid}';\n";

                // The undo entry is stored before the forward script runs.
                manager.insert("CombineTypical", "WeldLines", UnDo.CurrentTab, query, undoQuery, transactionId);
                SqlUtils.executeNonQuery(query);

                // The new line's node map is looked up after the script has inserted the line and
                // is passed to changeNodeName.
                RevitCmdNameSpace.vListCommands.changeNodeName(table.weldLines.getNodeMap(newLineGid));
                utilityFunctionsEvent("typical");
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies non-deleted pieces (and their outlets) from the source line to the target line.
        /// Identity (gid, line_gid/weld_piece_gid) is replaced with new values; all other fields are
        /// copied verbatim. Returns the SQL.
        /// </summary>
        private static string CopyPiecesAndOutlets(string sourceLineGid, string targetLineGid) {
            // Each outlet copy gets the new piece's gid as weld_piece_gid, so it attaches to the
            // copy and not to the original. For example, a source line with two pieces and three
            // outlets on the first piece yields five INSERT statements. Returns an empty string
            // when there are no live pieces.
            string sql = "";

            DataTable pieces = SqlUtils.read(
                $"SELECT * FROM WeldPieces WHERE line_gid = '{sourceLineGid}' AND deleted_at IS NULL ORDER BY piece_id;");

            foreach (DataRow piece in pieces.Rows) {
                string pieceGid = (string)piece["gid"];
                string newPieceGid = Guid.NewGuid().ToString();

                // Read for each piece; each INSERT selects the current row by gid when the script
                // runs.
                List<string> cols = SqlUtils.columnNames("WeldPieces");
                cols.Remove("id");
                cols.Remove("gid");
                cols.Remove("line_gid");

                string selectData = string.Join(",", cols);
                string insertCols = "gid, line_gid, " + selectData;

                sql += $"INSERT INTO WeldPieces ({insertCols})\n";
                sql += $"  SELECT '{newPieceGid}', '{targetLineGid}', {selectData}\n";
                sql += $"  FROM WeldPieces WHERE gid = '{pieceGid}';\n";

                // Outlets of the source piece are read immediately in outlet_id order, so their
                // copies are inserted in that order.
                DataTable outlets = SqlUtils.read(
                    $"SELECT * FROM WeldOutlets WHERE weld_piece_gid = '{pieceGid}' AND deleted_at IS NULL ORDER BY outlet_id;");

                foreach (DataRow outlet in outlets.Rows) {
                    string outletGid = (string)outlet["gid"];
                    string newOutletGid = Guid.NewGuid().ToString();

                    List<string> outletCols = SqlUtils.columnNames("WeldOutlets");
                    outletCols.Remove("id");
                    outletCols.Remove("gid");
                    outletCols.Remove("weld_piece_gid");

                    string outletSelectData = string.Join(",", outletCols);
                    string outletInsertCols = "gid, weld_piece_gid, " + outletSelectData;

                    sql += $"INSERT INTO WeldOutlets ({outletInsertCols})\n";
                    sql += $"  SELECT '{newOutletGid}', '{newPieceGid}', {outletSelectData}\n";
                    sql += $"  FROM WeldOutlets WHERE gid = '{outletGid}';\n";
                }
            }

            return sql;
        }
    }
}
