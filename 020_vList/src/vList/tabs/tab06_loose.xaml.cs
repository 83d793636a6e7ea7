/*
 * Loose-parts tab page that loads its ribbon, parts and tree frames in the constructor.
 * Localization and project-change handlers are attached only from Page_Loaded and removed in
 * Page_Unloaded.
 */
using System;
using System.Windows;
using ZenbeRel;
using vListData;
using System.Windows.Controls;
using configNameSpace;
using Newtonsoft.Json;
using vList.helpers;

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

            frameLooseRibbon.Source = new Uri("./frames/frame looseRibbon.xaml", UriKind.Relative);
            this.frameLooseParts.Source = new Uri("./frames/frame looseParts.xaml", UriKind.Relative);
            this.frameLooseTree.Source = new Uri("./frames/frame looseTree.xaml", UriKind.Relative);
            // No events are attached yet; Page_Loaded attaches them and calls localize again.
            localize();
        }
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // bInitial is ignored; the handler returns early on "close".
            if (action == "close") return;
        }
        private void eventsOn()
        {
            // Detaching first keeps each handler attached at most once across repeated loads.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) => eventsOff();
        public void localize(string name = "") { }
    }
}
