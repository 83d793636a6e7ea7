/*
 * A WPF page that keeps application-wide subscriptions only while it is on screen. Loading binds
 * controls, attaches localization, project-change and configuration-change handlers, and
 * localizes. Unloading detaches them. Configuration changes simply rerun localize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using configNameSpace;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame_editWeldFitting.xaml
    /// </summary>
    public partial class frame_editWeldFitting : Page
    {
        public frame_editWeldFitting()
        {
            InitializeComponent();

            // Localizing in the constructor gives the page its texts before it has loaded or
            // subscribed to anything.
            localize();

        }

        private void FileManager_projectChangedEvent(string action , bool bInitial)
        {
            if (action == "close")
            {
            }

        }

        private void eventsOn()
        {
            // Unsubscribing before subscribing keeps a repeated Loaded event from registering
            // duplicate handlers.
            eventsOff();

            res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

        }
        /// <summary>
        /// Mirrors eventsOn one for one so no event source retains a reference to this page after
        /// it unloads.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Page_Loaded(object sender , RoutedEventArgs e)
        {
            bindControls();
            eventsOn();
            localize();
        }
        private void Page_Unloaded(object sender , RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
        }

        private void bindControls()
        {

        }

        private void BtnLoc_MouseUp(object sender , MouseButtonEventArgs e)
        {
        }

        private void BtnDelete_MouseDown(object sender , MouseButtonEventArgs e)
        {
        }
    }
}
