/*
 * Fabrication tab page that loads one frame with the fabrication parts and attaches its
 * localization and project-change handlers only while the page is loaded.
 */
using System;
using System.Windows;
using ZenbeRel;
using System.Windows.Controls;
using configNameSpace;
using vList.helpers;
using vList.Managers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for TAB07_Fabrication.xaml
    /// </summary>
    public partial class TAB07_Fabrication : Page
    {
        public string TreeTableName { get; private set; }
        public TAB07_Fabrication()
        {
            InitializeComponent();

            frameFabricationParts.Source = new Uri("./frames/frame fabrication.xaml", UriKind.Relative);

            // No handlers are attached yet; Page_Loaded attaches them through eventsOn.
            localize();
        }
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
        }
        private void eventsOn()
        {
            // eventsOff runs first, so repeated Page_Loaded calls never stack duplicate handlers.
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

        /// <summary>
        /// Unloading detaches both handlers until the page is loaded again.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e) => eventsOff();

        public void localize(string name = "") { }
    }
}
