/*
 * Wizard page where the user picks the extinguishing agent and system type from a set of radio
 * buttons. If it is created with non-null data it works in update mode: the Next button reads Ok
 * and closes the wizard window, and a click only records the choice in the static rbAgent without
 * writing it to the system configuration. Otherwise each click is written straight to
 * table.systemConfig, and Next moves on to the configuration page. localize sets the texts and
 * re-checks the button that matches the current agent, and it runs again whenever the
 * configuration changes.
 */
using Autodesk.Revit.DB;
using CAA2;
using CAA2.Testing;
using CleanAgentAssistant;
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using xDesignManagerData;
using DalsaVia;
using ZenbeRel;

namespace xWizard
{
  public partial class Page05_SelectAgent : System.Windows.Controls.Page
  {
    /// <summary>
    /// True when the page was given data, which switches it to editing an existing configuration
    /// instead of stepping through a new one.
    /// </summary>
    private bool updateConfig = false;

    /// <summary>
    /// Holds the Name of the last clicked radio button; being static, it is shared by all instances
    /// of the page and outlives each one.
    /// </summary>
    public static string rbAgent
    {
      get;
      set;
    }
    public Page05_SelectAgent(object objData)
    {
      appInfo.CAAWizardWindow.Width = 300;
      // The region flag sets the height: the Americas layout collapses several agent groups (see
      // localize), so it uses 170 instead of 300.
      appInfo.CAAWizardWindow.Height = xDesignManagerData.table.config.isAmericas ? 170 : 300; ;

      InitializeComponent();

      updateConfig = objData != null;

      localize();
    }

    private void Rb_Click(object sender, RoutedEventArgs e)
    {
      // The control's Name is itself the value stored and passed to systemConfig.set, so the XAML
      // names must stay equal to the keys read in localize, such as rbArgonCF.
      Page05_SelectAgent.rbAgent = ((FrameworkElement)sender).Name;
      if (updateConfig) return;

      xDesignManagerData.table.systemConfig.set(Page05_SelectAgent.rbAgent);
    }
    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
      eventsOn();
      Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page05_SelectAgent);
    }
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }
    private void eventsOn()
    {

      // Detaching first keeps a repeated load from attaching each handler twice.
      eventsOff();
      ConfigData.configChangedEvent += ConfigData_configChangedEvent;
      btnNext.Click += BtnNext_Click;
      btnPrev.Click += BtnPrev_Click;
    }
    private void eventsOff()
    {

      ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
      btnNext.Click -= BtnNext_Click;
      btnPrev.Click -= BtnPrev_Click;
    }
    private void BtnNext_Click(object sender, System.EventArgs e)
    {
      if (updateConfig)
      {
        appInfo.CAAWizardWindow.Close();
        return;
      }

      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config);
    }
    private void BtnPrev_Click(object sender, System.EventArgs e)
    {
      btnPrev.Selected = false;

      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent);
    }

    private void ConfigData_configChangedEvent(string actionName, long id)
    {
      localize();
    }

    public void Window_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
    }

    public void localize()
    {
      appInfo.CAAWizardWindow.wTitle.Text = res.Str("Select Agent");
      this.btnNext.Text = this.updateConfig ? res.Str("Ok") : res.Str("Next");
      this.btnPrev.Text = res.Str("Prev");
      this.btnPrev.Visibility = System.Windows.Visibility.Hidden;

      rb1230.Content = Configuration.dAgentInfo["rb1230"].Name;

      rbArgonCF.Content = Configuration.dAgentInfo["rbArgonCF"].Name;
      rbArgonPR.Content = Configuration.dAgentInfo["rbArgonPR"].Name;
      rbIG541CF.Content = Configuration.dAgentInfo["rbIG541CF"].Name;
      rbIG541PR.Content = Configuration.dAgentInfo["rbIG541PR"].Name;
      rbIG55CF.Content = Configuration.dAgentInfo["rbIG55CF"].Name;
      rbIG55PR.Content = Configuration.dAgentInfo["rbIG55PR"].Name;
      rbNitrogenCF.Content = Configuration.dAgentInfo["rbNitrogenCF"].Name;
      rbNitrogenPR.Content = Configuration.dAgentInfo["rbNitrogenPR"].Name;
      rbCO2HP.Content = Configuration.dAgentInfo["rbCO2HP"].Name;
      rbCO2LP.Content = Configuration.dAgentInfo["rbCO2LP"].Name;

      // In the Americas region the CO2 and Halo groups and the four IG541 and IG55 buttons are
      // collapsed, which leaves 1230, Argon and Nitrogen.
      groupCO2.Visibility = groupHalo.Visibility = rbIG541CF.Visibility = rbIG541PR.Visibility = rbIG55CF.Visibility = rbIG55PR.Visibility = xDesignManagerData.table.config.isAmericas ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

      // In update mode the checked button reflects the project being edited; otherwise it reflects
      // the current system configuration.
      var agentInfo = updateConfig ? CleanAgentAssistant.programConfiguration.tabs.Page2_New_Projects.agentInfo : xDesignManagerData.table.systemConfig.currentAgentInfo;
      var agent = agentInfo.Agent;
      var sysType = agentInfo.SystemType;

      // Argon, IG541, IG55 and Nitrogen each have two buttons told apart by system type (OXEOCF or
      // OXEOPRO), while 1230 and the two CO2 buttons match on agent alone; for example Argon with
      // OXEOPRO checks only rbArgonPR.
      rb1230.IsChecked = agent == Configuration.eAgent.MX1230;
      rbArgonCF.IsChecked = agent == Configuration.eAgent.Argon && sysType == Configuration.eSystemType.OXEOCF;
      rbArgonPR.IsChecked = agent == Configuration.eAgent.Argon && sysType == Configuration.eSystemType.OXEOPRO;
      rbIG541CF.IsChecked = agent == Configuration.eAgent.IG541 && sysType == Configuration.eSystemType.OXEOCF;
      rbIG541PR.IsChecked = agent == Configuration.eAgent.IG541 && sysType == Configuration.eSystemType.OXEOPRO;
      rbIG55CF.IsChecked = agent == Configuration.eAgent.IG55 && sysType == Configuration.eSystemType.OXEOCF;
      rbIG55PR.IsChecked = agent == Configuration.eAgent.IG55 && sysType == Configuration.eSystemType.OXEOPRO;
      rbNitrogenCF.IsChecked = agent == Configuration.eAgent.Nitrogen && sysType == Configuration.eSystemType.OXEOCF;
      rbNitrogenPR.IsChecked = agent == Configuration.eAgent.Nitrogen && sysType == Configuration.eSystemType.OXEOPRO;
      rbCO2HP.IsChecked = agent == Configuration.eAgent.Co2hp;
      rbCO2LP.IsChecked = agent == Configuration.eAgent.Co2lp;
    }
  }
}
