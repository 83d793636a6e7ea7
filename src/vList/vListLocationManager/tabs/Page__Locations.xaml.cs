/*
 * Shows the locations table in a data grid, saves a location's new name when a cell edit is
 * committed, and adds, duplicates or deletes locations through name prompts and confirmations. The
 * handlers that change locations do not refresh the grid themselves; it reloads from
 * table.locations whenever the static Locations.locationsChangedEvent fires. Handlers are attached
 * in Page_Loaded and detached in Page_Unloaded, since a page hosted in a Frame can be loaded and
 * unloaded more than once.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;

using ZenbeRel;
using BelsaVia;     // MsgBox

using vList;
using vListData;    // table mapping fabrication



namespace vListLocationManager.tabs
{
    /// <summary>
    /// Interaction logic for Page  Locations.xaml
    /// </summary>
    public partial class Page_Locations : Page
    {

        public Page_Locations()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against the page's own members.
            this.DataContext = this;
        }


        private void eventsOn()
        {
            // Removing first keeps repeated loads from stacking duplicate subscriptions; removing
            // a handler that is not attached does nothing.
            eventsOff();
            vListData.Locations.locationsChangedEvent += Locations_locationsChangedEvent;
            dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
            btnAdd.Click += BtnAdd_Click;
        }

        private void eventsOff()
        {
            // The event is static, so leaving this attached would keep the page reachable after it
            // unloads.
            vListData.Locations.locationsChangedEvent -= Locations_locationsChangedEvent;
            dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
            btnAdd.Click -= BtnAdd_Click;
        }


        private void Locations_locationsChangedEvent(string actionName)
        {
            reloadDataGrid();
        }

        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored; only committed ones are saved.
            if (e.EditAction != DataGridEditAction.Commit) return;
            DataRow tr = ((DataRowView)e.Row.Item).Row;

            // The edited field comes from the column's binding path, so a column bound to "name"
            // gives fieldName "name".
            string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            string newValue = ((TextBox)e.EditingElement).Text.Trim();

            // we need to have a new value          
            if (newValue == "") return;

            // Blank or all-space input returned above, leaving the old value in place; here the
            // row is updated, then the change is stored using only the row's gid and the new text.
            tr[fieldName] = newValue;

            vListData.table.locations.update(tr["gid"].ToString(), newValue.ToString());
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Data is loaded before the text is localized and the events are attached.
            reloadDataGrid();
            localize();
            eventsOn();
        }


        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }


        // localize our labels
        public void localize()
        {
            lblMsg.Text = res.Str("Locations define part numbers used on stock lists and shop reports. Locations can be thought of as a fabrication shop.  The default location 'Viking' part numbers will be used if a part number for the location is not defined.");
            hdrLocationName.Header = res.Str("Name");
            hdrOwner.Header = res.Str("Owner");
            btnAdd.Text = "Add Location";
            btnAdd.ToolTip = "Add a location with no part numbers.";

        }

        /// <summary>
        /// the the datagrid to match the new values to refresh it
        /// </summary>
        private void reloadDataGrid()
        {
            this.dgvMappings.ItemsSource = null;
            // Setting null first makes the grid drop its old view before binding to the freshly
            // read table.
            this.dgvMappings.ItemsSource = table.locations.read().DefaultView;
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            string newLocationName = "";
            // The dialog takes a ref string, but the result is read back from pfn.NewName.
            vList.Dialogs.PromptForName pfn = new vList.Dialogs.PromptForName(ref newLocationName);
            pfn.lblNew.Text = res.Str("Location Name");
            pfn.Title = res.Str("Add");
            pfn.ShowDialog();

            pfn.NewName = pfn.NewName.Trim();
            // An empty or all-space name adds nothing.
            if (pfn.NewName.Length > 0)
            {
                table.locations.insert(pfn.NewName);
            }

        }

        /// <summary>
        /// Copies the selected location under a new name, just as BtnDup_MouseDown does.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no current row the cast yields null and reading Row throws, which the catch
                // below logs.
                DataRow item = ((DataRowView)this.dgvMappings.CurrentItem).Row;
                if (MsgBox.Show("Do you want to create a new fabrication location based on " + item["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.Yes)
                    return;

                string newLocationName = "";
                vList.Dialogs.PromptForName pfn = new vList.Dialogs.PromptForName(ref newLocationName);
                pfn.lblNew.Text = res.Str("Location Name");
                pfn.Title = res.Str("Add");
                pfn.ShowDialog();

                pfn.NewName = pfn.NewName.Trim();
                if (pfn.NewName.Length > 0)
                {
                    // The copy is made from the source row's gid.
                    table.locations.duplicate(item["gid"].ToString(), pfn.NewName);
                }



            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.freeVersion, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }



        private void BtnDup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A missing selection throws here and is logged by the catch below.
                DataRow item = ((DataRowView)this.dgvMappings.CurrentItem).Row;
                if (MsgBox.Show("Do you want to create a new fabrication location based on " + item["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.Yes)
                    return;

                string newLocationName = "";
                vList.Dialogs.PromptForName pfn = new vList.Dialogs.PromptForName(ref newLocationName);
                pfn.lblNew.Text = res.Str("Location Name");
                pfn.Title = res.Str("Add");
                pfn.ShowDialog();

                pfn.NewName = pfn.NewName.Trim();
                if (pfn.NewName.Length > 0)
                {
                    // The new location is created from the selected row's gid.
                    table.locations.duplicate(item["gid"].ToString(), pfn.NewName);
                }



            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.freeVersion, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }
      


        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens without a selected row.
            if (this.dgvMappings.CurrentItem == null) return;
            DataRow item = ((DataRowView)this.dgvMappings.CurrentItem).Row;
            if (MsgBox.Show("Are you sure you want to delete " + item["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.Yes)
                return;
            try
            {
                table.locations.delete(item);
            }
            catch (Exception ex)
            {
                // A failed delete is only logged as a warning; the user gets no message.
                log.warn(log.eApp.freeVersion, "Page locations BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }
        

    }
}
