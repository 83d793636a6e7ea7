using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Data;

using BelsaVia;
using ZenbeRel;
using vList.helpers;
using vListData;
using ConfigurationManager;
using ControlLib;
using configNameSpace;


namespace vList.ComponentManager
{
    //*********************************************************************
    /// <summary>
    /// Interaction logic for frame_parts.xaml
    /// </summary>
    //*********************************************************************
    public partial class frame_parts : Page
    {
        //*********************************************************************
        /// <summary>
        /// frame_parts()
        /// </summary>
        //*********************************************************************
        private static frame_parts activeInstance = null;

        public frame_parts()
        {
            // Initialize the variables
            InitializeComponent();
            frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
        }

        //*********************************************************************
        /// <summary>
        /// FileManager_projectChangedEvent()
        /// </summary>
        /// <param name="sAction"></param>
        /// <param name="bInitial"></param>
        //*********************************************************************
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // If the action is related to closing the active file, do nothing
            if (action == "close")
            {
                // On close the grid is left as is; reloading would read data for a file that is
                // going away.
                return;
            }

            // Otherwise, call the localize() method to update the UI text and reload the data grid
            localize();
            reloadDataGrid();
        }

        //*********************************************************************
        /// <summary>
        /// eventsOn()
        /// </summary>
        //*********************************************************************
        private void eventsOn()
        {
            // Remove any existing event handlers first
            eventsOff();

            // Attach the new event handlers
            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;

            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            config_vList.configurationChangeing += config_vList_configurationChangeing;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            dgvParts.CellEditEnding += DgvPipe_CellEditEnding;

            btnAdd.Click += BtnAdd_Click;

            vListData.MapParts.mapChangedEvent += MapParts_mapChangedEvent;
            vListData.ComponentParts.changedEvent += ComponentParts_changedEvent;
        }
        //*********************************************************************
        /// <summary>
        /// eventsOff()
        /// </summary>
        //*********************************************************************
        private void eventsOff()
        {
            // Detach the event handlers to prevent memory leaks
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;

            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            config_vList.configurationChangeing -= config_vList_configurationChangeing;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            dgvParts.CellEditEnding -= DgvPipe_CellEditEnding;

            btnAdd.Click -= BtnAdd_Click;

            vListData.MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
            ComponentParts.changedEvent -= ComponentParts_changedEvent;
        }

        //*********************************************************************
        /// <summary>
        /// ComponentParts_changedEvent()
        /// </summary>
        /// <param name="actionName"></param>
        //*********************************************************************
        private void ComponentParts_changedEvent(string actionName)
        {
            reloadDataGrid();
        }

        //*********************************************************************
        /// <summary>
        /// MapParts_mapChangedEvent()
        /// </summary>
        /// <param name="actionName"></param>
        //*********************************************************************
        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
        }

        //*********************************************************************
        /// <summary>
        /// config_vList_configurationChangedEvent()
        /// </summary>
        /// <param name="config"></param>
        //*********************************************************************
        private void config_vList_configurationChangedEvent(string config)
        {
            reloadDataGrid();
        }
		//*********************************************************************
		/// <summary>
		/// config_vList_configurationChangeing()
		/// </summary>
		/// <param name="config"></param>
		//*********************************************************************
		private bool config_vList_configurationChangeing(string config)
		{
			// Only a change of the fabrication location is checked; every other configuration
			// change is always allowed. Returning false cancels the change.
			if (config != "fabLocationGid") return true;
			// Called from a configuration event, so this validates the grid of this page instance
			// even when canLeave would see no active instance.
			return validateParts(true);
		}


		//******************************************************************************************
		/// <summary>
		///   showSelectedTab02PipeRow()
		///   Fill parts Tabs - 
		///   Fill 'Showing Parts for Mappings Id' with user friendly label
		/// </summary>
		/// <remarks></remarks>
		//******************************************************************************************
		private void showSelectedTab02PipeRow(System.Data.DataRow dr)
        {
            string sCreatedOn = "";
            try
            {
                if (dr != null)
                {
                    // DataRow changes create a DataRowChangeEventArgs, so DataRow.ItemArray is an object.
                    sCreatedOn = "Mappings Id " + ((Int64)dr.ItemArray[0]).ToString();
                    MappingTitle.Text = sCreatedOn;
                }
                else
                {
                    MappingTitle.Text = "";
                }
            }
            catch (Exception ex)
            {
                // never mind
                MappingTitle.Text = "";
                log.info(log.eApp.vlist, "Ignoring showSelectedTab02PipeRow" + ex.Message);
            }
        }

        //******************************************************************************************
        /// <summary>
        /// DgvPipe_CellEditEnding()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //******************************************************************************************
        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            //Validation cell contents, *** this is the DataGridTextColumn that has the EditingElement - Grid Controls cannot use this one
            DataRow dataRow = ((DataRowView)e.Row.Item).Row;

            // DataGridTemplateColumn must use PreviewTextInput when using a control
            if (e.Column.GetType() == typeof(DataGridTemplateColumn))
            {
                // Template columns host their own controls and have no TextBox editing element, so
                // the cast below would fail for them.
                return;
            }

            //Validation cell contents
            if (((DataGridBoundColumn)e.Column).Binding == null)
            { return; }

            string nameColumn = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            // The new value is read from the editing TextBox because the binding has not yet
            // pushed it to the row when this event fires.
            string newValue = ((TextBox)e.EditingElement).Text;

            if (dataRow == null)
            {
                // Do nothing special here. Do not worry about adding a new row.
            }
            else
            {
                // The data row is not null, so do Update processing
                vListData.table.componentParts.setLineFieldValue(dataRow, nameColumn, newValue);
            }
        }

        //******************************************************************************************
        /// <summary>
        /// Page_Loaded() and Page_Unloaded()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //******************************************************************************************
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The static instance is set on load and cleared on unload, so canLeave only validates
            // a page that is currently shown.
            activeInstance = this;

            localize();
            reloadDataGrid();
            // eventsOn first calls eventsOff, so a second Loaded without Unloaded does not attach
            // each handler twice.
            eventsOn();

            // Refresh schedule row fill
            showSelectedTab02PipeRow(ComponentMgr.currPipeDr);
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Marked handled so the Unloaded event of this page does not bubble to parent
            // elements.
            e.Handled = true;
            activeInstance = null;

            eventsOff();
        }

        //******************************************************************************************
        /// <summary>
        /// localize()
        /// </summary>
        /// <param name="name"></param>
        //******************************************************************************************
        public virtual void localize(string name = "")
        {
            // Localize control content
            btnAdd.Text = res.Str("Add Fitting");

            hdrDescription.Header = "Description";

            // The insert column is only shown when a pipe row is selected, since inserting needs
            // ComponentMgr.currPipeDr.
            hdrIns.Visibility = (ComponentMgr.currPipeDr == null) ? Visibility.Collapsed : Visibility.Visible;

            D1.Header = "D1";
            D2.Header = "D2";
            D3.Header = "D3";
            D4.Header = "D4";
            hdrLength.Header = "Length";
            hdrFullName.Header = "Full Description";
            hdrPartNumber.Header = "Part Number";

            // The component gid column is shown only in show-all mode.
            hdrComponentGid.Visibility = (ComponentMgr.bShowAll) ? Visibility.Visible : Visibility.Collapsed;
        }
        //*********************************************************************
        /// <summary>
        /// reloadDataGrid()
        /// </summary>
        //*********************************************************************
        private void reloadDataGrid()
        {
            // Reset default column visibility and names
            hdrLength.Header = "Length";
            hdrLength2.Header = "";
            hdrLength2.Visibility = Visibility.Collapsed;

            // Bind table to datagrid
            dgvParts.ItemsSource = vListData.table.componentParts.readAll(vListData.table.components.GID).DefaultView;

            // Nipples and ATR parts show a length column instead of D2, D3 and D4
            if ((vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples) 
                || (vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.ATR))
            {
                // Only this branch and Hanger Rings make the length column visible; otherwise it
                // keeps whatever visibility it had before.
                hdrLength.Visibility = Visibility.Visible;
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Collapsed;

            }
            // Special case for Hanger Rings specs
            else if (vListData.table.subCategory.TypeCode == SubCategory.eSubCategoryType.HangerRings)
            {
                hdrLength.Visibility = hdrLength2.Visibility = Visibility.Visible;
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Visible;

                // Adjusting Length Column Header Name
                hdrLength.Header = "Normal Hanger\n Takeout Length";
                hdrLength2.Header = "Tight to Pipe\nTakeout Length";
            }
            else 
            {
                D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Visible;
            }

            // CSR mode allows CSR to change parts for a job started at another location
            if( config_vList.CurrentOwner == "V")
            {
                btnAdd.Visibility = Visibility.Visible;
            }
            else if (config_vList.isCSRMode && config_vList.ZenvizoLocation != config_vList.FabLocationGid)
            {
				btnAdd.Visibility = Visibility.Visible;
			}
			else if (vListData.table.locations.getCurrentOwner() == config_vList.CurrentOwner)
            {
				btnAdd.Visibility = Visibility.Visible;
			}
            else
            {
				btnAdd.Visibility = Visibility.Collapsed;
			}
        }
        //*********************************************************************
        /// <summary>
        /// ComponentMgr_activeChoiceChangedEvent()
        /// </summary>
        /// <param name="activeChoice"></param>
        //*********************************************************************
        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch(activeChoice)
            {
                case (ComponentMgr.ActiveChoice.Category):
                case (ComponentMgr.ActiveChoice.CategoryMember):
                    break;
                case (ComponentMgr.ActiveChoice.Component):
                    // Need to reload the page data
                    switch (table.category.ECategoryType)
                    {
                        case vListData.Category.eCategoryType.Hangers:
                        case vListData.Category.eCategoryType.SpiralDucting:
                        case vListData.Category.eCategoryType.PipePowerVent:
                        case vListData.Category.eCategoryType.ManualEntry:
                            // Only these category types reload the grid when the component
                            // changes; other types keep the current grid.
                            reloadDataGrid();
                            break;
                    }
                    break;
           }
        }

        //******************************************************************************************
        /// <summary>
        /// DataGridComboBox & popupOpen & valueChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //******************************************************************************************
        private void popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox ctl = (GridComboBox)sender;
            string name = ctl.Name;
            switch (name)
            {
                case "d1str":
                case "d2str":
                case "d3str":
                case "d4str":
                    dataGrid.ItemsSource = vListData.table.sizes.readForPopup();
                    // Set Current Row for setting Value, Current Row Value will change on last.
                    ctl.callingDataRow = (DataRowView)dgvParts.CurrentItem;
                    break;
                default:
                    // Only the four size combo boxes are wired to this handler; any other name is
                    // treated as an error.
                    throw new Exception("frame parts popup open ");
            }
        }
        private void valueChanged(object sender)
        {
            GridComboBox ctl = (GridComboBox)sender;

            // need to use callingDataRow, dgvParts.CurrentItem did not work
            DataRowView dr = ctl.callingDataRow;

            // Get the value
            long gid = ctl.selection.Key;

            // Also get the name to update the grid text from the selected row
            string name = (string)ctl.selection.Value;

            // Set the column name - Displayed name and schedule item name are different on a couple controls
            dr[ctl.Name] = name;

            // Single quotes are doubled because the gid is placed inside a quoted SQL literal in
            // the where clause.
            string rowGid = ((string)dr["gid"] ?? "").Replace("'", "''");

            switch (ctl.Name)
            {
                case "d1str":
                    // Same for F2F and OD here
                    vListData.Update.saveNowComponent(vListData.table.componentParts.TableName, "d1", gid, " where gid='" + rowGid + "'", true);
                    break;
                case "d2str":
                    // Same for F2F and OD here
                    vListData.Update.saveNowComponent(vListData.table.componentParts.TableName, "d2", gid, " where gid='" + rowGid + "'", true);
                    break;
                case "d3str":
                    // Same for F2F and OD here
                    vListData.Update.saveNowComponent(vListData.table.componentParts.TableName, "d3", gid, " where gid='" + rowGid + "'", true);
                    break;
                case "d4str":
                    // Same for F2F and OD here
                    vListData.Update.saveNowComponent(vListData.table.componentParts.TableName, "d4", gid, " where gid='" + rowGid + "'", true);
                    break;
                default:
                    throw new Exception("frame parts valueChanged");
            }
        }

        //******************************************************************************************
        /// <summary>
        /// BtnAdd_Click()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //******************************************************************************************
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            btnAdd.Selected = false;
            // Inserting triggers ComponentParts.changedEvent, which reloads the grid, so no reload
            // is done here.
            vListData.table.componentParts.insert();
        }

        //******************************************************************************************
        /// <summary>
        /// BtnAdd_MouseDown()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //******************************************************************************************
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Get current row
            try
            {
                DataRow dataRow = ((DataRowView)dgvParts.CurrentItem).Row;
                // Rows with no add_image value ignore the add click.
                if (dataRow["add_image"] == DBNull.Value) return;
                if (dataRow["add_image"] == null) return;

                vListData.table.componentParts.insert();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAPIUI, "frame parts BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }
        //******************************************************************************************
        /// <summary>
        /// BtnDelete_MouseDown()
        ///   Delete current part.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks></remarks>
        //******************************************************************************************
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Get current row
                DataRow dataRow = ((DataRowView)dgvParts.CurrentItem).Row;
                // A null current item throws in the cast and is only logged, so deleting with no
                // row selected does nothing.
                vListData.table.componentParts.delete(dataRow);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAPIUI, "frame hanger kit BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        //******************************************************************************************
        /// <summary>
        /// BtnInsert_MouseUp()
        ///   Inserting from the parts list is not supported; the attempt is logged and ignored.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks></remarks>
        //******************************************************************************************
        private void BtnInsert_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (dgvParts.CurrentItem != null && ComponentMgr.currPipeDr != null)
                {
                    // Find current item in dataTable
                    DataRow dataRow = ((DataRowView)dgvParts.CurrentItem).Row;

                    // Both branches throw on purpose, so the insert is only logged and never
                    // performed.
                    if (((string)ComponentMgr.currPipeDr["table_type"]).Contains("export")) 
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
                log.info(log.eApp.vlist, "Ignoring insert in component mgr BtnIns_MouseUp " + ex.Message);
            }
        }

        //******************************************************************************************
        /// <summary>
        /// Public methods to event handlers
        /// </summary>
        /// <param name="bShowMessage"></param>
        /// <returns></returns>
        //******************************************************************************************
        public static bool canLeave(bool bShowMessage = true)
        {
            // If no active instance exists, allow leaving the method
            if (activeInstance == null)
            {
                // With no loaded page there is no grid to check, so leaving is always allowed.
                return true;
            }

            // Call the validateParts() method to check if the parts are complete
            return activeInstance.validateParts(bShowMessage);
        }
        private bool validateParts(bool bShowMessage = true)
        {
            try
            {
                // Commit any in-progress edits in the data grid
                dgvParts.CommitEdit(DataGridEditingUnit.Cell, true);
                dgvParts.CommitEdit(DataGridEditingUnit.Row, true);

                // Get the underlying DataView
                DataView dv = dgvParts.ItemsSource as DataView;
                if (dv == null)
                {
                    return true;
                }

                // Iterate over all rows in the table
                int rowNumber = 0;
                // rowNumber counts every row in view order, including skipped deleted ones, so the
                // number in the message matches the position in the DataView. Only the first
                // incomplete row is reported, because the method returns on it.
                foreach (DataRowView drv in dv)
                {
                    rowNumber++;
                    DataRow dr = drv.Row;

                    // Skip deleted rows
                    if (dr.RowState == DataRowState.Deleted ||
                        dr.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    // Build the list of missing required fields
                    List<string> missing = new List<string>();

                    if (isBlank(dr, "name")) missing.Add("Description");
                    if (isBlank(dr, "part_number")) missing.Add("Part Number");
                    // D1 counts as filled if either the display text (d1str) or the stored size id
                    // (d1) is set; a row fails only when both are blank or "0".
                    if (isBlank(dr, "d1str") && isBlank(dr,"d1")) missing.Add("D1");

                    // If any required fields are missing, handle the error
                    if (missing.Count > 0)
                    {
                        if (bShowMessage)
                        {
                            MessageBox.Show(
                                "Row " + rowNumber + " is missing: " +
                                string.Join(", ", missing) +
                                "\n\nPlease complete the row before leaving this tab.",
                                "Incomplete part",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                        }

                        // Block the ComponentManager from leaving this tab
                        return false;
                    }
                }

                // If all rows are valid, allow leaving the tab
                return true;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAPIUI, "frame parts validateParts() ex:" + ex.Message);
                // Any failure during validation lets the user leave rather than trapping them on
                // the tab; the cause is only logged.
                return true;
            }
        }
        private static bool isBlank(DataRow dr, string column)
        {
            // A column that is not in the table is never reported as blank, so validation does not
            // block on fields this table lacks.
            if (!dr.Table.Columns.Contains(column)) return false;

            object val = dr[column];
            if (val == null || val == DBNull.Value) return true;

            string s = val.ToString().Trim();
            // A value of "0" is treated as blank, so a zero size id or a zero part number fails
            // validation just like an empty cell. Example: d1 = 0 and d1str = "" gives "D1" in the
            // missing list.
            return s.Length == 0 || s == "0";
        }
    }

}
