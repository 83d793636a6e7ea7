/*
 * Hosts the location, pipe and parts pages in one tabbed window, keeps their text in step with the
 * current language, and rebroadcasts tab switches through a static event. The constructor wires
 * the handlers that MapManager_Closed later unhooks.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ZenbeRel;
using vList;
using vListData;



namespace vListLocationManager
{
    /// <summary>
    /// Interaction logic for LocationManager.xaml
    /// </summary>
    public partial class LocationManager : Window
    {
        public LocationManager()
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("viking1");

            localize();

            // Each frame loads its page from a relative URI, so the localize() call above finds no
            // page Content yet and its null-conditional calls into the pages do nothing.
            frameLocations.Source = new Uri("tabs/Page  Locations.xaml", UriKind.Relative);
            framePipes.Source = new Uri("tabs/Page Pipe.xaml", UriKind.Relative);
            frameParts.Source = new Uri("tabs/Page Parts.xaml", UriKind.Relative);
            Closed += MapManager_Closed;
            // res.localizationEvent is static, so this subscription keeps the window reachable
            // until MapManager_Closed removes it.
            res.localizationEvent += LocalizeEvent;

            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
        }

        // a simple way to pass on the tab change event.  
        public delegate void activeChoiceChangedEventDelegate(string tabName);
        /// <summary>
        /// Being static, subscribers can hear tab switches without a reference to the window; the
        /// argument is the TabItem's Name, not its localized Header.
        /// </summary>
        public static event activeChoiceChangedEventDelegate activeChoiceChangedEvent;
        string currentTab = "";
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler detaches itself while it runs and reattaches at the end, so a selection
            // change raised by a subscriber does not re-enter it.
            mainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;

            TabItem ti = (mainTabControl.SelectedItem as TabItem);
            // Only a switch to a different tab is announced; currentTab starts empty, so the first
            // selection always fires.
            if ((ti != null) && (ti.Name != currentTab))
                activeChoiceChangedEvent?.Invoke(ti.Name);

            currentTab = ti.Name;
            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
        }

        private void MapManager_Closed(object sender, EventArgs e)
        {
            res.localizationEvent -= this.LocalizeEvent;

            vListData.table.partNumbers.CleanUp();

            // Clears the application's handle to this window once it has closed.
            DalsaVia.appInfo.locationManagerWindow = null;
        }


        // assigned to the localization event.  
        private void LocalizeEvent(string name)
        {
            localize();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
         }

        // localize our stripped properties 
        public void localize()
        {
            this.Title = res.Str("Location and Part Number Manager");

            tabLocations.Header = res.Str("Locations");
            tabPipes.Header = res.Str("Pipe");
            tabParts.Header = res.Str("Parts");

            (frameLocations.Content as tabs.Page_Locations)?.localize();
            (framePipes.Content as tabs.Page_Pipe)?.localize();
            (frameParts.Content as tabs.Page_Parts)?.localize();

        }
    }
}
