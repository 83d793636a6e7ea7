/*
 * Dialog for choosing tabs to move into a new project. The grid is bound directly to the given
 * TabInfo list, and the selection is read from their Selected flags. OK requires at least one
 * selected tab and then asks for a new project file path, defaulting to the current name with
 * _split appended. The caller reads IsCut and NewProjectPath after a true result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ControlLib;
using Microsoft.Win32;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
    public partial class xCopyTab : Window
    {
        /// <summary>
        /// An unset radio button (null) counts as copy.
        /// </summary>
        public bool IsCut => rbCut.IsChecked.GetValueOrDefault();
        public string NewProjectPath { get; private set; } = "";

        private readonly List<CopyTab.TabInfo> tabs;

        public xCopyTab(List<CopyTab.TabInfo> tabs)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.tabs = tabs;
            grid.ItemsSource = tabs;
            localize();
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Commits any checkbox edit in progress so it reaches Selected before the check.
            grid.CommitEdit();
            if (!tabs.Any(t => t.Selected))
            {
                MsgBox.Show(res.Str("Select at least one tab."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // Example: C:\jobs\plant.prj proposes plant_split.prj in C:\jobs, filtered to *.prj
            // files.
            var fullPath = table.project.ProjectFilePath;
            var saveDlg = new SaveFileDialog
            {
                Title = res.Str("New project"),
                InitialDirectory = Path.GetDirectoryName(fullPath),
                FileName = Path.GetFileNameWithoutExtension(fullPath) + "_split" + Path.GetExtension(fullPath),
                Filter = res.Str("Project files") + " (*" + Path.GetExtension(fullPath) + ")|*" + Path.GetExtension(fullPath)
            };
            // Cancelling the save dialog keeps this window open, with NewProjectPath unchanged.
            if (saveDlg.ShowDialog() != true) return;
            NewProjectPath = saveDlg.FileName;
            DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        private void localize()
        {
            lbl0.Text = res.Str("Select the tabs to move to a new project.");
            rbCopy.Content = res.Str("Copy (leave in this project)");
            rbCut.Content = res.Str("Cut (remove from this project)");
            colMove.Header = res.Str("Move");
            colLineType.Header = res.Str("Line Type");
            colLines.Header = res.Str("Lines");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }
    }
}
