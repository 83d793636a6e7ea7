/*
 * Lets the user tick project colors and choose a target file for copying or cutting the pipes that
 * use them. The caller's ColorInfo list is bound directly to the grid, so ticks are written onto
 * those objects. The caller can then read each Selected flag together with IsCut and
 * NewProjectPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelsaVia;
using ZenbeRel;
using vResource = ZenbeRel;
using Microsoft.Win32;
using System.IO;

namespace vListData
{
    /// <summary>
    /// Copy by Color dialog: pick the project colors (Data - Colors) to include, copy or cut the pipes
    /// using those colors to a new project.
    /// </summary>
    public partial class xCopyColor : Window
    {
        private readonly List<CopyColor.ColorInfo> colors;

        public bool IsCut => rbCut.IsChecked == true;
        public string NewProjectPath { get; private set; } = "";

        public xCopyColor(List<CopyColor.ColorInfo> colors)
        {
            InitializeComponent();
            Icon = vResource.res.imageSourceIcon("vList_icon");
            this.colors = colors;
            grid.ItemsSource = colors;
            localize();
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Pushes any checkbox still in edit mode into its ColorInfo before Selected is tested.
            grid.CommitEdit();
            if (!colors.Any(c => c.Selected))
            {
                MsgBox.Show(vResource.res.Str("Select at least one color."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            string currentPath = table.project.ProjectFilePath;
            var saveFileDialog = new SaveFileDialog
            {
                Title = vResource.res.Str("New project")
            };
            // With no current path the save dialog keeps its defaults. Otherwise the directory is
            // used only if it exists, and the file-type filter is set only if the path has an
            // extension.
            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                var ext = Path.GetExtension(currentPath);
                var dir = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    saveFileDialog.InitialDirectory = dir;
                // For plant.prj this proposes plant_split.prj; for a path without an extension it
                // proposes just plant_split.
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(currentPath) + "_split" + ext;
                if (!string.IsNullOrEmpty(ext))
                    saveFileDialog.Filter = vResource.res.Str("Project files") + " (*" + ext + ")|*" + ext;
            }
            if (saveFileDialog.ShowDialog() != true)
                return;
            NewProjectPath = saveFileDialog.FileName;
            // Closes the modal window with a true result; each earlier return keeps it open.
            DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        private void localize()
        {
            lbl0.Text = vResource.res.Str("Select the colors to cut/paste to a new project.");
            rbCopy.Content = vResource.res.Str("Copy (leave in this project)");
            rbCut.Content = vResource.res.Str("Cut (remove from this project)");
            colMove.Header = vResource.res.Str("Move");
            colColor.Header = vResource.res.Str("Color");
            colAffected.Header = vResource.res.Str("Affected");
            btnOk.Text = vResource.res.Str("OK");
            btnCancel.Text = vResource.res.Str("Cancel");
        }
    }
}
