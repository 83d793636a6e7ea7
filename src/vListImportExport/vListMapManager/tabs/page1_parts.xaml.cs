/*
 * Lists part mappings from vListData.table.mapParts in a grid, filtered by the import name, vList
 * name and Tyl Desc boxes and the show-all toggle. A key in any filter box, the show-all button,
 * and change events from the map, component parts or configuration all call reloadDataGrid, which
 * reads the table again. Edits to the Tyl Desc column are written back through setLineFieldValue.
 * Clicks on import name or DEL cells open a part picker or run the delete and duplicate logic.
 * Handlers are attached on construction and load and detached on unload.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace vListMapManager.tabs
{
    /// <summary>
    /// Interaction logic for page1 parts.xaml
    /// </summary>
    public partial class Page1_MapParts : Page
    {
        public Page1_MapParts()
        {
            InitializeComponent();
            // The show-all toggle is set to selected before any load reads it.
            bindControls();
            eventsOn();
        }
        #region eventHandlers
        /// <summary>
        /// Each handler is removed before it is added, so calling this from both the constructor
        /// and Page_Loaded leaves a single subscription per event, not two.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            vListData.MapParts.mapChangedEvent += MapParts_mapChangedEvent;
            dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            vListData.ComponentParts.changedEvent += ComponentParts_changedEvent;
            btnShowAll.Click += BtnShowAll_Click;
        }
        /// <summary>
        /// Detaching from the static vListData and config events on unload stops them from holding
        /// this page and reloading a grid that is no longer shown.
        /// </summary>
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            vListData.MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
            dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            vListData.ComponentParts.changedEvent -= ComponentParts_changedEvent;
            btnShowAll.Click -= BtnShowAll_Click;
        }
        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            reloadDataGrid();
        }
        private void ComponentParts_changedEvent(string actionName)
        {
            reloadDataGrid();
        }
        /// <summary>
        /// Only edits that are not cancelled and come from text columns are considered, and of
        /// those only tyl_desc is saved. The column's binding path names the row field, e.g. a
        /// column bound to "tyl_desc" gives propertyName "tyl_desc", and the typed text is passed
        /// with the row to setLineFieldValue. Any exception sets e.Cancel.
        /// </summary>
        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // A row item that is not a DataRowView throws here, and the catch below cancels
                // the edit.
                DataRow r = ((DataRowView)e.Row.Item).Row as DataRow;
                if (r == null) return;
                if (e.EditAction == DataGridEditAction.Cancel) return;
                string editColumnValue;
                string name = e.Column.GetType().Name;
                // The check compares the type name exactly, so template and checkbox columns
                // return without saving.
                if (name != "DataGridTextColumn")
                    return;
                string propertyName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                editColumnValue = ((TextBox)e.EditingElement).Text;
                var curval = ((DataRowView)e.Row.Item).Row[propertyName];
                if (propertyName == "tyl_desc")
                {
                    vListData.table.mapParts.setLineFieldValue(r, propertyName, editColumnValue);
                }
            }
            catch
            {
                e.Cancel = true;
            }
        }
        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
        }
        private void config_vList_configurationChangedEvent(string config)
        {
            reloadDataGrid();
        }
        private void valTylDesc_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            reloadDataGrid();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion

        /// <summary>
        /// ItemsSource is cleared before the newly read table is bound, and lblCount shows the
        /// number of rows that the current filters return.
        /// </summary>
        private void reloadDataGrid()
        {
            dgvMappings.ItemsSource = null;
            DataTable dt = vListData.table.mapParts.readAllParts(btnShowAll.Selected, valImport.Text, valvListName.Text, valTylDesc.Text);
            lblCount.Text = dt.Rows.Count.ToString();
            dgvMappings.ItemsSource = dt.DefaultView;
        }
        /// <summary>
        /// Column headers and the show-all label go through ZenbeRel.res.Str, but the three filter
        /// labels and the two Gid headers are fixed English text. The Gid columns are visible only
        /// while MapManager.bShowAll is true, and they change only on the next call to localize.
        /// </summary>
        public void localize(string name="")
        {
            hdrVListName.Header = ZenbeRel.res.Str("vList Name");
            hdrImportName.Header = ZenbeRel.res.Str("Import/Export Name");
            hdrId.Header = ZenbeRel.res.Str("Id");
            hdrPartNumber.Header = ZenbeRel.res.Str("Tyl Desc");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");

            lblImport.Text = "Import/Export name filter";
            lblvListName.Text = "vList part name filter";
            lblTylDesc.Text = "Tyl Desc filter";
            hdrComponentPartGid.Header = "Component Part Gid";
            hdrPartNumberGid.Header = "Map Part Gid";
            hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility = (MapManager.bShowAll) ? Visibility.Visible : Visibility.Collapsed;


            lblShowAll.Text = ZenbeRel.res.Str("Show all mappings");

        }

        #region button_handlers
        void bindControls()
        {
            btnShowAll.Selected = true;
        }
        private void valPartNumber_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }
        private void valImport_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }
        private void valvListName_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }
        /// <summary>
        /// Acts on the grid's current item, not on the clicked element. The row's action field
        /// decides: "DEL" deletes by map_gid after VikingCorporateCheck passes and the user answers
        /// Yes, "ADD" duplicates the row, and any other value does nothing.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DataRow dRow = ((DataRowView)dgvMappings.CurrentItem).Row as DataRow;
            string action = (string)dRow["action"];
            if (action == "DEL")
            {
                // A false result for the table name and row owner stops the delete before the
                // confirmation prompt appears.
                if (!vListData.table.VikingCorporateCheck(vListData.table.mapParts.TableName, (string)dRow["owner"], false))
                    return;
                if (BelsaVia.MsgBox.Show("Are you sure you want to delete this item?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                {
                    vListData.table.mapParts.delete((string)dRow["map_gid"]);
                }
            }
            if (action == "ADD")
            {
                vListData.table.mapParts.duplicate(dRow);
            }

        }

        #endregion

        /// <summary>
        /// The current column's SortMemberPath is used as the field name, so the copied text is
        /// that field of the current cell's row.
        /// </summary>
        private void cmCopy_Click(object sender, RoutedEventArgs e)
        {
            if (dgvMappings.CurrentColumn == null) return;
            string pPath = dgvMappings.CurrentColumn.SortMemberPath;
            // Copy the selected text to the clipboard.
            Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[pPath].ToString());
        }
        #region new mouse handling
        /// <summary>
        /// Walks up from the clicked element to its DataGridCell and row, then selects and focuses
        /// the cell before CurrentItem is read. It dispatches on the column: import_name opens the
        /// part picker wizard, a "DEL" header runs the delete and duplicate logic, and any other
        /// column leaves the event unhandled.
        /// </summary>
        private void btnMouseUp(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = BelsaVia.FindVisualParent.Find<DataGridCell>(e.OriginalSource as UIElement);
            if (cell != null)
            {
                cell.IsSelected = true;
                cell.Focus();
                DataGridRow row = BelsaVia.FindVisualParent.Find<DataGridRow>(cell);
                if (row != null)
                {
                    DataGridColumn column = cell.Column;
                    var sortPath = column.SortMemberPath.ToString();
                    var header = column.Header.ToString();
                    if (sortPath == "import_name")
                    {
                        vListWizard.vWizard wizard = new vListWizard.vWizard();
                        // The picker's result is read from static members of Page98_PickAHLFPart
                        // after the modal dialog closes; unless the pick was canceled, its size
                        // and class_name are stored for the current row's map_gid.
                        wizard._mainFrame.Navigate(new vListWizard.Page98_PickAHLFPart(wizard, ""));
                        wizard.ShowDialog();
                        if (!vListWizard.Page98_PickAHLFPart.isCanceled)
                        {
                            DataRow r = ((DataRowView)dgvMappings.CurrentItem).Row as DataRow;
                            vListData.table.mapParts.setSizeClassName((string)r["map_gid"],vListWizard.Page98_PickAHLFPart.size,vListWizard.Page98_PickAHLFPart.class_name);
                        }
                    }
                    else if (header == "DEL")
                    {
                        BtnDelete_MouseDown(sender, e);
                    }
                    else
                    {
                        // Leaving Handled false lets the grid do its normal handling for other
                        // columns.
                        e.Handled = false;
                    }

                }
                return;
            }

        }
        #endregion
    }
}
