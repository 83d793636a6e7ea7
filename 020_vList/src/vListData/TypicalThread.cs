/*
 * Finds thread lines whose live pieces are identical and merges a chosen group into one new
 * "typical" line. GetMatchingLines builds a text fingerprint for each piece and for each line,
 * then returns every line whose fingerprint is shared. CombineLineGroup creates the new line with
 * the group's summed qty and copies the first line's live pieces. It soft-deletes the originals
 * and records redo/undo SQL with the undo manager. The element tags of the merged pieces are
 * written to typicalTags under the same transaction id, so undo and redo treat both entries as one
 * step.
 */
#nullable disable
using Autodock.commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using static vListReports.BOM;
using System.CodeDom;
using RevitCmdNameSpace;

namespace vListData
{
    internal class TypicalThread : UtilityFunctions
    {
		/// <summary>
		/// Uses IF NOT EXISTS, so it can run before every combine; repeated calls leave an existing
		/// table and its rows alone.
		/// </summary>
		private static void CreateTypicalTagsTable()
		{
			string sql = @"
                CREATE TABLE IF NOT EXISTS typicalTags (
                    gid TEXT PRIMARY KEY,
                    line_gid TEXT,
                    line_name TEXT,
                    piece_name TEXT,
                    element_id LONG,
                    deleted_at TEXT
                );";
			SqlUtils.executeNonQuery(sql);
		}

		/// <summary>
		/// Adds one typicalTags row for each live piece on the given lines that has a positive
		/// element_id. Every row points at the new typical line and its name, not at the origin
		/// line. The undo entry is logged before the SQL runs, and the returned redo text is empty
		/// when no piece qualifies.
		/// </summary>
		private static string AddToTypicalTags(List<string> lineGids, string newTypicalLineGid, string typicalLineName, string transactionId)
		{
			string redo = "";
			string undo = "";
			// Gids are quoted and joined into an IN list, for example 'a','b'.
			string idList = string.Join(",", lineGids.Select(g => "'" + g + "'"));

			string sqlPieces = $@"
                SELECT 
                    tp.gid,
                    tl.line_name,
                    tp.piece_name,
                    tp.element_id
                FROM ThreadPieces tp
                JOIN ThreadLines tl ON tl.gid = tp.line_gid
                WHERE tp.line_gid IN ({idList})
                  AND tp.deleted_at IS NULL
                  AND tp.element_id IS NOT NULL
                  AND tp.element_id > 0";

			var dtTags = SqlUtils.read(sqlPieces);
			foreach (DataRow r in dtTags.Rows)
			{
				string newGid = Guid.NewGuid().ToString();
				// A null origin line name is read as an empty string.
				string originLineName = r["line_name"] != DBNull.Value ? (string)r["line_name"] : "";
				string pieceName = r["piece_name"] != DBNull.Value ? (string)r["piece_name"] : "";
				long elementId = (long)r["element_id"];
				string deleted_at = @"null";

				redo += $@"
                    INSERT INTO typicalTags (gid, line_gid, line_name, piece_name, element_id, deleted_at) 
                    VALUES (
                        '{newGid}',
                        '{newTypicalLineGid}',
                        '{SqlUtils.fixText(typicalLineName)}',
                        '{SqlUtils.fixText(pieceName)}',
                        {elementId},
                        {deleted_at}
                    );";
				// Each tag is undone by its own generated gid, so undo removes exactly the rows
				// this call added.
				undo += $"DELETE FROM typicalTags WHERE gid = '{newGid}';";
			}

			// Execute and log once after all pieces added
			if (!string.IsNullOrEmpty(redo))
			{
				// Logged under the caller's transactionId, so UnDo pops this entry together with
				// the combine entry.
				manager.insert("TypicalThread typicalTags", "typicalTags", UnDo.CurrentTab, redo, undo, transactionId);
				SqlUtils.executeNonQuery(redo);
			}

			return redo;
		}

		// ---------------------------------------------------------------
		// فۆڕمی نمونەیی ڕەکان
		// ---------------------------------------------------------------
		public static DataTable GetMatchingLines()
		{
			try
			{
				// A piece fingerprint joins diameter, end prep, length rounded to 4 decimals,
				// three component part gids and two make-on flags, with nulls replaced by
				// defaults. A line fingerprint joins its pieces in piece_id order with ';;;'. For
				// example, two lines whose pieces 1 and 2 match field by field give equal strings,
				// a match_count of 2, and both lines are returned. match_count is computed over
				// all lines with live pieces, before the ThreadLines deleted_at filter is applied.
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

				return SqlUtils.read(sql);
			}
			catch (Exception ex)
			{
				// On any error this logs fatally and returns null, so callers must check for null
				// before using the table.
				log.fatal(log.eApp.Project, $"GetMatchingThreadLines error: {ex.Message}", true);
				return null;
			}
		}

		// ---------------------------------------------------------------
		// تێکەڵکردنی خەتی ڕەکان
		// ---------------------------------------------------------------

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

				// Blank gids are dropped, the rest are trimmed and duplicates are removed. For
				// example, [" a", "a", ""] becomes ["a"].
				var ids = lineGids.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim()).Distinct().ToList();
				if (ids.Count == 0)
				{
					error = "No valid line GIDs provided.";
					return false;
				}

				CreateTypicalTagsTable();

				string transactionId = Guid.NewGuid().ToString();


				// سەرچاوەی پێشوازی
				string sourceGid = ids[0];

				// The new line gets a fresh gid. Because redo replays the same text, a redo after
				// an undo recreates the same gids that the undo deleted.
				string newTypicalLineGid = Guid.NewGuid().ToString();
				string newLineNameEsc = SqlUtils.fixText(newLineName ?? "");

				// The tags are written and logged before the combine entry is logged, which sets
				// the order UnDo later pops them in.
				string tagsRedo = TypicalThread.AddToTypicalTags(ids, newTypicalLineGid, newLineName, transactionId);

				string idList = string.Join(",", ids.Select(g => "'" + g + "'"));

				// کۆمەلکردنی qty
				object qtyObj = SqlUtils.executeScalar(
					"SELECT IFNULL(SUM(qty),0) FROM ThreadLines WHERE gid IN (" + idList + ");", true);

				long totalQty = 0;
				if (qtyObj != null)
				{
					// A value that Convert.ToInt64 rejects is parsed as a double and truncated.
					// For example, "5.5" gives 5.
					try { totalQty = Convert.ToInt64(qtyObj); } catch { totalQty = (long)Convert.ToDouble(qtyObj); }
				}

				// Every ThreadLines column other than id, gid, line_name and qty is copied from
				// the source line. New columns are picked up without changing this code.
				var allCols = SqlUtils.columnNames("ThreadLines");
				allCols.Remove("id");
				allCols.Remove("gid");
				allCols.Remove("line_name");
				allCols.Remove("qty");
				var insertCols = new List<string> { "gid", "line_name", "qty" };
				insertCols.AddRange(allCols);
				string selectCols = allCols.Count > 0 ? ", " + string.Join(",", allCols) : "";

				// redo
				string redo = "";
				redo += "INSERT INTO ThreadLines (" + string.Join(",", insertCols) + ")\n";
				// The new line takes the new gid, the escaped new name and the summed qty. For
				// example, lines with qty 2 and 3 give 5.
				redo += $"  SELECT '{newTypicalLineGid}', '{newLineNameEsc}', {totalQty}{selectCols}\n";
				redo += "  FROM ThreadLines WHERE gid = '" + sourceGid + "';\n";

				// کۆپیکردنی هەموو پارچەکانی سەرچاوە
				redo += CopyPieces(sourceGid, newTypicalLineGid);

				// soft-delete هەموو خەتەکان
				redo += "UPDATE ThreadPieces SET deleted_at = datetime('now') WHERE line_gid IN (" + idList + ");\n";
				// The originals are soft-deleted with datetime('now'), which is evaluated each
				// time the SQL runs, including on redo. Their messages rows are deleted outright.
				redo += "UPDATE ThreadLines SET deleted_at = datetime('now') WHERE gid IN (" + idList + ");\n";
				redo += "DELETE FROM messages WHERE line_gid IN (" + idList + ");\n";

				// undo
				string undo = "";
				// The live pieces are captured before redo runs, so undo revives only pieces that
				// were live at this point. Pieces that were already soft-deleted stay deleted.
				var livePieces = SqlUtils.read("SELECT gid FROM ThreadPieces WHERE line_gid IN (" + idList + ") AND deleted_at IS NULL;");
				string livePieceList = string.Join(",", livePieces.Rows.Cast<DataRow>().Select(p => "'" + (string)p["gid"] + "'"));
				undo += "UPDATE ThreadLines SET deleted_at = NULL WHERE gid IN (" + idList + ");\n";
				if (livePieceList.Length > 0)
					undo += "UPDATE ThreadPieces SET deleted_at = NULL WHERE gid IN (" + livePieceList + ");\n";
				// Undo removes the new line's copied pieces and the line itself. The tag rows are
				// removed by their own undo entry.
				undo += "DELETE FROM ThreadPieces WHERE line_gid = '" + newTypicalLineGid + "';\n";
				undo += "DELETE FROM ThreadLines WHERE gid = '" + newTypicalLineGid + "';\n";

				// Logged before executing. If the SQL then throws, the error is returned through
				// the out parameter and false is returned.
				manager.insert("CombineTypical", "ThreadLines", UnDo.CurrentTab, redo, undo, transactionId);
				SqlUtils.executeNonQuery(redo);
				RevitCmdNameSpace.vListCommands.changeNodeName(table.threadLines.getNodeMap(newTypicalLineGid));
				utilityFunctionsEvent("typical");

				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Returns INSERT statements, one for each live source piece in piece_id order, each with a
		/// fresh gid and the target line_gid. Nothing is executed here, and a line with no live
		/// pieces gives an empty string.
		/// </summary>
		private static string CopyPieces(string sourceLineGid, string targetLineGid)
		{
			var sql = "";
			var dtPieces = SqlUtils.read("SELECT * FROM ThreadPieces WHERE line_gid = '" + sourceLineGid + "' AND deleted_at IS NULL ORDER BY piece_id;");

			foreach (DataRow row in dtPieces.Rows)
			{
				var srcPieceGid = (string)row["gid"];
				var newPieceGid = Guid.NewGuid().ToString();

				// The column list is read again for each piece and excludes id, gid and line_gid,
				// which are supplied or generated.
				var cols = SqlUtils.columnNames("ThreadPieces");
				cols.Remove("id");
				cols.Remove("gid");
				cols.Remove("line_gid");

				string colsStr = string.Join(",", cols);
				string insertCols = "gid, line_gid, " + colsStr;

				sql += "INSERT INTO ThreadPieces (" + insertCols + ")\n";
				sql += $"  SELECT '{newPieceGid}', '{targetLineGid}', {colsStr}\n";
				sql += "  FROM ThreadPieces WHERE gid = '" + srcPieceGid + "';\n";
			}

			return sql;
		}



	}
}
