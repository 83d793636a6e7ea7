/*
 * Shows part mappings in a filterable grid and lets the user edit the Tyl Desc text, pick an
 * import part, duplicate a row or delete it. Every path ends in reloadDataGrid, which rereads the
 * table through table.mapParts using the show-all toggle and the three filter boxes, then rebinds
 * the grid and the count label. While the page is loaded it listens to localization, map,
 * configuration and component-part change events, so changes made elsewhere refresh the grid. It
 * drops those handlers when unloaded.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using configNameSpace;
using vListData;
using vListWizard;
using BelsaVia;
using ZenbeRel;

namespace vListMapManager.tabs
{
    /// <summary>
    /// Parts map tab: filter, edit, duplicate and delete part mappings.
    /// </summary>
    public partial class Page1_MapParts : Page
    {
        public Page1_MapParts()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }

        /// <summary>
        /// Apply Events
        /// </summary>
        private void eventsOn()
        {
            // Removing first means a second call cannot stack duplicate handlers. The constructor
            // and Page_Loaded both call this, and without it each event would reload the grid more
            // than once.
            eventsOff();
            res.localizationEvent += localize;
            MapParts.mapChangedEvent += MapParts_mapChangedEvent;
            dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            ComponentParts.changedEvent += ComponentParts_changedEvent;
            btnShowAll.Click += BtnShowAll_Click;
        }

        /// <summary>
        /// suspend Events
        /// </summary>
        private void eventsOff()
        {
            // Page_Unloaded calls this so the grid stops reloading on these events while the page
            // is off screen; Page_Loaded attaches them again.
            res.localizationEvent -= localize;
            MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
            dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            ComponentParts.changedEvent -= ComponentParts_changedEvent;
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
        /// Edit the Tyl Desc
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Any exception in these steps sets e.Cancel, which stops the edit from being
            // committed. For example, the editor may not be a TextBox, or the row item may not be
            // a DataRowView.
            try
            {
                TextBox textBox = e.EditingElement as TextBox;

                DataGridBoundColumn column = e.Column as DataGridBoundColumn;
                DataRow row = (e.Row.Item as DataRowView).Row;
                if (row == null)
                    return;
                // A cancelled edit writes nothing, and only text columns go on to be saved.
                if (e.EditAction == DataGridEditAction.Cancel)
                    return;
                if (e.Column.GetType().Name != "DataGridTextColumn")
                    return;
                // The binding path is the DataRow column name, such as "tyl_desc", which picks the
                // switch case below.
                string colName = ((Binding)column.Binding).Path.Path;
                object newValue = textBox.Text;
                var item = (e.Row.Item as DataRowView).Row[colName];

                switch (colName)
                {
                    case "tyl_desc":
                        {
                            // Only tyl_desc edits are written through table.mapParts; other text
                            // columns are not saved by this handler.
                            table.mapParts.setLineFieldValue(row, colName, (string)newValue);
                            break;
                        }
                    default:
                        break;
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

        /// <summary>
        /// Each key press in a filter box reloads the grid with the filter text the box holds at
        /// that moment.
        /// </summary>
        private void valTylDesc_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// This page was loaded, is it really.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers were removed on unload, so they are attached again before the first reload.
            eventsOn();
            localize();
            reloadDataGrid();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Reload Data Grid
        /// </summary>
        private void reloadDataGrid()
        {
            // Clearing ItemsSource first makes the grid drop its old view before the new table's
            // view is bound.
            dgvMappings.ItemsSource = null;
            // The first argument comes from the show-all toggle, which bindControls turns on; the
            // other three are the filter box texts.
            DataTable dt = vListData.table.mapParts.readAllParts(btnShowAll.Selected, valImport.Text, valvListName.Text, valTylDesc.Text);
            lblCount.Text = dt.Rows.Count.ToString();
            dgvMappings.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Localize text
        /// </summary>
        /// <param name="name"></param>
        public void localize(string name = "")
        {
            // The name parameter is not read; it lets this method be attached to
            // res.localizationEvent as well as being called on load.
            hdrVListName.Header = ZenbeRel.res.Str("vList Name");
            hdrImportName.Header = ZenbeRel.res.Str("Import/Export Name");
            hdrId.Header = ZenbeRel.res.Str("Id");
            hdrPartNumber.Header = ZenbeRel.res.Str("Tyl Desc");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");

            // These labels are set as plain text rather than through res.Str, so they stay in
            // English under any culture.
            lblImport.Text = "Import/Export name filter";
            lblvListName.Text = "vList part name filter";
            lblTylDesc.Text = "Tyl Desc filter";
            hdrComponentPartGid.Header = "Component Part Gid";
            hdrPartNumberGid.Header = "Map Part Gid";
            // Both Gid columns show only while MapManager.bShowAll is true, which Shift+F12 in the
            // map manager window toggles; otherwise they are collapsed.
            hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility = MapManager.bShowAll ? Visibility.Visible : Visibility.Collapsed;
            lblShowAll.Text = ZenbeRel.res.Str("Show all mappings");
        }

        /// <summary>
        /// Bind Combo box controls
        /// </summary>
        private void bindControls()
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
        /// Delete map
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The row's action value picks the operation: "DEL" deletes after checks, "ADD"
            // duplicates the row, and any other value does nothing.
            DataRow row = (dgvMappings.CurrentItem as DataRowView).Row;

            // delete
            string action = (string)row["action"];
            if (action == "DEL")                                       
            {
                // check owner before deleting
                if (!table.VikingCorporateCheck(table.mapParts.TableName, (string)row["owner"], false))
                    { return; }

                // Deletion goes ahead only when the owner check has passed and the user answers
                // Yes; the row is removed by its map_gid.
                System.Windows.Forms.DialogResult dr = MsgBox.Show("Are you sure you want to delete this item?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
                if (dr == System.Windows.Forms.DialogResult.Yes)
                {
                    table.mapParts.delete((string)row["map_gid"]);
                }

            }

            // add
            if (action == "ADD")
            {
                table.mapParts.duplicate(row);
            }
        }

        /// <summary>
        /// Context menu click
        /// Copy the cell content
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmCopy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no current column there is no cell to copy, so the clipboard is left alone.
            if (dgvMappings.CurrentColumn == null)
                return;

            // The column's SortMemberPath serves as the DataRow column name for the current cell's
            // value.
            string hdr = dgvMappings.CurrentColumn.SortMemberPath;
            Clipboard.SetText(((System.Data.DataRowView)(dgvMappings.CurrentCell.Item)).Row[hdr].ToString());
        }

        /// <summary>
        /// mouse up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The click may land on an element inside a cell, so the visual tree is walked up to
            // the enclosing DataGridCell; clicks outside a cell are ignored.
            DataGridCell cell = BelsaVia.FindVisualParent.Find<DataGridCell>(e.OriginalSource as UIElement);
            if (cell == null)
                return;

            // Selecting and focusing the clicked cell makes it the grid's current cell before
            // CurrentItem is read here and in BtnDelete_MouseDown.
            cell.IsSelected = true;
            cell.Focus();
            DataGridRow dgr = BelsaVia.FindVisualParent.Find<DataGridRow>(cell);
            if (dgr == null)
                return;

            // SortMemberPath names the bound field and the header gives the display text. An
            // import_name cell opens the part picker, and a column headed "DEL" goes to the delete
            // handler.
            DataGridColumn col = cell.Column;

            string hdr = col.SortMemberPath.ToString();
            string hdrDisplay = col.Header.ToString();

            if (hdr == "import_name")
            {
                vListWizard.vWizard wizardWindow = new vListWizard.vWizard();
                wizardWindow._mainFrame.Navigate(new Page98_PickAHLFPart(wizardWindow, ""));
                wizardWindow.ShowDialog();

                // The picker reports through its static isCanceled, size and class_name, which are
                // read after the modal dialog closes. A cancelled pick changes nothing.
                if (!Page98_PickAHLFPart.isCanceled)
                {
                    DataRow dRow = ((System.Data.DataRowView)(dgvMappings.CurrentItem)).Row;
                    table.mapParts.setSizeClassName((string)dRow["map_gid"], Page98_PickAHLFPart.size, Page98_PickAHLFPart.class_name);
                }

            }
            else
            {
                if (hdrDisplay == "DEL")
                {
                    BtnDelete_MouseDown(sender, e);
                    return;
                }

                // Leaving Handled false lets the mouse-up event keep routing for the other
                // columns.
                e.Handled = false;
            }

        }
    }
}
