/*
 * WPF page that shows the fixed-flow records from table.fixedFlows in a data grid and writes cell
 * edits back to that table. Load subscribes the page's handlers and unload removes them, while
 * reloads are driven by project changes, unit system changes and the table's insert or delete
 * notifications. Clicks in the "DEL" and "LOC" columns delete the clicked record or locate its
 * node in the model. Error navigation messages for this table select the page's tab and scroll the
 * grid to the record.
 */
using System;
using System.Linq;
using BelsaVia;
using vCalcData;
using ZenbeRel;
using System.Data;
using vCalc.helpers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using RevitNameSpace;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame_fixed_flow.xaml
    /// </summary>
    public partial class frame_fixed_flow : Page
    {
        #region Private Fields


        #endregion Private Fields

        #region Public Constructors

        public frame_fixed_flow()
        {
            InitializeComponent();

            // These two subscriptions are made only here, outside eventsOn/eventsOff, so unloading
            // the page does not remove them.
            vCalc.tabs.frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
            FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1004);

        }

        #endregion Public Constructors

        #region Public Methods

        #endregion Public Methods

        #region Private Methods

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action is ignored; any other project change refreshes labels and grid.
            if (action == "close") return;

            localize();
            bindControls();
            reloadDataGrid();
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            FixedFlows.fixedFlowChanged -= FixedFlows_fixedFlowChanged;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= Tab05_FixedFlowPrv_massSystemChangedEvent;

            btnAddFixedFlowNew.Click -= BtnAddFixedFlowNew_Click;
            btnPickNodes.Click -= BtnPickNodes_Click;

            dgvFixedFlow.MouseUp -= GridMouseUp;
            dgvFixedFlow.CellEditEnding -= DgvFixedFlow_CellEditEnding;
        }

        private void eventsOn()
        {
            // Removing a handler that is not attached does nothing in C#, so clearing first keeps
            // repeated loads from adding the same handler twice.
            eventsOff();

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            FixedFlows.fixedFlowChanged += FixedFlows_fixedFlowChanged;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += Tab05_FixedFlowPrv_massSystemChangedEvent;

            btnAddFixedFlowNew.Click += BtnAddFixedFlowNew_Click;
            btnPickNodes.Click += BtnPickNodes_Click;

            dgvFixedFlow.MouseUp += GridMouseUp;
            dgvFixedFlow.CellEditEnding += DgvFixedFlow_CellEditEnding;

        }

        private void Tab05_FixedFlowPrv_massSystemChangedEvent(long newMassSystem)
        {
            // Headers contain the strGpm and strPsi unit labels, so they are rebuilt along with
            // the grid when the unit system changes.
            localize();
            reloadDataGrid();
        }

        private void DgvFixedFlow_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit writes nothing back.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                //only pay attention if they actually changed something
                var tb = e.EditingElement;

                //update the apporpriate table
                //determine which table/row
                DataRow row = ((DataRowView)e.Row.Item).Row;

                //determine which column in the row
                DataGridBoundColumn bCol = (DataGridBoundColumn)e.Column;
                Binding b = (Binding)bCol.Binding;
                // The binding path of the edited column is used as the field name passed to
                // setFieldValue.
                string colname = b.Path.Path;

                //determine new value in column
                string newvalue = ((TextBox)e.EditingElement).Text;

                //takes integer tag (key)
                vCalcData.table.fixedFlows.setRow(row);
                // setRow must come first so the field value goes to the edited record. Any
                // exception here, including the casts when the editor is not a TextBox, sets
                // e.Cancel and the grid keeps the cell in edit mode.
                vCalcData.table.fixedFlows.setFieldValue(colname, newvalue);
            }
            catch
            {
                e.Cancel = true;
            }

        }

        private void GridMouseUp(object sender, MouseButtonEventArgs e)
        {

            // Clicks outside a valid cell, or on a row with no current column, do nothing.
            if (!(((DataGrid)sender).CurrentCell.IsValid)) return;

            //this will be null if there is nothing in the row selected so also quit
            if (((DataGrid)sender).CurrentCell.Column == null) return;
            string colHeader = ((DataGrid)sender).CurrentColumn.Header.ToString();

            try
            {
                // The column header text picks the action; clicks in other columns are ignored,
                // and exceptions from either action are swallowed.
                switch (colHeader)
                {
                    case "DEL":
                        DeleteItem(sender, e);
                        break;
                    case "LOC":
                        ShowMe(sender, e);
                        break;
                    default:
                        break;
                }
            }
            catch
            {
                //cell was probably not valid
            }
        }

        private void ShowMe(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r = ((DataRowView)dgvFixedFlow.CurrentItem).Row;
                // The row's "node" value is read as a 64-bit integer and passed to both the model
                // locate command and the node zoom event; any failure, such as no current row, is
                // swallowed.
                RevitCmdNameSpace.HACommands.showMe((Int64)r["node"], 2);
                table.nodeNames.CallNodeZoomEvent((long)r["node"]);
            }
            catch
            { }

        }

        private void AddItem(object sender, MouseButtonEventArgs e)
        {
            table.fixedFlows.insert();
        }

        private void DeleteItem(object sender, MouseButtonEventArgs e)
        {
            // Column 0 of the clicked row holds the record id. The delete goes ahead only when
            // isValidRow returns 0 and the user confirms.
            long id = (long)((DataRowView)((DataGrid)sender).CurrentItem).Row[0];
            if (table.fixedFlows.isValidRow(id) != 0) return;

            if (MsgBox.Show("Are you sure you want to delete row #" + id.ToString() + "?",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // The grid is not reloaded here; reloading happens in
                    // FixedFlows_fixedFlowChanged when it receives "delete". A failed delete is
                    // logged with log.fatal.
                    table.fixedFlows.delete(id);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "tab05 DeleteItem() unable to delete? " + ex.Message, true);
                }

            }
        }

        /// <summary>
        /// The FixedFlows record has changed
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="id"></param>
        private void FixedFlows_fixedFlowChanged(string actionName, long id)
        {
            // Only "insert" and "delete" reload the grid; any other action name is ignored.
            if (actionName == "insert")
            {
                reloadDataGrid();
                return;
            }
            if (actionName == "delete")
            {
                reloadDataGrid();
                return;
            }
        }

        private void BtnAddFixedFlowNew_Click(object sender, EventArgs e)
        {
            btnAddFixedFlowNew.Selected = false;
            // The record is inserted before the design area check, so it is added whether or not
            // the user accepts the prompt.
            table.fixedFlows.insert();

            //Check for a Design Area existance before proceeding
            if (table.designAreas.dt is null || table.designAreas.dt.Rows.Count == 0)
            {
                string strMsg1 = "You do not have a design area defined and a design area is " +
                    "required for calculations. Would you like to automatically create a design " +
                    "area now?";
                if (MsgBox.Show(res.Str(strMsg1),
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information) ==
                    System.Windows.Forms.DialogResult.Yes)
                {
                    // Runs only when the design area table is null or empty and the user answers
                    // Yes.
                    table.designAreas.insert("AutoGenerated", 0);
                }
            }
        }

        private void BtnAddPrvNew_Click(object sender, EventArgs e)
        {
            vCalcData.table.prv.insert();
        }

        private void BtnPickNodes_Click(object sender, EventArgs e)
        {
            //Check for a Pipe Network existance before proceeding
            // If no pipe network, exit and alert
            if (table.nodeNames.dt != null && table.nodeNames.dt.Rows.Count > 0)
            {
                RevitCmdNameSpace.HACommands.pickFixedFlow(this);
            }
            else
            {
                MsgBox.Show("You must trace your pipe network before picking nodes",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }


        private bool pageSourceIsRevit = false;
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Is the vCalc tab being opened from Revit?
            // https://stackoverflow.com/questions/993150/how-to-retrieve-the-inner-source-of-a-wpf-frame

            pageSourceIsRevit = this.NavigationService.CurrentSource.ToString().Contains("?Revit");
            if (pageSourceIsRevit)
            {
                // A page opened from Revit gets a shorter grid and group box.
                dgvFixedFlow.Height = 150;
                grpFixedFlow.MaxHeight = 235;
            }

            localize();

            //setup events
            eventsOn();
            reloadDataGrid();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            grpFixedFlow.Header = res.Str("Fixed flows");

            hdrId.Header = "   " + res.Str("Id") + "   ";
            hdrNode.Header = res.Str("Node");
            hdrRealFlow.Header = res.Str("Flow") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strGpm + "]";
            hdrPressure.Header = res.Str("Min. Pressure") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";

            //Buttons
            btnPickNodes.Text = res.Str("Pick nodes");

            btnAddFixedFlowNew.Text = res.Str("Add Fixed Flow");
        }

        private void bindControls()
        {

        }

        private void reloadDataGrid()
        {
            // The grid stays hidden when fixedFlows is null; that early return also leaves the
            // pick-nodes button visibility unchanged.
            dgvFixedFlow.Visibility = Visibility.Collapsed;
            if (table.fixedFlows == null) return;

            table.fixedFlows.read();

            // Clearing ItemsSource before assigning the refreshed view makes the grid bind again
            // to the data just read; the grid is shown only when at least one row exists.
            dgvFixedFlow.ItemsSource = null;
            if (table.fixedFlows.dt != null && table.fixedFlows.dt.Rows.Count > 0)
            {
                dgvFixedFlow.ItemsSource = table.fixedFlows.dt.DefaultView;
                dgvFixedFlow.Visibility = Visibility.Visible;
            }
            else
            {
                dgvFixedFlow.Visibility = Visibility.Collapsed;
            }

            //hide unused buttons
            btnPickNodes.Visibility = pageSourceIsRevit ? Visibility.Visible : Visibility.Collapsed;
        }



        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            if (DalsaVia.appInfo.mainWindow == null) return;

            // Messages for other tables are ignored; for this table the main window switches to
            // tab index 5 and the grid moves to the record id, using the given sort member path.
            if (tableName == table.fixedFlows.TableName)
            {
                // Display this tab 
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 5;

                DataGridViewUtils.PositionTovCalc(dgvFixedFlow, recId, SortMemberPath);
            }

        }

        #endregion Private Methods
    }
}
