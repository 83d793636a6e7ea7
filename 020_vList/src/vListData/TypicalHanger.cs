/*
 * Finds hanger lines whose live parts and line settings are identical, and merges a chosen group
 * of them into one new line. GetMatchingLines builds a text fingerprint for each part, combines a
 * line's part fingerprints with its fabricate flag and color, and returns each line whose
 * fingerprint is shared with another line, along with the group size. CombineLineGroup copies the
 * first given line and its parts under new gids with the summed qty, soft-deletes the originals
 * and their parts, and deletes their messages. It builds all of this as one script, stores it with
 * an undo script under a new transaction id, and then runs it. CopyParts supplies the part-copy
 * statements for that script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace vListData {
    /// <summary>
    /// Finds and combines typical hanger lines. Matching is based on hanger parts
    /// (fabrication type, color, hanger components, diameter, d-code, l-code, length, qty).
    /// </summary>
    internal class TypicalHanger : UtilityFunctions {

        /// <summary>
        /// Each part is fingerprinted by joining its fields with '|', using defaults for nulls
        /// (empty text, diameter 0, length 0.0, qty 1). Length is printed to four decimals, so
        /// values that agree to four places match. Part fingerprints are fed to GROUP_CONCAT sorted
        /// by fingerprint rather than by id. A line with no live parts never appears, because
        /// line_fp starts from part rows. For example, two lines with fabricate 1, the same color
        /// and the same parts both come back with match_count 2.
        /// </summary>
        public static DataTable GetMatchingLines() {
            try {
                return SqlUtils.read(@"
                    WITH part_fingerprints AS (
                        SELECT 
                            hp.hanger_line_gid,
                            hp.id,
                            printf('%s|%s|%d|%s|%s|%.4f|%d',
                                IFNULL(hp.component_gid, ''),
                                IFNULL(hp.part_gid, ''),
                                IFNULL(hp.diameter_id, 0),
                                IFNULL(hp.d_code, ''),
                                IFNULL(hp.l_code, ''),
                                IFNULL(hp.length, 0.0),
                                IFNULL(hp.qty, 1)
                            ) AS part_fingerprint
                        FROM HangerParts hp
                        WHERE hp.deleted_at IS NULL
                    ),
                    line_fp AS (
                        SELECT 
                            pf.hanger_line_gid,
                            printf('%d|%s|%s',
                                IFNULL(hl.fabricate_hanger, 1),
                                IFNULL(hl.color_name, ''),
                                IFNULL(GROUP_CONCAT(pf.part_fingerprint, ';;;'), '')
                            ) AS line_fingerprint
                        FROM (SELECT * FROM part_fingerprints ORDER BY hanger_line_gid, part_fingerprint) pf
                        LEFT JOIN HangerLines hl ON hl.gid = pf.hanger_line_gid
                        WHERE hl.deleted_at IS NULL
                        GROUP BY pf.hanger_line_gid
                        ORDER BY pf.hanger_line_gid, pf.id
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
                        lp.hanger_line_gid AS line_gid,
                        hl.line_name,
                        d.match_count,
                        lp.line_fingerprint AS fingerprint
                    FROM line_fp lp
                    JOIN duplicates d ON d.line_fingerprint = lp.line_fingerprint
                    LEFT JOIN HangerLines hl ON hl.gid = lp.hanger_line_gid
                    WHERE hl.deleted_at IS NULL
                    ORDER BY d.match_count DESC, hl.line_name");
            } catch (Exception ex) {
                // Callers get null here rather than an empty table.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vListData, "GetMatchingHangerLines error: " + ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Returns false with a message for a null or empty list, for a list with only blank gids,
        /// or for any exception. Gids are trimmed and deduplicated. The first remaining gid is the
        /// template whose columns and parts are copied; the other lines contribute only their qty
        /// before being soft-deleted.
        /// </summary>
        public static bool CombineLineGroup(List<string> lineGids, string newLineName, out string error) {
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

                var transactionId = Guid.NewGuid().ToString();
                // This stamp is written into the parts' deleted_at and reused by the undo script,
                // so undo restores only the parts deleted by this combine and not parts that were
                // deleted earlier.
                string deletedStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                string sourceLineGid = cleaned[0];
                string newLineGid = Guid.NewGuid().ToString();
                string newName = SqlUtils.fixText(newLineName ?? "");

                string inClause = string.Join(",", cleaned.Select(g => $"'{g}'"));

                // Schema is dynamic, so compute columns at runtime.
                object oTotalQty = SqlUtils.executeScalar(
                    $"SELECT IFNULL(SUM(qty),0) FROM HangerLines WHERE gid IN ({inClause});", true);
                // Sum of qty over all the combined lines; for example, lines with qty 2, 3 and 1
                // give 6. If Convert.ToInt64 throws, the value goes through double and is
                // truncated toward zero.
                long totalQty = 0;
                if (oTotalQty != null) {
                    try { totalQty = Convert.ToInt64(oTotalQty); }
                    catch { totalQty = (long)Convert.ToDouble(oTotalQty); }
                }

                // The column list is read at runtime. gid, line_name and qty are supplied
                // explicitly and id is dropped, and every other column is copied from the source
                // row by INSERT ... SELECT. lineSelectCols starts with a comma so it follows qty,
                // and it is empty when no other columns remain.
                List<string> lineCols = SqlUtils.columnNames("HangerLines");
                lineCols.Remove("id");
                lineCols.Remove("gid");
                lineCols.Remove("line_name");
                lineCols.Remove("qty");
                var lineInsertCols = new List<string> { "gid", "line_name", "qty" };
                lineInsertCols.AddRange(lineCols);
                string lineSelectCols = lineCols.Count > 0 ? ", " + string.Join(",", lineCols) : "";

                // The script is only text until it runs in one call further down. The new line and
                // its parts carry fresh gids, so the later soft-delete by inClause does not touch
                // them.
                string query = "";
                query += $"INSERT INTO HangerLines ({string.Join(",", lineInsertCols)})\n";
                query += $"  SELECT '{newLineGid}', '{newName}', {totalQty}{lineSelectCols}\n";
                query += $"  FROM HangerLines WHERE gid = '{sourceLineGid}';\n";

                // Copy parts from the source line to the new line with new gids
                query += CopyParts(sourceLineGid, newLineGid);

                // Delete parts/lines under the old (combined) lines.
                query += $"UPDATE HangerParts SET deleted_at = '{deletedStamp}' WHERE hanger_line_gid IN ({inClause}) AND deleted_at IS NULL;\n";
                query += $"UPDATE HangerLines SET deleted_at = datetime('now') WHERE gid IN ({inClause});\n";
                // Messages of the old lines are hard-deleted, and the undo script does not
                // recreate them.
                query += $"DELETE FROM messages WHERE line_gid IN ({inClause});\n";

                // Undo: restore old lines, delete the new copy of parts/lines.
                string undoQuery = "";
                // Old lines are restored whatever their deleted_at value, because lines are
                // stamped with datetime('now') rather than deletedStamp.
                undoQuery += $"UPDATE HangerLines SET deleted_at = NULL WHERE gid IN ({inClause});\n";
                undoQuery += $"UPDATE HangerParts SET deleted_at = NULL WHERE hanger_line_gid IN ({inClause}) AND deleted_at = '{deletedStamp}';\n";
                // New parts are removed before the new line that owns them.
                undoQuery += $"DELETE FROM HangerParts WHERE hanger_line_gid = '{newLineGid}';\n";
                undoQuery += $"DELETE FROM HangerLines WHERE gid = '{newLineGid}';\n";

                // The undo entry is stored before the forward script runs.
                manager.insert("CombineTypical", "HangerLines", UnDo.CurrentTab, query, undoQuery, transactionId);
                SqlUtils.executeNonQuery(query);

                // Clears the current hanger line gid, which could otherwise name one of the lines
                // that were just soft-deleted.
                table.hangers.CurrentLineIdGid = "";
                utilityFunctionsEvent("typical");
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies non-deleted parts from the source hanger line to the target line.
        /// Identity (gid, hanger_line_gid) is replaced with new values; all other
        /// fields are copied verbatim. Returns the SQL.
        /// </summary>
        private static string CopyParts(string sourceLineGid, string targetLineGid) {
            // Returns an empty string when the source line has no live parts.
            string sql = "";

            // Parts are read in id order, so their copies are inserted in the same order.
            DataTable parts = SqlUtils.read(
                $"SELECT * FROM HangerParts WHERE hanger_line_gid = '{sourceLineGid}' AND deleted_at IS NULL ORDER BY id;");

            foreach (DataRow part in parts.Rows) {
                string partGid = (string)part["gid"];
                string newPartGid = Guid.NewGuid().ToString();

                // Each generated INSERT selects from the existing row by gid, so the copied values
                // are the ones in that row when the script runs, not the values in this DataTable.
                List<string> cols = SqlUtils.columnNames("HangerParts");
                cols.Remove("id");
                cols.Remove("gid");
                cols.Remove("hanger_line_gid");

                string selectData = string.Join(",", cols);
                string insertCols = "gid, hanger_line_gid, " + selectData;

                sql += $"INSERT INTO HangerParts ({insertCols})\n";
                sql += $"  SELECT '{newPartGid}', '{targetLineGid}', {selectData}\n";
                sql += $"  FROM HangerParts WHERE gid = '{partGid}';\n";
            }

            return sql;
        }
    }
}
