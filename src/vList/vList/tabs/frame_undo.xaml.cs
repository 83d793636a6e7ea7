/*
 * A WPF page holding undo and redo buttons that act on a frame named in its own navigation URI. On
 * load, the text after the first "?" in the URI becomes frameThisTabIsIn; that string is then
 * passed to the shared manager's undo or redo. Localization sets the button images and tooltips
 * and disables both buttons when no frame name was found.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using configNameSpace;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame_Undo.xaml
    /// </summary>
    public partial class frame_Undo : Page
    {
        /// <summary>
        /// Stays "" until Page_Loaded finds a frame name in the navigation URI.
        /// </summary>
        public string frameThisTabIsIn { get; set; } = "";

        public frame_Undo()
        {
            InitializeComponent();

        }

        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
        }


        private void FileManager_projectChangedEvent(string action , bool bInitial)
        {
            if (action == "close")
            {
            }

        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Page_Loaded(object sender , RoutedEventArgs e)
        {

            // For a source ending in "frame_Undo.xaml?main", IndexOf finds the "?", the index
            // moves one past it, and "main" is stored. If "?" is the last character, index equals
            // the length and the property stays "".
            string full = this.NavigationService.CurrentSource.ToString();
            int index = full.IndexOf("?");
            index = index + 1;
            if (index < full.Length)
            {
                this.frameThisTabIsIn = full.Substring(index);
            }

            bindControls();
            eventsOn();
            // Must run after frameThisTabIsIn is set, because localize uses it to decide whether
            // the buttons are enabled.
            localize();
        }
        private void Page_Unloaded(object sender , RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            this.btnUnDo.ToolTip = res.Str( "Undo action"); ;
            this.btnUnDo.ImageSource = res.imageSource( "Undo");
            this.btnUnDo.ImageSourceHover = res.imageSource( "Undo_Hover");

            this.btnReDo.ToolTip = res.Str( "Redo action"); ;
            this.btnReDo.ImageSource = res.imageSource( "Redo");
            this.btnReDo.ImageSourceHover = res.imageSource( "Redo_Hover");

            // Without a frame name, both buttons are disabled. Nothing in this page enables them
            // again.
            if (this.frameThisTabIsIn == "") { this.btnUnDo.IsEnabled = this.btnReDo.IsEnabled = false; }

        }

        private void bindControls()
        {

        }

        private void btnUnDo_MouseUp(object sender , MouseButtonEventArgs e)
        {
            // The manager receives the frame name, so undo and redo apply to the frame this page
            // was opened for.
            vListData.UtilityFunctions.manager.undo(this.frameThisTabIsIn);
        }

        private void btnReDo_MouseUp(object sender , MouseButtonEventArgs e)
        {
            vListData.UtilityFunctions.manager.redo(this.frameThisTabIsIn);
        }

    }
}
