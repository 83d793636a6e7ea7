/*
 * Drives the pressure reducing valve page: a grid bound to table.prv, a button to add a valve and,
 * when hosted from Revit, a button to pick nodes. Page_Loaded sets the labels, attaches handlers
 * through eventsOn and fills the grid, and Page_Unloaded detaches them. Cell edits are written
 * straight into table.prv, and its insert and delete notices refill the grid. Project, unit and
 * language changes relabel or reload the page, and error-locating messages for the prv table
 * switch the main window to this tab and select the record.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;

using configNameSpace;

using RevitCmdNameSpace;

using BelsaVia;
using vCalcData;
using ConvertMetricImperial = BelsaVia.ConvertMetricImperial;
using MsgBox = BelsaVia.MsgBox;
using DataGridViewUtils = BelsaVia.DataGridViewUtils;
using Exception = System.Exception;
using FrameUtils = BelsaVia.FrameUtils;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;

namespace vList.tabs
{
	/// <summary>
	/// interaction logic for frame prv.xaml
	/// </summary>  
	public partial class frame_prv : System.Windows.Controls.Page
	{
		/// <summary>
		/// Set on load from whether the navigation URI contains ?Revit; it decides the grid height
		/// and whether node picking is offered.
		/// </summary>
		bool pageSourceIsRevit;

		public frame_prv()
		{
			InitializeComponent();
			// The error-locating handlers attach here, once per instance, outside eventsOn and
			// eventsOff, so they stay attached while the page is unloaded.
			vCalc.tabs.frame_Messages.showMeError += Frame_Messages_showMeError;
			   vCalcData.Messages.showMeError += Frame_Messages_showMeError;

            FrameUtils.setVideoFrame(frameHelpVideo, configHA.title, 1001);
		}

        // if a file is opened, created, or closed, 
        // then the events must be restarted and the display refreshed
        void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Closing leaves the grid as it is; other changes relabel and refill it.
            if (action == "close")
                return;

            localize();
            bindControls();
			reloadDataGrid();

        }

        /// <summary>
        /// Detaches every handler that eventsOn attaches; detaching one that isn't attached has no
        /// effect, so this can run at any time.
        /// </summary>
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            PRV.prvChanged -= PRV_prvChanged;

            ConvertMetricImperial.massSystemChangedEvent -= Tab05_FixedFlowPrv_massSystemChangedEvent;

            // wpf controls
            btnAddPrvNew.Click -= btnAddPrvNew_Click;
            btnPickNodes.Click -= BtnPickNodes_Click;

            dgvPrv.MouseUp -= GridMouseUp;
            dgvPrv.CellEditEnding -= DgvPrv_CellEditEnding;
        }
        
        void eventsOn()
        {
            // Detaching first keeps a second load from attaching each handler twice and running it
            // twice per event.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            PRV.prvChanged += PRV_prvChanged;

            ConvertMetricImperial.massSystemChangedEvent += Tab05_FixedFlowPrv_massSystemChangedEvent;

            // wpf controls
            btnAddPrvNew.Click += btnAddPrvNew_Click;
            btnPickNodes.Click += BtnPickNodes_Click;

            dgvPrv.MouseUp += GridMouseUp;
            dgvPrv.CellEditEnding += DgvPrv_CellEditEnding;
        }

        private void Tab05_FixedFlowPrv_massSystemChangedEvent(long newMassSystem)
        {
			// The pressure header carries the unit string, so a unit change relabels before
			// refilling.
			localize();
            reloadDataGrid();
        }

        void BtnPickNodes_Click(object sender, System.EventArgs e)
        {
            // Picking needs a traced network, meaning at least one row in the node names table.
            if (table.nodeNames.dt != null && table.nodeNames.dt.Rows.Count > 0)
                HACommands.pickPrv(this);
            else
                MsgBox.Show("You must trace your pipe network before picking nodes",
                    System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

        }

        void DgvPrv_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit writes nothing.
            if (e.EditAction == System.Windows.Controls.DataGridEditAction.Cancel)
                return;
            try
            {
                var tb = e.EditingElement;
                DataRow dr = ((DataRowView)e.Row.Item).Row;
                var txt = ((TextBox)tb).Text;

                // The column's binding path is used as the table field name, so each editable
                // column must be a bound column whose path names a prv field and whose editor is a
                // TextBox.
                string an = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;


                // setRow must come first, because setFieldValue writes to the row last set. Any
                // failure, such as a cast or a rejected value, cancels the end of the edit and
                // leaves the cell in edit mode.
                table.prv.setRow(dr);
                table.prv.setFieldValue(an, txt);
            }
            catch
            {
                e.Cancel = true;
            }
        }

        void GridMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks outside a valid cell, or on a cell without a column, do nothing.
            if (((DataGrid)sender).CurrentCell.IsValid == false)
                return;
            if (((DataGrid)sender).CurrentCell.Column == null)
                return;
            // The column header text picks the action: LOC locates the valve's node, DEL deletes
            // the row, other columns do nothing, and exceptions from either action are swallowed.
            var t = ((DataGrid)sender).CurrentColumn.Header.ToString();

            try
            {
                switch (t)
                {
                    case "LOC":
                        ShowMe(sender, e);
                        break;
                    case "DEL":
                        DeleteItem(sender, e);
                        break;
                }
            }
            catch
            {
            }
        }

        void ShowMe(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r = (dgvPrv.CurrentItem as DataRowView).Row;
                // The row's node id goes both to the model view and to the node zoom event; a row
                // without a long node value is ignored through the catch.
                HACommands.showMe((long)r["node"], 2);
                table.nodeNames.CallNodeZoomEvent((long)r["node"]);
            }
            catch
            {
            }
        }

        void AddItem(object sender, MouseButtonEventArgs e)
        {
            table.prv.insert();
        }

        void DeleteItem(object sender, MouseButtonEventArgs e)
        {
            // Column 0 holds the row id. A nonzero isValidRow result ends the click without a
            // prompt, only Yes deletes, and delete failures are logged rather than rethrown.
            long q = (long)((DataRowView)((DataGrid)sender).CurrentItem).Row[0];
            if (table.prv.isValidRow(q) != 0) return;
            else

                if (MsgBox.Show("Are you sure you want to delete row #" + q.ToString() + "?",
                    System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                try
                {
                    table.prv.delete(q);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.userinterface, "tab05 DeleteItem() unable to delete? " + ex.Message, true);
                }
        }

        void PRV_prvChanged(string actionName, long id)
        {
            // Inserts and deletes refill the grid; updates leave it as is, and other action names
            // are ignored.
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

            if (actionName == "update")
            {
                return;
            }
        }

        #region BUTTON EVENT HANDLERS


        private void BtnAddFixedFlowNew_Click(object sender, System.EventArgs e)
        {
            table.fixedFlows.insert();
            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
            {
                if (MsgBox.Show(ZenbeRel.res.Str("You do not have a design area defined and a design area is required for calculations. Would you like to automatically create a design area now?"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                {
                    table.designAreas.insert("AutoGenerated", 0);
                }
            }
        }

        private void btnAddPrvNew_Click(object sender, System.EventArgs e)
        {
            // Clears the button's selected state, then adds a prv row.
            this.btnAddPrvNew.Selected = false;
            table.prv.insert();
        }
        #endregion

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Must be set before reloadDataGrid, which uses it for the pick button; a Revit host
            // also gets a shorter grid.
            pageSourceIsRevit = NavigationService.CurrentSource.ToString().Contains("?Revit");
            if (pageSourceIsRevit)
            {
                dgvPrv.Height = 150;
                dgvPrv.MaxHeight = 235;
            }

            localize();
            // Handlers attach on every load, and eventsOn clears the earlier ones first.
            eventsOn();
            reloadDataGrid();
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches handlers so an unloaded page stops reacting to project, unit, language and
            // prv changes.
            eventsOff();
        }

        #region ui functions

        public void localize(string name = "")
        {
            grpPrv.Header = ZenbeRel.res.Str("Pressure Reducing Valves");
            btnPickNodes.Text = "Pick nodes";
			
            hdrIdPrv.Header = "   " + ZenbeRel.res.Str("Id") + "   ";
            hdrNodePrv.Header = ZenbeRel.res.Str("Node");
            hdrMaxPressurePrv.Header = ZenbeRel.res.Str("Maximum") + System.Environment.NewLine + ZenbeRel.res.Str("Pressure") + System.Environment.NewLine + "[" + ConvertMetricImperial.strPsi + "]";

        }

        void bindControls()
        {
        }

        void reloadDataGrid()
        {
            // There is nothing to show until the prv table exists.
            if (table.prv == null)
                return;

            // refill the prv datagrid
            table.prv.read();
            // Re-reads the table, then binds its default view when it has rows; with no rows the
            // grid is collapsed rather than shown empty.
            if (table.prv.dt != null && table.prv.dt.Rows.Count > 0)
            {
                dgvPrv.ItemsSource = table.prv.dt.DefaultView;
                dgvPrv.Visibility = Visibility.Visible;
            }
            else
                dgvPrv.Visibility = Visibility.Collapsed;

            // Node picking is offered only when the page was opened from Revit.
            btnPickNodes.Visibility = pageSourceIsRevit ? Visibility.Visible : Visibility.Collapsed;

        }

        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            // Without a main window there is no tab to switch to.
            if (DalsaVia.appInfo.mainWindow == null)
                return;

            // Only errors for the prv table apply: the main tab switches to index 5 and the grid
            // is positioned on the record by its id and sort column.
            if (tableName == table.prv.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 5;
                DataGridViewUtils.PositionTovCalc(dgvPrv, recId, SortMemberPath);
            }
        }
        #endregion

    }
}
