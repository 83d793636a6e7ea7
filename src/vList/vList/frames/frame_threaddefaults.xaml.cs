/*
 * Shows the default settings for threaded pipe by binding the page to table.config, with localized
 * labels. Labels and the displayed pipe type name are refreshed on load, on project change and on
 * configuration change. The pipe type button opens the wizard page for choosing the default thread
 * pipe, passing the threadLines table name.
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
using System.Windows.Media;
using static vList.Managers.KeyPadManager;
using vListData;

namespace vList.frames
{
  /// <summary>
  /// Interaction logic for frameThreadDefaults.xaml
  /// </summary>
  public partial class FrameThreadDefaults : Page
  {
    public FrameThreadDefaults()
    {
      InitializeComponent();
    }

    private void eventsOn()
    {
      // Unsubscribing first keeps repeated calls from attaching a handler more than once.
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
      // A closing project is ignored; any other action relabels, rebinds and resubscribes.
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
      grpWeldDefaults.Header = Str("Thread defaults");
      btnPipeType.ToolTip = Str("Change default pipe type");
      // The button uses a separate image for its hover state, and it is made visible on every
      // localize call.
      btnPipeType.ImageSource = imageSource("Rename");
      btnPipeType.ImageSourceHover = imageSource("RenameH");
      btnPipeType.Visibility = Visibility.Visible;

      lblPipeType.Text = Str("Pipe Type");
      lblMakeOn.Text = strMakeOn;
      lblDiameter.Text = strDiameter;
      lblEndPrep.Text = strEndPrep;
      lblColor.Text = strColorCode;
      // The pipe type name is copied here instead of being bound, so it changes only when localize
      // runs on load, project change or configuration change.
      valPipeType.Text = vListData.table.config.ThreadPipeTypeName;
    }

    private void bindControls()
    {
      // Setting DataContext to null first forces bindings to refresh even when table.config is the
      // same instance.
      DataContext = null;
      DataContext = vListData.table.config;
    }

    private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
    {
      goToPage(eWizardPage.p90_ChooseDefaultThreadPipe, true, vListData.table.threadLines.TableName);
    }
  }
}
