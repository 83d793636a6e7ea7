/*
 * Shows the part rows of the current component in an editable grid and saves each edit as it is
 * made. Column headers, visible columns and the add button depend on the subcategory, the owner
 * and the location settings. Event handlers are attached when the page loads and detached when it
 * unloads. While they are attached, changes to the project, configuration, map or parts reload the
 * grid. A static reference to the loaded page lets canLeave, and a pending change of
 * fabLocationGid, check that every row is complete before the user moves on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using ZenbeRel;
using BelsaVia;
using vList.helpers;
using vList.ComponentManager;
using VikingConfig = configNameSpace.config_vList;
using vListData;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame parts.xaml
    /// </summary>
    public partial class frame_parts : Page
    {
        /// <summary>
        /// Set on load and cleared on unload. canLeave uses it to reach the visible page without
        /// holding a reference to it.
        /// </summary>
        static frame_parts activeInstance;

        public frame_parts()
        {
            InitializeComponent();

            // The relative URI is resolved against the page's own location. It loads the location
            // frame into the nested frame control.
            frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
        }

        /// <summary>
        /// A "close" action is ignored, since there is no project left to show. Every other action
        /// relabels the page and rereads the parts. bInitial is not used.
        /// </summary>
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") { return; }
            localize();
            reloadDataGrid();
        }

        void eventsOn()
        {
            // Detaching first means a second Loaded event cannot attach each handler twice and
            // fire every reload twice.
            eventsOff();

            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            VikingConfig.configurationChangedEvent += config_vList_configurationChangedEvent;
            VikingConfig.configurationChangeing += config_vList_configurationChangeing;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // Removal through a new delegate still works, because delegates with the same target
            // and method compare equal.
            this.dgvParts.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.DgvPipe_CellEditEnding);
            this.btnAdd.Click += BtnAdd_Click;
            vListData.MapParts.mapChangedEvent += MapParts_mapChangedEvent;
            vListData.ComponentParts.changedEvent += ComponentParts_changedEvent;
        }

        void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            VikingConfig.configurationChangedEvent -= config_vList_configurationChangedEvent;
            VikingConfig.configurationChangeing -= config_vList_configurationChangeing;
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            this.dgvParts.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(this.DgvPipe_CellEditEnding);
            this.btnAdd.Click -= BtnAdd_Click;
            vListData.MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
            vListData.ComponentParts.changedEvent -= ComponentParts_changedEvent;

        }

        private void ComponentParts_changedEvent(string actionName)
        {
            reloadDataGrid();
        }

        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
        }


        void config_vList_configurationChangedEvent(string config)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// A false return vetoes the configuration change. Only fabLocationGid is checked against
        /// the part rows, and every other key is allowed through.
        /// </summary>
        bool config_vList_configurationChangeing(string config)
        {
            if (config == "fabLocationGid")
            {
                return validateParts();
            }
            return true;
        }

        /// <summary>
        /// The title shows the first column of the selected pipe row, read as a long. A null row,
        /// or a first value that cannot be cast to long, leaves the title empty.
        /// </summary>
        void showSelectedTab02PipeRow(DataRow dr)
        {
            try
            {
                if (dr != null)
                {
                    MappingTitle.Text = "Mappings Id " + ((long)dr.ItemArray[0]).ToString();
                }
                else
                {
                    MappingTitle.Text = "";
                }
            }
            catch (Exception ex)
            {
                MappingTitle.Text = "";
                log.info(log.eApp.ignoreErr, "Ignoring showSelectedTab02PipeRow" + ex.Message);
            }
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are dropped. Only committed text from bound columns is saved.
            if (e.EditAction == DataGridEditAction.Cancel) { return; }
            DataRow dr = ((DataRowView)e.Row.Item).Row;
            // Template columns have no Binding path to name a database field, so their values are
            // saved elsewhere, for example by valueChanged.
            if(e.Column.GetType() == typeof(DataGridTemplateColumn)) { return; }
            if ((Binding)((DataGridBoundColumn)e.Column).Binding == null ) 
            {
                return;
            }

            // The binding path is used as the field name. The grid's column bindings must
            // therefore match the componentParts field names.
            string colName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            // Assumes a bound column edits through a TextBox. Any other editor would throw an
            // invalid cast here.
            string newVal = ((System.Windows.Controls.TextBox)e.EditingElement).Text;

            // custom save
            if (dr != null)
            {
                vListData.table.componentParts.setLineFieldValue(dr, colName, newVal);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Registered before anything else so that canLeave can validate this page from the
            // moment it appears.
            activeInstance = this;
            localize();
            reloadDataGrid();
            // Handlers are attached after the first reload, so the initial fill does not trigger
            // itself through a change event.
            eventsOn();
            showSelectedTab02PipeRow(ComponentMgr.currPipeDr);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the instance makes canLeave return true once the page is gone. Detaching
            // stops static events from keeping this page alive and reloading it.
            e.Handled = true;
            activeInstance = null;
            eventsOff();
        }

        /// <summary>
        /// The name argument is not read, so any caller can use this method as a refresh. Most
        /// headers are fixed text. Only the Add button goes through res.Str.
        /// </summary>
        public virtual void localize(string name = "")
        {
            btnAdd.Text = res.Str("Add Fitting");
            hdrDescription.Header = "Description";
            // The insert column only makes sense when a pipe row is selected.
            hdrIns.Visibility = ComponentMgr.currPipeDr == null ? Visibility.Collapsed : Visibility.Visible;
            D1.Header = "D1";
            D2.Header = "D2";
            D3.Header = "D3";
            D4.Header = "D4";
            hdrLength.Header = "Length";
            hdrFullName.Header = "Full Description";
            hdrPartNumber.Header = "Part Number";
            hdrComponentGid.Visibility = ComponentMgr.bShowAll ?  Visibility.Visible : Visibility.Collapsed;
        }



        private void reloadDataGrid()
        {
            // The headers and hdrLength2 are reset first because the hanger-ring branch relabels
            // them. Otherwise those labels would carry over to the next subcategory shown.
            hdrLength.Header = "Length";
            hdrLength2.Header = "";
            hdrLength2.Visibility = Visibility.Collapsed;
            // Reads all parts for the component whose GID is current and binds the grid to the
            // default view. validateParts later reads that view back.
            dgvParts.ItemsSource = vListData.table.componentParts.readAll(vListData.table.components.GID).DefaultView;
            // Nipples and ATR parts use a single size, so only D1 and Length are relevant. For
            // example, a nipple row shows D1 and Length, and D2 to D4 are collapsed.
            if (vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples || vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.ATR)
            {
                hdrLength.Visibility = Visibility.Visible;
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Collapsed;
            }
            else if (vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.HangerRings)
            {
                hdrLength2.Visibility = hdrLength.Visibility = Visibility.Visible;
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Visible;
                hdrLength.Header = "Normal Hanger\n Takeout Length";
                hdrLength2.Header = "Tight to Pipe\nTakeout Length";
            }
            else
            {
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Visible;
            }
            // The checks run in order and the first match shows the button. Owner V always may
            // add. CSR mode may add when viewing a location other than the fabrication location.
            // Otherwise the add button appears only when the location's owner is the current
            // owner.
            if (configNameSpace.config_vList.CurrentOwner == configNameSpace.config_vList.eOwners.V.ToString())
            {
                this.btnAdd.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            if (configNameSpace.config_vList.isCSRMode && configNameSpace.config_vList.VikingLocation != configNameSpace.config_vList.FabLocationGid)
            {
                this.btnAdd.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            if (vListData.table.locations.getCurrentOwner() == configNameSpace.config_vList.CurrentOwner)
            {
                this.btnAdd.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            // Hidden rather than Collapsed keeps the button's space, so the layout does not shift
            // when permission changes.
            this.btnAdd.Visibility = System.Windows.Visibility.Hidden;

        }



        /// <summary>
        /// Only a change of the active component, within the Fittings, Grooved, Weld or Parts
        /// categories, reloads the grid. Other choices and categories leave it as it is.
        /// </summary>
        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Component:
                    Category.eCategoryType sel = vListData.table.category.ECategoryType;
                    switch (sel)
                    {
                        case Category.eCategoryType.Fittings:
                        case Category.eCategoryType.Grooved:
                        case Category.eCategoryType.Weld:
                        case Category.eCategoryType.Parts:
                            reloadDataGrid();
                            break;
                    }
                    break;
            }
        }




        /// <summary>
        /// Handles only the four size combo boxes. They all share the sizes list, and the row being
        /// edited is stored on the control so valueChanged can write back to it.
        /// </summary>
        private void popupOpen(object sender, DataGrid dataGrid)
        {
            ControlLib.GridComboBox ctl = (ControlLib.GridComboBox)sender;
            string name = ((ControlLib.GridComboBox)sender).Name;
            if (name == "d1str" || name == "d2str" || name == "d3str" || name == "d4str")
            {
                dataGrid.ItemsSource = vListData.table.sizes.readForPopup();
                ctl.callingDataRow = (DataRowView)this.dgvParts.CurrentItem;
            }
            else
            {
                throw new Exception($"frame parts popup open ");
            }
        }
        /// <summary>
        /// The selection is a KeyValuePair of size id and display text. The text goes into the grid
        /// row's column named after the control, and the id is saved to the matching numeric
        /// column.
        /// </summary>
        private void valueChanged(object sender)
        {
            ControlLib.GridComboBox ctl = (ControlLib.GridComboBox)sender;
            DataRowView dr = ctl.callingDataRow;
            long id = ((KeyValuePair<Int64, string>)ctl.selection).Key;
            string itemStr = ((KeyValuePair<Int64, string>)ctl.selection).Value;
            dr[ctl.Name] = itemStr;

            switch (ctl.Name)
            {
                case "d1str":
                    // For example, choosing size id 12 in d1str stores 12 in d1 for the row with
                    // that gid. Single quotes in gid are doubled so the literal stays intact.
                    Update.saveNowComponent(table.componentParts.TableName, "d1", id, " where gid='" + ((string)dr["gid"]).Replace("'", "''") + "'");
                    break;
                case "d2str":
                    Update.saveNowComponent(table.componentParts.TableName, "d2", id, " where gid='" + ((string)dr["gid"]).Replace("'", "''") + "'");
                    break;
                case "d3str":
                    Update.saveNowComponent(table.componentParts.TableName, "d3", id, " where gid='" + ((string)dr["gid"]).Replace("'", "''") + "'");
                    break;
                case "d4str":
                    Update.saveNowComponent(table.componentParts.TableName, "d4", id, " where gid='" + ((string)dr["gid"]).Replace("'", "''") + "'");
                    break;
                default:
                    throw new Exception($"frame parts valueChanged");
            }

        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // Deselecting the button lets a later click register again. The insert raises
            // ComponentParts.changedEvent, which reloads the grid.
            btnAdd.Selected = false;
            table.componentParts.insert();
        }
        private void BtnAdd_MouseDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvParts.CurrentItem).Row;
                // Inserts only when the current row has an add image. Rows without one do nothing.
                // A missing current row throws and is only logged.
                if (dr["add_image"] == System.DBNull.Value || dr["add_image"] == null)
                {
                    return;
                }

                table.componentParts.insert();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListController, $"frame parts BtnAdd_MouseDown() ex:{ex.Message}");
            }
        }


        private void BtnDelete_MouseDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Deletes the row under the cursor. A later changedEvent refreshes the grid, and a
                // missing current row is only logged.
                DataRow dr = ((DataRowView)dgvParts.CurrentItem).Row;
                table.componentParts.delete(dr);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListController, $"frame hanger kit BtnDelete_MouseDown() ex:{ex.Message}");
            }
        }

        private void BtnInsert_MouseUp(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Nothing happens unless both a part row and a pipe row are selected. Either
                // table_type then ends in an exception, which is logged and ignored.
                if (dgvParts.CurrentItem != null && ComponentMgr.currPipeDr != null)
                {
                    DataRow forRow = ((DataRowView)dgvParts.CurrentItem).Row;

                    // note: we call this table_type "export" and "import" because the hanger table is "pipe", so we don't want to confused with table of type "pipe"
                    string componentType = (string)ComponentMgr.currPipeDr["table_type"];
                    if (componentType.Contains("export"))
                    {
                        throw new Exception("frame parts export ?");
                    }
                    else
                    {
                        throw new Exception("frame parts import ?");
                    }
                }
            }
            catch (Exception ex)
            {
                log.info(log.eApp.ignoreErr, "Ignoring insert in component mgr BtnIns_MouseUp " + ex.Message);
            }
        }

        /// <summary>
        /// Lets other tabs ask before navigating away. With no loaded page there is nothing to
        /// check. bShowMessage false allows a silent check.
        /// </summary>
        static public bool canLeave(bool bShowMessage = true)
        {
            if (activeInstance == null) return true;
            return activeInstance.validateParts(bShowMessage);
        }

        // Checks every part row for required fields. Returns false (and optionally
        // shows a warning with the list of missing fields) if any row is incomplete.
        bool validateParts(bool bShowMessage = true)
        {
            try
            {
                // Commits the open cell and row first, so values still being typed are validated
                // too.
                dgvParts.CommitEdit(DataGridEditingUnit.Cell, true);
                dgvParts.CommitEdit(DataGridEditingUnit.Row, true);

                var dv = dgvParts.ItemsSource as DataView;
                if (dv == null) { return true; }

                // Counts every row in view order, incremented before the deleted check. The number
                // in the message is therefore the row's 1-based position in the view.
                int rowNumber = 0;
                foreach (DataRowView drv in dv)
                {
                    rowNumber++;
                    DataRow dr = drv.Row;
                    // Deleted or detached rows cannot be read normally and will not be saved, so
                    // they are skipped.
                    if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached) { continue; }

                    List<string> missing = new List<string>();
                    if (isBlank(dr, "name"))        { missing.Add("Description"); }
                    if (isBlank(dr, "part_number")) { missing.Add("Part Number"); }
                    // D1 counts as present if either the display text or the numeric id is set.
                    // For example, d1str "" with d1 5 passes, while "" with 0 fails.
                    if (isBlank(dr, "d1str") && isBlank(dr, "d1")) { missing.Add("D1"); }

                    // Stops at the first incomplete row, so only one row is reported at a time.
                    if (missing.Count > 0)
                    {
                        if (bShowMessage)
                        {
                            MessageBox.Show(
                                $"Row {rowNumber} is missing: {string.Join(", ", missing)}\n\n" +
                                "Please complete the row before leaving this tab.",
                                "Incomplete part", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListController, $"frame parts validateParts() ex:{ex.Message}");
                return true; // don't block on internal error
            }
        }

        /// <summary>
        /// A column that is absent from the table is never blank, so a missing column cannot block
        /// leaving. Null, DBNull, whitespace and "0" all count as blank.
        /// </summary>
        static bool isBlank(DataRow dr, string column)
        {
            if (!dr.Table.Columns.Contains(column)) { return false; }
            object val = dr[column];
            if (val == null || val == System.DBNull.Value) { return true; }
            string s = val.ToString().Trim();
            // "0" counts as empty because an unset numeric id such as d1 reads as 0.
            return s.Length == 0 || s == "0";
        }
    }
}
