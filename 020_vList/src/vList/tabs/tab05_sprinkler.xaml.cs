/*
 * Sprinkler tab page that relocalizes and rebinds its controls whenever a project change other
 * than "close" arrives. Its project and localization handlers are attached in the constructor and
 * again through eventsOn on load.
 */
using System.Windows;
using System.Windows.Controls;
using vList.helpers;
using ZenbeRel;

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
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // The localization handler is attached here as well; eventsOff removes it when the
            // page unloads.
            res.localizationEvent += localize;

            localize();
            bindControls();
        }
        /// <summary>
        /// bInitial is ignored; "close" returns before anything is refreshed.
        /// </summary>
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
                return;

            // eventsOn detaches both handlers before reattaching them, so the subscriptions made
            // in the constructor are not doubled.
            eventsOn();
            localize();
            bindControls();
        }
        private void eventsOn()
        {
            // Removing first keeps each handler attached at most once across repeated loads and
            // project changes.
            eventsOff();
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
        }
        private void eventsOff()
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            res.localizationEvent -= localize;
        }
        void Update_propertyChangedEvent(string tableName, string columnName, string newValue) => bindControls();
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) => eventsOff();

        public void localize(string name = "")
        {
        }
        private void bindControls()
        {
        }
    }
}
