using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
	// "Copy" and "Split" tools. WPF parent window lists discipline tabs with checkboxes.
	// The project file is copied to the new path and the copy keeps only the selected tabs.
	//
	//   Copy   -> output contains only the selected tabs
	//   Cut    -> as Copy; the current project also loses the selected tabs
	public class CopyTab : UtilityFunctions
	{
		/// <summary>
		/// Row model bound by the tab-selection window; Selected is set by its checkbox.
		/// </summary>
		public class TabInfo
		{
			public bool Selected { get; set; }
			public string Name { get; set; }                   // internal name (DB tab value)
			public string DisplayName => res.Str(Name);        // localized display
			public int LineCount { get; set; }
		}

		/// <summary>
		/// Runs the whole tool from the constructor; the event is raised even when the user
		/// cancels.
		/// </summary>
		public CopyTab()
		{
			process();
			utilityFunctionsEvent("SplitTab");
		}

		public static void process()
		{
			List<TabInfo> tabs = gatherTabs();
			if (tabs.Count == 0)
			{
				MsgBox.Show(res.Str("No lines were found in this project."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			xCopyTab win = new xCopyTab(tabs);
			bool? dialog = win.ShowDialog();
			if (dialog != true)
			{
				return;
			}

			List<string> selectedTabs = tabs
				.Where(t => t.Selected)
				.Select(t => t.Name)
				.ToList();

			if (selectedTabs.Count == 0)
			{
				MsgBox.Show(res.Str("No tabs were selected."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			split(selectedTabs, win.IsCut, win.NewProjectPath);
		}

		// Tabs to offer - must have their tables present. Line counts respect "deleted_at is null"
		// when the table has that column.
		public static List<TabInfo> gatherTabs()
		{
			List<TabInfo> result = new List<TabInfo>();
			// Only tabs with a line table and at least one non-deleted line are offered.
			foreach (CopyColor.Discipline d in CopyColor.disciplines)
			{
				if (!SqlUtils.Exists(d.LineTable))
				{
					continue;
				}

				string whereClause = deletedWhere(d.LineTable);
				object countObj = SqlUtils.executeScalar("select count(1) from " + d.LineTable + whereClause + ";", true);
				// A null scalar counts as zero, so such a tab is skipped.
				int lineCount = countObj == null ? 0 : Convert.ToInt32(countObj);
				if (lineCount == 0)
				{
					continue;
				}

				result.Add(new TabInfo
				{
					Name = d.Name,
					LineCount = lineCount
				});
			}
			return result;
		}

		// Resolve "where deleted_at is null" only when the active project supports soft deletes.
		private static string deletedWhere(string tableName)
		{
			// Checks the current project's schema, which the count query runs against.
			List<string> cols = SqlUtils.columnNames(tableName);
			if (!cols.Contains("deleted_at"))
			{
				return "";
			}
			return " where deleted_at is null";
		}

		/// <summary>
		/// The target file is overwritten with a full copy, then pruned to the chosen tabs.
		/// </summary>
		internal static void split(List<string> tabNames, bool isCut, string newProjectPath)
		{
			string sourcePath = table.project.ProjectFilePath;

			try
			{
				File.Copy(sourcePath, newProjectPath, true);
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList,
					"SplitTab copy " + newProjectPath + " error:" + ex.Message, true);
				MsgBox.Show(res.Str("Unable to create ") + newProjectPath + Environment.NewLine + ex.Message,
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			using (attachedProject newProject = new attachedProject(newProjectPath))
			{
				// Loose parts are always emptied in the copy, whichever tabs are chosen.
				if (SqlUtils.Exists("LooseParts"))
				{
					SqlUtils.executeNonQuery("delete from " + newProject.Alias + ".LooseParts;");
				}

				// Pruning happens while the copy is still attached, because the prefix depends on
				// its alias.
				prune(newProject, tabNames, keepSelected: true);
			}

			if (isCut)
			{
				prune(null, tabNames, keepSelected: false);
			}

			MsgBox.Show(res.Str("Copy complete.") + Environment.NewLine + newProjectPath,
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		// keepSelected = true: removes unselected tabs (the copy).
		// keepSelected = false: removes selected tabs (the cut).
		private static void prune(attachedProject db, List<string> tabNames, bool keepSelected)
		{
			string prefix = db == null ? "" : db.Alias + ".";

			foreach (CopyColor.Discipline d in CopyColor.disciplines)
			{
				bool isSelected = tabNames.Contains(d.Name, StringComparer.OrdinalIgnoreCase);
				// The copy drops the unselected tabs; the cut drops the selected ones.
				if (keepSelected ? isSelected : !isSelected)
				{
					continue;
				}

				// Outlets, then pieces, then lines are emptied, children before parents; each
				// table is checked by name in the current project.
				if (!string.IsNullOrEmpty(d.OutletTable) && SqlUtils.Exists(d.OutletTable))
				{
					SqlUtils.executeNonQuery("delete from " + prefix + d.OutletTable + ";");
				}
				if (SqlUtils.Exists(d.PieceTable))
				{
					SqlUtils.executeNonQuery("delete from " + prefix + d.PieceTable + ";");
				}
				if (SqlUtils.Exists(d.LineTable))
				{
					SqlUtils.executeNonQuery("delete from " + prefix + d.LineTable + ";");
				}
			}
		}
	}
}
