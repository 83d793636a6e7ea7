/*
 * Collects several pipe filters into one shared CopyAdvancedFilter, previews the matching rows,
 * and lets the user pick a target project file for copying or cutting them. Each filter button
 * opens a sub-dialog that receives the same Filter object. When that sub-dialog returns true, the
 * button's summary label is rewritten and refreshGrid rebuilds the preview from
 * Filter.buildGrid(). After a true result the caller reads Filter, IsCut and NewProjectPath.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;
using vResource = ZenbeRel;
using Microsoft.Win32;
using System.IO;
using BelsaVia;

namespace vListData
{
    /// <summary>
    /// Copy Advanced dialog: combines the existing filter parameters (type, line name, pipe type,
    /// diameter, color, end prep, outlets, thread fittings, grooved fittings) into a single dialog,
    /// shows a grid of pipes that would be affected, and lets the user copy or cut
    /// those pipes to a new project.
    /// </summary>
    public partial class xCopyAdvanced : Window
    {
        /// <summary>
        /// Created once per dialog and passed by reference to every filter sub-dialog, so their
        /// changes accumulate here and persist between button clicks.
        /// </summary>
        public CopyAdvancedFilter Filter { get; } = new CopyAdvancedFilter();
        /// <summary>
        /// Set only in ok_Click after the save dialog succeeds; stays the empty string when the
        /// user cancels.
        /// </summary>
        public string NewProjectPath { get; private set; } = "";

        public xCopyAdvanced()
        {
            InitializeComponent();
            Icon = vResource.res.imageSourceIcon("vList_icon");
            localize();
            // Fills the preview once at open so it reflects whatever the filter holds before any
            // sub-dialog is used.
            refreshGrid();
        }

        void localize()
        {
            Title = vResource.res.Str("Copy Advanced");
            btnType.Text = vResource.res.Str("Filter by Type");
            btnLineName.Text = vResource.res.Str("Filter by Line Name");
            btnPipeType.Text = vResource.res.Str("Filter by Pipe Type");
            btnDiameter.Text = vResource.res.Str("Filter by Pipe Diameter");
            btnColor.Text = vResource.res.Str("Filter by Color");
            btnEndPrep.Text = vResource.res.Str("Filter by End Prep");
            btnOutlet.Text = vResource.res.Str("Filter by Outlet");
            btnThreadFitting.Text = vResource.res.Str("Filter by Thread Fitting");
            btnGroovedFitting.Text = vResource.res.Str("Filter by Grooved Fitting");
            colTab.Header = vResource.res.Str("Tab");
            colLineName.Header = vResource.res.Str("Line Name");
            rbCopy.Content = vResource.res.Str("Copy (leave in this project)");
            rbCut.Content = vResource.res.Str("Cut (remove from this project)");
            btnOk.Text = vResource.res.Str("OK");
            btnCancel.Text = vResource.res.Str("Cancel");
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            string currentPath = table.project.ProjectFilePath;
            // Suggests a sibling of the current project: for C:\jobs\plant.prj the dialog opens in
            // C:\jobs, proposes plant_split.prj and limits the file type to *.prj.
            var saveFileDialog = new SaveFileDialog
            {
                Title = vResource.res.Str("New project"),
                InitialDirectory = Path.GetDirectoryName(currentPath),
                FileName = Path.GetFileNameWithoutExtension(currentPath) + "_split" + Path.GetExtension(currentPath),
                Filter = vResource.res.Str("Project files") + " (*" + Path.GetExtension(currentPath) + ")|*" + Path.GetExtension(currentPath)
            };
            // Backing out of the save dialog returns without setting DialogResult, so this window
            // stays open with the filter unchanged.
            if (saveFileDialog.ShowDialog() != true)
                return;
            NewProjectPath = saveFileDialog.FileName;
            // Setting DialogResult closes the modal window and makes its ShowDialog return true.
            DialogResult = true;
        }

        private void btnType_Click(object sender, EventArgs e)
        {
            // The sub-dialog writes its selection straight into the shared Filter.
            var dlg = new FilterType(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // Type names are passed through the localizer before joining, unlike line names,
                // pipe types, colors and end preps, which are shown as stored.
                lblType.Text = summary(Filter.Types.Select(t => vResource.res.Str(t)).ToList());
                refreshGrid();
            }
            // Resets the button's Selected state whether the sub-dialog was accepted or cancelled.
            btnType.Selected = false;
        }

        private void btnLineName_Click(object sender, EventArgs e)
        {
            var dlg = new FilterLineName(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                lblLineName.Text = summary(Filter.LineNames);
                refreshGrid();
            }
            btnLineName.Selected = false;
        }

        private void btnDiameter_Click(object sender, EventArgs e)
        {
            var dlg = new FilterPipeDiameter(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // The filter stores diameter ids, so each is turned into its display name through
                // table.sizes.getName before summarising.
                lblDiameter.Text = summary(Filter.DiameterIds.Select(d => table.sizes.getName(d)).ToList());
                refreshGrid();
            }
            btnDiameter.Selected = false;
        }

        private void btnColor_Click(object sender, EventArgs e)
        {
            var dlg = new FilterColor(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                lblColor.Text = summary(Filter.Colors);
                refreshGrid();
            }
            btnColor.Selected = false;
        }

        private void btnEndPrep_Click(object sender, EventArgs e)
        {
            var dlg = new FilterEndPrep(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                lblEndPrep.Text = summary(Filter.EndPreps);
                refreshGrid();
            }
            btnEndPrep.Selected = false;
        }

        private void btnOutlet_Click(object sender, EventArgs e)
        {
            var dlg = new FilterOutlet(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // Outlet labels come from the sub-dialog's SelectedNames rather than from a list
                // on Filter; thread fittings work the same way.
                lblOutlet.Text = summary(dlg.SelectedNames);
                refreshGrid();
            }
            btnOutlet.Selected = false;
        }

        private void btnThreadFitting_Click(object sender, EventArgs e)
        {
            var dlg = new FilterThreadFitting(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                lblThreadFitting.Text = summary(dlg.SelectedNames);
                refreshGrid();
            }
            btnThreadFitting.Selected = false;
        }

        private void btnGroovedFitting_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns the localized "(All)" text for a null or empty list, since an empty filter list
        /// means no restriction; otherwise joins the values, so ["Red", "Blue"] becomes "Red,
        /// Blue".
        /// </summary>
        static string summary(List<string> vals)
        {
            return (vals == null || vals.Count == 0) ? vResource.res.Str("(All)") : string.Join(", ", vals);
        }

        void refreshGrid()
        {
            // Only Tab and LineName of each row reach the grid, with Tab translated for display.
            // ToList materializes the query, so the grid binds to a fixed snapshot that is
            // replaced on the next refresh.
            grid.ItemsSource = Filter.buildGrid().Select(r => new
            {
                Tab = vResource.res.Str(r.Tab),
                LineName = r.LineName
            }).ToList();
        }

        /// <summary>
        /// Comparing the nullable IsChecked with true treats both unchecked and indeterminate as
        /// copy.
        /// </summary>
        public bool IsCut => rbCut.IsChecked == true;

        private void btnPipeType_Click(object sender, EventArgs e)
        {
            var dlg = new FilterPipeType(Filter) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                lblPipeType.Text = summary(Filter.PipeTypes);
                refreshGrid();
            }
            btnPipeType.Selected = false;
        }
    }
}
