/*
 * Shows a wizard step where the user sets approval, discharge time, altitude, pressure and room
 * temperature. Each control is bound to a property of table.project, table.plant or table.qty,
 * with numeric limits taken from table.systemConfig. bindControls does this work between eventsOff
 * and eventsOn, so none of this page's handlers are attached while controls are being filled. A
 * change of agent, configuration or selected plant container leads back to bindControls, and the
 * agent and configuration handlers then also rewrite the label text. Prev and Next move to the
 * agent selection page and the design concentration page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CleanAgentAssistant.helpers;

using ZenbeRel;

using BelsaVia;

using xDesignManagerData;

using Constants = Autodesk.Revit.DB.Constants;

using convertMetricImperialCAA = ConvertMetricImperialCAA.convertMetricImperialCAA;

using ControlLib;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page10 Config.xaml
    /// </summary>
    public partial class Page10_Config : System.Windows.Controls.Page
    {
        public Page10_Config()
        {
            InitializeComponent();

            // Sizes the shared wizard window for this step before labels and controls are filled.
            DalsaVia.appInfo.CAAWizardWindow.Width = 400;
            
            localize();

            // bindControls ends with eventsOn, so handlers are attached from construction, before
            // the page is loaded.
            bindControls();
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Calling eventsOn again does no harm, because it first removes every handler it adds,
            // so each handler stays attached once.
            eventsOn();

            // Passes this page and its wizard page value to Tests.fireEvent after the handlers are
            // attached.
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page10_Config);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching on unload stops the events reached through res, Configuration, ConfigData
            // and PlantData from calling into this page once it leaves the frame.
            eventsOff();
        }

        private void eventsOn()
        {
            // reset
            eventsOff();

            res.localizationEvent += new res.localizationEventDelegate(localize);

            btnNext.Click += new EventHandler(BtnNext_Click);
            btnPrev.Click += new EventHandler(BtnPrev_Click);
            
            Configuration.agentChangedEvent += new Configuration.agentChangedDelegate(agentChanged);

            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);

            PlantData.changeSelectedContainerEvent += new PlantData.changeSelectedContainerDelegate(Plant_changeSelectedContainerEvent);
        }

        private void eventsOff()
        {
            // Removing with a new delegate instance works because delegates compare equal when
            // they wrap the same method on the same object; removing one that is not attached does
            // nothing.
            res.localizationEvent -= new res.localizationEventDelegate(localize);

            btnNext.Click -= new EventHandler(BtnNext_Click);
            btnPrev.Click -= new EventHandler(BtnPrev_Click);

            Configuration.agentChangedEvent -= new Configuration.agentChangedDelegate(agentChanged);

            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);

            PlantData.changeSelectedContainerEvent -= new PlantData.changeSelectedContainerDelegate(Plant_changeSelectedContainerEvent);
        }

        private void Plant_changeSelectedContainerEvent()
        {
            // turn off events
            PlantData.changeSelectedContainerEvent -= new PlantData.changeSelectedContainerDelegate(Plant_changeSelectedContainerEvent);

            // resume events: bindControls ends with eventsOn, which attaches this handler again
            bindControls();
        }

        /// <param name="agent"></param>
        private void agentChanged(Int64 agent)
        {
           bindControls(); 
           
            localize();
        }

        /// <param name="actionName"></param>
        /// <param name="id"></param>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // turn off events
            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);

            // This handler does not need to be reattached here: bindControls ends with eventsOn,
            // which puts it back.
            bindControls();

            localize();
        }

        /// <summary>
        /// The string parameter matches res.localizationEventDelegate so the method can be attached
        /// to it, and the null check lets it run when no wizard window is open.
        /// </summary>
        public void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Configure system");
            
            lblMsg.Text = res.Str("Edit the settings below to configure your system.");
            // These four labels take their text from table.project and table.plant properties
            // rather than from res.Str.
            lblAgent.Text = table.project.strAgent;
            lblApproval.Text = table.project.strApproval;
            lblDischargeTime.Text = table.plant.AusbringzeitStr;
            lblAltitude.Text = table.plant.HoeheNNStr;
            lblRoomTemp.Text = res.Str("Room Temperature");
            lblPressure.Text = res.Str("Pressure");
            lblPressureUnits.Text = convertMetricImperialCAA.strPsi;
            btnPrev.Text = res.Str("Prev");
            btnNext.Text = res.Str("Next");
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            // Clears the button's Selected state before the frame swaps pages.
            btnPrev.Selected = false;

            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent, false, null, false);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;

            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, false, null, false);
        }

        private void bindControls()
        {
            // reset
            eventsOff();

            // bind to controls
            valAgent.Text = table.systemConfig.valAgent;

            // SelectedValuePath is set before bind.toControl, so cmbApproval's SelectedValue is
            // read from each item's Key.
            cmbApproval.ItemsSource = table.systemConfig.dApproval();
            res.LocalizeItems(cmbApproval, "Value");
            cmbApproval.SelectedValuePath = "Key";
            bind.toControl(cmbApproval, table.project, "Approval");

            bind.toControl(numDischargeTime, table.plant, "Ausbringzeit");
            // Discharge time steps by 1 and shows one decimal, within the systemConfig limits read
            // again at every rebind.
            numDischargeTime.MinValue = table.systemConfig.MinDischarge;
            numDischargeTime.MaxValue = table.systemConfig.MaxDischarge;
            numDischargeTime.Increment = 1;
            numDischargeTime.DecimalPlaces = 1;
            numDischargeTime.UnitsWidth = 25;
            numDischargeTime.Units = "sec";
            numDischargeTime.ToolTip = string.Format(res.Str("Min: {0} to Max:{1}"), numDischargeTime.MinValue, numDischargeTime.MaxValue);

            bind.toControl(numAltitude, table.plant, "HoeheNN");
            // The altitude limits depend on the unit mode: with isMetric the range is -914 to
            // 5000, otherwise -3000 to 16404, in steps of 100 with no decimals.
            numAltitude.MinValue = convertMetricImperialCAA.isMetric ? -914 : -3000;
            numAltitude.MaxValue = convertMetricImperialCAA.isMetric ? 5000 : 16404;
            numAltitude.Increment = 100;
            numAltitude.DecimalPlaces = 0;
            numAltitude.UnitsWidth = 25;
            numAltitude.Units = convertMetricImperialCAA.strFeet;
            // If res.Str returns the format unchanged, the metric tooltip reads "Min: -914 to Max:
            // 5000".
            numAltitude.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numAltitude.MinValue, numAltitude.MaxValue);

            // The pressure combo is filled by SystemConfiguration.Pressure.SetCombo rather than by
            // bind.toControl.
            SystemConfiguration.Pressure.SetCombo(cmbPressure);

            numRoomTemp.MinValue = table.systemConfig.MinTemp;
            numRoomTemp.MaxValue = table.systemConfig.MaxTemp;
            numRoomTemp.Increment = 1;
            numRoomTemp.DecimalPlaces = 2;
            numRoomTemp.UnitsWidth = 25;
            numRoomTemp.Units = convertMetricImperialCAA.strDegrees;
            numRoomTemp.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numRoomTemp.MinValue, numRoomTemp.MaxValue);
            // Room temperature gets its limits, two decimals and units before it is bound to
            // table.qty.
            bind.toControl(numRoomTemp, table.qty, "Umgebungstemp");


            // resume events
            eventsOn();
        }
    }
}
