/*
 * Code-behind for the bulk edit page: it loads four edit frames for threaded and welded pipes and
 * fittings into page1 to page4, and labels their tabs. It listens only to localization events,
 * attached on load and detached on unload.
 */
using configNameSpace;
using System;
using System.Windows.Controls;
using ZenbeRel;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab09_BulkEdit.xaml
    /// </summary>

    public partial class Tab09_BulkEdit : Page
    {
        public Tab09_BulkEdit()
        {
            InitializeComponent();

            page1.Source = new Uri("./frames/frame editThreadPipe.xaml", UriKind.Relative);
            page2.Source = new Uri("./frames/frame editThreadFitting.xaml", UriKind.Relative);
            page3.Source = new Uri("./frames/frame editWeldPipe.xaml", UriKind.Relative);
            page4.Source = new Uri("./frames/frame editWeldFitting.xaml", UriKind.Relative);
        }

        #region events

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            // Removing first means repeated loads leave a single subscription.
            res.localizationEvent += localize;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
        }

        public void localize(string name = "")
        {
            // The headers are fixed strings, so a localization event writes the same English text
            // again.
            tabThreadPipe.Header = "Thread Pipes";
            tabThreadFitting.Header = "Thread Fittings";
            tabWeldPipe.Header = "Weld Pipes";
            tabWeldFitting.Header = "Weld Fittings";
        }

        #endregion
    }
}
