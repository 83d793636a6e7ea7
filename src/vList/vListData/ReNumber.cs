/*
 * Finds lines whose live pieces are not numbered 1, 2, 3… in order, for the weld, thread and ISP
 * drop tables, and renumbers the lines chosen by the user. Show collects the issues from all three
 * tables and opens ReNumberDialog only if at least one exists. RenumberLines writes forward and
 * reverse update scripts through manager.insert before running them. showMe passes a line on to
 * any showMeError subscriber.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using configNameSpace;
using vList.Dialogs;

namespace vListData {

  public class ReNumber : UtilityFunctions {

    public static event showMeErrorDelegate showMeError;

    /// <summary>
    /// One out-of-sequence line; PieceIds holds all of its live ids in ascending order, shown as
    /// for example "1, 3, 4".
    /// </summary>
    public class LineIssue {
      public string TableName { get; set; }
      public string LineGid { get; set; }
      public string LineName { get; set; }
      public List<long> PieceIds { get; set; } = new List<long>();
      public string PieceIdsDisplay => string.Join(", ", PieceIds);
      public bool Selected { get; set; } = true;
      public string loc_image => configCommon.showMePng;
    }

    public delegate void showMeErrorDelegate(string action, string tableName, string lineName, string gid);

    /// <summary>
    /// Weld pieces are checked in the weldOutlet table.
    /// </summary>
    public static List<LineIssue> GetWeldIssues() {
      return findNonSequential(table.weldOutlet.TableName, table.weldLines.TableName);
    }

    public static List<LineIssue> GetThreadIssues() {
      return findNonSequential(table.threadPieces.TableName, table.threadLines.TableName);
    }

    public static List<LineIssue> GetISPDropIssues() {
      return findNonSequential(table.ispDropPieces.TableName, table.ispDropLines.TableName);
    }

    /// <summary>
    /// One query, sorted by line then piece_id, is walked in a single pass, and a new LineIssue
    /// starts whenever line_gid changes. Any id that differs from its position flags the line. For
    /// example, 1, 2, 4 fails at the third row (expected 3), duplicates such as 1, 1, 2 fail at the
    /// second, and a start at 0 fails at once.
    /// </summary>
    private static List<LineIssue> findNonSequential(string pieceTableName, string lineTableName) {
      List<LineIssue> issues = new List<LineIssue>();
      try {
        DataTable dt = SqlUtils.read($"select p.line_gid as line_gid, l.line_name as line_name, p.piece_id as piece_id from {pieceTableName} p join {lineTableName} l on l.gid = p.line_gid where p.deleted_at is null and l.deleted_at is null order by p.line_gid, p.piece_id;");
        LineIssue current = null;
        long expected = 1;
        bool isNonSequential = false;
        string curGid = null;
        foreach (DataRow row in dt.Rows) {
          string lineGid = (string)row["line_gid"];
          string lineName = (string)row["line_name"];
          long pieceId = Convert.ToInt64(row["piece_id"]);
          if (lineGid != curGid) {
            // Flushes the previous line's group before starting the new one.
            if (isNonSequential && current != null) issues.Add(current);
            curGid = lineGid;
            expected = 1;
            isNonSequential = false;
            current = new LineIssue { TableName = pieceTableName, LineGid = lineGid, LineName = lineName };
          }
          current.PieceIds.Add(pieceId);
          if (pieceId != expected) isNonSequential = true;
          expected++;
        }
        // The last group has no following break, so it is flushed here.
        if (isNonSequential && current != null) issues.Add(current);
      } catch (Exception ex) {
        // On failure, the issues found before the exception are still returned.
        log.fatal(log.eApp.vList, $"ReNumber.findNonSequential() ex:{ex.Message}", true);
      }
      return issues;
    }

    public static void RenumberLines(IEnumerable<LineIssue> issues) {
      if (issues == null) return;
      // A single id for all lines makes the whole batch one undo transaction.
      string transactionId = Guid.NewGuid().ToString();
      bool anyDone = false;
      foreach (LineIssue issue in issues) {
        if (renumberLine(issue.TableName, issue.LineGid, transactionId)) anyDone = true;
      }
      if (anyDone) utilityFunctionsEvent("bulkchange");
    }

    /// <summary>
    /// Each piece gets its position in piece_id order, and only changed rows get an update; for
    /// example, 1, 3, 7 becomes 1, 2, 3 with updates for two rows. The reverse script restores the
    /// old ids. Returns false when nothing changed or on error.
    /// </summary>
    private static bool renumberLine(string tableName, string lineGid, string transactionId) {
      try {
        DataTable dt = SqlUtils.read($"select gid,piece_id from {tableName} where line_gid='{lineGid}' and deleted_at is null order by piece_id;");
        string forward = "";
        string reverse = "";
        long expected = 1;
        foreach (DataRow row in dt.Rows) {
          string pieceGid = (string)row["gid"];
          long current = Convert.ToInt64(row["piece_id"]);
          if (current != expected) {
            forward += $"update {tableName} set piece_id={expected} where gid='{pieceGid}';\n";
            reverse += $"update {tableName} set piece_id={current} where gid='{pieceGid}';\n";
          }
          expected++;
        }
        if (string.IsNullOrEmpty(forward)) return false;
        manager.insert("ReNumber", tableName, UnDo.CurrentTab, forward, reverse, transactionId);
        SqlUtils.executeNonQuery(forward);
        return true;
      } catch (Exception ex) {
        log.fatal(log.eApp.vList, $"ReNumber.renumberLine() ex:{ex.Message}", true);
        return false;
      }
    }

    public static void Show() {
      List<LineIssue> weldIssues = GetWeldIssues();
      List<LineIssue> threadIssues = GetThreadIssues();
      List<LineIssue> ispIssues = GetISPDropIssues();
      if (weldIssues.Count == 0 && threadIssues.Count == 0 && ispIssues.Count == 0) return;
      ReNumberDialog dlg = new ReNumberDialog(weldIssues, threadIssues, ispIssues);
      dlg.ShowDialog();
    }

    internal static void showMe(LineIssue issue) {
      showMeError?.Invoke("show", issue.TableName, issue.LineName, issue.LineGid);
    }
  }
}
