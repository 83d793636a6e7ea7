/*
 * A WPF page that shows the weld defaults from table.config and lets the user open a wizard page
 * to change the default pipe type. Page_Loaded localizes the labels, binds the controls and
 * subscribes to the static localization, project and config events, and Page_Unloaded removes them
 * again. A project change other than "close" repeats the load sequence, and a "WeldPipeCom" config
 * change refreshes the labels and the shown pipe type name.
 */
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using vList.helpers;
using vListData;
using ZenbeRel;
using vListWizard;

namespace vList.frames {
    /// <summary>
    /// Interaction logic for frameWeldDefaults.xaml
    /// </summary>
    public partial class FrameWeldDefaults : Page
    {
        public FrameWeldDefaults()
        {
            InitializeComponent();

        }

        void eventsOn()
        {
            // Removing first keeps repeated calls from Page_Loaded and project changes from
            // stacking duplicate handlers, since removing a handler that was never added does
            // nothing.
            this.eventsOff();
            
            // event subscriptions
            res.localizationEvent       += new res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent     += new fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            vListData.ConfigData.configChangedEvent += new vListData.ConfigData.configChangedEventDelegate(Config_configChangedEvent);

        }

        void eventsOff()
        {
            // event subscriptions
            res.localizationEvent           -= new res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent           -= new fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            vListData.ConfigData.configChangedEvent      -= new vListData.ConfigData.configChangedEventDelegate(Config_configChangedEvent);
        }


        #region event handlers

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // On close nothing is rebound and the subscriptions stay in place.
            if (action == "close") return;

            localize();
            bindControls();
            eventsOn();
        }

        private void Config_configChangedEvent(string actionName, string id)
        {
            // localize also reloads valPipeType, so the shown pipe type follows the change; other
            // action names are ignored.
            if (actionName == "WeldPipeCom") localize(); 
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The events are static, so without this the handlers would keep running for a page
            // that is no longer shown.
            eventsOff();
        }


        #region localization
        public void localize(string name = "")
        {
            grpWeldDefaults.Header      = res.Str("Weld defaults");
            btnPipeType.ToolTip         = res.Str("Change default pipe type");
            btnPipeType.ImageSource     = res.imageSource("Rename");
            btnPipeType.ImageSourceHover = res.imageSource("RenameH");
            btnPipeType.Visibility      = Visibility.Visible;

            
            // labels for the combo boxes
            lblPipeType.Text        = res.Str("Pipe Type");
            lblDiameter.Text        = vListData.Lines.strDiameter;
            lblEndPrep.Text         = vListData.Lines.strEndPrep;
            lblColor.Text           = vListData.Lines.strColorCode;
            lblMakeOn.Text          = vListData.Lines.strMakeOn;

            // This value is set here rather than bound, so it only refreshes when localize runs.
            valPipeType.Text        = table.config.WeldPipeTypeName;
        }
        #endregion


        private void bindControls()
        {
            // Clearing to null first makes the bindings re-read even when table.config is the same
            // object.
            DataContext = null;
            DataContext = table.config;
        }

        #endregion // events

        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vListWizard.vWizard.goToPage(vWizard.eWizardPage.p90_ChooseDefaultWeldPipe, true, table.weldLines.TableName);
        }
    }
}
