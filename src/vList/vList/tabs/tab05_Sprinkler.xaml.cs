/*
 * Sets up the sprinkler tab page. It subscribes to project and localization events, re-localizes
 * and rebinds when a project opens, and detaches those handlers while the page is unloaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab05_Sprinkler.xaml
    /// </summary>
    public partial class Tab05_Sprinkler : Page
    {
        public Tab05_Sprinkler()
        {
            InitializeComponent();

            // These direct subscriptions do not double up later, because eventsOn removes both
            // handlers before adding them again.
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ZenbeRel.res.localizationEvent += localize;

            // The first localize and bind happen at construction, before any project event
            // arrives.
            localize();
            bindControls();

        }
        //========================================================================================== projectChangedEvent
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Closing a project skips the refresh. Handlers remain as they were.
            if (action == "close") return;
            // eventsOn runs inside the project event it re-subscribes to. A multicast delegate is
            // immutable while it is raised, so the current notification still completes normally.
            eventsOn();
            localize();
            bindControls();
        }
        //========================================================================================== eventsOn
        private void eventsOn()
        {
            // Removing first keeps each handler attached once, however many times load or project
            // events call this.
            eventsOff();
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ZenbeRel.res.localizationEvent += localize;
        }
        //========================================================================================== eventsOff
        private void eventsOff()
        {
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            ZenbeRel.res.localizationEvent -= localize;
        }
        //============================================================================ Update_propertyChangedEvent
        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            bindControls();
        }
        //====================================================================================== Page_Loaded
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-attaches what Page_Unloaded removed, then refreshes the texts for the current
            // language.
            eventsOn();
            localize();
        }
        //====================================================================================== Page_Unloaded
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The project and localization handlers are removed here; eventsOn re-adds them on load.
            eventsOff();
        }

        //================================================================================= localize
        public void localize(string name = "")
        {
        }
        //================================================================================= bindControls
        private void bindControls()
        {
        }


    }
}
