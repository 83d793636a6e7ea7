/*
 * Shows the project's nozzle table in an editable data grid and lets the user add, choose, edit,
 * delete, locate and auto-balance nozzles, and switch discharge entry between amount and percent.
 * Page_Loaded binds the grid, sets the localized texts and then subscribes to data, config, zone,
 * calculation and button events, and Page_Unloaded unsubscribes them all. Most change events go
 * through one refresh chain: reload the table, then update the totals, the entry-mode header and
 * the discharged total. showHideAdd runs at the end of most of these steps and sets what is
 * visible from the current row count, config and selected main tab. State is shared through
 * xDesignManagerData.table, chiefly the nozzle DataTable and plant.Dueseneingabe_proz.
 */
using ControlLib;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using xWizard;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for tab06 nozzles.xaml
    /// </summary>
    public partial class Tab06_Nozzle : System.Windows.Controls.Page
    {
        //*******************************************************************************************
        #region Form
        public Tab06_Nozzle()
        {
            // Events are not subscribed here; Page_Loaded does that, so handlers live only while
            // the page is loaded.
            InitializeComponent();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closing project needs no relabeling, so it returns early; any other action
            // relocalizes, which also refreshes the totals and visibility.
            if (action == "close")
            {return;}

            localize("");
        }
        #endregion
        //*******************************************************************************************
        #region Events
        //*******************************************************************************************
        private void eventsOn()
        {
            // Removing first keeps a second Loaded from adding every handler twice, and removing a
            // handler that was never added does nothing.
            eventsOff();
            xDesignManagerData.PlantData.containerQtyValidateFillEvent += Plant_containerQtyValidateFillEvent;

            // Pipe and nozzle table changes both route to the same full refresh.
            xDesignManagerData.table.pipe.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            xDesignManagerData.table.nozzle.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            Calculations.designManager.calculationProgressEvent += DesignManager_calculationProgressEvent;

            btnAutoCalc.Click += BtnAutoCalc_Click;
            btnChoose.Click += BtnChoose_Click;
            btnAdd.Click += btnAdd_Click;
            btnDelete.Click += BtnDelete_Click;
            btnEnterByAmountOrPercentage.Click += BtnEnterByAmountOrPercentage_Click;

            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
            dgvNozzle.CellEditEnding += DgvNozzle_CellEditEnding;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            res.localizationEvent += localize;
        }

        private void eventsOff()
        {
            xDesignManagerData.PlantData.containerQtyValidateFillEvent -= Plant_containerQtyValidateFillEvent;

            xDesignManagerData.table.pipe.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            xDesignManagerData.table.nozzle.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            Calculations.designManager.calculationProgressEvent -= DesignManager_calculationProgressEvent;

            btnAutoCalc.Click -= BtnAutoCalc_Click;
            btnChoose.Click -= BtnChoose_Click;
            btnAdd.Click -= btnAdd_Click;
            btnDelete.Click -= BtnDelete_Click;
            btnEnterByAmountOrPercentage.Click -= BtnEnterByAmountOrPercentage_Click;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            DesignManagerData.SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
            dgvNozzle.CellEditEnding -= DgvNozzle_CellEditEnding;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            res.localizationEvent -= localize;
        }

        /// <summary>
        /// A config change can alter units, labels and the options showHideAdd reads, so texts are
        /// redone before the grid and totals are refreshed.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize("");
            reloadDataGrid();
            showFields();
            showEntryMode();
            showCalcDischargeAmount();
        }

        private void SelneRix_zoneChangedEvent(string action)
        { Pipe_nozzleChangeEvent(); }

        private void DesignManager_calculationProgressEvent(int step)
        {
            // Only step -1 triggers a refresh; every other progress step is ignored.
            if (step == -1)
            {Pipe_nozzleChangeEvent();}
        }

        private void Pipe_nozzleChangeEvent()
        {
            // Reloading comes first so the later steps read the fresh DataTable and its row count.
            reloadDataGrid();
            showFields();
            showEntryMode();
            showCalcDischargeAmount();
        }

        private void Plant_containerQtyValidateFillEvent()
        {showFields();}
        #endregion
        //*******************************************************************************************
        #region Support
        //*******************************************************************************************
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is bound before localize because localize ends in showHideAdd, which reads
            // the nozzle row count.
            bindControls();
            localize("");
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {eventsOff();}

        private void bindControls()
        { reloadDataGrid();}

        public void localize(string name = "")
        {
            // With no project open there is no table data to label, so nothing is changed; the
            // name argument is not used in the body and only matches the localization event's
            // signature.
            if (helpers.fileManager.isNotOpened)
            {
                return;
            }

            lblTotalReqQty.Text = res.Str("Specification Quantity");
            btnAutoCalc.Text = res.Str("Auto Balance");
            grpNozzle.Header = res.Str("Nozzles");
            hdrDNr.Header = res.Str(xDesignManagerData.table.nozzle.DNrStr);
            hdrRP_ein.Header = res.Str(xDesignManagerData.table.nozzle.RP_einStr);
            hdrTyp.Header = res.Str(xDesignManagerData.table.nozzle.TypStr);
            hdrBezeichnung.Header = res.Str(xDesignManagerData.table.nozzle.BezeichnungStr);
            hdrSpruehwinkel.Header = res.Str(xDesignManagerData.table.nozzle.SpruehwinkelStr);
            hdrArtikelnummer.Header = res.Str(xDesignManagerData.table.nozzle.ArtikelnummerStr);
            // Headers that show a value get its unit on a second line in brackets, taken from the
            // metric/imperial converter so they follow the current unit system.
            hdrNennweiteText.Header = (res.Str(xDesignManagerData.table.nozzle.NennweiteStr) + Environment.NewLine + "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]");
            hdrRaumteil.Header = res.Str(xDesignManagerData.table.nozzle.RaumteilStr);
            hdrRaum.Header = res.Str(xDesignManagerData.table.nozzle.RaumStr);
            hdrZone.Header = xDesignManagerData.table.selneRix.strZone;
            hdrAustrag_LM.Header = (res.Str(xDesignManagerData.table.nozzle.Austrag_LMStr) + Environment.NewLine + "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]");
            hdrZeit.Header = (res.Str(xDesignManagerData.table.nozzle.ZeitStr) + Environment.NewLine + "[s]");
            hdrLaufzeitZurDuese.Header = (res.Str(xDesignManagerData.table.nozzle.LaufzeitZurDueseStr) + Environment.NewLine + "[s]");
            hdrL_v.Header = (res.Str(xDesignManagerData.table.nozzle.L_vStr) + Environment.NewLine + "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]");

            btnAdd.Text = res.Str("Add Nozzle");
            btnChoose.Text = res.Str("Choose Nozzle");
            btnDelete.Text = res.Str("Delete All Nozzles");
            // The localized format string holds the line break and a {0} slot that receives the
            // weight unit.
            hdrAustragAmt.Header = string.Format(res.Str("Calculated \n [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);

            showFields();
            showEntryMode();
            showCalcDischargeAmount();
            showHideAdd();
        }

        private void showHideAdd()
        {
            // Without the main window neither the grid visibility nor the tab check can be set, so
            // nothing changes.
            if (DalsaVia.appInfo.CAAMainWindow == null) { return; }

            // An empty or missing table hides the grid, whichever tab is open.
            dgvNozzle.Visibility = (xDesignManagerData.table.nozzle.dt == null || xDesignManagerData.table.nozzle.dt.Rows.Count == 0) ? Visibility.Collapsed : Visibility.Visible;

            // The warnings and button states below are only applied while the nozzle tab is the
            // selected main tab, so other tabs get no messages from here.
            if (((TabItem)DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem).Name != "tabNozzle")
            {return;}

            // need at least one available pipe node
            bool bDisable = false;
            // unassignedNozzles returns a dictionary; an empty one means no free pipe node, which
            // disables adding.
            if (xDesignManagerData.table.pipe.unassignedNozzles().Count == 0)
            {
                MessageEvent.Send(res.Str("There are no pipe nodes available to assign to a nozzle."));
                bDisable = true;
            }

            // need a room
            System.Collections.Generic.List<string> roomParts = xDesignManagerData.table.room.allRoomsParts(true);
            // A null list counts the same as an empty one, so either disables adding.
            if (roomParts == null || roomParts.Count == 0)
            {
                MessageEvent.Send(res.Str("There are no room(s) available to assign nozzles to. Please add rooms!"));
                bDisable = true;
            }

            // The chained assignment gives all four the same value, but the next lines override
            // it: Delete follows the grid's visibility, and Choose ends up collapsed whichever
            // branch the pipe-details check takes.
            dgvNozzle.Columns[0].Visibility = btnChoose.Visibility = btnAdd.Visibility = btnDelete.Visibility = bDisable ? Visibility.Collapsed : Visibility.Visible;
            btnDelete.Visibility = dgvNozzle.Visibility;
            hdrAustragAmt.Visibility = xDesignManagerData.table.config.pipeDetails == "on" ? Visibility.Visible : Visibility.Collapsed;
            btnChoose.Visibility = xDesignManagerData.table.config.pipeDetails == "on" ? (bDisable ? Visibility.Collapsed : Visibility.Visible) : Visibility.Collapsed;
            btnChoose.Visibility = Visibility.Collapsed;
            // Entry-mode controls and Auto Balance only show when at least one nozzle row exists.
            stkEnterby.Visibility = btnAutoCalc.Visibility = xDesignManagerData.table.nozzle.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // For OXEO systems the time, run-time and length columns are hidden; the zone column
            // only shows for multi-zone designs.
            hdrZeit.Visibility = hdrLaufzeitZurDuese.Visibility = hdrL_v.Visibility = xDesignManagerData.table.systemConfig.isOXEO ? Visibility.Collapsed : Visibility.Visible;
            hdrZone.Visibility = xDesignManagerData.table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;
            hdrNennweiteText.Visibility = Visibility.Collapsed;
        }

        private void showFields()
        {
            // The custom format rounds to four decimals and drops trailing zeros, e.g. 12.34567
            // gives "12.3457 " followed by the unit.
            valTotalReqQty.Text = xDesignManagerData.table.room.TotalQSpec.ToString("####.#### ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
            showHideAdd();
        }

        /// <summary>
        /// Every path returns true. The label is cleared first so an early return leaves it empty,
        /// as for MX1230 systems or an empty table.
        /// </summary>
        private bool showCalcDischargeAmount()
        {
            lblTotalDischarge.Text = "";

            if (xDesignManagerData.table.systemConfig.isMX1230) { return true; }

            if(xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
            {
                lblTotalDischarge.Text = "";
                return true;
            }

            double kgTrigger = xDesignManagerData.table.plant.Dueseneingabe_proz;
            double spezQsum = xDesignManagerData.table.room.TotalAgentQty;
            double calcQsum = xDesignManagerData.table.selneRix.TotalCalculatedAgentQty;

            lblTotalDischarge.Foreground = System.Windows.Media.Brushes.Black;
            // The format " ##0.## " keeps at least one integer digit and up to two decimals, e.g.
            // 3.456 shows " 3.46 " and 0 shows " 0 ".
            lblTotalDischarge.Text = string.Format(res.Str("Total Discharged Quantity{0}{1}"), calcQsum.ToString(" ##0.## "), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
            MessageEvent.Send("");
            return true;
        }
        #endregion
        //*******************************************************************************************
        #region Events
        //*******************************************************************************************
        private void BtnAutoCalc_Click(object sender, EventArgs e)
        {
            // The button is deselected before balancing; only the entry-mode header is redrawn
            // here.
            btnAutoCalc.Selected = false;
            xDesignManagerData.table.nozzle.autoCalc();
            showEntryMode();
        }

        private void BtnEnterByAmountOrPercentage_Click(object sender, EventArgs e)
        {
            // Any Selected value other than false maps to mode 1 (percent), false maps to 0
            // (amount).
            int newEntryMode = btnEnterByAmountOrPercentage.Selected != false ? 1 : 0;
            // An unchanged mode returns early so the discharge values are not recalculated for
            // nothing.
            if (newEntryMode == xDesignManagerData.table.plant.Dueseneingabe_proz)
            { return; }

            xDesignManagerData.table.plant.Dueseneingabe_proz = newEntryMode;

            // The mode is stored before recalculation so recalculateAustrag sees the new setting.
            xDesignManagerData.table.nozzle.recalculateAustrag();
            showEntryMode();
            showCalcDischargeAmount();
        }

        private void showEntryMode()
        {
            // Mode 0 means amount; any other value is shown as percent.
            bool bAmount = (xDesignManagerData.table.plant.Dueseneingabe_proz == 0) ? true : false;
            lblEnterByAmountOrPercentage.Text = bAmount == true ? res.Str("Input discharge as amount") : res.Str("Input discharge as %");
            btnEnterByAmountOrPercentage.Selected = !bAmount;
            // The header is rebuilt from its base text each time so the unit suffix is not
            // appended again on every call.
            hdrAustrag.Header = res.Str(xDesignManagerData.table.nozzle.AustragStr);
            if (bAmount)
            {hdrAustrag.Header += (Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");}
            else
            { hdrAustrag.Header += (Environment.NewLine + " [ % ]");}
        }

        private void DgvNozzle_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit leaves the table untouched.
            if (e.EditAction == System.Windows.Controls.DataGridEditAction.Cancel)
            {
                return;
            }
            try
            {
                object toBeEdited = e.EditingElement;
                // The row is identified by its rp_ein value and the field by the column binding
                // path, which is passed as the field name to setFieldValue.
                long id = (long)((DataRowView)(e.Row.Item)).Row["rp_ein"];
                string path = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // The editing element is taken to be a TextBox; any other element, or a non-long
                // id, throws and lands in the catch below.
                string newValStr = ((System.Windows.Controls.TextBox)e.EditingElement).Text;

                DataRowView thisRow = (DataRowView)(dgvNozzle.CurrentItem);
                // The grid's pending row edit is ended before the value is written through the
                // nozzle table.
                if (thisRow != null)
                { thisRow.EndEdit(); }

                xDesignManagerData.table.nozzle.setFieldValue(path, newValStr, id);
            }
            catch (Exception ex)
            {
                // Setting Cancel stops the grid from committing the rejected edit; the error is
                // logged and shown to the user.
                e.Cancel = true;
                log.warn(log.eApp.Magellan, "DgvNozzle_CellEditEnding :" + ex.Message);
                MsgBox.Show(res.Str("The value could not be saved.") + Environment.NewLine + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        private void reloadDataGrid()
        {
            // The table is reread first so the grid binds to the current data through its
            // DefaultView.
            xDesignManagerData.table.nozzle.read(false);
            dgvNozzle.ItemsSource = xDesignManagerData.table.nozzle.dt.DefaultView;
            // The article number column is always collapsed, whatever the XAML sets.
            hdrDueseArtnr.Visibility = Visibility.Collapsed;
            showHideAdd();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.DialogResult dr = MsgBox.Show(res.Str("Are you sure you want to delete all nozzles?"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);

            // Only an explicit Yes deletes; No or closing the box leaves the table as it is.
            if (dr != System.Windows.Forms.DialogResult.Yes)
            { return; }
            xDesignManagerData.table.nozzle.deleteAllNozzles();
            reloadDataGrid();
            showHideAdd();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
           // Keys of the returned dictionary are the free nozzle nodes and each value is used as
           // that node's start node.
           System.Collections.Generic.Dictionary<long, long> unassignedNozzles = xDesignManagerData.table.pipe.unassignedNozzles();
            if (unassignedNozzles.Count == 0)
            { MessageEvent.Send(res.Str("There are no pipe nodes available to assign to a nozzle.")); return; }

            // need a room
            if (xDesignManagerData.table.room.allRoomsParts(true).Count == 0)
            {
                MsgBox.Show(res.Str("There are no rooms available to assign nozzles to. Please add rooms!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // NozzleInfo.Info is static state shared with the wizard; a fresh instance means
            // values from an earlier run cannot carry over.
            NozzleInfo.Info = new NozzleInfo();
            // The first key in the dictionary's enumeration order is used as both node id and
            // node.
            NozzleInfo.Info.NozzleNodeId = unassignedNozzles.Keys.First();
            NozzleInfo.Info.NozzleNode = unassignedNozzles.Keys.First();
            NozzleInfo.Info.StartNode = unassignedNozzles[NozzleInfo.Info.NozzleNodeId];
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page7_CapToNozzle, true, null, false);

            // A null Room after the wizard returns means no room was picked, so nothing is added.
            if (NozzleInfo.Info.Room == null)
            {return;}

            xDesignManagerData.table.nozzleType.read();
            xDesignManagerData.table.nozzleType.NozzleTableAdd(NozzleInfo.Info.PartNumber, 0, -1, NozzleInfo.Info.NozzleNode, 0, NozzleInfo.Info.Room, NozzleInfo.Info.Space);
            // Auto-balance runs right after the add; its handler ignores both arguments, so nulls
            // are fine here.
            BtnAutoCalc_Click(null, null);
        }

        private void BtnChoose_Click(object sender, EventArgs e)
        {
            xAddNozzle a = new xAddNozzle();
            a.Owner = DalsaVia.appInfo.CAAMainWindow;
            // The dialog is modal, and the grid reloads after it closes whatever the result.
            a.ShowDialog();
            reloadDataGrid();
        }

        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        { btnAdd_Click(sender, null); }

        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            bool bReload = false;

            object theItem = dgvNozzle.SelectedItem;
            try
            {
                // The row comes from the clicked button's DataContext, so the row whose button was
                // pressed is deleted, not the selected grid row.
                DataRow toBeDeleted = ((DataRowView)((FrameworkElement)sender).DataContext).Row;
                long id = (long)toBeDeleted["DNr"];
                long rp_ein = (long)toBeDeleted["RP_ein"];

                if (MsgBox.Show(string.Format(res.Str("Are you sure you want to delete Id # {0}?"), id.ToString()), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                {
                    // The nozzle row is removed by DNr and its zone assignment by RP_ein, so both
                    // tables drop it together.
                    xDesignManagerData.table.nozzle.deleteRow(id);
                    xDesignManagerData.table.selneRix.deleteNozzle(rp_ein);
                    bReload = true;
                }
                if (bReload)
                { reloadDataGrid(); }

                // Visibility is rechecked even when the user declined; any exception is only
                // logged, without a message box.
                showHideAdd();
            }
            catch (Exception ex)
            { log.warn(log.eApp.Magellan, "BtnDelete_MouseUp :" + ex.Message); }
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (dgvNozzle.CurrentItem == null)
            {
                return;
            }

            DataRow thisRow = ((DataRowView)(dgvNozzle.CurrentItem)).Row;

            // setRow makes this row current in the nozzle table, so the RP_ein and DNr read below
            // come from it.
            xDesignManagerData.table.nozzle.setRow(thisRow);

            if (DalsaVia.appInfo.isRevit)
            {
                long pipeElemId = 0;

                // get element id
                // should be a tee at -1 pipe and endNode rp_ein
                pipeElemId = xDesignManagerData.table.pipeEx.getElementId(-1, xDesignManagerData.table.nozzle.RP_ein);
                // An element id of 0 means no Revit element was found, so the user is told and
                // nothing is shown.
                if (pipeElemId == 0)
                {
                    MessageEvent.Send(res.Str("Nozzle was not found"));
                    return;
                }
                RevitCmdNameSpace.xRevitDM.showMe(pipeElemId, 2);
                return;
            }

            xDesignManagerData.table.pipe.ZoomToPipeInDesign3D(xDesignManagerData.table.nozzle.DNr + 1);
        }
        #endregion
    }
}//CleanAgentAssistant.tabs
