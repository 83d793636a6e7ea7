/*
 * Lists fabrication parts in a grid, with a toggle labelled "Group by description" whose state is
 * kept in bShowHide and passed inverted to fabrication.read. The page's own handlers, the grid's
 * CellEditEnding and the toggle's Click, are attached in eventsOn together with the shared events
 * and detached on unload, so none of them fire while the page is not loaded. Every reload rebinds
 * the grid to a fresh read and collapses it when the table is empty. The locate button zooms and
 * then raises the static showMeError event with the table, name and gid of the line the part
 * belongs to, so a listener can show that line. A text edit is written back only when it differs
 * from the row's current value.
 */
using ControlLib;
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;
using vList.helpers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame fabrication.xaml
    /// </summary>
    public partial class frame_Fabrication : Page
    {
        public string TreeTableName { get; private set; }

        public frame_Fabrication()
        {
            InitializeComponent();
            localize();
        }

        public delegate void showMeErrorDelegate(string action, string tableName, string lineName, string gid);
        /// <summary>
        /// The event is static, so a subscriber gets the "show" requests raised by every
        /// frame_Fabrication instance.
        /// </summary>
        public static event showMeErrorDelegate showMeError;

        /// <summary>
        /// Kept on the instance across unload and reload; Page_Loaded pushes it back into the
        /// button so the toggle and the data match.
        /// </summary>
        public bool bShowHide { get; private set; } = false;

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }

        }

        private void eventsOn()
        {
            //in case two events are on
            eventsOff();

            // set up events
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vListData.Fabrication.partsChanged += LooseParts_partsChanged;

            // The grid and button handlers are attached here instead of in XAML so that eventsOff
            // removes them together with the rest.
            dgvParts.CellEditEnding += DgvParts_CellEditEnding;
            btnShowHide.Click += BtnShowHide_Click;
        }

        private void eventsOff()
        {
            // remove events
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vListData.Fabrication.partsChanged -= LooseParts_partsChanged;
            dgvParts.CellEditEnding -= DgvParts_CellEditEnding;
            btnShowHide.Click -= BtnShowHide_Click;
        }

        private void BtnShowHide_Click(object sender, EventArgs e)
        {
            // re-read database with new setting
            bShowHide = btnShowHide.Selected;
            // Example: selecting the toggle sets bShowHide to true, so the grid is reloaded with
            // read(false).
            reloadDataGrid();

        }

        private void LooseParts_partsChanged(string action)
        {
            reloadDataGrid();
        }


        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // there is a chance that loading happens too soon -- make sure page's data saved BEFORE calling this!
            reloadDataGrid();
            eventsOn();
            // This restores the toggle's look on a reload so that it matches the bShowHide value
            // the data was read with.
            btnShowHide.Selected = bShowHide;
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();

        }

        public void localize(string name = "")
        {
            hdrName.Header = res.Str("Name");
            hdrNotes.Header = res.Str("Notes");
            hdrQty.Header = res.Str("Qty");
            lblShowHide.Text = res.Str("Group by description");
            lblMsg.Text = res.Str("This tab shows make-on fittings imported from Revit or during import of a file.");
        }

        private void reloadDataGrid()
        {
            // refresh database
            dgvParts.ItemsSource = vListData.table.fabrication.read(!bShowHide).DefaultView;
            // Visibility follows the table's isEmpty flag.
            dgvParts.Visibility = vListData.table.fabrication.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Data.DataRow row = ((System.Data.DataRowView)dgvParts.CurrentItem).Row;
                // Deletes the fabrication row by its gid; in the grouped view that is one row of
                // the group.
                vListData.table.fabrication.delete((string)row["gid"]);
            }
            catch (Exception ex)
            {
                // A missing current row or a non-string gid ends here, so the delete fails with
                // only a log entry.
                log.warn(log.eApp.vList, "frame looseparts.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);

            // get info from row
            System.Data.DataRowView row = (System.Data.DataRowView)dgvParts.CurrentItem;
            // These columns describe the parent line, not the part itself; line_gid is the line's
            // key, not the part's gid.
            string lineName = (string)row["line_name"];
            string tableName = (string)row["table_name"];
            string gid = (string)row["line_gid"];

            // this is for showing appropriate line, in future could do a lot of things
            showMeError?.Invoke("show", tableName, lineName, gid);
        }

        private void DgvParts_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // get this field's gid (the table's index)
                System.Data.DataRowView row = (System.Data.DataRowView)dgvParts.CurrentItem ?? (System.Data.DataRowView)e.Row.Item;

                // Any column type other than a text column ends the edit without writing anything
                // to the table.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                if (row != null)
                {
                    string fieldName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                    // need current in case changed value and comboBox doesn't change options
                    object rowValue = ((System.Data.DataRowView)e.Row.Item).Row[fieldName];

                    // The edited text is compared with the stored value. Example: a stored integer
                    // 3 becomes "3" through Convert.ToString, so typing 3 again writes nothing.
                    object fieldValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                    string gid = (string)row["gid"];

                    // go to generic editCellinLine
                    if (Convert.ToString(rowValue) != (string)fieldValue)
                    {
                        // Writes by the row's gid and the binding path, which must match a
                        // fabrication table column.
                        vListData.table.fabrication.setLineFieldValue(gid, fieldName, (string)fieldValue);
                    }
                }

            }
            catch
            {
                // Any failure cancels the edit so the cell reverts to its stored value.
                e.Cancel = true;
            }
        }


    }
}
