/*
 * Hosts the loose-parts tab. It loads the ribbon, parts and tree frames once in the constructor.
 * The localization and project handlers are attached on page load and detached on unload, so the
 * shared static events reach this page only while it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab06_Loose.xaml
    /// </summary>
    public partial class Tab06_Loose : Page
    {
        public string TreeTableName { get; private set; }

        public Tab06_Loose()
        {
            InitializeComponent();
            // Setting the frame sources here, rather than on load, keeps the frames from being
            // reloaded on each tab switch.
            frameLooseRibbon.Source = new Uri("./frames/frame looseRibbon.xaml", UriKind.Relative);
            frameLooseParts.Source = new Uri("./frames/frame looseParts.xaml", UriKind.Relative);
            frameLooseTree.Source = new Uri("./frames/frame looseTree.xaml", UriKind.Relative);
            localize();

        }
        //========================================================================================== projectChangedEvent
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A "close" action returns at once. Other actions reach the end of the method without
            // further work.
            if (action == "close") return;
        }
        //========================================================================================== eventsOn
        private void eventsOn()
        {
            // eventsOff runs first so repeated loads never leave duplicate handlers on the static
            // events.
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
            // Load re-adds the subscriptions removed on unload before localizing.
            eventsOn();
            localize();
        }
        //====================================================================================== Page_Unloaded
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unload detaches both handlers, so the static events stop reaching this page while it
            // is off screen.
            eventsOff();
        }
        //================================================================================= localize
        public void localize(string name = "")
        {
        }

    }

}
