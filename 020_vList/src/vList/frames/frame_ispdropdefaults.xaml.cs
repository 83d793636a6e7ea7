/*
 * Keeps a page of ISP drop defaults bound to the shared configuration and relabelled on demand.
 * Loading the page or opening a project sets the labels, binds the page to table.config and
 * subscribes to localization, project and configuration events. Unloading removes those
 * subscriptions. A configuration change only refreshes the labels, and the pipe-type button hands
 * control to a wizard page.
 */
using static vListData.Lines;
using System.Windows;
using System.Windows.Input;
using vList.helpers;
using vListData;
using ZenbeRel;
using vListWizard;

namespace vList.frames;

public partial class FrameISPDropDefaults
{
    public FrameISPDropDefaults()
    {
        InitializeComponent();
    }

    private void eventsOn()
    {
        // Removing first means each handler is subscribed only once, since both Page_Loaded and
        // project changes call this, and removing an absent handler does nothing.
        eventsOff();
        res.localizationEvent += localize;
        fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        vListData.ConfigData.configChangedEvent += Config_configChangedEvent;
    }
    private void eventsOff()
    {
        res.localizationEvent -= localize;
        fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        vListData.ConfigData.configChangedEvent -= Config_configChangedEvent;
    }
    private void FileManager_projectChangedEvent(string action, bool bInitial)
    {
        // Closing a project leaves the page as it is; any other action rebinds it to the current
        // config.
        if (action == "close") return;
        // Reinitialize the page.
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
        // Reinitialize the page.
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
        grpWeldDefaults.Header = "ISP Drop defaults";
        lblPipeType.Text = "ISP Drop Type";
        lblDiameter.Text = strDiameter;
        lblColor.Text = strColorCode;
    }
    
    private void bindControls()
    {
        // Clearing first makes WPF re-evaluate every binding, even when table.config is the same
        // object as before.
        DataContext = null;
        DataContext = table.config;
    }

    private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
    {
        vWizard.goToPage(vWizard.eWizardPage.p90_ChooseDefaultThreadPipe, true, table.threadLines.TableName);
    }
}
