/*
 * Writes a filtered subset of the open project into a new project file and, when cutting, removes
 * that subset from the open project. The constructor runs a dialog and collects matched line and
 * piece gids per discipline from its filter. It hands them to split, which duplicates the whole
 * project file and then prunes the copy down to the selection through an attached connection.
 * prune walks a fixed table map per discipline and deletes outlets, then pieces, then lines, so
 * that each delete can still see the rows the next one depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using static BelsaVia.MsgBox;
using static ZenbeRel.res;

namespace vListData
{
  //===========================================================================
  class CopyAdvanced : UtilityFunctions
  {
    public CopyAdvanced()
    {
      xCopyAdvanced frm = new xCopyAdvanced();
      // A null dialog result is treated the same as a cancel, so nothing is copied.
      if (!(frm.ShowDialog() ?? false)) return;

      var matches = frm.Filter.matchingLineGids();
      // matches maps a discipline name to its matched line gids, and the total across all
      // disciplines decides whether there is anything to copy.
      if (matches.Values.Sum(v => v.Count) == 0)
      {
        Show(Str("No lines match the selected filters."), MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      // The event below is raised once split returns, whichever way split ends.
      split(matches, frm.Filter.matchingPieceGids(), frm.IsCut, frm.NewProjectPath);
      utilityFunctionsEvent(nameof(CopyAdvanced));
    }

    //---------------------------------------------------------------------------
    internal static void split(Dictionary<string, List<string>> matches, Dictionary<string, List<string>> pieces, bool isCut, string newProjectPath)
    {
      string sourcePath = table.project.ProjectFilePath;
      try
      {
        // With overwrite, any file already at the target path is replaced, so the copy always
        // starts as a full duplicate of the open project.
        System.IO.File.Copy(sourcePath, newProjectPath, overwrite: true);
      }
      catch (Exception ex)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.vlist, $"CopyAdvanced copy {newProjectPath} error:{ex.Message}", showMsg: true);
        Show(Str("Unable to create ") + newProjectPath + Environment.NewLine + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      //remove everything that is not the selected items
      using (attachedProject db = new attachedProject(newProjectPath))
      {
        // Loose parts are never carried into the copy, and the table's existence is checked by its
        // bare name, without the alias.
        if (SqlUtils.Exists("LooseParts")) SqlUtils.executeNonQuery("delete from " + db.Alias + ".LooseParts;");
        prune(db, matches, pieces, keepSelected: true);
      }
      //remove the selected items from the original project (cut)
      if (isCut) prune(null, matches, pieces, keepSelected: false);
      Show(Str("Copy complete.") + Environment.NewLine + newProjectPath, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    //===========================================================================
    private static readonly Dictionary<string, (string lines, string pieces, string outlets, string lineFk)> tabInfo = new Dictionary<string, (string lines, string pieces, string outlets, string lineFk)>
    {
      { "Weld",      ("WeldLines",      "WeldPieces",   "WeldOutLets", "line_gid") },
      { "Thread",    ("ThreadLines",    "ThreadPieces",  null,          "line_gid") },
      { "ISPDrop",   ("ISPDropLines",   "ISPDropPieces", null,          "line_gid") },
      { "Hanger",    ("HangerLines",    "HangerParts",   null,          "hanger_line_gid") }
    };

    //---------------------------------------------------------------------------
    private static void prune(attachedProject db, Dictionary<string, List<string>> matches, Dictionary<string, List<string>> pieces, bool keepSelected)
    {
      // An empty prefix targets the open project's tables, while an attached db is addressed
      // through its alias.
      string prefix = db == null ? "" : db.Alias + ".";
      // notIn flips the piece filter: when keeping, pieces outside the selection are deleted; when
      // cutting, the selected pieces are deleted.
      string notIn = keepSelected ? "not " : "";

      // For each discipline, tabInfo gives the line table, the piece table, an optional outlet
      // table (set only for Weld) and the piece column that points at a line (hanger_line_gid for
      // Hanger).
      foreach (var kvp in tabInfo)
      {
        string disc = kvp.Key;
        var (lines, piecesT, outlets, lineFk) = kvp.Value;

        // A discipline with no matched lines is emptied in the copy but left untouched in the open
        // project on a cut.
        if (!matches.TryGetValue(disc, out var keptLines) || keptLines.Count == 0)
        {
          if (keepSelected)
          {
            if (outlets != null) exec($"delete from {prefix}{outlets};");
            exec($"delete from {prefix}{piecesT};");
            exec($"delete from {prefix}{lines};");
          }
          continue;
        }

        string lineIn = "'" + string.Join("','", keptLines.Select(SqlUtils.fixText)) + "'";
        pieces.TryGetValue(disc, out var keptPieces);
        // With no piece list, the IN list holds only an empty string, so keeping deletes every
        // piece and cutting deletes none.
        string pieceIn = "'" + string.Join("','", (keptPieces ?? new List<string>()).Select(SqlUtils.fixText)) + "'";

        // Outlets go first because the subquery limits them to outlets whose piece still exists.
        if (outlets != null)
          exec($"delete from {prefix}{outlets} where weld_piece_gid {notIn}in ({pieceIn})" +
            $" and weld_piece_gid in (select gid from {prefix}{piecesT});");
        exec($"delete from {prefix}{piecesT} where gid {notIn}in ({pieceIn});");
        // A line is deleted only when no remaining piece references it. For example, when keeping
        // L1 with P1, a copy also holding L2 with P2 loses P2 and then L2. On a cut, L1 survives
        // if one of its pieces was not selected.
        exec($"delete from {prefix}{lines} where gid {(keepSelected ? $"not in ({lineIn})" : $"in ({lineIn})")}" +
          $" and gid not in (select {lineFk} from {prefix}{piecesT} where {lineFk} is not null);");
      }
    }

    private static void exec(string strSql) => SqlUtils.executeNonQuery(strSql);
  }
}
