/*
 * Code-behind for the messages tab page, which hosts the messages frame. It subscribes to
 * localization and project changes on load, subscribes again after any project change except
 * close, and unsubscribes on unload.
 */
using configNameSpace;
using System;
using System.Windows.Controls;
using vList.helpers;
using ZenbeRel;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab08_Messages.xaml
    /// </summary>

    public partial class Tab08_Messages : Page
    {
        public Tab08_Messages()
        {
            InitializeComponent();
            frameMessages.Source = new Uri("./frames/frame messages.xaml", UriKind.Relative);

            // localize runs here before any handler is attached; handlers are only added on
            // Page_Loaded.
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;

            // eventsOn detaches first, so subscribing again here adds no duplicate handlers.
            eventsOn();
            localize();
            bindControls();
        }

        #region events

        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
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
