/*
 * A WPF page that lists zones in a data grid bound to the zone table's default view, writes cell
 * edits back through that table, and lets the user pick a container size. Page_Loaded binds the
 * controls and reloads the grid, and nozzle or zone changes rerun it; flask or selected-container
 * changes reload the grid and fields. Each of these reload paths detaches the handlers with
 * eventsOff before changing the grid or combo and reattaches them with eventsOn afterward, so the
 * reload does not retrigger itself. Localization and project-change subscriptions are made once,
 * in the constructor, and stay attached even after the page unloads.
 */
#nullable disable
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using DesignManagerData;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZenbeRel;

namespace CleanAgentAssistant.tabs
{
    public partial class Tab05_Zones : Page
    {

        public Tab05_Zones()
        {
            InitializeComponent();
            this.ShowsNavigationUI = false;
            localize();

            // These two subscriptions are not in eventsOn, so eventsOff never removes them and the
            // page keeps relabelling while unloaded.
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }


        private void eventsOn()
        {
            // Removing first means repeated calls leave each handler attached once rather than
            // stacked, because removing a handler that is not attached does nothing.
            eventsOff();
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent += Configuration_agentChangedEvent;

            dgContainers.SelectionChanged += dgContainers_SelectionChanged;

            xDesignManagerData.FlaskData.flaskChangedEvent += FlaskChangedEvent;
            xDesignManagerData.PlantData.changeSelectedContainerEvent += PlantData_changeSelectedContainerEvent;
            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;

            xDesignManagerData.table.nozzle.nozzleChangeEvent += Nozzle_nozzleChangeEvent;
            dgContainers.CellEditEnding += DgContainers_CellEditEnding;
        }

        private void eventsOff()
        {
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent -= Configuration_agentChangedEvent;

            dgContainers.SelectionChanged -= dgContainers_SelectionChanged;

            xDesignManagerData.FlaskData.flaskChangedEvent -= FlaskChangedEvent;
            xDesignManagerData.PlantData.changeSelectedContainerEvent -= PlantData_changeSelectedContainerEvent;
            DesignManagerData.SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;

            xDesignManagerData.table.nozzle.nozzleChangeEvent -= Nozzle_nozzleChangeEvent;
            dgContainers.CellEditEnding -= DgContainers_CellEditEnding;
        }

        private void Nozzle_nozzleChangeEvent()
        {
            eventsOff();
            // The nozzle change rebuilds the whole page by running the load handler with null
            // sender and arguments.
            Page_Loaded(null, null);
            eventsOn();
        }

        private void DgContainers_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit skips the write-through and leaves the row as it was.
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            try
            {
                DataRow row = ((DataRowView)e.Row.Item).Row;
                // The column's binding path is used as the field name, so each editable column
                // must be a bound column with a Binding; anything else throws and falls to the
                // outer catch.
                string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string newVal = ((TextBox)e.EditingElement).Text;


                // The pending row-view edit is committed so the DataRow holds it before the table
                // acts on that row; newVal was already read from the editor above.
                var v = (DataRowView)dgContainers.CurrentItem; if (v != null) v.EndEdit();
                try
                {
                    // setFieldValue takes only a path and value, so the target row comes from the
                    // setRow call made just before it.
                    xDesignManagerData.table.selneRix.setRow(row);
                    xDesignManagerData.table.selneRix.setFieldValue(path, newVal);
                }
                catch (Exception ex)
                {
                    // A rejected value keeps the cell in edit mode and shows the table's message.
                    e.Cancel = true;
                    MessageBox.Show(ex.Message);
                }
            }
            catch
            {
                // Any other failure here (non-text editing element, non-bound column) is
                // swallowed and the edit is still allowed to end.
                e.Cancel = false;
            }
        }


        private void SelneRix_zoneChangedEvent(string action)
        {
            // Every zone action, whatever the action string, reloads the whole page.
            Page_Loaded(null, null);
        }

        private void BtnBuild_Click(object sender, EventArgs e)
        {
            // This handler does not refresh the grid itself.
            xDesignManagerData.table.selneRix.buildZones();
        }

        private void PlantData_changeSelectedContainerEvent()
        {
            FlaskChangedEvent();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
        }

        private void Configuration_agentChangedEvent(long agent)
        {
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // On close, localize is skipped; every other action, including the initial load,
            // relabels the page.
            if (action == "close") { return; }
            localize();
        }

        #region data/page functions

        #region page event handlers
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are off while bindControls sets the combo's selection, so that change does
            // not trigger the page's own handlers.
            eventsOff();

            bindControls();
            FlaskChangedEvent();

            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) { eventsOff(); }

        #endregion

        private void reloadDataGrid()
        {
            // The table is read before rebinding; setting ItemsSource to null first makes the grid
            // rebuild its rows even when the same DefaultView instance is assigned again.
            xDesignManagerData.table.selneRix.read();

            dgContainers.ItemsSource = null;
            dgContainers.ItemsSource = xDesignManagerData.table.selneRix.dtZone.DefaultView;
        }

        /// <summary>
        /// this is when flask/cylinder changes
        /// </summary>
        private void FlaskChangedEvent()
        {
            // While a file is loading, nothing is reloaded and the handler state is left
            // unchanged.
            if (fileManager.bFileLoading) { return; }

            eventsOff();
            eventsOff();

            reloadDataGrid();

            var v = xDesignManagerData.table.plant.FlaschenArtikelnummer;

            showFields();

            eventsOn();
        }

        #endregion


        #region fill fields
        private void showFields()
        {
            // A container number of 0 or a missing flask row means there is nothing to show, and
            // the current-container text keeps its old value.
            if(xDesignManagerData.table.plant.FlaschenArtikelnummer == 0) { return; }
            if(xDesignManagerData.table.flask.row == null) { return; }

            valCurrentContainer.Text = xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();

            double fillQty;
            // The fill total is the container count times a per-container fill, e.g. 3 containers
            // × 80 = 240, then rounded to decimalPts_lb places.
            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                fillQty = xDesignManagerData.table.plant.FlaschenAnzahl * xDesignManagerData.table.containerCalculation.fillQtyCVT;
            }
            else
            {
                fillQty = xDesignManagerData.table.plant.FlaschenAnzahl * xDesignManagerData.table.flask.get_max_fill(xDesignManagerData.table.flask.Volumen);
            }

            fillQty = Math.Round(fillQty, convertMetricImperialCAA.decimalPts_lb);

            // The tab message is cleared only once the room's total agent quantity reaches at
            // least 1.
            if (xDesignManagerData.table.room.TotalAgentQty < 1) { return; }
            tabManager.clearTabMessage();
        }

        #endregion

        #region localization functions
        public void localize(string name = "")
        {
            // Without an open project the headers are left as they are.
            if (fileManager.isNotOpened) { return; }

            lblPressure.Text = res.Str("Pressure");

            hdrId.Header = res.Str("Id");
            // These headers take their text from the zone table, not from the resource strings.
            hdrName.Header = xDesignManagerData.table.selneRix.strZone;
            hdrVolume.Header = xDesignManagerData.table.selneRix.strVolume;
            hdrAgentQty.Header = xDesignManagerData.table.selneRix.strAgentQty;
            hdrCalcContainers.Header = xDesignManagerData.table.selneRix.strCalcContainers;
            hdrReqContainers.Header = xDesignManagerData.table.selneRix.strReqContainers;
            hdrCalcQty.Header = xDesignManagerData.table.selneRix.strCalcQty;
            hdrNodes.Header = res.Str("Nodes");

            // The format argument puts a line break into the header, so it shows on two lines.
            hdrSelectorValve.Header = string.Format(res.Str("Selector{0}Valve"), Environment.NewLine);
            hdrNozzleNodes.Header = string.Format(res.Str("Nozzle{0}Nodes"), Environment.NewLine);

            // DataGrid
            grpContainers.Header = res.Str("Oxeo Containers by zone");
            hdrCMax.Header = string.Format(res.Str("Fill\n [ {0} ]"), convertMetricImperialCAA.strLbL);

            // showFields runs last, so relabelling also refreshes the current-container text.
            showFields();

        }
        #endregion

        private void bindControls()
        {
            SystemConfiguration.Pressure.SetCombo(cmbPressure);
            
            // cylinders
            var validFlasks = xDesignManagerData.table.flask.getValidContainers();
            // Two or more valid containers show the combo; exactly one hides it and names the size
            // in the label; none hides it and shows an unknown label.
            if (validFlasks.Count > 1)
            {
                cmbCylinder.Visibility = Visibility.Visible;
                res.LocalizeItems(cmbCylinder, "Key");
                cmbCylinder.SelectedValuePath = "Value";
                cmbCylinder.ItemsSource = validFlasks;
                cmbCylinder.SelectedValue = xDesignManagerData.table.plant.FlaschenArtikelnummer;

                lblCylinder.Text = res.Str("Size");
                // The combo is tied to the plant's FlaschenArtikelnummer after its SelectedValue
                // has been set from that same value.
                helpers.bind.toControl(cmbCylinder, xDesignManagerData.table.plant, "FlaschenArtikelnummer");
            }
            else if (validFlasks.Count == 1)
            {
                cmbCylinder.Visibility = Visibility.Collapsed;
                
                lblCylinder.Text =  string.Format(res.Str("Size {0}"), validFlasks.ElementAt(0).Key);
            }
            else
            {
                cmbCylinder.Visibility = Visibility.Collapsed;

                lblCylinder.Text = res.Str("Unknown?");
            }
        }

        private void dgContainers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

    }
}
