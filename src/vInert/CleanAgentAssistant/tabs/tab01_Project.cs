/*
 * Shows the open project's header data and system settings on a WPF page, and lets the user edit
 * discharge time, altitude, approval and pipe qualities. The constructor listens only for project
 * changes and localization. When a project opens, the page fills its labels (localize), binds its
 * inputs (bindControls) and then subscribes to its other events (eventsOn). bindControls detaches
 * every handler while it rebinds and reattaches them at the end. Width changes switch between a
 * full-screen layout and a narrow panel layout.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

using ControlLib;
using ZenbeRel;
using SystemConfiguration;
using xDesignManagerData;
using xWizard;
using BelsaVia;
using DalsaVia;
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using System.Windows.Forms;


namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for Tab01 Project.xaml
    /// </summary>
    public partial class Tab01_Project : Page
    {
        public Tab01_Project()
        {
            InitializeComponent();
            fileManager.projectChangedEvent += FileManager_projectChangedEvent; 
            // The localization event calls localize with a string argument, so localize's optional
            // Name parameter lets it serve as the handler.
            res.localizationEvent += localize;  
        }
        #region ==================================================  eventsOn - eventsOff  ==================================================
        private void eventsOn()
        {
            // Detaching first means each handler stays subscribed once, even though eventsOn runs
            // after every project change and every rebind. That includes the project-changed
            // handler, which the constructor already attached.
            eventsOff();
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Configuration.agentChangedEvent += Configuration_agentChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            btnAgent.MouseUp += BtnAgent_MouseUp;
            btnNozzle.MouseUp += BtnNozzle_MouseUp;
            cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;
            this.SizeChanged += Tab01_Project_SizeChanged;
            FireClass.fireClassEvent += FireClass_fireClassEvent;
            importFromJson.importEventdEvent += ImportFromJson_importEventdEvent;
        }
        private void eventsOff()
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Configuration.agentChangedEvent -= Configuration_agentChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            btnAgent.MouseUp -= BtnAgent_MouseUp;
            btnNozzle.MouseUp -= BtnNozzle_MouseUp;
            cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;
            this.SizeChanged -= Tab01_Project_SizeChanged;
            FireClass.fireClassEvent -= FireClass_fireClassEvent;
            importFromJson.importEventdEvent -= ImportFromJson_importEventdEvent;
        }
        #endregion
 
        private void ImportFromJson_importEventdEvent(string action)
        {
            bindControls();
        }

        private void FireClass_fireClassEvent(FireClass.eClass eClass)
        {
            // While a file is loading or the file manager is in its initial state, fire class
            // changes do not trigger a rebind.
            if (fileManager.bFileLoading || fileManager.bInitial)
                return;

            bindControls();
        }

        private void Configuration_agentChangedEvent(long agent)
        {
            if (fileManager.bFileLoading || fileManager.bInitial)
                return;

            bindControls();
        }

        private void Tab01_Project_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double wWidth;
            try
            {
                // If reading the host window width throws, 0 is used instead, which counts as
                // narrow when running in Revit.
                wWidth = this.WindowWidth;
            }
            catch
            {
                wWidth = 0;
            }
            try
            {
                
                // The panel layout is used only inside Revit and below 500 wide, so a width of 480
                // gives the panel and 600 gives the full layout. Outside Revit the full layout is
                // always shown.
                if (appInfo.isRevit && wWidth < 500)
                {
                    grpSystemDetails.Visibility = Visibility.Collapsed;
                    gridTopFullScreen.Visibility = Visibility.Collapsed;
                    gridTopPanelScreen.Visibility = Visibility.Visible;
                }
                else
                {
                    grpSystemDetails.Visibility = Visibility.Visible;
                    gridTopFullScreen.Visibility = Visibility.Visible;
                    gridTopPanelScreen.Visibility = Visibility.Collapsed;
                }
            }
            catch 
            { }

        }

        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            if (fileManager.bFileLoading || fileManager.bInitial)
                return;

            // A nozzle catalog change updates its text box for any table, before the project-table
            // check below.
            if (columnName == "Duesenkatalog")
                valNozzleType.Text = newValue;
 
            if (tableName == "projekt")
            {
                bindControls();
                return; // no reason to update controls on project screen if plant changes.
            }
        }

        private void CmbPipeDn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when nothing is selected, and that null is passed to the plant
            // update as is.
            string strPipe = cmbPipeDn.SelectedValue as string;
            table.plant.updatePipeDn(strPipe);
        }

        private void CmbPipeUp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string strPipe = cmbPipeUp.SelectedValue as string;
            table.plant.updatePipeUp(strPipe);
        }

        private void BtnAgent_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the agent selection wizard page. The nozzle button below differs only in its
            // target page and its last argument.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent, false, null, false);
         }
        private void BtnNozzle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, false, null, true);
        }
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // Unlike most handlers here, configuration changes refresh labels and rebind even
            // while a file is loading.
            localize();
            bindControls();
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A close action is ignored so nothing reads project data that is being closed.
            if (action == "close")
                return;

            localize();
            bindControls();
            // The other subscriptions are made only once a project has been opened or changed.
            eventsOn();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the initial layout right away. The size handler ignores its arguments, so
            // passing nulls is harmless.
            Tab01_Project_SizeChanged(null, null);

            if (fileManager.isNotOpened)
                return;

            localize();
            bindControls();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// Copies project and plant strings into both the full-screen labels and their Panel twins,
        /// so whichever layout is visible shows the same values.
        /// </summary>
        private void localize(string Name = "")
        {
            if (fileManager.isNotOpened)
                return;

            lblCustomer.Text = table.project.strKunde;
            lblProject.Text = table.project.strProjektname;
            lblDate.Text = table.project.strDatum;
            lblAddress.Text = table.project.strGebaeude;
            lblUser.Text = table.project.strBenutzer;
            lblProjectNumber.Text = table.project.strProjektnr;
            lblNotes.Text = table.project.strLoeschbereich;

            lblCustomerPanel.Text = table.project.strKunde;
            lblProjectPanel.Text = table.project.strProjektname;
            lblDatePanel.Text = table.project.strDatum;
            lblAddressPanel.Text = table.project.strGebaeude;
            lblUserPanel.Text = table.project.strBenutzer;
            lblProjectNumberPanel.Text = table.project.strProjektnr;
            lblNotesPanel.Text = table.project.strLoeschbereich;

            lblGuideline.Text = table.project.strRichtlinie;
            lblDischargeTime.Text = table.plant.AusbringzeitStr;
            lblAltitude.Text = table.plant.HoeheNNStr;
            lblPipeUp.Text = table.plant.Rohrqualitaet_hdStr;
            lblPipeDn.Text = table.plant.RohrqualitaetStr;
            lblNozzleType.Text = table.plant.DuesenkatalogStr;

            lblUnitType.Text = table.project.strSystemOfUnits;
            // lblUnitType shows the project's stored unit system, while lblUnitType1 shows the
            // display units from the metric/imperial converter.
            lblUnitType1.Text = convertMetricImperialCAA.strDisplayUnitsText;
            lblAgent.Text = table.project.strAgent;
            lblApproval.Text = table.project.strApproval;
            numAltitude.Units = convertMetricImperialCAA.strFeet;
            btnAgent.ToolTip = res.Str("Change agent");
            btnAgent.ImageSource = res.imageSource("RenameIcon");
            btnAgent.ImageSourceHover = res.imageSource("RenameH");
            btnNozzle.ToolTip = res.Str("Change nozzle");
            btnNozzle.ImageSource = res.imageSource("RenameIcon");
            btnNozzle.ImageSourceHover = res.imageSource("RenameH");

 
        }


        /// <summary>
        /// Does nothing unless both a project row and a plant row exist. Handlers are detached for
        /// the whole rebind so the values assigned here do not fire change handlers back into the
        /// data.
        /// </summary>
        private void bindControls()
        {
            if (table.project.row == null)
                return;

            if (table.plant.row == null)
                return;

            eventsOff();

            // A discharge time outside the configured range is reset to the default after a
            // message and a log warning, except for -1, which is left as it is. With a minimum of
            // 10 and a maximum of 60, a stored value of 5 becomes the default, while -1 stays -1.
            if (table.plant.Ausbringzeit < table.systemConfig.MinDischarge || table.plant.Ausbringzeit > table.systemConfig.MaxDischarge)
            {
                if (table.plant.Ausbringzeit != -1)
                {
                    MsgBox.Show(res.Str("Discharge time outside agent min/max range. Discharge time set to default"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    log.warn(log.eApp.inert, "Discharge time outside agent min/max range. Discharge time set to default");
                    table.plant.Ausbringzeit = table.systemConfig.DefaultDischarge;
                }
            }

            this.DataContext = null;
            // Clearing the DataContext first forces the bindings to re-evaluate even when the same
            // project object is assigned again.
            this.DataContext = table.project;

            valNozzleType.Text = table.plant.Duesenkatalog;
            valAgent.Text = table.systemConfig.valAgent;

            // The min, max and tooltip are set from the system configuration after binding, so the
            // tooltip shows the current agent's range.
            bind.toControl(numDischargeTime, table.plant, "Ausbringzeit");
            numDischargeTime.MinValue = table.systemConfig.MinDischarge;
            numDischargeTime.MaxValue = table.systemConfig.MaxDischarge;
            numDischargeTime.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numDischargeTime.MinValue.ToString(), numDischargeTime.MaxValue.ToString());
            numDischargeTime.Increment = 1;
            numDischargeTime.DecimalPlaces = 1;
            numDischargeTime.Units = "sec";

            bind.toControl(numAltitude, table.plant, "HoeheNN");
            // Both limit pairs describe the same span: -914 m to 5000 m is about -3000 ft to 16404
            // ft.
            numAltitude.MinValue = (convertMetricImperialCAA.isMetric ? -914 : -3000);
            numAltitude.MaxValue = (convertMetricImperialCAA.isMetric ? 5000 : 16404);
            numAltitude.Increment = 100;
            numAltitude.DecimalPlaces = 0;
            numAltitude.UnitsWidth = 25;
            numAltitude.Units = convertMetricImperialCAA.strFeet;
            numAltitude.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numAltitude.MinValue.ToString(), numAltitude.MaxValue.ToString());

            // Items are key/value pairs. The localized Value is displayed, and the Key is bound to
            // the project's Approval.
            cmbApproval.ItemsSource = table.systemConfig.dApproval();
            res.LocalizeItems(cmbApproval, "Value");
            cmbApproval.SelectedValuePath = "Key";
            bind.toControl(cmbApproval, table.project, "Approval");

            // These are already detached by eventsOff, so this and the reattach below leave one
            // subscription once eventsOn runs.
            cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;

            // With zero or one pipe quality there is nothing to choose, so a plain text shows the
            // single entry's display name, or nothing when the list is empty. Hidden keeps the
            // combo's layout space.
            if (PipeConfiguration.dPipeQualityUp.Count <= 1)
            {
                cmbPipeUp.Visibility = Visibility.Hidden;
                txtPipeUp.Visibility = Visibility.Visible;
                txtPipeUp.Text = PipeConfiguration.dPipeQualityUp.Count == 0 ? string.Empty : PipeConfiguration.dPipeQualityUp.First().Value.DisplayName;
            }
            else
            {
                cmbPipeUp.Visibility = Visibility.Visible;
                txtPipeUp.Visibility = Visibility.Collapsed;
                cmbPipeUp.ItemsSource = PipeConfiguration.dPipeQualityUp;
                res.LocalizeItems(cmbPipeUp, "Value.DisplayName");
                cmbPipeUp.SelectedValuePath = "Key";
                // Clearing the selection first makes assigning the stored schedule count as a
                // change even when that value was already selected.
                cmbPipeUp.SelectedValue = "";   // force update
                cmbPipeUp.SelectedValue = table.plant.ScheduleHD;
            }

            // The downstream pipe follows the same rule as the upstream one, using the plant's
            // ScheduleD.
            if (PipeConfiguration.dPipeQualityDn.Count <= 1)
            {
                cmbPipeDn.Visibility = Visibility.Hidden;
                txtPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Text = PipeConfiguration.dPipeQualityDn.Count == 0 ? string.Empty : PipeConfiguration.dPipeQualityDn.First().Value.DisplayName;
            }
            else
            {
                cmbPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Visibility = Visibility.Collapsed;
                cmbPipeDn.ItemsSource = PipeConfiguration.dPipeQualityDn;
                res.LocalizeItems(cmbPipeDn, "Value.DisplayName");
                cmbPipeDn.SelectedValuePath = "Key";
                cmbPipeDn.SelectedValue = "";   // force update
                cmbPipeDn.SelectedValue = table.plant.ScheduleD;
            }
            cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;

            // Restores every page subscription, including the combo handlers, so later user picks
            // write back to the plant.
            eventsOn();
        }


    }
}
