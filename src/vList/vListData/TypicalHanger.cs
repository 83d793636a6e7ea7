/*
 * Finds hanger lines whose contents are identical and merges a chosen group into one new line.
 * GetMatchingLines fingerprints each line from its fabricate_hanger flag, its color and its sorted
 * part fingerprints, then returns lines whose fingerprint is shared by others. CombineLineGroup
 * copies the first line and its parts under a new gid with the group's summed qty, soft-deletes
 * the originals, and stores forward and reverse SQL through manager.insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using configNameSpace;

namespace vListData {
  internal class TypicalHanger : UtilityFunctions {

    /// <summary>
    /// A part's fingerprint joins component, part, diameter, codes, length to four decimals (12.5
    /// becomes "12.5000") and qty, with null defaults. Parts are sorted by fingerprint before
    /// GROUP_CONCAT joins them with ';;;'. Lines without live parts never appear, because line_fp
    /// is built from parts. Results list the largest groups first and return null on error.
    /// </summary>
    public static DataTable GetMatchingLines() {
      try {
        string sql = @"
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
                    ORDER BY d.match_count DESC, hl.line_name";

        return SqlUtils.read(sql);
      } catch (Exception ex) {
        log.fatal(log.eApp.vList, $"GetMatchingHangerLines error: {ex.Message}", true);
        return null;
      }
    }

    public static bool CombineLineGroup(List<string> lineGids, string newLineName, out string error) {
      error = "";
      try {
        if (lineGids == null || lineGids.Count == 0) {
          error = "No lines provided.";
          return false;
        }

        // GIDs are trimmed, blanks are dropped and duplicates are removed; the first remaining GID
        // is the template for the new line.
        List<string> uniqueGids = lineGids
          .Where(g => !string.IsNullOrWhiteSpace(g))
          .Select(g => g.Trim())
          .Distinct()
          .ToList();

        if (uniqueGids.Count == 0) {
          error = "No valid line GIDs provided.";
          return false;
        }

        string transactionId = Guid.NewGuid().ToString();
        string firstGid = uniqueGids[0];
        string newLineGid = Guid.NewGuid().ToString();
        string safeName = SqlUtils.fixText(newLineName ?? "");

        string inList = string.Join(",", uniqueGids.Select(g => $"'{g}'"));
        // SUM over the group gives the new qty, with 0 when every qty is null. If the Int64
        // conversion throws, the value goes through double and is truncated.
        object qtyObj = SqlUtils.executeScalar($"SELECT IFNULL(SUM(qty),0) FROM HangerLines WHERE gid IN ({inList});", true);
        long combinedQty = 0;
        if (qtyObj != null) {
          try { combinedQty = Convert.ToInt64(qtyObj); } catch { combinedQty = (long)Convert.ToDouble(qtyObj); }
        }

        // The copy takes every HangerLines column from the template line except id, gid, line_name
        // and qty; id is left out of the insert.
        List<string> columns = SqlUtils.columnNames("HangerLines");
        columns.Remove("id");
        columns.Remove("gid");
        columns.Remove("line_name");
        columns.Remove("qty");
        List<string> selectCols = new List<string> { "gid", "line_name", "qty" };
        selectCols.AddRange(columns);
        string selectList = columns.Count > 0 ? ", " + string.Join(",", columns) : "";

        string forwardSql = "";
        forwardSql += $"INSERT INTO HangerLines ({string.Join(",", selectCols)})\n";
        forwardSql += $"  SELECT '{newLineGid}', '{safeName}', {combinedQty}{selectList}\n";
        forwardSql += $"  FROM HangerLines WHERE gid = '{firstGid}';\n";
        // Only the template's parts are copied, since the lines in a group share one fingerprint.
        forwardSql += CopyParts(firstGid, newLineGid);
        // A fixed timestamp lets undo restore only the parts soft-deleted by this action, leaving
        // parts deleted earlier untouched.
        string deletedStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        forwardSql += $"UPDATE HangerParts SET deleted_at = '{deletedStamp}' WHERE hanger_line_gid IN ({inList}) AND deleted_at IS NULL;\n";
        forwardSql += $"UPDATE HangerLines SET deleted_at = datetime('now') WHERE gid IN ({inList});\n";
        forwardSql += $"DELETE FROM messages WHERE line_gid IN ({inList});\n";

        // Undo restores the originals first, then deletes the new line's parts and the line
        // itself.
        string reverseSql = "";
        reverseSql += $"UPDATE HangerLines SET deleted_at = NULL WHERE gid IN ({inList});\n";
        reverseSql += $"UPDATE HangerParts SET deleted_at = NULL WHERE hanger_line_gid IN ({inList}) AND deleted_at = '{deletedStamp}';\n";
        reverseSql += $"DELETE FROM HangerParts WHERE hanger_line_gid = '{newLineGid}';\n";
        reverseSql += $"DELETE FROM HangerLines WHERE gid = '{newLineGid}';\n";

        manager.insert("CombineTypical", "HangerLines", UnDo.CurrentTab, forwardSql, reverseSql, transactionId);
        SqlUtils.executeNonQuery(forwardSql);
        table.hangers.CurrentLineIdGid = "";

        utilityFunctionsEvent("typical");
        return true;
      } catch (Exception ex) {
        // The exception message is returned through error instead of being thrown.
        error = ex.Message;
        return false;
      }
    }

    /// <summary>
    /// Returns insert SQL without running it; each live source part, in id order, gets a fresh gid,
    /// the target line gid, and its other columns copied except id.
    /// </summary>
    private static string CopyParts(string sourceLineGid, string targetLineGid) {
      string sql = "";
      DataTable parts = SqlUtils.read($"SELECT * FROM HangerParts WHERE hanger_line_gid = '{sourceLineGid}' AND deleted_at IS NULL ORDER BY id;");
      foreach (DataRow part in parts.Rows) {
        string sourcePartGid = (string)part["gid"];
        string newPartGid = Guid.NewGuid().ToString();
        List<string> columns = SqlUtils.columnNames("HangerParts");
        columns.Remove("id");
        columns.Remove("gid");
        columns.Remove("hanger_line_gid");
        string colNames = string.Join(",", columns);
        string selectCols = $"gid, hanger_line_gid, {colNames}";

        sql += $"INSERT INTO HangerParts ({selectCols})\n";
        sql += $"  SELECT '{newPartGid}', '{targetLineGid}', {colNames}\n";
        sql += $"  FROM HangerParts WHERE gid = '{sourcePartGid}';\n";
      }
      return sql;
    }
  }
}
