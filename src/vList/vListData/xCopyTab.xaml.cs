/*
 * Dialog that asks which tabs to copy or move into a new project, and where to save it. The tab
 * list is bound to the grid, so ticking a row sets that TabInfo's Selected flag on the caller's
 * own objects. On OK it checks that a tab is selected, asks for a save path beside the current
 * project file, and stores the result in NewProjectPath. IsCut tells the caller whether to remove
 * the tabs from this project.
 */
using ControlLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelsaVia;
using System.Windows.Forms;

namespace vListData
{
	/// <summary>
	/// Interaction logic for xCopyTab.xaml
	/// </summary>
	public partial class xCopyTab : Window
	{
		private readonly List<CopyTab.TabInfo> tabs;
		/// <summary>
		/// An indeterminate or unset radio button counts as copy.
		/// </summary>
		public bool IsCut => rbCut.IsChecked.GetValueOrDefault();
		public string NewProjectPath { get; private set; } = "";
		public xCopyTab(List<CopyTab.TabInfo> tabs)
		{
			InitializeComponent();
			Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
			this.tabs = tabs;
			grid.ItemsSource = tabs;
			localize();
		}
		private void ok_Click(object sender, System.EventArgs e)
		{
			// Commits any pending cell edit so that a checkbox ticked last is included in Selected
			// before the check below.
			grid.CommitEdit();
			if (!tabs.Any(t => t.Selected))
			{
				MsgBox.Show(ZenbeRel.res.Str("Select at least one tab."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// get the save path
			var projectPath = table.project.ProjectFilePath;
			// Default name adds "_split" before the extension, and the filter uses the same
			// extension, for example "C:\jobs\plant.db" suggests "plant_split.db" in C:\jobs with
			// the filter "*.db".
			var dialog = new Microsoft.Win32.SaveFileDialog()
			{
				Title = ZenbeRel.res.Str("New project"),
				InitialDirectory = System.IO.Path.GetDirectoryName(projectPath),
				FileName = System.IO.Path.GetFileNameWithoutExtension(projectPath) + "_split" + System.IO.Path.GetExtension(projectPath),
				Filter = ZenbeRel.res.Str("Project files") + " (*" + System.IO.Path.GetExtension(projectPath) + ")|*" + System.IO.Path.GetExtension(projectPath),
			};
			var result = dialog.ShowDialog();
			// Cancelling the save dialog returns without setting DialogResult, so this window
			// stays open and NewProjectPath stays empty.
			if (!result.GetValueOrDefault())
				return;
			NewProjectPath = dialog.FileName;
			DialogResult = true;

		}

		private void cancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = false;
		}
		private void localize()
		{
			lbl0.Text = ZenbeRel.res.Str("Select the tabs to move to a new project.");
			rbCopy.Content = ZenbeRel.res.Str("Copy (leave in this project)");
			rbCut.Content = ZenbeRel.res.Str("Cut (remove from this project)");
			colMove.Header = ZenbeRel.res.Str("Move");
			colLineType.Header = ZenbeRel.res.Str("Line Type");
			colLines.Header = ZenbeRel.res.Str("Lines");

			btnOk.Text = ZenbeRel.res.Str("OK");
			btnCancel.Text = ZenbeRel.res.Str("Cancel");
		}
	}
}
