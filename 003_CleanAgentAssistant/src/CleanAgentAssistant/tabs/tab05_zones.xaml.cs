/*
 * Shows a page with a grid of zone rows and a container-size chooser, and keeps both current when
 * the project, configuration, agent, flask, selected container, zone or nozzle data change.
 * Page_Loaded binds the combo boxes, reloads the grid from selneRix.dtZone and then attaches the
 * data handlers. Handlers that reload the page detach those handlers first and reattach them
 * afterwards, so changes made during the reload do not run them again. Grid edits are written back
 * one cell at a time through selneRix. The localization and project-change subscriptions are made
 * once in the constructor, while the others follow page load and unload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows; //RoutedEventHandler
using System.Windows.Controls;  //page//button
using System.Windows.Data;
using System.Windows.Navigation;//NavigationService
using AdWindows;
using CleanAgentAssistant.helpers;  //bind, tabManager
using CleanAgentAssistant.mvvm;
using ConvertMetricImperialCAA;
using CssUtils;
using ComboBoxes2;


using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using static xDesignManagerData.table;

using DataGridMain;
using DesignManagerData;

namespace CleanAgentAssistant.tabs
{
    public partial class Tab05_Zones : Page
    {
        public Tab05_Zones()
        {
            InitializeComponent();

            ShowsNavigationUI = false;
            localize();
            res.localizationEvent += new res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }
        /// <summary>
        /// Calls eventsOff first because removing a handler that is not attached does nothing, so
        /// any number of eventsOn calls still leaves one subscription per event.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            Configuration.agentChangedEvent += new Configuration.agentChangedDelegate(Configuration_agentChangedEvent);
            this.dgContainers.SelectionChanged += new SelectionChangedEventHandler(this.dgContainers_SelectionChanged);
            FlaskData.flaskChangedEvent += new FlaskData.flaskChangedDelegate(FlaskChangedEvent);
            PlantData.changeSelectedContainerEvent += new PlantData.changeSelectedContainerDelegate(PlantData_changeSelectedContainerEvent);
            SelneRix.zoneChangedEvent += new SelneRix.zoneChangedDelegate(SelneRix_zoneChangedEvent);
            nozzle.nozzleChangeEvent += new NozzleData.nozzleChangeDelegate(Nozzle_nozzleChangeEvent);
            dgContainers.CellEditEnding += DgContainers_CellEditEnding;

        }

        private void eventsOff()
        {
            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            Configuration.agentChangedEvent -= new Configuration.agentChangedDelegate(Configuration_agentChangedEvent);
            this.dgContainers.SelectionChanged -= new SelectionChangedEventHandler(this.dgContainers_SelectionChanged);
            FlaskData.flaskChangedEvent -= new FlaskData.flaskChangedDelegate(FlaskChangedEvent);
            PlantData.changeSelectedContainerEvent -= new PlantData.changeSelectedContainerDelegate(PlantData_changeSelectedContainerEvent);
            SelneRix.zoneChangedEvent -= new SelneRix.zoneChangedDelegate(SelneRix_zoneChangedEvent);
            nozzle.nozzleChangeEvent -= new NozzleData.nozzleChangeDelegate(Nozzle_nozzleChangeEvent);
            dgContainers.CellEditEnding -= DgContainers_CellEditEnding;
        }

        /// <summary>
        /// Reruns the whole load path. Page_Loaded toggles the handlers itself and ends with them
        /// attached, as this method does.
        /// </summary>
        private void Nozzle_nozzleChangeEvent()
        {
            eventsOff();
            Page_Loaded(null, null);
            eventsOn();
        }
        /// <summary>
        /// Writes one edited cell back. The bound property path of the column is used as the field
        /// name, and the editor's text is passed on unconverted.
        /// </summary>
        private void DgContainers_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                FrameworkElement element = e.EditingElement;
                DataRow vZone = ((DataRowView)e.Row.Item).Row;

                var bndx = (Binding)((DataGridBoundColumn)e.Column).Binding;
                var colName = bndx.Path.Path;
                // The editor is taken to be a TextBox. If this cast or one of those above throws,
                // the outer catch sets Cancel to false and the edit ends without the value being
                // stored.
                var newValue = ((TextBox)e.EditingElement).Text;

                // CurrentItem can be null when the grid has no current row, and then there is
                // nothing to commit.
                DataRowView x = (DataRowView)dgContainers.CurrentItem;
                if (x != null)
                {
                    x.EndEdit();
                }

                // A failure to store the value is reported and the edit stays open.
                try
                {
                    // setRow receives the edited DataRow before setFieldValue is called with the
                    // column name and new text.
                    selneRix.setRow(vZone);
                    selneRix.setFieldValue(colName, newValue);
                }
                catch (Exception ex)
                {
                    e.Cancel = true;
                    MessageBox.Show(ex.Message);
                }
            }
            catch
            {
                e.Cancel = false;
            }

        }

        /// <summary>
        /// Whatever the action string is, the page reloads in full.
        /// </summary>
        private void SelneRix_zoneChangedEvent(string action)
        {
            Page_Loaded(null, null);
        }
        private void BtnBuild_Click(object sender, EventArgs e)
        {
            selneRix.buildZones();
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

        /// <summary>
        /// On "close" the page is not relocalized. Any other action, initial or not, refreshes the
        /// labels.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }
            localize();
        }
        /// <summary>
        /// Handlers also call this with null arguments, and that works because neither argument is
        /// read.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOff();

            bindControls();
            FlaskChangedEvent();
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        /// <summary>
        /// Clearing ItemsSource before reassigning it makes the grid rebind even if DefaultView
        /// returns the same view instance as before.
        /// </summary>
        private void reloadDataGrid()
        {
            selneRix.read();
            dgContainers.ItemsSource = null;
            dgContainers.ItemsSource = table.selneRix.dtZone.DefaultView;
        }
        /// <summary>
        /// Does nothing while a file is loading. Otherwise it rereads the zones and refreshes the
        /// fields with the handlers detached.
        /// </summary>
        private void FlaskChangedEvent()
        {
            if (fileManager.bFileLoading)
            {
                return;
            }
            eventsOff();
            eventsOff();
            reloadDataGrid();

            long a = table.plant.FlaschenArtikelnummer;
            showFields();
            eventsOn();
        }

        /// <summary>
        /// Returns without changes when no container article number is set (0) or no flask row
        /// exists. The tab message is cleared only when the room's total agent quantity is at least
        /// 1.
        /// </summary>
        private void showFields()
        {
            if (table.plant.FlaschenArtikelnummer == 0)
            {
                return;
            }

            if ((table.flask.row == null)) //No flask for application
            {
                return;
            }

            valCurrentContainer.Text = table.plant.FlaschenArtikelnummer.ToString();

            double mass;
            // The per-container fill amount comes from the container calculation on an isMX1230
            // system and from the flask's maximum fill for its volume otherwise. For example, 3
            // containers at 40 each give 120 before rounding.
            if (table.systemConfig.isMX1230)
            {
                mass = table.plant.FlaschenAnzahl * ((table.containerCalculation)).fillQtyCVT;
            }
            else
            {
                mass = table.plant.FlaschenAnzahl * (table.flask.get_max_fill(table.flask.Volumen));
            }

            // Rounds to the number of decimal places set for the pound unit.
            mass = Math.Round(mass, convertMetricImperialCAA.decimalPts_lb);
            if (table.room.TotalAgentQty < 1)
            {
                return;
            }

            tabManager.clearTabMessage();

        }

        /// <summary>
        /// Skipped while no file is open. Column headers come from res.Str or from selneRix's own
        /// strings, so changing the language or configuration relabels the grid.
        /// </summary>
        public void localize(string name = "")
        {

            if (fileManager.isNotOpened) { return; }
            lblPressure.Text = res.Str("Pressure");

            hdrId.Header = res.Str("Id");
            hdrName.Header = table.selneRix.strZone;
            hdrVolume.Header = table.selneRix.strVolume;
            hdrAgentQty.Header = table.selneRix.strAgentQty;
            hdrCalcContainers.Header = table.selneRix.strCalcContainers;
            hdrReqContainers.Header = table.selneRix.strReqContainers;

            hdrCalcQty.Header = table.selneRix.strCalcQty;
            hdrNodes.Header = res.Str("Nodes");
            // res.Str returns a format string, and its {0} becomes a line break so the header
            // takes two lines.
            hdrSelectorValve.Header = string.Format(res.Str("Selector{0}Valve"), Environment.NewLine);//"Selector Valve";
            hdrNozzleNodes.Header = string.Format(res.Str("Nozzle{0}Nodes"), Environment.NewLine);
            grpContainers.Header = res.Str("Oxeo Containers by zone");

            // The header shows the current mass or volume unit label in brackets.
            hdrCMax.Header = string.Format(res.Str("Fill\n [ {0} ]"), convertMetricImperialCAA.strLbL);

            //some localized value have changed
            showFields();

        }

        /// <summary>
        /// The cylinder combo box appears only when more than one valid container exists. With
        /// exactly one, its key is shown in the label. With none, the label reads "Unknown?".
        /// </summary>
        private void bindControls()
        {
            SystemConfiguration.Pressure.SetCombo(cmbPressure);

            Dictionary<string, long> containers = table.flask.getValidContainers();
            if (containers.Count > 1)
            {
                cmbCylinder.Visibility = Visibility.Visible;
                res.LocalizeItems(cmbCylinder, @"Key");
                cmbCylinder.SelectedValuePath = @"Value";
                cmbCylinder.ItemsSource = containers;
                // Assigning SelectedValue before binding shows the current article number right
                // away, and the binding then writes the user's choices back to table.plant.
                cmbCylinder.SelectedValue = table.plant.FlaschenArtikelnummer;// --> this pulls up the values after related flask changed
                lblCylinder.Text = res.Str("Size");
                CleanAgentAssistant.helpers.bind.toControl(cmbCylinder, table.plant, "FlaschenArtikelnummer");
            }
            else if (containers.Count == 1)
            {
                cmbCylinder.Visibility = Visibility.Collapsed;
                lblCylinder.Text = string.Format(res.Str("Size {0}"), containers.ElementAt(0).Key);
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
