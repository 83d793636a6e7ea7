/*
 * Shows the project's loose parts in a WPF data grid, where rows can be grouped, edited inline,
 * added, deleted, filled from a parts kit or saved as a new kit. Handlers are attached in eventsOn
 * when the page loads and detached in eventsOff when it unloads. Most of those handlers, including
 * data, undo/redo, mapping and grouping events, end in reloadDataGrid, which rebinds the grid from
 * looseParts.read. The shared setting config_vList.GroupBySelection picks the grouping mode. It
 * also decides how a delete is confirmed and carried out, and whether the add and save-as-kit
 * buttons appear.
 */
using ControlLib;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BelsaVia;
using ZenbeRel;

using vList.Dialogs;
using vList.helpers;

using vListData;
using static vListData.table;


using vListWizard;

using configNameSpace;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frameLooseParts.xaml
    /// </summary>
    public partial class frameLooseParts : Page
    {
        public string TreeTableName { get; private set; }
        /// <summary>
        /// Only read when deleting ungrouped rows, where its negation is passed to
        /// looseParts.delete.
        /// </summary>
        public bool bShowHide { get; private set; }

        /// <summary>
        /// Keys are the values stored in config_vList.GroupBySelection and compared in this page
        /// ("none" turns grouping off, "line" changes the delete prompt); values are the texts
        /// shown in the combo box.
        /// </summary>
        public Dictionary<string, string> GroubBy = new()
        {
            { "none", "Do not group" },
            { "line", "Group by line" },
            { "desc", "Group by description" },
        };

        public frameLooseParts()
        {
            InitializeComponent();
            // Makes the page itself the binding source, so XAML bindings can reach its public
            // members such as GroubBy.
            DataContext = this;
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }

        private void eventsOn()
        {
            // Detaching first keeps a second Loaded from subscribing each handler twice; removing
            // a handler that is not attached does nothing in C#.
            eventsOff();
            res.localizationEvent += localize;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            LooseParts.partsChanged += LooseParts_partsChanged;

            dgvParts.CellEditEnding += DgvParts_CellEditEnding;

            UtilityFunctions.events += UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events += UtilityFunctions_events;

            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            MapLooseParts.Event += MapLooseParts_Event;
            cbxGroupBy.SelectionChanged += CbxGroupBy_SelectionChanged;


        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            LooseParts.partsChanged -= LooseParts_partsChanged;

            dgvParts.CellEditEnding -= DgvParts_CellEditEnding;

            UtilityFunctions.events -= UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events -= UtilityFunctions_events;

            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            MapLooseParts.Event -= MapLooseParts_Event;
            cbxGroupBy.SelectionChanged -= CbxGroupBy_SelectionChanged;
        }

        private void CbxGroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The choice is stored before reloading, so reloadDataGrid reads and lays out the grid
            // in the new mode.
            config_vList.GroupBySelection = (string)cbxGroupBy.SelectedValue;
            reloadDataGrid();
        }

        private void MapLooseParts_Event(string actionName)
        {
            reloadDataGrid();
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void UtilityFunctions_events(string action)
        {
            // Any other action name is ignored, so unrelated utility events don't rebuild the
            // grid.
            if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "autosplit" || action == "MechTee")
            {
                reloadDataGrid();
            }
        }

        private void LooseParts_partsChanged(string action)
        {
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is filled before handlers are attached, so the first view doesn't depend on
            // any event firing.
            reloadDataGrid();
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// The string parameter lets this method be attached directly to res.localizationEvent; its
        /// value is never read.
        /// </summary>
        public void localize(string name = "")
        {
            hdrName.Header = "Description";
            hdrNotes.Header = "Notes";
            hdrQty.Header = "Qty";
            lblGroupBy.Text = "Group by ";

            btnDeleteAll.Text = "Delete all items";
            btnAdd.Text = "Add blank item";
            btnAddKit.Text = "Add parts kit";
            btnSaveFavorite.Text = "Save as kit";

            hdrId.Header = "  Id  ";
            hdrOrigin.Header = "Origin";
            hdrLineName.Header = "Line Name";
            hdrPartNumber.Header = "Part Number";
            hdrLength.Header = "Length";
            // Origin is shown only when showAllColumns is set; because a configuration change
            // calls localize, toggling that setting updates the column at once.
            hdrOrigin.Visibility = config_vList.showAllColumns ?System.Windows.Visibility.Visible: System.Windows.Visibility.Collapsed;

        }

        /// <summary>
        /// Rebuilds the combo and grid from scratch. For example, with GroupBySelection "line" the
        /// grid shows looseParts.read("line") and the add and save-as-kit buttons are collapsed;
        /// with "none" both are visible. The grid itself collapses when looseParts reports no
        /// parts.
        /// </summary>
        private void reloadDataGrid()
        {
            cbxGroupBy.ItemsSource = GroubBy;
            cbxGroupBy.SelectedValue = config_vList.GroupBySelection;
            dgvParts.ItemsSource = looseParts.read(config_vList.GroupBySelection).DefaultView;
            dgvParts.Visibility = looseParts.isEmpty ? Visibility.Collapsed : Visibility.Visible;
            var groupBy =  config_vList.GroupBySelection == "none";
            btnAdd.Visibility = groupBy ? Visibility.Visible : Visibility.Collapsed;
            btnSaveFavorite.Visibility = groupBy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void dgvParts_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no current row the cast yields null, and reading Row throws; the outer
                // catch logs that as a warning and nothing is deleted.
                var selectedRow = ((DataRowView)dgvParts.CurrentItem).Row;
                var groupBy = config_vList.GroupBySelection;
                var bGrouped = groupBy != "none";

                System.Windows.Forms.DialogResult result;
                if (bGrouped)
                {
                    var description = selectedRow["description"] != null ? selectedRow["description"].ToString() : "";
                    var lineName = selectedRow["line_name"] != null ? selectedRow["line_name"].ToString() : "";
                    // Any grouped mode other than "line" gets the description-only text; for
                    // "line" with line L1 and description Elbow the prompt asks to delete all rows
                    // with line name 'L1' and description 'Elbow'.
                    var msgRow = groupBy != "line" ? $"all rows with description '{description}'" : $"all rows with line name '{lineName}' and description '{description}'";

                   result = MsgBox.Show($"Delete {msgRow}?",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    result = MsgBox.Show("Are you sure you want to delete row " + selectedRow["id"]?.ToString() + " ?",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }

                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    // A failing delete is logged as fatal, separately from the outer catch, which
                    // only covers reading the selection and showing the prompt.
                    try
                    {
                        if (bGrouped)
                        {
                            // In grouped mode a displayed row stands for several stored rows, so
                            // the grouping key is passed on to remove all of them.
                            looseParts.deleteGrouped(selectedRow, groupBy);
                        }
                        else
                        {
                            looseParts.delete(bShowHide == false, selectedRow);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.fatal(log.eApp.trimble, "BtnDelete_MouseDown() unable to delete? " + ex.Message, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame looseparts.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void DgvParts_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Runs before the grid writes the edit back, so the row still holds the old value
                // to compare against.
                System.Data.DataRow row = ((DataRowView)e.Row.Item).Row;
                if (row == null)
                    return;
                // Only plain text columns are handled; other column types keep the grid's default
                // behaviour.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                    return;
                if (e.EditAction != DataGridEditAction.Commit)
                    return;

                if (row != null)
                {
                    // The column's binding path doubles as the field name written through
                    // setLineFieldValue.
                    string strBindingName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                    // Only a changed text is written.
                    object newVal = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                    var oldVal = ((DataRowView)e.Row.Item).Row[strBindingName];


                    // Rows are written back by their "gid"; a row whose gid isn't a string makes
                    // this cast throw, and the catch then cancels the edit.
                    var gid = (string)row["gid"];

                    // Unchanged text is skipped; for example, leaving Qty at "2" after editing
                    // causes no write.
                    if (Convert.ToString(oldVal) != (string)newVal)
                        looseParts.setLineFieldValue(gid, strBindingName, (string)newVal);
                }

            }
            catch
            {
                // Any failure while reading or saving the edit cancels it, so the cell keeps its
                // old value.
                e.Cancel = true;
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }

        private void btnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clears the control's selected state first, so it is reset even if the insert fails.
            btnAdd.Selected = false;
            try
            {
                looseParts.insertPart();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame looseparts.BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }

        private void btnDeleteAll_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnDeleteAll.Selected = false;
            var result = MsgBox.Show("Are you sure you want to delete all items?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // The grid is rebuilt explicitly right after deleteAll, without waiting for a
                    // change event.
                    looseParts.deleteAll();                 
                    reloadDataGrid();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.trimble, "btnDeleteAll_MouseUp() unable to delete? " + ex.Message, true);
                }
            }

        }

        private void btnAddKit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAddKit.Selected = false;
            try
            {
                vWizard wizTemplate = new()
                {
                    Visibility = System.Windows.Visibility.Visible
                };
                wizTemplate._mainFrame.Navigate(new Page80_PickAPartsKit(wizTemplate));
                // ShowDialog blocks until the wizard closes, so the cancel flag below is read only
                // after the user has finished picking.
                wizTemplate.ShowDialog();

                // After the wizard closes, the cancel flag read is on Page80_PickAPartsKit, the
                // parts-kit page it was opened with; only when that flag is false are parts
                // inserted from table.config.PartsKitCom.
                if (Page80_PickAPartsKit.isCanceled == false)
                {
                    looseParts.insertFromKit(table.config.PartsKitCom);
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }

        private void btnSaveFavorite_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnSaveFavorite.Selected = false;
            try
            {
                // An empty list gives nothing to save, so no dialog is shown.
                if (looseParts.isEmpty)
                    return;

                List<DataRow> items;
                // Selected rows take priority; with 3 of 10 rows selected the kit holds those 3,
                // and with none selected it holds all 10 rows of dtLooseParts.
                if (dgvParts.SelectedItems != null && dgvParts.SelectedItems.Count > 0)
                {
                    items = dgvParts.SelectedItems
                        .OfType<DataRowView>()
                        .Select(drv => drv.Row)
                        .ToList();
                }
                else
                {
                    items = looseParts.dtLooseParts.AsEnumerable().ToList();
                }

                if (items.Count == 0)
                    return;

                // The dialog lists the existing parts-kit subcategories; its result is either a
                // chosen subcategory gid or a new subcategory name, and both are passed on to
                // saveAsKit.
                var dialog = new SaveKitDialog(looseParts.getPartsKitSubCategories());
                dialog.ShowDialog();
                if (dialog.IsCanceled)
                    return;

                // The result of saveAsKit decides which message follows: a success message naming
                // the kit, or a notice that the kit could not be saved.
                if (looseParts.saveAsKit(dialog.KitName, dialog.SelectedSubCatGid, dialog.NewSubCatName, items))
                {
                    MsgBox.Show($"\"{dialog.KitName}\" saved as a parts kit.",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    MsgBox.Show("Could not save kit. Make sure a Parts Kit category exists in the component library.",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "btnSaveFavorite_MouseUp() error: " + ex.Message, true);
            }
        }
    }
}
