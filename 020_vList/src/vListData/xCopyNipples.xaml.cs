/*
 * Dialog for choosing pieces to move into a new project. Picking a subcategory loads its
 * components from CopyNipples.components, and picking a component loads its range and its
 * candidate list into the grid. OK requires at least one ticked candidate and then asks for the
 * new project file. The caller reads IsCut, SelectedCandidates and NewProjectPath after a true
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using Microsoft.Win32;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
    public partial class xCopyNipples : Window
    {
        /// <summary>
        /// An unset radio button (null) counts as copy.
        /// </summary>
        public bool IsCut => rbCut.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Recomputed on each access from the current list. A refresh replaces that list, so ticks
        /// made for an earlier component are lost.
        /// </summary>
        public List<CopyNipples.NippleCandidate> SelectedCandidates => candidates.Where(c => c.Selected).ToList();

        private List<CopyNipples.NippleCandidate> candidates = new List<CopyNipples.NippleCandidate>();

        public string NewProjectPath { get; private set; } = "";

        public xCopyNipples(List<CopyNipples.NameGid> subCategories)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            cboSubCategory.ItemsSource = subCategories;
            // With an empty list nothing is selected, so the component combo and grid stay
            // unfilled.
            if (subCategories.Count > 0)
                cboSubCategory.SelectedIndex = 0;
            localize();
        }

        /// <summary>
        /// Set while the component list is being replaced, so the selection changes raised during
        /// that swap do not each trigger a refresh.
        /// </summary>
        private bool updatingComponents;

        private void cboSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sub = cboSubCategory.SelectedItem as CopyNipples.NameGid;
            updatingComponents = true;
            try
            {
                // A null subcategory yields an empty component list.
                cboComponent.ItemsSource = sub == null ? new List<CopyNipples.NameGid>() : CopyNipples.components(sub.Gid);
                if (cboComponent.Items.Count > 0)
                    cboComponent.SelectedIndex = 0;
            }
            finally
            {
                updatingComponents = false;
            }
            // Runs once after the guard is cleared, with null arguments. It runs even when the
            // component list is empty, in which case refresh receives null and clears the range
            // label.
            cboComponent_SelectionChanged(cboComponent, null);
        }

        private void cboComponent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updatingComponents) return;
            var comp = cboComponent.SelectedItem as CopyNipples.NameGid;
            refresh(comp);
        }

        private void refresh(CopyNipples.NameGid comp)
        {
            // The range label is blank when no component is chosen.
            lblRange.Text = comp == null ? "" : CopyNipples.range(comp.Gid).ToString();
            candidates = CopyNipples.candidates(comp?.Gid);
            lblCount.Text = candidates.Count.ToString();
            reloadDataGrid();
        }

        private void reloadDataGrid()
        {
            try
            {
                // Clearing the source first forces the grid to rebind fully even when the same
                // list instance is assigned again. Failures are logged as warnings and not
                // rethrown.
                grid.ItemsSource = null;
                grid.ItemsSource = candidates;
            }
            catch (Exception e1)
            {
                log.warn(log.eApp.vList, "xCopyNipples.reloadDataGrid " + e1.Message);
            }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Commits any checkbox edit in progress so it reaches Selected before the count is
            // checked.
            grid.CommitEdit();
            if (SelectedCandidates.Count == 0)
            {
                MsgBox.Show(res.Str("Select at least one piece."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // Example: a current path of C:\jobs\plant.prj opens in C:\jobs with file name
            // plant_split.prj and the filter "Project files (*.prj)|*.prj".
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
            // Setting DialogResult closes the window and returns true to the caller.
            DialogResult = true;
        }

        private void localize()
        {
            lblSubCategory.Text = res.Str("Subcategory");
            lblComponent.Text = res.Str("Component");
            lblCountCaption.Text = res.Str("Count") + ":";
            lblRangeCaption.Text = res.Str("Range");
            rbCopy.Content = res.Str("Copy (leave in this project)");
            rbCut.Content = res.Str("Cut (remove from this project)");
            colMove.Header = res.Str("Move");
            colType.Header = res.Str("Type");
            colName.Header = res.Str("Name");
            colDiameter.Header = res.Str("Diameter");
            colLength.Header = res.Str("Length");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }
    }
}
