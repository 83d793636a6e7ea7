/*
 * Wizard page for the basic system settings: approval, discharge time, altitude, pressure and room
 * temperature. bindControls fills the approval list and binds each control to a field of
 * table.project, table.plant or table.qty. It also sets limits, units and tooltips from the system
 * configuration and the metric or imperial setting. A change of agent, configuration or selected
 * container rebinds the page, and agent or configuration changes also refresh the texts. Next
 * leads to the design concentration page and Prev back to agent selection.
 */
using Autodesk.Revit.DB;
using AdW = Autodesk.Windows;
using CleanAgentAssistant.helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using xDesignManagerData;
using DalsaVia;
using CAA2.Testing;
using SystemConfiguration;
using ConvertMetricImperialCAA;
using ZenbeRel;
using CleanAgentAssistant;

namespace xWizard
{
  public partial class Page10_Config : System.Windows.Controls.Page
  {

    public Page10_Config()
    {
      InitializeComponent();
      appInfo.CAAWizardWindow.Width = 400;

      localize();
      // bindControls ends with eventsOn, so the handlers are attached here already, before
      // Page_Loaded attaches them again.
      bindControls();
    }

    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
      eventsOn();
      Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page10_Config);
    }
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }
    private void eventsOn()
    {
      // Detaching first means the repeated calls from Page_Loaded and bindControls never leave a
      // handler attached twice.
      eventsOff();
      res.localizationEvent += localize;
      btnNext.Click += BtnNext_Click;
      btnPrev.Click += BtnPrev_Click;

      Configuration.agentChangedEvent += agentChanged;
      ConfigData.configChangedEvent += ConfigData_configChangedEvent;
      PlantData.changeSelectedContainerEvent += Plant_changeSelectedContainerEvent;
    }
    private void eventsOff()
    {
      res.localizationEvent -= localize;
      btnNext.Click -= BtnNext_Click;
      btnPrev.Click -= BtnPrev_Click;
      Configuration.agentChangedEvent -= agentChanged;
      ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
      PlantData.changeSelectedContainerEvent -= Plant_changeSelectedContainerEvent;
    }
    private void Plant_changeSelectedContainerEvent()
    {
      // The handler removes itself before rebinding; bindControls then calls eventsOff and finally
      // eventsOn, which attaches it once more.
      PlantData.changeSelectedContainerEvent -= Plant_changeSelectedContainerEvent;
      bindControls();
    }
    private void agentChanged(long agent)
    {
      bindControls();
      localize();
    }
    private void ConfigData_configChangedEvent(string actionName, long id)
    {
      ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
      bindControls();
      localize();
    }

    /// <summary>
    /// The name parameter is not read; it gives the method the signature needed to subscribe it to
    /// res.localizationEvent.
    /// </summary>
    public void localize(string name = "")
    {
      if (appInfo.CAAWizardWindow != null) appInfo.CAAWizardWindow.wTitle.Text = res.Str("Configure system");

      lblMsg.Text = res.Str("Edit the settings below to configure your system.");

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
      btnPrev.Selected = false;
      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent);
    }

    private void BtnNext_Click(object sender, EventArgs e)
    {
      btnNext.Selected = false;
      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
    }
    private void bindControls()
    {
      // None of this page's handlers are attached while the controls are rebuilt and rebound; they
      // are put back at the end.
      eventsOff();
      valAgent.Text = table.systemConfig.valAgent;

      // Items are key/value pairs: the Value is localized for display, and SelectedValuePath makes
      // the Key the selected value.
      cmbApproval.ItemsSource = table.systemConfig.dApproval();
      res.LocalizeItems(cmbApproval, "Value");
      cmbApproval.SelectedValuePath = "Key";
      bind.toControl(cmbApproval, table.project, "Approval");

      // discharge  time number updown
      bind.toControl(numDischargeTime, table.plant, "Ausbringzeit");
      // The limits come from the system configuration and are read again on each rebind, for
      // example after an agent change.
      numDischargeTime.MinValue = table.systemConfig.MinDischarge;
      numDischargeTime.MaxValue = table.systemConfig.MaxDischarge;
      numDischargeTime.Increment = 1;
      numDischargeTime.DecimalPlaces = 1;
      numDischargeTime.UnitsWidth = 25;
      numDischargeTime.Units = "sec";
      // With a minimum of 10 and a maximum of 60, the pattern gives Min: 10 to Max:60 once res.Str
      // has translated it.
      numDischargeTime.ToolTip = string.Format(res.Str("Min: {0} to Max:{1}"), numDischargeTime.MinValue.ToString(), numDischargeTime.MaxValue.ToString());

      bind.toControl(numAltitude, table.plant, "HoeheNN");
      // The altitude span switches with the unit system, and the two pairs cover about the same
      // range: 3000 × 0.3048 ≈ 914 and 16404 × 0.3048 ≈ 5000.
      numAltitude.MinValue = (convertMetricImperialCAA.isMetric) ? -914 : -3000;
      numAltitude.MaxValue = (convertMetricImperialCAA.isMetric) ? 5000 : 16404;
      numAltitude.Increment = 100;
      numAltitude.DecimalPlaces = 0;
      numAltitude.UnitsWidth = 25;
      numAltitude.Units = convertMetricImperialCAA.strFeet;
      numAltitude.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numAltitude.MinValue.ToString(), numAltitude.MaxValue.ToString());

      // Pressure combo
      Pressure.SetCombo(cmbPressure);

      // roomtemp
      numRoomTemp.MinValue = table.systemConfig.MinTemp;
      numRoomTemp.MaxValue = table.systemConfig.MaxTemp;
      numRoomTemp.Increment = 1;
      numRoomTemp.DecimalPlaces = 2;
      numRoomTemp.UnitsWidth = 25;
      numRoomTemp.Units = convertMetricImperialCAA.strDegrees;
      numRoomTemp.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numRoomTemp.MinValue.ToString(), numRoomTemp.MaxValue.ToString());
      bind.toControl(numRoomTemp, table.qty, "Umgebungstemp");
      eventsOn();
    }
  }
}
