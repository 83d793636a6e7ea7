/*
 * Shows the project's loose parts in a data grid that can be grouped by line or by description,
 * and lets the user edit cells, add blank rows, delete rows, clear the list, insert a parts kit or
 * save rows as a new kit. Every view refresh goes through reloadDataGrid, which reads the grouping
 * key kept in config.GroupBySelection and rebuilds the grid from table.looseParts. Page_Loaded
 * fills the grid and then subscribes to the external change events. Page_Unloaded removes those
 * subscriptions, so a page that is not shown does not react to them.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vList.helpers;
using vListData;
using config = vList.configNameSpace.config_vList;
using BelsaVia;
using ZenbeRel;
using vListWizard;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frameLooseParts.xaml
    /// </summary>

    public partial class frameLooseParts : Page
    {
        public string TreeTableName { get; private set; }
        public bool bShowHide { get; private set; }
        /// <summary>
        /// Maps the grouping key stored in config.GroupBySelection to the text shown in the combo
        /// box. reloadDataGrid and BtnDelete_MouseDown test for the key "none" literally.
        /// </summary>
        public Dictionary<string, string> GroubBy = new Dictionary<string, string>() { { "none", "Do not group" }, { "line", "Group by line" }, { "desc", "Group by description" } };
        public frameLooseParts()
        {
            InitializeComponent();
            DataContext = this;
            localize();
        }

        #region events

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }
        /// <summary>
        /// Calls eventsOff first, so a page that is loaded several times keeps only one
        /// subscription per event instead of running each handler twice.
        /// </summary>
        void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            LooseParts.partsChanged += LooseParts_partsChanged;
            dgvParts.CellEditEnding += DgvParts_CellEditEnding;
            UtilityFunctions.events += UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events += UtilityFunctions_events;
            config.configurationChangedEvent += config_vList_configurationChangedEvent;
            MapLooseParts.Event += MapLooseParts_Event;
            cbxGroupBy.SelectionChanged += CbxGroupBy_SelectionChanged;
        }
        void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            LooseParts.partsChanged -= LooseParts_partsChanged;
            dgvParts.CellEditEnding -= DgvParts_CellEditEnding;
            UtilityFunctions.events -= UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events -= UtilityFunctions_events;
            config.configurationChangedEvent -= config_vList_configurationChangedEvent;
            MapLooseParts.Event -= MapLooseParts_Event;
            cbxGroupBy.SelectionChanged -= CbxGroupBy_SelectionChanged;
        }

        private void CbxGroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the chosen key, so the same grouping is read back by reloadDataGrid and by
            // the delete handler.
            config.GroupBySelection = (string)cbxGroupBy.SelectedValue;
            reloadDataGrid();
        }

        private void MapLooseParts_Event(string actionName)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// Re-runs localize so that a change to showAllColumns shows or hides the Origin column
        /// without a reload.
        /// </summary>
        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void UtilityFunctions_events(string action)
        {
            // Only these action names refresh the grid. Any other action raised by either event
            // source is ignored.
            if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "autosplit" || action == "MechTee")
                reloadDataGrid();
        }

        private void LooseParts_partsChanged(string action)
        {
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The first reload happens before eventsOn, so assigning the combo box items and
            // selection here cannot reach CbxGroupBy_SelectionChanged.
            reloadDataGrid();
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion
        /// <summary>
        /// The name argument is not read. The method can be used as the localization handler, and
        /// every call sets the same fixed texts.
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

            // The Origin column is only visible when config.showAllColumns is true. Otherwise it
            // is collapsed.
            hdrOrigin.Visibility = config.showAllColumns == true ? Visibility.Visible : Visibility.Collapsed;
        }
        void reloadDataGrid()
        {
            cbxGroupBy.ItemsSource = GroubBy;
            cbxGroupBy.SelectedValue = config.GroupBySelection;

            // The grouping key is passed to read, so the rows shown depend on it. For example,
            // with "desc" selected the grid shows whatever read returns for description grouping.
            dgvParts.ItemsSource = table.looseParts.read(config.GroupBySelection).DefaultView;
            // An empty parts table hides the grid entirely instead of showing an empty grid.
            dgvParts.Visibility = table.looseParts.isEmpty ? Visibility.Collapsed : Visibility.Visible;

            bool bIsNoneGroup = config.GroupBySelection == "none";
            // Adding a blank item and saving as a kit are only offered in the ungrouped "none"
            // view.
            btnAdd.Visibility = bIsNoneGroup ? Visibility.Visible : Visibility.Collapsed;
            btnSaveFavorite.Visibility = bIsNoneGroup ? Visibility.Visible : Visibility.Collapsed;
        }


        private void dgvParts_Selected(object sender, RoutedEventArgs e)
        {
        }
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Acts on the grid's current item. If there is none, the cast yields null, reading
                // Row throws, and the outer catch only logs a warning.
                var row = ((DataRowView)dgvParts.CurrentItem).Row;
                string groupBy = config.GroupBySelection;
                bool isGrouped = groupBy != "none";

                System.Windows.Forms.DialogResult result;
                // Any key other than "none" counts as grouped. "line" asks about rows sharing both
                // line name and description. Every other grouped key asks about rows sharing the
                // description.
                if (isGrouped)
                {
                    var desc = row["description"] != null ? row["description"].ToString() : "";
                    var lineName = row["line_name"] != null ? row["line_name"].ToString() : "";
                    var what = groupBy == "line"
                        ? $"all rows with line name '{lineName}' and description '{desc}'"
                        : $"all rows with description '{desc}'";
                    result = MsgBox.Show($"Delete {what}?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    result = MsgBox.Show("Are you sure you want to delete row " + row["id"]?.ToString() + " ?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
                }

                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        // Grouped views pass the key to deleteGrouped. The ungrouped view deletes
                        // the single row and passes the negation of bShowHide.
                        if (isGrouped)
                            table.looseParts.deleteGrouped(row, groupBy);
                        else
                            table.looseParts.delete(!bShowHide, row);
                    }
                    catch (Exception ex)
                    {
                        // A failure while deleting is logged as fatal here. Failures while
                        // building the question fall through to the outer catch as warnings.
                        BelsaVia.log.fatal(BelsaVia.log.eApp.VL, "BtnDelete_MouseDown() unable to delete? " + ex.Message, true);
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.VL, "frame looseparts.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }


        private void DgvParts_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Saves a data grid cell change to the database.
            // Because this is not a tree table, flex tables only have a gid column.
            try
            {
                var row = ((DataRowView)e.Row.Item).Row;
                if (row == null) return;
                // Only text columns are saved. Edits ending in any other column type are left to
                // the grid alone.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;
                if (row != null)
                {
                    // The column's binding path is used as the field name given to
                    // setLineFieldValue. This ties the XAML bindings to the data table's column
                    // names.
                    var columnName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                    // The edited text is read from the editing TextBox, because the row still
                    // holds the old value while CellEditEnding runs.
                    var newValue = ((TextBox)e.EditingElement).Text;
                    var o = ((DataRowView)e.Row.Item).Row[columnName];
                    object currentValue = o;
                    // The row's gid column identifies the record to update and must hold a string,
                    // or the cast throws.
                    var key = (string)row["gid"];
                    if (currentValue != (object)newValue)
                    {
                        table.looseParts.setLineFieldValue(key, columnName, newValue);
                    }
                }
            }
            catch { e.Cancel = true; }
        }


        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }
        private void btnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clears the button's selected state before acting. The same step starts each of the
            // button handlers below.
            btnAdd.Selected = false;
            try
            {
                // The grid is not reloaded here, unlike in the delete-all handler.
                table.looseParts.insertPart();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VL, "frame looseparts.BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }
        private void btnDeleteAll_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnDeleteAll.Selected = false;
            if (MsgBox.Show("Are you sure you want to delete all items?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // The grid is reloaded right after deleteAll in the same try block, so a
                    // failed delete also skips the reload.
                    table.looseParts.deleteAll();
                    reloadDataGrid();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.VL, "btnDeleteAll_MouseUp() unable to delete? " + ex.Message, true);
                }
            }
        }
        private void btnAddKit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAddKit.Selected = false;
            try
            {
                // The wizard is shown modally and hosts the kit picker page as its single step.
                var wizard = new vWizard() { Visibility = Visibility.Visible };
                wizard._mainFrame.Navigate(new Page80_PickAPartsKit(wizard));
                wizard.ShowDialog();

                // The picker's cancel state is read from a static field after the dialog closes.
                // The chosen kit is then taken from table.config.PartsKitCom.
                if (Page80_PickAPartsKit.isCanceled == false)
                {
                    var comp = table.config.PartsKitCom;
                    table.looseParts.insertFromKit(comp);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VL, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }

        private void btnSaveFavorite_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnSaveFavorite.Selected = false;
            try
            {
                // There is nothing to save when the loose parts table is empty.
                if (table.looseParts.isEmpty) return;

                List<DataRow> rows;
                // Selected grid rows take priority. With nothing selected, every row of
                // dtLooseParts is saved, for example all 12 rows when none of 12 is selected.
                if (dgvParts.SelectedItems != null && dgvParts.SelectedItems.Count > 0)
                {
                    rows = dgvParts.SelectedItems
                        .OfType<DataRowView>()
                        .Select(drv => drv.Row)
                        .ToList();
                }
                else
                {
                    rows = table.looseParts.dtLooseParts.AsEnumerable().ToList();
                }
                // Stops if the selection yielded no data rows.
                if (rows.Count == 0) return;

                // The dialog is filled with the existing parts-kit subcategories. It returns
                // either a chosen subcategory gid or a new subcategory name, plus the kit name.
                var dlg = new vList.Dialogs.SaveKitDialog(table.looseParts.getPartsKitSubCategories());
                dlg.ShowDialog();
                if (dlg.IsCanceled) return;

                // saveAsKit returns false instead of throwing when it cannot save. The message
                // shown then points to a missing Parts Kit category as the likely cause.
                if (table.looseParts.saveAsKit(dlg.KitName, dlg.SelectedSubCatGid, dlg.NewSubCatName, rows))
                    MsgBox.Show($"\"{dlg.KitName}\" saved as a parts kit.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                else
                    MsgBox.Show("Could not save kit. Make sure a Parts Kit category exists in the component library.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VL, "btnSaveFavorite_MouseUp() error: " + ex.Message, true);
            }
        }
    }
}
