/*
 * A WPF page that lists fixed-flow records from table.fixedFlows in a DataGrid and writes
 * committed cell edits back to that table. Page_Loaded sets labels, subscribes to data, unit and
 * project events through eventsOn, and fills the grid; Page_Unloaded removes those subscriptions
 * again. Clicks on the DEL and LOC columns delete a record or locate its node in the model.
 * reloadDataGrid re-reads the table after inserts, deletes, unit changes and project changes, and
 * shows the pick-nodes button only when the page was opened from Revit.
 */
using ControlLib;
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Shapes;
using BelsaVia;
using ZenbeRel;
using FenmeRia;
using VikingControls;
using vCalcData;
using System.IO;
using RevitNameSpace;
using RevitTraceUtils;

namespace vList.tabs
{
    public partial class frame_fixed_flow : Page
    {
        /// <summary>
        /// Set in Page_Loaded from the navigation URI; until then it is false, so the pick button
        /// stays hidden and the Revit sizes are not applied.
        /// </summary>
        bool pageSourceIsRevit = false;

        /// <summary>
        /// The two showMeError subscriptions are made once here and are not part of eventsOff, so
        /// they stay attached across page loads and unloads.
        /// </summary>
        public frame_fixed_flow()
        {
            InitializeComponent();

            vCalc.tabs.frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;

            FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1004);
        }

        /// <summary>
        /// Refreshes labels and the grid after a project change; a "close" action returns early
        /// with no refresh.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if (action == "close") return;
            localize();
            bindControls();
            reloadDataGrid();
        }

        /// <summary>
        /// Detaches every handler that eventsOn attaches; removing a handler that was never added
        /// has no effect, so this can run before anything is subscribed.
        /// </summary>
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            FixedFlows.fixedFlowChanged -= FixedFlows_fixedFlowChanged;
            ConvertMetricImperial.massSystemChangedEvent -= Tab05_FixedFlowPrv_massSystemChangedEvent;

            btnAddFixedFlowNew.Click -= BtnAddFixedFlowNew_Click;
            btnPickNodes.Click -= BtnPickNodes_Click;
            dgvFixedFlow.MouseUp -= GridMouseUp;
            dgvFixedFlow.CellEditEnding -= DgvFixedFlow_CellEditEnding;
        }

        private void eventsOn()
        {
            // Detaching first means a repeated Loaded event cannot attach a handler twice, which
            // would run each refresh twice.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            FixedFlows.fixedFlowChanged += FixedFlows_fixedFlowChanged;
            ConvertMetricImperial.massSystemChangedEvent += Tab05_FixedFlowPrv_massSystemChangedEvent;

            btnAddFixedFlowNew.Click += BtnAddFixedFlowNew_Click;
            btnPickNodes.Click += BtnPickNodes_Click;
            dgvFixedFlow.MouseUp += GridMouseUp;
            dgvFixedFlow.CellEditEnding += DgvFixedFlow_CellEditEnding;
        }

        /// <summary>
        /// Column headers include unit labels, so a unit-system change rebuilds them and reloads
        /// the grid.
        /// </summary>
        private void Tab05_FixedFlowPrv_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            reloadDataGrid();
        }

        /// <summary>
        /// Writes a committed edit back to the table: setRow selects the record from the edited
        /// DataRow first, then setFieldValue stores the raw text under the column's binding path.
        /// </summary>
        private void DgvFixedFlow_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                TextBox et = e.EditingElement as TextBox;

                DataRow dr = (e.Row.Item as DataRowView).Row;
                string dataPath = ((e.Column as DataGridBoundColumn).Binding as Binding).Path.Path;
                string txt = et.Text;

                table.fixedFlows.setRow(dr);
                table.fixedFlows.setFieldValue(dataPath, txt);
            }
            catch
            {
                // Any failure, such as a non-TextBox editor leaving et null or setFieldValue
                // throwing, sets e.Cancel, which keeps the cell in editing mode.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Dispatches on the current column's header text: "DEL" deletes the row and "LOC" locates
        /// its node; other columns do nothing, and any exception is swallowed.
        /// </summary>
        private void GridMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks that leave no valid current cell or column, such as on headers or empty
            // space, are ignored.
            if (!((DataGrid)sender).CurrentCell.IsValid) return;

            DataGridCellInfo dgc = ((DataGrid)sender).CurrentCell;
            if (dgc.Column == null) return;
            
            string colHeader = ((string)((DataGrid)sender).CurrentColumn.Header.ToString());

            try
            {
                switch (colHeader)
                {
                    case "DEL": DeleteItem(sender, e); return;
                    case "LOC": ShowMe(sender, e); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the row's "node" value, which must be a boxed long for the cast, highlights that
        /// node in Revit and raises the node zoom event; any failure is ignored.
        /// </summary>
        private void ShowMe(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow substation = (dgvFixedFlow.CurrentItem as DataRowView).Row;

                RevitCmdNameSpace.HACommands.showMe((long)substation["node"], 2);
                table.nodeNames.CallNodeZoomEvent((long)substation["node"]);
            }
            catch { }
        }

        private void AddItem(object sender, MouseButtonEventArgs e)
        {
            table.fixedFlows.insert();
        }

        /// <summary>
        /// The id comes from the first column of the current row; a nonzero isValidRow result ends
        /// the method with no message and no deletion.
        /// </summary>
        private void DeleteItem(object sender, MouseButtonEventArgs e)
        {
            long id = 0L;
            id = (long)((DataRowView)((DataGrid)sender).CurrentItem).Row[0];

            if (table.fixedFlows.isValidRow(id) != 0) return;

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete row #" + id.ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.fixedFlows.delete(id);
                }
                catch (Exception ex)
                {
                    // Delete failures are logged with the exception message instead of being
                    // rethrown.
                    BelsaVia.log.fatal(BelsaVia.log.eApp.IN , "tab05 DeleteItem() unable to delete? " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Only "insert" and "delete" trigger a reload; any other action name leaves the grid as it
        /// is.
        /// </summary>
        private void FixedFlows_fixedFlowChanged(string actionName, long id)
        {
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
            table.fixedFlows.insert();

            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
            {
                string msg = res.Str("You do not have a design area defined and a design area is required for calculations. Would you like to automatically create a design area now?");
                if (BelsaVia.MsgBox.Show(msg, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                {
                    table.designAreas.insert("AutoGenerated", 0L);
                }
            }
        }

        private void BtnAddPrvNew_Click(object sender, EventArgs e)
        {
            table.prv.insert();
        }

        /// <summary>
        /// Picking needs traced nodes; with no nodeNames rows the user is told to trace the network
        /// first.
        /// </summary>
        private void BtnPickNodes_Click(object sender, EventArgs e)
        {
            if (table.nodeNames.dt != null && table.nodeNames.dt.Rows.Count > 0)
            {
                RevitCmdNameSpace.HACommands.pickFixedFlow(this);
            }
            else
            {
                BelsaVia.MsgBox.Show("You must trace your pipe network before picking nodes", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Pages opened from Revit get a shorter grid and group box. localize runs first for the
        /// headers, eventsOn next, then the grid is filled.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            pageSourceIsRevit = NavigationService.CurrentSource.ToString().Contains("?Revit");

            if (pageSourceIsRevit)
            {
                this.dgvFixedFlow.Height = 150;
                this.grpFixedFlow.MaxHeight = 235;
            }

            localize();
            eventsOn();
            reloadDataGrid();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Sets header texts from resources; the flow and pressure headers put the current unit
        /// label in brackets on a second line.
        /// </summary>
        public void localize(string name = "")
        {
            this.grpFixedFlow.Header = res.Str("Fixed flows");

            this.hdrId.Header = "   " + res.Str("Id") + "   ";
            this.hdrNode.Header = res.Str("Node");
            this.hdrRealFlow.Header = res.Str("Flow") + Environment.NewLine + "[" + ConvertMetricImperial.strGpm + "]";
            this.hdrPressure.Header = res.Str("Min. Pressure") + Environment.NewLine + "[" + ConvertMetricImperial.strPsi + "]";
            btnPickNodes.Text = res.Str("Pick nodes");
            btnAddFixedFlowNew.Text = res.Str("Add Fixed Flow");
        }

        private void bindControls()
        {
        }

        /// <summary>
        /// Re-reads fixed flows and shows the grid only when there are rows. ItemsSource is cleared
        /// before being reassigned so the grid rebinds even when DefaultView is the same object as
        /// before. With a null table it returns with the grid hidden and the pick button's
        /// visibility unchanged.
        /// </summary>
        private void reloadDataGrid()
        {
            dgvFixedFlow.Visibility = Visibility.Collapsed;
            if (table.fixedFlows == null) return;

            table.fixedFlows.read();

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

            btnPickNodes.Visibility = pageSourceIsRevit ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Handles "show me" requests from the message lists for fixed-flow records: it selects
        /// main tab index 5 and moves the grid to recId using SortMemberPath. Requests for other
        /// tables, or made before the main window exists, are ignored.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            if (DalsaVia.appInfo.mainWindow == null) return;

            if (tableName == table.fixedFlows.TableName)
            {

                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 5;
                DataGridViewUtils.PositionTovCalc(dgvFixedFlow, recId, SortMemberPath);
            }
        }
    }
}
