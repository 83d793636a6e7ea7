/*
 * A WPF page that lists pressure reducing valves from table.prv in an editable grid. Page_Loaded
 * decides whether the page is hosted from Revit, localizes it, subscribes to events and fills the
 * grid. Page_Unloaded drops those subscriptions again. Edits go back to table.prv cell by cell.
 * Clicks in the LOC and DEL columns show or delete a valve. Inserts and deletes reported by PRV,
 * and project or unit changes, reload the grid from the table.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vCalc;
using vCalc.helpers;
using vCalc.tabs;
using vCalcData;
using BelsaVia;
using ControlLib;
using ZenbeRel;

namespace vList.tabs
{
    public partial class frame_prv : Page
    {
        /// <summary>
        /// Set in Page_Loaded from the navigation URI and read by reloadDataGrid, so Page_Loaded
        /// has to set it before its first reload.
        /// </summary>
        private bool pageSourceIsRevit;
        public frame_prv()
        {
            InitializeComponent();
            // These two subscriptions are made once here and are not part of eventsOff, so they
            // stay active across unload and reload.
            frame_Messages.showMeError += Frame_Messages_showMeError; // listen to messages for showMe
            Messages.showMeError += Frame_Messages_showMeError;
            FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1001);
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Ignores project close. Any other change re-reads the labels and the grid.
            if (action == "close")
                return;
            localize();
            bindControls();
            reloadDataGrid();
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            PRV.prvChanged -= PRV_prvChanged;
            ConvertMetricImperial.massSystemChangedEvent -= Tab05_FixedFlowPrv_massSystemChangedEvent;
            btnAddPrvNew.Click -= BtnAddPrvNew_Click; // new style.
            btnPickNodes.Click -= BtnPickNodes_Click;
            dgvPrv.MouseUp -= GridMouseUp;
            dgvPrv.CellEditEnding -= DgvPrv_CellEditEnding;
        }
        private void eventsOn()
        {
            // Removing first means repeated Loaded events leave exactly one subscription per
            // handler. Removing a handler that is not attached does nothing.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            PRV.prvChanged += PRV_prvChanged;
            ConvertMetricImperial.massSystemChangedEvent += Tab05_FixedFlowPrv_massSystemChangedEvent;
            btnAddPrvNew.Click += BtnAddPrvNew_Click; // new pattern
            btnPickNodes.Click += BtnPickNodes_Click;
            dgvPrv.MouseUp += GridMouseUp;
            dgvPrv.CellEditEnding += DgvPrv_CellEditEnding;
        }

        /// <summary>
        /// The pressure column header includes the unit string, so a unit switch needs a new header
        /// as well as reloaded values.
        /// </summary>
        private void Tab05_FixedFlowPrv_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            reloadDataGrid();
        }

        private void BtnPickNodes_Click(object sender, EventArgs e)
        {
            // Picking in Revit needs traced node names. Without any rows, only a message is shown.
            if (table.nodeNames.dt != null && table.nodeNames.dt.Rows.Count > 0)
            {
                RevitCmdNameSpace.HACommands.pickPrv(this);
            }
            else
            {
                MsgBox.Show("You must trace your pipe network before picking nodes", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Writes the edited text into the row's field named by the column's binding path. setRow
        /// has to come before setFieldValue, so the value goes to that row.
        /// </summary>
        private void DgvPrv_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                var element = e.EditingElement;
                DataRow dr = ((DataRowView)e.Row.Item).Row;
                string bindingName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string content = ((TextBox)e.EditingElement).Text;
                table.prv.setRow(dr);
                table.prv.setFieldValue(bindingName, content);
            }
            catch
            {
                // Any failure, including an editor that is not a TextBox or a column without a
                // binding, cancels the commit and keeps the cell in edit mode.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Dispatches on the column header text, so these headers have to stay exactly "LOC" and
        /// "DEL". Errors from either action are swallowed.
        /// </summary>
        private void GridMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender as DataGrid).CurrentCell.IsValid)
            {
                return;
            }
            if ((sender as DataGrid).CurrentCell.Column == null)
            {
                return;
            }
            string header = (sender as DataGrid).CurrentColumn.Header.ToString();
            try
            {
                switch (header)
                {
                    case "LOC": ShowMe(sender, e); break;
                    case "DEL": DeleteItem(sender, e); break;
                }
            }
            catch
            {
            }
        }
        private void ShowMe(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvPrv.CurrentItem).Row;
                // Highlights the row's node in Revit and then raises the zoom event for the same
                // node id.
                RevitCmdNameSpace.HACommands.showMe((long)dr["node"], MapManager.MapObjectType.node);
                table.nodeNames.CallNodeZoomEvent((long)dr["node"]);
            }
            catch
            {
            }
        }
        private void AddItem(object sender, MouseButtonEventArgs e)
        {
            table.prv.insert();
        }
        private void DeleteItem(object sender, MouseButtonEventArgs e)
        {
            // The first column holds the record id that is passed to isValidRow and delete.
            long index = (long)((DataRowView)(sender as DataGrid).CurrentItem).Row[0];
            // Any non-zero result from isValidRow ends the delete silently, with no prompt.
            if (table.prv.isValidRow(index) != 0)
                return;

            if (MsgBox.Show("Are you sure you want to delete row #" + index.ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.prv.delete(index);
                }
                catch (Exception e1)
                {
                    // A failed delete is logged, and the grid is left as it was.
                    log.fatal(log.eApp.vCalc60, "tab05 DeleteItem() unable to delete? " + e1.Message, true);
                }
            }
        }


        //============================================================
        private void PRV_prvChanged(string actionName, long id)
        {
            // Only insert and delete reload the grid. Any other action name leaves it unchanged.
            if (actionName == "insert")
            {
                reloadDataGrid();
            }
            else if (actionName == "delete")
            {
                reloadDataGrid();
            }
        }

        //============================================================
        // new format as we have a different format of control.
        private void BtnAddFixedFlowNew_Click(object sender, EventArgs e)
        {
            table.fixedFlows.insert();
            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
            {
                var result = MsgBox.Show(res.Str("You do not have a design area defined and a design area is required for calculations. Would you like to automatically create a design area now?"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
                if (result == System.Windows.Forms.DialogResult.Yes)
                    table.designAreas.insert("AutoGenerated", 0);
            }
        }
        private void BtnAddPrvNew_Click(object sender, EventArgs e)
        {
            // Clears the button's selected state before inserting a new valve row.
            btnAddPrvNew.Selected = false;
            table.prv.insert();
        }
        //============================================================
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The way we determine if we are inside Revit or not was made to work with the pre-addin code where frames were hard coded for
            // loading both within Revit and outside Revit.
            // the continued existence of the "?Revit" stuff is a byproduct of the old way of doing things.

            // see if the referring page was Tab01 if it was refered to as revit
            pageSourceIsRevit = NavigationService.CurrentSource.ToString().Contains("?Revit") ? true : false;
            // Under Revit the grid gets a smaller height and a height cap.
            if (pageSourceIsRevit)
            {
                dgvPrv.Height = 150;
                dgvPrv.MaxHeight = 235;
            }
            // Labels come before event hookup and the first reload, so the grid appears with
            // localized headers.
            localize();
            eventsOn();
            reloadDataGrid();
        }
        /// <summary>
        /// Detaches the handlers that eventsOn attached.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        // localize - goes back and sets the control captions to the internationalized strings from res
        public void localize(string name = "")
        {
            // The name argument is ignored. It only lets this method match the localizationEvent
            // signature.
            grpPrv.Header = res.Str("Pressure Reducing Valves");
            hdrIdPrv.Header = "   " + res.Str("Id") + "   "; // extra space around it to bump it out for the column.
            hdrNodePrv.Header = res.Str("Node");
            hdrMaxPressurePrv.Header = res.Str("Maximum") + Environment.NewLine + res.Str("Pressure") + Environment.NewLine + "[" + ConvertMetricImperial.strPsi + "]";
            btnPickNodes.Text = "Pick nodes";
        }
        private void bindControls()
        {
        }
        private void reloadDataGrid()
        {
            // Re-reads the table before binding. An empty table hides the grid instead of showing
            // an empty one.
            if (table.prv == null) return;
            table.prv.read();
            if (table.prv.dt != null && table.prv.dt.Rows.Count > 0)
            {
                dgvPrv.ItemsSource = table.prv.dt.DefaultView;
                dgvPrv.Visibility = Visibility.Visible;
            }
            else
            {
                dgvPrv.Visibility = Visibility.Collapsed;
            }
            // The pick button is shown only when the page was reached from Revit.
            btnPickNodes.Visibility = pageSourceIsRevit ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Jumps to a message's record when it belongs to the valve table, and does nothing if no
        /// main window exists.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            // do not try to show messages if DalsaVia.appInfo.mainWindow is null?
            if (DalsaVia.appInfo.mainWindow == null)
                return;

            if (tableName == table.prv.TableName)
            {
                // Switches the main window to this page's tab, then moves the grid to the record
                // and sort column given.
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 5;
                DataGridViewUtils.PositionTovCalc(dgvPrv, recId, SortMemberPath);
            }
        }
    }
}
