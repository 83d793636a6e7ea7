/*
 * Hosts the fabrication tab. It points its single frame at the fabrication page once in the
 * constructor. Localization and project-change subscriptions are tied to load and unload, so they
 * are only active while the page is displayed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab07_Fabrication.xaml
    /// </summary>
    public partial class TAB07_Fabrication : Page
    {
        public string TreeTableName { get; private set; }

        public TAB07_Fabrication()
        {
            InitializeComponent();

            // The frame source is set once here, so switching tabs does not reload the page.
            frameFabricationParts.Source = new Uri("./frames/frame fabrication.xaml", UriKind.Relative);
            localize();

        }
        //========================================================================================== projectChangedEvent
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
        }
        //========================================================================================== eventsOn
        private void eventsOn()
        {
            // Calling eventsOff first keeps each handler subscribed once across repeated loads.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        //========================================================================================== eventsOff
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

        }
        //====================================================================================== Page_Loaded
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // This puts back the handlers that Page_Unloaded removed, then localizes.
            eventsOn();
            localize();
        }
        //====================================================================================== Page_Unloaded
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops the static events from reaching the page while it is unloaded.
            eventsOff();
        }
        //================================================================================= localize
        public void localize(string name = "")
        {
        }

    }

}
