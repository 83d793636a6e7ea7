/*
 * Shows and edits the thread defaults held in table.config. The page binds to that config on load
 * or when a project changes, and it stays subscribed to localization, project and configuration
 * events until it is unloaded. localize sets every label, tooltip and button image, and also
 * copies in the current pipe type name. The pipe-type button opens a wizard page for choosing a
 * new default pipe.
 */
using static vListData.Lines;
using System.Windows;
using System.Windows.Input;
using vList.helpers;
using vListData;
using ZenbeRel;
using vListWizard;

namespace vList.frames;

public partial class FrameThreadDefaults
{
    public FrameThreadDefaults()
    {
        InitializeComponent();
    }

    private void eventsOn()
	{
        // Unsubscribing first means repeated calls never stack duplicate handlers, so each event
        // runs localize only once.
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
        // A close action is ignored; any other project action rebinds the page to the current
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
        grpWeldDefaults.Header = res.Str("Thread defaults");
        btnPipeType.ToolTip = res.Str("Change default pipe type");
        btnPipeType.ImageSource = res.imageSource("Rename");
        btnPipeType.ImageSourceHover = res.imageSource("RenameH");
        btnPipeType.Visibility = Visibility.Visible;
        lblPipeType.Text = res.Str("Pipe Type");
        lblMakeOn.Text = strMakeOn;
        lblDiameter.Text = strDiameter;
        lblEndPrep.Text = strEndPrep;
        lblColor.Text = strColorCode;
        // This value is copied here rather than bound, so it only refreshes when localize runs,
        // for example after a configuration change.
        valPipeType.Text = table.config.ThreadPipeTypeName;
    }
    
    private void bindControls()
    {
        // Setting null first forces every binding to refresh, even if the config object is
        // unchanged.
        DataContext = null;
        DataContext = table.config;
    }

    private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Passes the thread lines table name to the wizard page for choosing the default thread
        // pipe.
        vWizard.goToPage(vWizard.eWizardPage.p90_ChooseDefaultThreadPipe, true, table.threadLines.TableName);
    }
}
