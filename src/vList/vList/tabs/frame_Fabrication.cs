/*
 * Shows fabrication parts in a WPF data grid and keeps that grid in step with the shared
 * fabrication table. The page reloads the grid when it loads, when Fabrication.partsChanged fires
 * and when the grouping toggle is clicked. It writes committed text edits back to the table by gid
 * and deletes rows the same way. It raises the static showMeError event so another listener can
 * locate a part's line. Page_Loaded attaches the handlers and Page_Unloaded detaches them, so the
 * page gets no table events while it is unloaded.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vList.helpers;
using vListData;
using ZenbeRel;
using BelsaVia;

namespace vList.tabs
{
    public partial class frame_Fabrication : Page
    {
        /// <summary>
        /// Signature of showMeError: an action word, then the table name, line name and line gid of
        /// the row to locate.
        /// </summary>
        public delegate void showMeErrorDelegate(string action, string tableName, string lineName, string gid);


        /// <summary>
        /// Mirrors the toggle button, and reloadDataGrid passes its negation to
        /// table.fabrication.read. It lives on the instance, so Page_Loaded can restore the button
        /// after the page is unloaded and loaded again.
        /// </summary>
        public bool bShowHide { get; private set; }

        public string TreeTableName { get; private set; }

        /// <summary>
        /// Static, so one subscriber hears locate requests from every instance of this page.
        /// </summary>
        public static event showMeErrorDelegate showMeError;



        public frame_Fabrication()
        {
            InitializeComponent();

            localize();


        }



        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }



        /// <summary>
        /// Detaching first keeps a repeated Loaded from attaching each handler twice, which would
        /// reload the grid twice per change. Removing a handler that was never added does nothing
        /// in C#.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            Fabrication.partsChanged += LooseParts_partsChanged;

            dgvParts.CellEditEnding += DgvParts_CellEditEnding;

            btnShowHide.Click += BtnShowHide_Click;

        }



        private void eventsOff()
        {
            res.localizationEvent -= localize;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            Fabrication.partsChanged -= LooseParts_partsChanged;

            dgvParts.CellEditEnding -= DgvParts_CellEditEnding;

            btnShowHide.Click -= BtnShowHide_Click;
        }





        private void BtnShowHide_Click(object sender, EventArgs e)
        {
            bShowHide = btnShowHide.Selected;

            reloadDataGrid();
        }





        private void LooseParts_partsChanged(string action)
        {
            reloadDataGrid();
        }





        /// <summary>
        /// The grid is filled before the change handlers are attached, and the button is then set
        /// from the stored flag so its state matches the view just read.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            reloadDataGrid();

            eventsOn();

            btnShowHide.Selected = bShowHide;

            localize();
        }


        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }



        /// <summary>
        /// The name argument is ignored. It lets the method be attached to res.localizationEvent.
        /// </summary>
        public void localize(string name = "")
        {
            hdrName.Header = res.Str("Name");
            hdrNotes.Header = res.Str("Notes");
            hdrQty.Header = res.Str("Qty");
            lblShowHide.Text = res.Str("Group by description");
            lblMsg.Text = res.Str("This tab shows make-on fittings imported from Revit or during import of a file.");
            return;

        }





        /// <summary>
        /// Hides the grid while the table is empty and shows it again after the next reload finds
        /// rows.
        /// </summary>
        private void reloadDataGrid()
        {
            dgvParts.ItemsSource = table.fabrication.read(!bShowHide).DefaultView;

            dgvParts.Visibility = table.fabrication.isEmpty  ? Visibility.Collapsed : Visibility.Visible;
        }







        /// <summary>
        /// If no row is current, the cast yields null and .Row throws, and the error is only
        /// logged. The grid is not reloaded here; it changes only when Fabrication.partsChanged
        /// fires.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow thisRow = ((DataRowView)dgvParts.CurrentItem).Row;

                // Deletes the fabrication row by its gid; in the grouped view that is one row of
                // the group.
                table.fabrication.delete((string)thisRow["gid"]);
            }
            catch (Exception e1)
            {
                log.warn(log.eApp.vLIST, "frame looseparts.BtnDelete_MouseDown() ex:" + e1.Message);
            }
        }




        /// <summary>
        /// Takes the line identifiers from the current row and passes them on with action "show".
        /// The null-conditional call does nothing when no one subscribed.
        /// </summary>
        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);

            DataRowView dataRowView = (DataRowView)dgvParts.CurrentItem;

            string lineName = (string)dataRowView["line_name"];

            string tableName = (string)dataRowView["table_name"];

            string lineGid = (string)dataRowView["line_gid"];

            showMeError?.Invoke("show", tableName, lineName, lineGid);
        }




        /// <summary>
        /// Writes one committed text edit back to the fabrication table, keyed by the row's gid and
        /// the column's binding path.
        /// </summary>
        private void DgvParts_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Falls back to the edited row when the grid reports no current item.
                DataRowView dataRowView = (DataRowView)dgvParts.CurrentItem ?? (DataRowView)e.Row.Item;


                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                if (e.EditAction != DataGridEditAction.Commit) return;

                if (dataRowView != null)
                {
                    // The binding path is the DataTable column name, e.g. a column bound to
                    // "notes" yields "notes".
                    string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;  // oooo, so smooth

                    object newValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;

                    object oldValue = ((DataRowView)e.Row.Item).Row[columnName];

                    string thisGid = (string)dataRowView["gid"];

                    // Only a changed text is written.
                    if (Convert.ToString(oldValue) != (string)newValue)
                    {
                        // Convert.ToString turns a DBNull old value into "", so leaving an empty
                        // cell empty writes nothing. Changing "" to "A4" calls
                        // setLineFieldValue(gid, "notes", "A4").
                        table.fabrication.setLineFieldValue(thisGid, columnName, (string)newValue);
                    }
                }
            }
            catch
            {
                // Any failed cast or write cancels the end of the edit, so the cell stays in edit
                // mode instead of committing.
                e.Cancel = true;
            }


        }
    }





}
