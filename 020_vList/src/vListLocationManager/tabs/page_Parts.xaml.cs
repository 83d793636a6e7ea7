/*
 * Shows part-number rows in a grid, filtered by two text boxes, and writes cell edits back to the
 * row through partNumbers.setLineFieldValue. It also keeps the category, subcategory and component
 * filter lists in table.config in step, and table.config is the page's DataContext. The page
 * reacts to outside events only while the "tabParts" tab is active.
 * LocationManager_activeChoiceChangedEvent handles activation in this order: reset the filters to
 * "All", refill the category list, reload the grid, rebind, then subscribe. Every outside-change
 * handler ends in reloadDataGrid.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using configNameSpace;
using vListData;
using vListData.table;
using ZenbeRel;

namespace vListLocationManager.tabs
{
    public partial class Page_Parts
    {
        /// <summary>
        /// Starts false, so the two Gid columns are collapsed until Shift+F12 turns them on.
        /// </summary>
        private bool bShowAll;

        public Page_Parts()
        {
            InitializeComponent();

            // The relative path resolves against this page's XAML location, so moving the page
            // file breaks the embedded location frame.
            frameLocation.Source = new Uri(@"../../../frames/frame location.xaml", UriKind.Relative);

            // This is the one subscription that is never removed, so the page hears every tab
            // change, even while hidden, and attaches or detaches its other handlers itself.
            LocationManager.activeChoiceChangedEvent += LocationManager_activeChoiceChangedEvent;
        }

        private void LocationManager_activeChoiceChangedEvent(string tabName)
        {
            // For any other tab name the page drops its handlers, so data changes made elsewhere
            // do not reload a grid that is not shown.
            if (tabName != "tabParts")
            {
                eventsOff();
                return;
            }

            localize();
            // Handlers stay detached while the filters are reset; the final eventsOn attaches each
            // of them exactly once.
            eventsOff();

            table.config.FitCat = "All";
            table.config.FitSub = "All";
            table.config.FitCom = "All";
            // Calling the handler directly with "Cat" refills CatFits and reloads the grid before
            // the controls are rebound to table.config.
            ConfigData_configChangedEvent("Cat", "");

            bindControls();
            eventsOn();
        }

        private void eventsOn()
        {
            // Removing first makes repeated calls safe, since removing a delegate that is not
            // attached does nothing. Activation, Page_Loaded and the config handler all call this,
            // and handlers never stack.
            eventsOff();

            KeyDown += Page_Parts_KeyDown;
            dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            ComponentParts.changedEvent += ComponentParts_changedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            PartNumbers.partNumberChangedEvent += PartNumbers_partNumberChangedEvent;
        }

        private void eventsOff()
        {
            KeyDown -= Page_Parts_KeyDown;
            dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            ComponentParts.changedEvent -= ComponentParts_changedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            PartNumbers.partNumberChangedEvent -= PartNumbers_partNumberChangedEvent;
        }

        private void Page_Parts_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+F12 toggles bShowAll, and localize() shows or hides the Gid columns to match.
            if (e.Key == Key.F12)
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    bShowAll = !bShowAll;
                    localize();
                }
        }

        /// <summary>
        /// Part-number, component and configuration changes raised elsewhere are all answered with
        /// a full reload from partNumbers.
        /// </summary>
        private void PartNumbers_partNumberChangedEvent(string actionName)
        {
            reloadDataGrid();
        }

        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            reloadDataGrid();
        }

        private void ComponentParts_changedEvent(string actionName)
        {
            reloadDataGrid();
        }

        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Each grid item is a DataRowView over the DataTable that reloadDataGrid bound, so
                // edits land in that table's DataRow.
                System.Data.DataRow row = ((DataRowView)e.Row.Item).Row;
                if (row == null) return;

                // The check compares the exact type name, so only plain text columns are handled.
                // Other column types, and subclasses of the text column, are left to the grid.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;
                // The binding path is the DataTable column name and is used as the row index
                // below.
                string columnName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                var valNew = ((TextBox)e.EditingElement).Text;
                // CellEditEnding runs before the grid commits the TextBox text to the row, so this
                // still reads the previous value.
                var valOld = ((DataRowView)e.Row.Item).Row[columnName];

                if (e.EditAction == DataGridEditAction.Cancel)
                {
                    row[columnName] = valOld;
                    return;
                }
                else
                {
                    // When setLineFieldValue returns false, the row's "owner" column is set to the
                    // current owner reported by locations.
                    if (!vListData.table.partNumbers.setLineFieldValue(row, columnName, (string)valNew))
                        row["owner"] = vListData.table.locations.getCurrentOwner();
                }
            }
            catch
            {
                // Any exception from the casts, the column lookup or the write sets Cancel, so the
                // grid does not finish the edit.
                e.Cancel = true;
            }
            return;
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
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void reloadDataGrid()
        {
            dgvMappings.ItemsSource = null;
            // The last argument is false here; the pipe page makes the same call with true.
            var dt = partNumbers.readAllParts(valvListName.Text, valPartNumber.Text, false);

            // The count and owner labels are refreshed on every reload, so they always match the
            // rows just read.
            lblCount.Text = dt.Rows.Count.ToString();
            lblOwner.Text = locations.getCurrentOwner();

            dgvMappings.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Header texts go through res.Str while the filter labels are fixed text. The Gid column
        /// visibility follows bShowAll, so this method runs both on activation and on each
        /// Shift+F12.
        /// </summary>
        public void localize()
        {
            hdrVListName.Header = res.Str("vList Name");
            hdrPartNumber.Header = res.Str("Part Number");

            lblvListName.Text = "vList part name filter";
            lblpartNumber.Text = "Part number filter";

            hdrComponentPartGid.Header = "Part Gid";
            hdrPartNumberGid.Header = "Part Number Gid";
            hdrComponentPartGid.Visibility = bShowAll ? Visibility.Visible : Visibility.Collapsed;
            hdrPartNumberGid.Visibility = bShowAll ? Visibility.Visible : Visibility.Collapsed;

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }

        /// <summary>
        /// Each level of the filter cascade refills the list one level down and resets the lower
        /// selections. For example, picking a category raises "FitCat": SubFits is refilled for
        /// that category and FitCom returns to "All", while FitSub is kept. Any unknown action name
        /// only reloads the grid.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Handlers are detached while table.config is rewritten and reattached only after the
            // grid reload.
            eventsOff();
            if (actionName == "Cat")
            {
                table.config.CatFits = partNumbers.getPartCategories();
                table.config.FitSub = table.config.FitCom = "All";
            }

            if (actionName == "FitCat")
            {
                table.config.SubFits = partNumbers.getPartSubCategories(table.config.FitCat);
                table.config.FitCom = "All";
            }

            if (actionName == "FitSub")
            {
                table.config.ComFits = partNumbers.getPartsForSubCategory(table.config.FitSub);
                table.config.FitCom = "All";
            }

            if (actionName == "FitCom")
                table.config.PartFits = partNumbers.getPartsForComponent(table.config.FitCom);

            reloadDataGrid();
            // Here handlers are reattached before rebinding; the pipe page rebinds first.
            eventsOn();
            bindControls();
        }

        private void bindControls()
        {
            // Setting null first forces every binding to read table.config again, because
            // assigning the same object again would not count as a DataContext change.
            DataContext = null;
            DataContext = table.config;
        }

        private void valvListName_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }

        private void cmCopy_Click(object sender, RoutedEventArgs e)
        {
            // SortMemberPath is the bound column name and indexes the DataRow; with no current
            // cell there is nothing to copy.
            if (dgvMappings.CurrentColumn == null || !(dgvMappings.CurrentCell.Item is DataRowView)) return;
            var colName = dgvMappings.CurrentColumn.SortMemberPath;
            Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[colName].ToString());
        }


        private void btnImportName_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void valvPartNumber_KeyDown(object sender, KeyEventArgs e)
        {
            reloadDataGrid();
        }
    }
}
