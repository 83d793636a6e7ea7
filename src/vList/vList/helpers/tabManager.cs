/*
 * Keeps the main window's tab headers in step with the project. It sets localized tab captions,
 * shows the Stops tab only when a loaded stops table has entries, and toggles a warning icon on
 * the Messages tab. Constructing a tabManager subscribes static handlers to message, project and
 * stop change events; these then call showHideStopTab or showMessageWarning. Every UI method
 * returns early when the main window is null.
 */
using LANVOZO;
using System.Windows;
using vList.helpers;
using ZenbeRel;
using vListData;
namespace vList.helpers
{
    public class tabManager
    {
        /// <summary>
        /// Instances hold no state; the constructor only wires the static handlers, so creating
        /// several instances still leaves a single subscription per event.
        /// </summary>
        public tabManager()
        {
            eventsOn();
        }
        public static void localize()
        {
            MainWindow wMain = DalsaVia.appInfo.CAAMainWindow;
            if (wMain == null) return;
            wMain.txtTabProj.Text = res.Str("Project");
            // Tab images are cleared, except Messages, which gets its warning image loaded but
            // collapsed. A warning shown before localize runs is hidden until the next
            // "WarningOn".
            wMain.imgTabProj.Source = null;

            wMain.txtTabWeld.Text = res.Str("Weld");
            wMain.imgTabWeld.Source = null;

            wMain.txtTabThread.Text = res.Str("Thread");
            wMain.imgTabThread.Source = null;

            wMain.txtTabTISPDrop.Text = res.Str("ISP Drop");
            wMain.imgTabISPDrop.Source = null;

            wMain.txtTabHanger.Text = res.Str("Hanger");
            wMain.imgTabHanger.Source = null;

            wMain.txtTabLoose.Text = res.Str("Loose");
            wMain.imgTabLoose.Source = null;

            wMain.txtFabrication.Text = res.Str("Fabrication");
            wMain.imgTabFabrication.Source = null;

            wMain.txtTabMessage.Text= res.Str("Messages");
            wMain.imgTabMessage.Source = res.imageSource("MX_Warning");
            wMain.imgTabMessage.Visibility = Visibility.Collapsed;

            wMain.txtTabStop.Text= res.Str("Stops");
            wMain.imgTabStop.Source = null;

            wMain.txtTabBulkEdit.Text= res.Str("Builk Edit");
            wMain.imgTabBulkEdit.Source = null;


            // Stops visibility is recomputed here because localize can run while a project is
            // loaded.
            showHideStopTab();
        }

        public static void showMessageWarning(bool show)
        {
            MainWindow wMain = DalsaVia.appInfo.CAAMainWindow;
            if (wMain == null) return;
            wMain.imgTabMessage.Visibility = ((show) ? Visibility.Visible : Visibility.Collapsed);
        }

        public static void showHideStopTab()
        {
            MainWindow wMain = DalsaVia.appInfo.CAAMainWindow;
            if (wMain == null) return;
            // Collapsed first so that a null stops table leaves the tab hidden after the early
            // return.
            wMain.tabStop.Visibility = Visibility.Collapsed;
            if (vListData.table.stops == null) return;

            wMain.tabStop.Visibility = vListData.table.stops.isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }

        internal static void eventsOn()
        {
            eventsOff();
            Messages.messagesChanged += Messages_messagesChanged;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Stops.stopsChanged += Stops_stopsChanged;
        }

        internal static void eventsOff()
        {
            Messages.messagesChanged -= Messages_messagesChanged;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Stops.stopsChanged -= Stops_stopsChanged;
        }

        private static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // On "close" the Stops tab keeps its current visibility; any other project action
            // recomputes it.
            if (action == "close") return;
            showHideStopTab();
        }

        /// <summary>
        /// The action string is ignored; every stops change recomputes visibility from the table.
        /// </summary>
        private static void Stops_stopsChanged(string action)
        {
            showHideStopTab();
        }

        private static void Messages_messagesChanged(string action)
        {
            // Only the exact strings "WarningOn" and "WarningOff" change the icon; other actions
            // leave it as it is.
            if (action == "WarningOn")
                showMessageWarning(true);
            else if (action == "WarningOff")
                showMessageWarning(false);
        }

        internal static void initialize()
        {

        }
    }
}
