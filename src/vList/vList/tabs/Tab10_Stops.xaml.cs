/*
 * Code-behind for the stops tab page, which hosts the stops frame. Localization and project-change
 * handlers are attached on load and removed on unload. A project change other than close attaches
 * them again and calls localize and bindControls.
 */
using configNameSpace;
using System;
using System.Windows.Controls;
using vList.helpers;
using ZenbeRel;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab10_Stops.xaml
    /// </summary>

    public partial class Tab10_Stops : Page
    {
        public Tab10_Stops()
        {
            InitializeComponent();
            frameStops.Source = new Uri("./frames/frame stops.xaml", UriKind.Relative);

            // Called once in the constructor, before Page_Loaded attaches any handlers.
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Returning on close skips the refresh for a project that is going away.
            if (action == "close") return;
            eventsOn();
            localize();
            bindControls();
        }

        #region events

        private void eventsOn()
        {
            // Detaching first keeps a handler from being added twice when eventsOn is called again
            // from inside a project-change event.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            bindControls();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
        }

        private void bindControls()
        {
        }

        #endregion
    }
}
