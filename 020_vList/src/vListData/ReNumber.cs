/*
 * Finds weld, thread and drop lines whose live pieces are not numbered 1, 2, 3 and so on, and
 * rewrites their piece_id values into that sequence. findNonSequential reads live pieces joined to
 * live lines, sorted by line and piece id, and gathers each flagged line into a LineIssue. Show
 * runs all three checks and opens the dialog only when at least one list is non-empty.
 * RenumberLines hands one transaction id to every renumberLine call, which records it with each
 * undo entry, and raises "bulkchange" only if some line actually changed. showMe forwards an issue
 * to the showMeError subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace vListData {
    public class ReNumber : UtilityFunctions {
        public delegate void showMeErrorDelegate(string action, string tableName,
                                                 string lineName, string gid);
        public static event showMeErrorDelegate showMeError;

        /// <summary>
        /// One out-of-sequence line; PieceIds holds every live piece id of that line in ascending
        /// order, not just the misplaced ones.
        /// </summary>
        public class LineIssue {
            public string TableName { get; set; }
            public string LineGid { get; set; }
            public string LineName { get; set; }
            public List<long> PieceIds { get; set; } = new List<long>();
            public bool Selected { get; set; } = true;

            /// <summary>
            /// For example, ids 1, 3 and 4 display as "1, 3, 4".
            /// </summary>
            public string PieceIdsDisplay => string.Join(", ", PieceIds);
            public string loc_image => configNameSpace.configCommon.showMePng;
        }

        public ReNumber() { }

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
        /// Rows arrive sorted by line_gid then piece_id, so each line's pieces are contiguous and a
        /// change of line_gid starts a new group. An expected counter runs from 1: ids 1, 2, 4 are
        /// flagged at 4 (expected 3), ids 2, 3 at the first row, and a duplicate 1, 1 at the second
        /// row (expected 2). If an exception occurs, it is logged and the issues gathered so far
        /// are returned.
        /// </summary>
        private static List<LineIssue> findNonSequential(string pieceTableName, string lineTableName) {
            List<LineIssue> issues = new List<LineIssue>();
            try {
                DataTable dt = SqlUtils.read($"select p.line_gid as line_gid, l.line_name as line_name, p.piece_id as piece_id from {pieceTableName} p join {lineTableName} l on l.gid = p.line_gid where p.deleted_at is null and l.deleted_at is null order by p.line_gid, p.piece_id;");
                LineIssue current = null;
                long expected = 1;
                bool hasIssue = false;
                string lastLineGid = null;
                
                foreach (DataRow row in dt.Rows) {
                    string lineGid = (string)row["line_gid"];
                    string lineName = (string)row["line_name"];
                    long pieceId = Convert.ToInt64(row["piece_id"]);

                    // On a new line, first flush the previous group if it was flagged, then reset
                    // the counter and flag.
                    if (lineGid != lastLineGid) {
                        if (hasIssue && current != null) {
                            issues.Add(current);
                        }
                        lastLineGid = lineGid;
                        expected = 1;
                        hasIssue = false;
                        current = new LineIssue {
                            TableName = pieceTableName,
                            LineGid = lineGid,
                            LineName = lineName
                        };
                    }
                    current.PieceIds.Add(pieceId);
                    // Once set, hasIssue stays true for the rest of the line.
                    if (pieceId != expected) hasIssue = true;
                    expected++;
                }

                // The last group is never followed by a line change, so it is flushed here.
                if (hasIssue && current != null) {
                    issues.Add(current);
                }
            } catch (Exception ex) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vListData, "ReNumber.findNonSequential() ex:" + ex.Message, true);
            }
            return issues;
        }

        public static void RenumberLines(IEnumerable<LineIssue> issues) {
            if (issues == null) return;
            string transactionId = Guid.NewGuid().ToString();
            bool anyChange = false;
            foreach (LineIssue issue in issues) {
                if (renumberLine(issue.TableName, issue.LineGid, transactionId)) {
                    anyChange = true;
                }
            }
            if (anyChange) {
                utilityFunctionsEvent("bulkchange");
            }
        }

        /// <summary>
        /// Re-reads the line's live pieces instead of using LineIssue.PieceIds, so the renumbering
        /// follows current data. For ids 1, 3 and 7, only the rows at 3 and 7 get updates (to 2 and
        /// 3), and the undo script sets them back to 3 and 7. Returns false when nothing needs
        /// changing or on error.
        /// </summary>
        private static bool renumberLine(string tableName, string lineGid, string transactionId) {
            try {
                DataTable dt = SqlUtils.read($"select gid,piece_id from {tableName} where line_gid='{lineGid}' and deleted_at is null order by piece_id;");
                string query = "";
                string undoQuery = "";
                long expected = 1;

                foreach (DataRow row in dt.Rows) {
                    string gid = (string)row["gid"];
                    long current = Convert.ToInt64(row["piece_id"]);
                    if (current != expected) {
                        query += $"update {tableName} set piece_id={expected} where gid='{gid}';\n";
                        undoQuery += $"update {tableName} set piece_id={current} where gid='{gid}';\n";
                    }
                    expected++;
                }
                if (string.IsNullOrEmpty(query)) return false;
                // The undo entry, holding both the forward and reverse scripts, is stored before
                // the forward script runs.
                manager.insert("ReNumber", tableName, UnDo.CurrentTab, query, undoQuery, transactionId);
                SqlUtils.executeNonQuery(query);
                return true;
            } catch (Exception ex) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vListData, "ReNumber.renumberLine() ex:" + ex.Message, true);
                return false;
            }
        }

        public static void Show() {
            var weldIssues = GetWeldIssues();
            var threadIssues = GetThreadIssues();
            var ispDropIssues = GetISPDropIssues();

            // No dialog is shown when all three checks come back empty.
            if (weldIssues.Count == 0 && threadIssues.Count == 0 && ispDropIssues.Count == 0) return;

            var dialog = new vList.Dialogs.ReNumberDialog(weldIssues, threadIssues, ispDropIssues);
            dialog.ShowDialog();
        }

        internal static void showMe(LineIssue issue) {
            showMeError?.Invoke("show", issue.TableName, issue.LineName, issue.LineGid);
        }
    }
}
