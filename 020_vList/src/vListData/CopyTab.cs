/*
 * Copies whole disciplines, shown as tabs, into a new project file and optionally cuts them from
 * the open project. process gathers the disciplines that still have live lines, lets the user tick
 * them in a dialog, and passes the ticked names to split. split duplicates the project file,
 * empties every unselected discipline in the copy through an attached connection, and on a cut
 * empties the selected disciplines in the open project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace vListData
{
  public class CopyTab : UtilityFunctions
  {
    public CopyTab()
    {
      process();
      // The event is raised after process returns, whether or not anything was copied.
      UtilityFunctions.utilityFunctionsEvent("SplitTab");
    }

    //==========================================================================
    public static void process()
    {
      var tabs = gatherTabs();
      if (tabs.Count == 0)
      {
        BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No lines were found in this project."),
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // The dialog receives the same TabInfo objects, so their Selected flags are read back from
      // tabs after it closes.
      xCopyTab frm = new xCopyTab(tabs);
      if (!(frm.ShowDialog() ?? false)) return;

      var selected = tabs.Where(t => t.Selected).Select(t => t.Name).ToList();
      if (selected.Count == 0)
      {
        BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No tabs were selected."),
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      split(selected, frm.IsCut, frm.NewProjectPath);
    }

    //==========================================================================
    public class TabInfo
    {
      public bool Selected { get; set; }
      public string Name { get; set; }
      public string DisplayName => ZenbeRel.res.Str(Name);
      public int LineCount { get; set; }
    }

    public static List<TabInfo> gatherTabs()
    {
      var result = new List<TabInfo>();
      // Disciplines whose line table is missing or holds no live lines are left out, so the dialog
      // offers only tabs with content.
      foreach (var d in CopyColor.disciplines)
      {
        if (!SqlUtils.Exists(d.LineTable)) continue;
        object count = SqlUtils.executeScalar(
          "select count(1) from " + d.LineTable + deletedWhere(d.LineTable) + ";", true);
        // A null scalar counts as zero lines.
        int n = count == null ? 0 : Convert.ToInt32(count);
        if (n == 0) continue;
        result.Add(new TabInfo { Name = d.Name, LineCount = n });
      }
      return result;
    }

    //ignore soft-deleted lines
    private static string deletedWhere(string tableName) =>
      SqlUtils.columnNames(tableName).Contains("deleted_at") ? " where deleted_at is null" : "";

    //==========================================================================
    internal static void split(List<string> tabNames, bool isCut, string newProjectPath)
    {
      string sourcePath = table.project.ProjectFilePath;
      try
      {
        // With overwrite, an existing file at the target path is replaced by a full duplicate
        // before pruning.
        File.Copy(sourcePath, newProjectPath, overwrite: true);
      }
      catch (Exception ex)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.vlist, "SplitTab copy " + newProjectPath + " error:" + ex.Message, showMsg: true);
        BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Unable to create ") + newProjectPath +
          Environment.NewLine + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      //remove every table not in a selected discipline
      using (attachedProject db = new attachedProject(newProjectPath))
      {
        // Loose parts are cleared from the copy regardless of which tabs were chosen.
        if (SqlUtils.Exists("LooseParts")) SqlUtils.executeNonQuery("delete from " + db.Alias + ".LooseParts;");
        prune(db, tabNames, keepSelected: true);
      }

      //remove the selected tables from the original project (cut)
      if (isCut) prune(null, tabNames, keepSelected: false);

      BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Copy complete.") + Environment.NewLine + newProjectPath,
        MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    //==========================================================================
    //if keepSelected is true, ignore tabs in the tabName list; otherwise delete them
    private static void prune(attachedProject db, List<string> tabNames, bool keepSelected)
    {
      // Without an attached db, the deletes run against the open project's own tables.
      string prefix = db == null ? "" : db.Alias + ".";
      foreach (var d in CopyColor.disciplines)
      {
        // Discipline names are compared ignoring case.
        bool selected = tabNames.Contains(d.Name, StringComparer.OrdinalIgnoreCase);
        // When keeping, the selected disciplines are skipped and the rest are emptied; when
        // cutting, only the selected disciplines are emptied.
        if (keepSelected ? selected : !selected) continue;

        // Each table is checked by its bare name before its delete, and the tables are emptied in
        // order: outlets, then pieces, then lines.
        if (!string.IsNullOrEmpty(d.OutletTable) && SqlUtils.Exists(d.OutletTable))
          SqlUtils.executeNonQuery("delete from " + prefix + d.OutletTable + ";");
        if (SqlUtils.Exists(d.PieceTable))
          SqlUtils.executeNonQuery("delete from " + prefix + d.PieceTable + ";");
        if (SqlUtils.Exists(d.LineTable))
          SqlUtils.executeNonQuery("delete from " + prefix + d.LineTable + ";");
      }
    }
  }
}
