/*
 * Shows the ISP drop default settings by binding the page to table.config. Labels are set on load,
 * on project change and on configuration change. The pipe type button opens the wizard page for
 * choosing the default thread pipe.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static vList.helpers.fileManager;
using static ZenbeRel.res;
using static vListData.ConfigData;
using static configNameSpace.config_vList;
using static vListWizard.vWizard;
using static vListData.Lines;
using BelsaVia;
using static vList.Managers.KeyPadManager;
using vListData;

namespace vList.frames
{
  /// <summary>
  /// Interaction logic for frameISPDropDefaults.xaml
  /// </summary>
  public partial class FrameISPDropDefaults: Page
  {
    public FrameISPDropDefaults()
    {
      InitializeComponent();
    }

    private void eventsOn()
    {
      // Unsubscribing first keeps load and project change from attaching handlers twice.
      eventsOff();
      localizationEvent += localize;
      projectChangedEvent += FileManager_projectChangedEvent;
      configChangedEvent += Config_configChangedEvent;
    }

    private void eventsOff()
    {
      localizationEvent -= localize;
      projectChangedEvent -= FileManager_projectChangedEvent;
      configChangedEvent -= Config_configChangedEvent;
    }

    private void FileManager_projectChangedEvent(string action, bool bInitial)
    {
      // A closing project needs no refresh, so only other actions relabel and rebind.
      if (action == "close") return;
      localize();
      bindControls();
      eventsOn();
    }

    private void Config_configChangedEvent(string actionName, string id)
    {
      localize();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      bindControls();
      eventsOn();
    }   

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }

    public void localize(string name = "")
    {
      // The header and pipe type label are fixed English text and do not pass through Str; only
      // the diameter and color labels use shared strings.
      grpWeldDefaults.Header = "ISP Drop defaults";
      lblPipeType.Text = "ISP Drop Type";

      lblDiameter.Text = strDiameter;      
      lblColor.Text = strColorCode;
    }

    private void bindControls()
    {
      // Clearing DataContext before reassigning forces every binding to re-read, even when
      // table.config is the same object as before.
      DataContext = null;
      DataContext = vListData.table.config;
    }

    private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // Opens the same wizard page with the same threadLines table name as the thread defaults
      // page.
      goToPage(eWizardPage.p90_ChooseDefaultThreadPipe, true, vListData.table.threadLines.TableName);
    }
  }
}
