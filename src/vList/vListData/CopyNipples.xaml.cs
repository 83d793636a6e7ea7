/*
 * Lets the user narrow nipples by catalog subcategory and component, preview the candidates that
 * CopyNipples returns, tick the pieces to move and choose a target project file. Choosing a
 * subcategory reloads the component list. Choosing a component reloads the range, count and grid
 * through refresh. After a true result the caller reads SelectedCandidates, IsCut and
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
    /// Copy by Nipple Type dialog: pick a Catalog subcategory plus a component (Sizes.Component),
    /// view the nipples the Copy Nipples specification selects, copy or cut to a new
    /// project.
    /// </summary>
    public partial class xCopyNipples : Window
    {
        /// <summary>
        /// Replaced on each refresh with the list CopyNipples.candidates returns for the chosen
        /// component.
        /// </summary>
        private List<CopyNipples.NippleCandidate> candidates = new List<CopyNipples.NippleCandidate>();
        /// <summary>
        /// True while the component list is being swapped, so the component handler ignores the
        /// selection changes that the swap itself raises.
        /// </summary>
        private bool updatingComponents;

        public bool IsCut => rbCut.IsChecked == true;
        /// <summary>
        /// Recomputed on each access from the current candidates' Selected flags.
        /// </summary>
        public List<CopyNipples.NippleCandidate> SelectedCandidates => candidates.Where(c => c.Selected).ToList();
        public string NewProjectPath { get; private set; } = "";

        public xCopyNipples(List<CopyNipples.NameGid> subCategories)
        {
            InitializeComponent();
            Icon = vResource.res.imageSourceIcon("vList_icon");
            cboSubCategory.ItemsSource = subCategories;
            if (subCategories.Count > 0)
                cboSubCategory.SelectedIndex = 0;
            localize();
        }

        private void cboSubCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var sub = cboSubCategory.SelectedItem as CopyNipples.NameGid;
            updatingComponents = true;
            // The finally block clears the flag even if CopyNipples.components throws, so later
            // component changes are not ignored from then on.
            try
            {
                cboComponent.ItemsSource = sub == null ? new List<CopyNipples.NameGid>() : CopyNipples.components(sub.Gid);
                if (cboComponent.Items.Count > 0)
                    cboComponent.SelectedIndex = 0;
            }
            finally
            {
                updatingComponents = false;
            }
            // Runs the refresh exactly once for the new component list, including when that list
            // is empty and the selected item is null.
            cboComponent_SelectionChanged(cboComponent, null);
        }

        private void cboComponent_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (updatingComponents)
                return;
            var comp = cboComponent.SelectedItem as CopyNipples.NameGid;
            refresh(comp);
        }

        void refresh(CopyNipples.NameGid comp)
        {
            // With no component the range label is blank and candidates is called with a null Gid.
            lblRange.Text = comp == null ? "" : CopyNipples.range(comp.Gid).ToString();
            candidates = CopyNipples.candidates(comp?.Gid);
            lblCount.Text = candidates.Count.ToString();
            reloadDataGrid();
        }

        void reloadDataGrid()
        {
            try
            {
                // Clearing ItemsSource first makes the grid drop its old rows before binding to
                // the new list.
                grid.ItemsSource = null;
                grid.ItemsSource = candidates;
            }
            catch (Exception ex)
            {
                // Binding errors are logged as warnings instead of propagating out of the
                // selection handlers.
                log.warn(log.eApp.vList, "xCopyNipples.reloadDataGrid " + ex.Message);
            }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Commits a pending checkbox edit so SelectedCandidates sees it.
            grid.CommitEdit();
            // Checked before the save dialog so the user is not asked for a file when nothing
            // would be moved.
            if (SelectedCandidates.Count == 0)
            {
                MsgBox.Show(vResource.res.Str("Select at least one piece."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            string currentPath = table.project.ProjectFilePath;
            var saveFileDialog = new SaveFileDialog
            {
                Title = vResource.res.Str("New project"),
                InitialDirectory = Path.GetDirectoryName(currentPath),
                FileName = Path.GetFileNameWithoutExtension(currentPath) + "_split" + Path.GetExtension(currentPath),
                Filter = vResource.res.Str("Project files") + " (*" + Path.GetExtension(currentPath) + ")|*" + Path.GetExtension(currentPath)
            };
            // Cancelling the save dialog leaves this window open with the ticks intact.
            if (saveFileDialog.ShowDialog() != true)
                return;
            NewProjectPath = saveFileDialog.FileName;
            // Closes the window with a true result so the caller can read the selection.
            DialogResult = true;
        }

        private void localize()
        {
            lblSubCategory.Text = vResource.res.Str("Subcategory");
            lblComponent.Text = vResource.res.Str("Component");
            lblCountCaption.Text = vResource.res.Str("Count") + ":";
            lblRangeCaption.Text = vResource.res.Str("Range");
            rbCopy.Content = vResource.res.Str("Copy (leave in this project)");
            rbCut.Content = vResource.res.Str("Cut (remove from this project)");
            colMove.Header = vResource.res.Str("Move");
            colType.Header = vResource.res.Str("Type");
            colName.Header = vResource.res.Str("Name");
            colDiameter.Header = vResource.res.Str("Diameter");
            colLength.Header = vResource.res.Str("Length");
            btnOk.Text = vResource.res.Str("OK");
            btnCancel.Text = vResource.res.Str("Cancel");
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }
    }
}
