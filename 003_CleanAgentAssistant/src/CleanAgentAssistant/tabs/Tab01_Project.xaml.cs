/*
 * Shows and edits one project's customer data and its plant settings (discharge time, altitude,
 * approval, pipe schedules, nozzle catalog and agent), and keeps them in step with the data
 * tables. The constructor only listens for project changes and localization, so the page becomes
 * live when a project loads: FileManager_projectChangedEvent runs localize, bindControls and then
 * eventsOn. bindControls detaches every handler, corrects the discharge time, rebinds all controls
 * and reattaches the handlers through eventsOn. Most external handlers do nothing while
 * fileManager reports loading or its initial stage. A size handler switches between a full layout
 * and a narrow Revit panel layout.
 */
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using SystemConfiguration;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using vInert.Classes;
using xDesignManagerData.table;
using xWizard;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for Tab01_Project.xaml
    /// </summary>
    public partial class Tab01_Project : Page
    {
        /// <summary>
        /// Subscribes once to project changes before eventsOn has ever run; eventsOff later removes
        /// one copy and eventsOn adds one back, so only one copy stays attached. The localization
        /// subscription is never removed by eventsOff.
        /// </summary>
        public Tab01_Project()
        {
            InitializeComponent();

            // FILE MANAGER EVENTS
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // RESX RESOURCES EVENTS
            res.localizationEvent += localize;
        }


        #region "EVENTS"
        
        private void eventsOn()
        {
            // Detaching first keeps repeated calls from stacking duplicate handlers, because each
            // += adds another delegate and each -= removes one.
            eventsOff();

            // FILE MANAGER EVENTS
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // DATABASE TABLE EVENTS
            xDesignManagerData.Configuration.agentChangedEvent += Configuration_agentChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent += Update_propertyChangedEvent;
            // CONTROLS EVENTS
            btnAgent.MouseUp += BtnAgent_MouseUp;
            btnNozzle.MouseUp += BtnNozzle_MouseUp;
            this.cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            this.cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;            
            this.SizeChanged += Tab01_Project_SizeChanged;
            
            // CAN ASSISTANT EVENTS
            SystemConfiguration.FireClass.fireClassEvent += FireClass_fireClassEvent;
            // SYNCHRONIZE WITH Revit SYSTEM PROPERTY CHANGES
            xDesignManagerData.importFromJson.importEventdEvent += ImportFromJson_importEventdEvent;
        }

        /// <summary>
        /// Removing a handler that is not attached is a no-op for C# events, so this is safe to
        /// call whenever the page's state is unclear. Localization is deliberately left attached.
        /// </summary>
        private void eventsOff()
        {
            // FILE MANAGER EVENTS
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            // DATABASE TABLE EVENTS
            xDesignManagerData.Configuration.agentChangedEvent -= Configuration_agentChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
            // EVENTS
            btnAgent.MouseUp -= BtnAgent_MouseUp;
            btnNozzle.MouseUp -= BtnNozzle_MouseUp;
            this.cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            this.cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;
            
            this.SizeChanged -= Tab01_Project_SizeChanged;
            // CAN ASSISTANT EVENTS
            SystemConfiguration.FireClass.fireClassEvent -= FireClass_fireClassEvent;
            // SYNCHRONIZE WITH Revit SYSTEM PROPERTY CHANGES
            xDesignManagerData.importFromJson.importEventdEvent -= ImportFromJson_importEventdEvent;
        }

        //EXTERNALLY DEFINED EVENTS
        private void ImportFromJson_importEventdEvent(string action)
        {
            // Unlike the other table handlers, this one rebinds without checking the loading
            // flags.
            bindControls();
        }

        //EXTERNALLY DEFINED EVENTS
        private void FireClass_fireClassEvent(FireClass.eClass eClass)
        {
            // Skips the rebind while a file is loading or in its initial stage; the
            // project-changed path binds once when loading is done.
            if (fileManager.bFileLoading || fileManager.bInitial) return;
            bindControls();
        }

        private void Configuration_agentChangedEvent(long agent)
        {
            if (fileManager.bFileLoading || fileManager.bInitial) return;
            bindControls();
        }

        private void Tab01_Project_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // If reading WindowWidth throws, the width counts as 0. Inside Revit that selects the
            // panel layout.
            double dWindowWidth;
            try
            {
                dWindowWidth = WindowWidth;
            }
            catch 
            {
                dWindowWidth = 0;
            }

            try
            {
                // The narrow layout is used only inside Revit. For example, a 450-wide Revit pane
                // gets the panel grid, while a 450-wide standalone window keeps the full layout.
                if (appInfo.isRevit && dWindowWidth < 500)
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
            catch { }
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            if (fileManager.bFileLoading || fileManager.bInitial) return;
            
            // A nozzle catalog change from any table updates only the read-only nozzle text,
            // without a full rebind.
            if (columnName == "Duesenkatalog")
            {
                valNozzleType.Text = newValue;
            }

            // Any change to the projekt table rebinds everything, including the DataContext.
            if (tableName == "projekt")
            {
                bindControls();
            }
        }


        private void CmbPipeDn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue holds the dictionary key because SelectedValuePath is "Key". A null
            // selection casts to null without an exception and is passed on as is.
            string strPipe = (string)cmbPipeDn.SelectedValue;
            xDesignManagerData.table.plant.updatePipeDn(strPipe);
        }

        private void CmbPipeUp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string strPipe = (string)cmbPipeUp.SelectedValue;
            xDesignManagerData.table.plant.updatePipeUp(strPipe);
        }


        private void BtnAgent_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Jumps to the agent selection page of the wizard. The nozzle button below uses the
            // same call for the design concentration page, with the last argument true.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent, false, null, false);
        }

        private void BtnNozzle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, false, null, true);
        }

        //LOCALIZED CONFIGURATION MANAGER
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // Labels are refreshed before binding, so text from the changed configuration is in
            // place when the controls are rebound.
            localize();
            bindControls();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // RE/LOAD THE CHANGED FILE
            if (action == "close") return; // CLEANED UP IN VIEW MODEL
            localize();
            bindControls();
            // bindControls already ends with eventsOn. This call matters when bindControls
            // returned early because project or plant has no row yet.
            eventsOn();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the first layout; the handler ignores its sender and arguments, so nulls are
            // fine.
            Tab01_Project_SizeChanged(null, null);
            if (fileManager.isNotOpened) return;
            localize();
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        //LOCALIZATION
        private void localize(string Name = "")
        {
            // Without an open file, the project and plant objects are not read at all.
            if (fileManager.isNotOpened) return;
            
            //DATABASE STRING NAMES
            lblCustomer.Text = project.strKunde;
            lblProject.Text = project.strProjektname;
            lblDate.Text = project.strDatum;
            lblAddress.Text = project.strGebaeude;
            lblUser.Text = project.strBenutzer;
            lblProjectNumber.Text = project.strProjektnr;
            lblNotes.Text = project.strLoeschbereich;

            // The panel layout has its own copies of the project labels, so both layouts show the
            // same text whichever is visible.
            lblCustomerPanel.Text = project.strKunde;
            lblProjectPanel.Text = project.strProjektname;
            lblDatePanel.Text = project.strDatum;
            lblAddressPanel.Text = project.strGebaeude;
            lblUserPanel.Text = project.strBenutzer;
            lblProjectNumberPanel.Text = project.strProjektnr;
            lblNotesPanel.Text = project.strLoeschbereich;

            lblGuideline.Text = project.strRichtlinie;
            lblDischargeTime.Text = plant.AusbringzeitStr;
            lblAltitude.Text = plant.HoeheNNStr;
            lblPipeUp.Text = plant.Rohrqualitaet_hdStr;
            lblPipeDn.Text = plant.RohrqualitaetStr;
            lblNozzleType.Text = plant.DuesenkatalogStr;
            lblUnitType.Text = project.strSystemOfUnits;
            lblUnitType1.Text = convertMetricImperialCAA.strDisplayUnitsText;

            lblAgent.Text = project.strAgent;
            lblApproval.Text = project.strApproval;
            
            //RESOURCES.RESX
            numAltitude.Units = convertMetricImperialCAA.strFeet;
            btnAgent.ToolTip = res.Str("Change agent");
            btnAgent.ImageSource = res.imageSource("RenameIcon");
            btnAgent.ImageSourceHover = res.imageSource("RenameH");
            btnNozzle.ToolTip = res.Str("Change nozzle");
            btnNozzle.ImageSource = res.imageSource("RenameIcon");
            btnNozzle.ImageSourceHover = res.imageSource("RenameH");
        }

        #endregion


        #region "BINDING"

        /// <summary>
        /// Both the project row and the plant row must exist; otherwise nothing is bound and the
        /// handlers are left untouched.
        /// </summary>
        private void bindControls()
        {
            //CONFIRM DATABASE IS READY TO BIND
            if (project.row == null) return;
            if (plant.row == null) return;
            // Handlers stay off while values are written below, so these writes don't re-enter
            // bindControls or write back to the plant.
            eventsOff();
            
            // An out-of-range stored time is reset to the default, with a message and a log entry.
            // For example, with min 10 and max 60 a stored 120 is replaced, while a stored -1 is
            // left alone.
            if (plant.Ausbringzeit < systemConfig.MinDischarge || plant.Ausbringzeit > systemConfig.MaxDischarge)
            {
                if (plant.Ausbringzeit != -1)
                {
                    //ON LOAD, THE STORED DISCHARGE TIME IS OUTSIDE THE DUESEN / VIKING AGENT MIN/MAX RANGE
                    MsgBox.Show(res.Str("Discharge time outside agent min/max range. Discharge time set to default"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    log.warn(log.eApp.CAA, "Discharge time outside agent min/max range. Discharge time set to default");
                    plant.Ausbringzeit = systemConfig.DefaultDischarge;
                }
                
            }

            // Clearing the DataContext first makes WPF re-evaluate every binding, even when
            // project is the same object as before.
            DataContext = null;
            DataContext = project;

            //SPECIAL CONTROLS
            valNozzleType.Text = plant.Duesenkatalog;
            valAgent.Text = systemConfig.valAgent;

            //DISCHARGE TIME
            bind.toControl(numDischargeTime, plant, "Ausbringzeit");
            numDischargeTime.MinValue = systemConfig.MinDischarge;
            numDischargeTime.MaxValue = systemConfig.MaxDischarge;
            numDischargeTime.ToolTip = String.Format(res.Str("Min: {0} to Max: {1}"), numDischargeTime.MinValue.ToString(), numDischargeTime.MaxValue.ToString()); 
            numDischargeTime.Increment = 1;
            numDischargeTime.DecimalPlaces = 1;
            numDischargeTime.Units = "sec";

            //ELEVATION
            bind.toControl(numAltitude, plant, "HoeheNN");
            // Each pair gives the limits for one unit system, chosen by isMetric, so they change
            // when the user switches units.
            numAltitude.MinValue = convertMetricImperialCAA.isMetric ? -914 : -3000;
            numAltitude.MaxValue = convertMetricImperialCAA.isMetric ? 5000 : 16404;
            numAltitude.Increment = 100;
            numAltitude.DecimalPlaces = 0;
            numAltitude.UnitsWidth = 25;
            numAltitude.Units = convertMetricImperialCAA.strFeet;
            numAltitude.ToolTip = String.Format(res.Str("Min: {0} to Max: {1}"), numAltitude.MinValue.ToString(), numAltitude.MaxValue.ToString());

            //APPROVAL
            cmbApproval.ItemsSource = systemConfig.dApproval();
            // Display texts are localized, but SelectedValuePath "Key" makes the bound Approval
            // store the dictionary key, not the translated text.
            res.LocalizeItems(cmbApproval, "Value");                   //STATICALLY DEFINED 
            cmbApproval.SelectedValuePath = "Key";
            bind.toControl(cmbApproval, project, "Approval");

            //PIPE SCHEDULE
            cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;
            
            //HIGH STRESS
            //AS PIPE CATALOG HAS BEEN IMPLEMENTED THIS COMBO WILL CONTAIN ONLY 1 RECORD
            if (PipeConfiguration.dPipeQualityUp.Count <= 1)
            {
                cmbPipeUp.Visibility = Visibility.Hidden;
                txtPipeUp.Visibility = Visibility.Visible;
                txtPipeUp.Text = PipeConfiguration.dPipeQualityUp.First().Value.DisplayName;
            }
            else
            {
                cmbPipeUp.Visibility = Visibility.Visible;
                txtPipeUp.Visibility = Visibility.Collapsed;
                cmbPipeUp.ItemsSource = PipeConfiguration.dPipeQualityUp;
                res.LocalizeItems(cmbPipeUp, "Value.DisplayName");
                cmbPipeUp.SelectedValuePath = "Key";
                // Setting "" first clears the selection, so assigning the stored schedule always
                // selects it again, even when the value is unchanged.
                cmbPipeUp.SelectedValue = "";
                cmbPipeUp.SelectedValue = plant.ScheduleHD;
            }
            
            //LOW STRESS
            //AS PIPE CATALOG HAS BEEN IMPLEMENTED THIS COMBO WILL CONTAIN ONLY 1 RECORD
            if (PipeConfiguration.dPipeQualityDn.Count <= 1)
            {
                cmbPipeDn.Visibility = Visibility.Hidden;
                txtPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Text = PipeConfiguration.dPipeQualityDn.First().Value.DisplayName;
            }
            else
            {
                cmbPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Visibility = Visibility.Collapsed;
                cmbPipeDn.ItemsSource = PipeConfiguration.dPipeQualityDn;
                res.LocalizeItems(cmbPipeDn, "Value.DisplayName");
                cmbPipeDn.SelectedValuePath = "Key";
                cmbPipeDn.SelectedValue = "";
                cmbPipeDn.SelectedValue = plant.ScheduleD;
            }
            
            // The handlers are reattached only once selection is complete. eventsOn then removes
            // and adds them again, leaving one copy of each attached.
            cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;
            
            eventsOn();
        }

        #endregion

    }
}
