/*
 * Shows and edits the weld default settings. On load it fills labels from localized strings, binds
 * the page to table.config and subscribes to localization, project and config change events; on
 * unload it drops those subscriptions. A project change other than "close" repeats the same three
 * steps. A "WeldPipeCom" config change only refreshes the texts. The pipe type button opens the
 * wizard page for choosing the default weld pipe.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using vList.helpers;

using ZenbeRel;

using vListData;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame WeldDefaults.xaml
    /// </summary>
    public partial class FrameWeldDefaults : Page
    {
        public FrameWeldDefaults()
        {
            InitializeComponent();
        }



        private void eventsOn()
        {
            // Detaching first keeps repeated calls, on load and on each project change, from
            // attaching the same handler twice.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ConfigData.configChangedEvent += Config_configChangedEvent; ;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            ConfigData.configChangedEvent -= Config_configChangedEvent; ;
        }



        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closing project skips relocalizing, rebinding and resubscribing, so the handlers
            // stay attached.
            if (action == "close")
            {
                return;
            }
            localize();
            bindControls();
            eventsOn();
        }


        private void Config_configChangedEvent(string actionName, string id)
        {
            if (actionName == "WeldPipeCom") //localize when the common weld pipe changes
            {
                localize();
            }
        }



        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }



        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops the events from calling into the page after it is unloaded.
            eventsOff();
        }




        public void localize(string name = "")
        {
            grpWeldDefaults.Header = res.Str("Weld defaults");

            btnPipeType.ToolTip = res.Str("Change default pipe type");
            btnPipeType.ImageSource = res.imageSource("Rename");
            btnPipeType.ImageSourceHover = res.imageSource("RenameH");
            btnPipeType.Visibility = Visibility.Visible;

            lblPipeType.Text = res.Str("Pipe Type");
            lblDiameter.Text = Lines.strDiameter;
            lblEndPrep.Text = Lines.strEndPrep;
            lblColor.Text = Lines.strColorCode;
            lblMakeOn.Text = Lines.strMakeOn;

            // The pipe type name is written here, so it updates whenever localize runs, including
            // after a "WeldPipeCom" config change.
            valPipeType.Text = table.config.WeldPipeTypeName;
        }



        private void bindControls()
        {
            // Setting null first makes the bindings refresh even when table.config is the same
            // object as before.
            this.DataContext = null;
            this.DataContext = table.config;
        }



        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p90_ChooseDefaultWeldPipe, true, table.weldLines.TableName);
        }




    } //endof page
}
