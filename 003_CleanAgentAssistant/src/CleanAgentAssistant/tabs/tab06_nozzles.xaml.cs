/*
 * WPF page that lists the project's nozzles in a grid and lets the user add, choose, auto-balance,
 * delete, locate and edit them. Page_Loaded loads the grid, localizes the page and subscribes to
 * events, and Page_Unloaded unsubscribes. Most model, zone and calculation events lead to
 * Pipe_nozzleChangeEvent, which rereads the nozzle table and refreshes the totals, the entry mode
 * and the visibility of controls. Cell edits are written back through table.nozzle by the row's
 * rp_ein key. Discharge entry switches between amount and percentage through
 * table.plant.Dueseneingabe_proz.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ControlLib;
using CleanAgentAssistant.helpers;
using System.Windows.Media.Media3D;
using xWizard;
using ConvertMetricImperialCAA;
using GeometryCAA;
using ZenbeRel;
using VikingControls;
using System.Windows.Forms;
using xDesignManagerData;
using Calculations;
using BelsaVia;
using DesignManagerData;
using static ZenbeRel.res;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for tab06 nozzles.xaml
    /// </summary>
    public partial class Tab06_Nozzle : Page
    {
        public Tab06_Nozzle()
        {
            InitializeComponent();
        }
        #region events management
        /// <summary>
        /// Any action other than "close" relocalizes the page, and localize also refreshes the
        /// totals, entry mode and visibility.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
            localize();

        }
        /// <summary>
        /// make all event connections
        /// </summary>
        private void eventsOn()
        {
            // Detaching first lets eventsOn run more than once; removing a handler that is not
            // attached does nothing in C#, so each handler ends up attached once.
            eventsOff();
            PlantData.containerQtyValidateFillEvent += Plant_containerQtyValidateFillEvent;
            table.pipe.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            designManager.calculationProgressEvent += DesignManager_calculationProgressEvent;
            btnAutoCalc.Click += BtnAutoCalc_Click;
            btnChoose.Click += BtnChoose_Click;
            btnAdd.Click += btnAdd_Click;
            btnDelete.Click += BtnDelete_Click;
            btnEnterByAmountOrPercentage.Click += BtnEnterByAmountOrPercentage_Click;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
            dgvNozzle.CellEditEnding += DgvNozzle_CellEditEnding;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            res.localizationEvent += localize;
        }

        /// <summary>
        /// make all event disconnections
        /// </summary>
        private void eventsOff()
        {
            // Must cover the same subscriptions as eventsOn; any entry left out here keeps that
            // handler running after the page unloads.
            PlantData.containerQtyValidateFillEvent -= Plant_containerQtyValidateFillEvent;
            table.pipe.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            designManager.calculationProgressEvent -= DesignManager_calculationProgressEvent;
            btnAutoCalc.Click -= BtnAutoCalc_Click;
            btnChoose.Click -= BtnChoose_Click;
            btnAdd.Click -= btnAdd_Click;
            btnDelete.Click -= BtnDelete_Click;
            btnEnterByAmountOrPercentage.Click -= BtnEnterByAmountOrPercentage_Click;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
            dgvNozzle.CellEditEnding -= DgvNozzle_CellEditEnding;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            res.localizationEvent -= localize;
        }
        #endregion


        /// <summary>
        /// A config change can alter unit labels and column visibility, so headers are relocalized
        /// before the grid and summary labels are rebuilt.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
            reloadDataGrid();
            showFields();
            showEntryMode();
            showCalcDischargeAmount();
        }

        /// <summary>
        /// A zone change takes the same full refresh path as a nozzle change.
        /// </summary>
        private void SelneRix_zoneChangedEvent(string action)
        {
            Pipe_nozzleChangeEvent();
        }

        private void DesignManager_calculationProgressEvent(int step)
        {
            // Only step -1 triggers a refresh; any other progress step is ignored, so intermediate
            // steps don't reread the table.
            if (step == -1) Pipe_nozzleChangeEvent();
        }

        /// <summary>
        /// Central refresh: reload the grid from table.nozzle, then the specification total, the
        /// entry-mode header and the discharge total; reloadDataGrid and showFields both end in
        /// showHideAdd.
        /// </summary>
        private void Pipe_nozzleChangeEvent()
        {
            reloadDataGrid();
            showFields();
            showEntryMode();
            showCalcDischargeAmount();
        }

        /// <summary>
        /// A container quantity change only affects the specification total and control visibility,
        /// so the grid is not reread.
        /// </summary>
        private void Plant_containerQtyValidateFillEvent()
        {
            showFields();
        }

        #region worksheet load/initialize

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The table is loaded before localize so that showHideAdd sees current rows; handlers
            // are attached only after this initial refresh.
            bindControls();
            localize("");
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }


        private void bindControls()
        {
            reloadDataGrid();
        }
        /// <summary>
        /// localizes screen
        /// </summary>
        public void localize(string name = "")
        {
            // With no project open, all text and visibility updates are skipped and the controls
            // keep their previous content.
            if (fileManager.isNotOpened) return;
            lblTotalReqQty.Text = Str("Specification Quantity");
            btnAutoCalc.Text = Str("Auto Balance");

            grpNozzle.Header = Str("Nozzles");
            hdrDNr.Header = Str(table.nozzle.DNrStr);
            hdrRP_ein.Header = Str(table.nozzle.RP_einStr);
            hdrTyp.Header = Str(table.nozzle.TypStr);
            hdrBezeichnung.Header = Str(table.nozzle.BezeichnungStr);
            hdrSpruehwinkel.Header = Str(table.nozzle.SpruehwinkelStr);
            hdrArtikelnummer.Header = Str(table.nozzle.ArtikelnummerStr);
            // Unit-bearing headers append a line break and the bracketed unit symbol from
            // convertMetricImperialCAA, so they follow the current unit setting.
            hdrNennweiteText.Header = Str(table.nozzle.NennweiteStr) + Environment.NewLine + "[" + convertMetricImperialCAA.strInch + "]";
            hdrRaumteil.Header = Str(table.nozzle.RaumteilStr);
            hdrRaum.Header = Str(table.nozzle.RaumStr);
            // The zone header uses table.selneRix.strZone as it stands, without passing it through
            // Str.
            hdrZone.Header = table.selneRix.strZone;
            hdrAustrag_LM.Header = Str(table.nozzle.Austrag_LMStr) + Environment.NewLine + "[" + convertMetricImperialCAA.strLb + "]";
            hdrZeit.Header = Str(table.nozzle.ZeitStr) + Environment.NewLine + "[s]";
            hdrLaufzeitZurDuese.Header = Str(table.nozzle.LaufzeitZurDueseStr) + Environment.NewLine + "[s]";
            hdrL_v.Header = Str(table.nozzle.L_vStr) + Environment.NewLine + "[" + convertMetricImperialCAA.strFeet + "]";
            btnAdd.Text = Str("Add Nozzle");
            btnChoose.Text = Str("Choose Nozzle");
            btnDelete.Text = Str("Delete All Nozzles");
            // The whole format string, including its line break, is localized, and the unit symbol
            // is substituted for {0}.
            hdrAustragAmt.Header = string.Format(Str("Calculated \n [ {0} ]"), convertMetricImperialCAA.strLb);
            showFields();
            showEntryMode();
            showCalcDischargeAmount();
            showHideAdd();
        }
        private void showHideAdd()
        {
            // Without a main window there is no tab control to inspect, so nothing is shown or
            // hidden.
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            // The grid is collapsed when the table is missing or has no rows.
            dgvNozzle.Visibility = table.nozzle.dt == null || table.nozzle.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            var selectedTab = ((TabItem)DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem).Name;
            // The checks below and their messages run only while the nozzle tab is selected, or
            // when the tab has no name.
            if (selectedTab != null && selectedTab != "tabNozzle") return;
            bool bCollapseButtons = false;
            // Both checks always run, so both messages can be sent; either failure collapses the
            // add controls.
            if (table.pipe.unassignedNozzles().Count == 0)
            {
                MessageEvent.Send(Str("There are no pipe nodes available to assign to a nozzle."), 0);
                bCollapseButtons = true;
            }
            List<string> allRooms = table.room.allRoomsParts(true);
            if (allRooms == null || allRooms.Count == 0)
            {
                MessageEvent.Send(Str("There are no room(s) available to assign nozzles to. Please add rooms!"), 0);
                bCollapseButtons = true;
            }

            // Chained assignment gives the first column, Add, Choose and Delete the same
            // visibility; Delete is then overridden to follow the grid, so it shows whenever rows
            // exist.
            dgvNozzle.Columns[0].Visibility =
            btnAdd.Visibility = btnChoose.Visibility = btnDelete.Visibility = bCollapseButtons ? Visibility.Collapsed : Visibility.Visible;
            btnDelete.Visibility = dgvNozzle.Visibility;
            hdrAustragAmt.Visibility = table.config.pipeDetails == "on" ? Visibility.Visible : Visibility.Collapsed;
            btnChoose.Visibility = table.config.pipeDetails == "on" ? (bCollapseButtons ? Visibility.Collapsed : Visibility.Visible) : Visibility.Collapsed;
            btnChoose.Visibility = Visibility.Collapsed;
            // The entry-mode toggle and Auto Balance appear only when at least one nozzle row
            // exists.
            stkEnterby.Visibility = btnAutoCalc.Visibility = table.nozzle.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // For OXEO systems the time, run time and length columns are hidden.
            hdrZeit.Visibility = hdrLaufzeitZurDuese.Visibility = hdrL_v.Visibility = table.systemConfig.isOXEO ? Visibility.Collapsed : Visibility.Visible;
            hdrZone.Visibility = table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;
            hdrNennweiteText.Visibility = Visibility.Collapsed;
        }
        private void showFields()
        {
            // The format "####.#### " gives up to four decimals and no leading zero, e.g. 12.34567
            // becomes "12.3457 " and 0.5 becomes ".5 ", followed by the unit symbol.
            valTotalReqQty.Text = table.room.TotalQSpec.ToString("####.#### ") + convertMetricImperialCAA.strLb;
            showHideAdd();
        }
        /// <summary>
        /// Always returns true. The label stays empty for MX1230 systems or when there are no rows;
        /// otherwise it shows table.selneRix.TotalCalculatedAgentQty.
        /// </summary>
        private bool showCalcDischargeAmount()
        {
            lblTotalDischarge.Text = "";
            if (table.systemConfig.isMX1230) return true;

            if (table.nozzle.dt.Rows.Count == 0)
            {
                lblTotalDischarge.Text = "";
                return true;
            }
            double dDischargePercent, dTotalAgentUsed, dAgentDischargeByNozzle;
            dDischargePercent = table.plant.Dueseneingabe_proz;
            dTotalAgentUsed = table.room.TotalAgentQty;
            dAgentDischargeByNozzle = table.selneRix.TotalCalculatedAgentQty;

            lblTotalDischarge.Foreground = System.Windows.Media.Brushes.Black;
            // The format " ##0.## " rounds to two decimals and pads with spaces, e.g. 1234.567
            // becomes " 1234.57 ", which is placed between the localized text and the unit symbol.
            lblTotalDischarge.Text = String.Format(Str("Total Discharged Quantity{0}{1}"), dAgentDischargeByNozzle.ToString(" ##0.## "), convertMetricImperialCAA.strLb);
            // An empty message is sent after the total is shown.
            MessageEvent.Send("", 0);
            return true;
        }
        #endregion
        #region worksheet event handlers
        /// <summary>
        /// handle buttons event for auto calc
        /// </summary>
        private void BtnAutoCalc_Click(object sender, EventArgs e)
        {
            // Selected is cleared before autoCalc rebalances table.nozzle; only the entry-mode
            // header is refreshed here.
            btnAutoCalc.Selected = false;
            table.nozzle.autoCalc();
            showEntryMode();
        }

        private void BtnEnterByAmountOrPercentage_Click(object sender, EventArgs e)
        {
            // The toggle maps to 1 for percentage and 0 for amount; if that matches the stored
            // mode, nothing is recalculated.
            long iPercent = btnEnterByAmountOrPercentage.Selected ? 1 : 0;
            if (iPercent == table.plant.Dueseneingabe_proz) return;
            table.plant.Dueseneingabe_proz = iPercent;
            // Discharge values are recalculated for the new mode before the header and the total
            // are redrawn.
            table.nozzle.recalculateAustrag();
            showEntryMode();
            showCalcDischargeAmount();
        }

        private void showEntryMode()
        {
            // 0 means amount entry; any other stored value is shown as percentage.
            bool isAmount = (table.plant.Dueseneingabe_proz == 0);
            lblEnterByAmountOrPercentage.Text = isAmount ? Str("Input discharge as amount") : Str("Input discharge as %");
            btnEnterByAmountOrPercentage.Selected = !isAmount;
            hdrAustrag.Header = Str(table.nozzle.AustragStr);
            if (isAmount) hdrAustrag.Header += Environment.NewLine + " [ " + convertMetricImperialCAA.strLb + " ]";
            else hdrAustrag.Header += Environment.NewLine + " [ % ]";
        }

        /// <summary>
        /// the following event is not  fired until the control is actually updated
        /// </summary>
        private void DgvNozzle_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are never written to the table.
            if (e.EditAction == DataGridEditAction.Cancel) return;
            try
            {
                var element = (System.Windows.Controls.TextBox)e.EditingElement;
                // The cast expects a boxed long in rp_ein and a TextBox editor; any other type
                // throws and is handled by the catch below.
                long id = (long)((DataRowView)e.Row.Item).Row["rp_ein"];
                // The field name comes from the column's binding path, so one handler serves every
                // bound text column.
                string field = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string v = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                DataRowView d = (DataRowView)dgvNozzle.CurrentItem;
                // The current row view's pending edit is ended before the value is written by key
                // through setFieldValue.
                if (d != null) d.EndEdit();
                table.nozzle.setFieldValue(field, v, id);
            }
            catch (Exception ex)
            {
                // Any casting or write failure is logged and the edit still ends, so a bad
                // entry never locks the grid in edit mode.
                log.warn(log.eApp.CAA, "DgvNozzle_CellEditEnding :" + ex.Message);
                e.Cancel = false;
            }
        }

        private void reloadDataGrid()
        {
            // The grid is rebound to the DefaultView of whatever dt holds after read, so each
            // reload shows freshly read rows.
            table.nozzle.read(false);
            dgvNozzle.ItemsSource = table.nozzle.dt.DefaultView;
            hdrDueseArtnr.Visibility = Visibility.Collapsed;
            showHideAdd();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            // Only a Yes answer deletes; the reload afterwards also updates the grid and button
            // visibility.
            if (MsgBox.Show(Str("Are you sure you want to delete all nozzles?"), MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {
                table.nozzle.deleteAllNozzles();
                reloadDataGrid();
                showHideAdd();
            }
        }
        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Keys are unassigned nozzle nodes, and each value is the start node used below.
            Dictionary<long, long> unassignedNozzles = table.pipe.unassignedNozzles();

            if (unassignedNozzles.Count == 0)
            {
                MessageEvent.Send(Str("There are no pipe nodes available to assign to a nozzle."), 0);
                return;
            }
            List<string> allRooms = table.room.allRoomsParts(true);
            if (allRooms.Count == 0)
            {
                MsgBox.Show(Str("There are no rooms available to assign nozzles to. Please add rooms!"), MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            NozzleInfo.Info = new NozzleInfo();
            // The first unassigned node pre-fills the shared NozzleInfo.Info that the wizard page
            // reads and fills.
            NozzleInfo.Info.NozzleNodeId = Enumerable.First(unassignedNozzles.Keys);
            NozzleInfo.Info.NozzleNode = Enumerable.First(unassignedNozzles.Keys);
            NozzleInfo.Info.StartNode = unassignedNozzles[NozzleInfo.Info.NozzleNodeId];
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page7_CapToNozzle, true, null, false);

            // A null Room after the wizard means no nozzle was placed, so nothing is added.
            if (NozzleInfo.Info.Room == null) return;
            table.nozzleType.read();
            // The new row takes its part number, node, room and space from the wizard, with the
            // literal 0, -1 and 0 passed in between.
            table.nozzleType.NozzleTableAdd(
                NozzleInfo.Info.PartNumber,
                0,
                -1,
                NozzleInfo.Info.NozzleNode,
                0,
                NozzleInfo.Info.Room,
                NozzleInfo.Info.Space
                );

            // Auto balance runs right after adding, so the discharge distribution includes the new
            // nozzle.
            BtnAutoCalc_Click(null, null);
        }

        private void BtnChoose_Click(object sender, EventArgs e)
        {
            // The dialog is modal, and the grid is reread after it closes whatever the outcome.
            xAddNozzle newNozzle = new xAddNozzle();
            newNozzle.Owner = DalsaVia.appInfo.CAAMainWindow;
            newNozzle.ShowDialog();
            reloadDataGrid();
        }

        private void BtnAdd_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // btnAdd_Click uses neither argument, so passing null for the event args is harmless.
            btnAdd_Click(sender, null);
        }

        private void BtnDelete_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool bReload = false;
            var keyRow = dgvNozzle.SelectedItem;
            try
            {
                // The row comes from the clicked element's DataContext rather than the grid
                // selection, so the row whose button was pressed is deleted.
                DataRow r = ((System.Data.DataRowView)((FrameworkElement)sender).DataContext).Row;
                long nozzleId = (long)r["DNr"];
                long keyVal = (long)r["RP_ein"];
                if (MsgBox.Show(string.Format(Str("Are you sure you want to delete Id # {0}?"), nozzleId.ToString()), MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
                {
                    // The nozzle row is removed by DNr and its selneRix entry by RP_ein; the grid
                    // is reloaded only after a confirmed delete, while visibility is refreshed
                    // either way.
                    table.nozzle.deleteRow(nozzleId);
                    table.selneRix.deleteNozzle(keyVal);
                    bReload = true;
                }
                if (bReload) reloadDataGrid();
                showHideAdd();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.CAA, "BtnDelete_MouseUp :" + ex.Message);
            }
        }
        private void BtnLoc_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (dgvNozzle.CurrentItem == null) return;
            DataRow r = ((DataRowView)dgvNozzle.CurrentItem).Row;
            // Making the grid's current row current in table.nozzle lets RP_ein and DNr below
            // refer to it.
            table.nozzle.setRow(r);
            if (DalsaVia.appInfo.isRevit)
            {
                long designElementId = 0;

                // A result of 0 means no design element matches the nozzle's RP_ein, so a message
                // is shown and no navigation happens.
                designElementId = table.pipeEx.getElementId(-1, table.nozzle.RP_ein);
                if (designElementId == 0)
                {
                    MessageEvent.Send(Str("Nozzle was not found"), 0);
                    return;
                }
                RevitCmdNameSpace.xRevitDM.showMe(designElementId, 2);
            }
            else table.pipe.ZoomToPipeInDesign3D(table.nozzle.DNr + 1);
        }
        #endregion
    }
}
