/*
 * Keeps the main window's tab captions and indicators current. localize sets each tab's localized
 * caption and clears its image. Message events toggle the warning icon on the message tab, and the
 * Stops tab is shown only when the stops table has entries. Subscriptions to message, project and
 * stop events are made in eventsOn, which the constructor calls and which removes them first. The
 * UI methods return early when the main window is null.
 */
using System.Windows;
using System.Windows.Controls;

namespace vList.helpers
{
    // Manage the center window tabs
    public class tabManager
    {
        /// <summary>
        /// Constructing an instance only subscribes the static handlers; all the members are
        /// static.
        /// </summary>
        public tabManager()
        {
            eventsOn();
        }
        public static void localize()
        {
            var w = DalsaVia.appInfo.CAAMainWindow;
            if (w == null) return;
            w.txtTabProj.Text = ZenbeRel.res.Str("Project");
            w.imgTabProj.Source = null;
            w.txtTabWeld.Text = ZenbeRel.res.Str("Weld");
            w.imgTabWeld.Source = null;
            w.txtTabThread.Text = ZenbeRel.res.Str("Thread");
            w.imgTabThread.Source = null;
            w.txtTabTISPDrop.Text = ZenbeRel.res.Str("ISP Drop");
            w.imgTabISPDrop.Source = null;
            w.txtTabHanger.Text = ZenbeRel.res.Str("Hanger");
            w.imgTabHanger.Source = null;
            w.txtTabLoose.Text = ZenbeRel.res.Str("Loose");
            w.imgTabLoose.Source = null;
            w.txtFabrication.Text = ZenbeRel.res.Str("Fabrication");
            w.imgTabFabrication.Source = null;
            w.txtTabMessage.Text = ZenbeRel.res.Str("Messages");
            // The warning image is loaded but kept hidden, so rerunning localize hides it again
            // until the next WarningOn.
            w.imgTabMessage.Source= ZenbeRel.res.imageSource("MX_Warning");
            w.imgTabMessage.Visibility = Visibility.Hidden;
            w.txtTabStop.Text = ZenbeRel.res.Str("Stops");
            w.imgTabStop.Source = null;
            w.txtTabBulkEdit.Text = ZenbeRel.res.Str("Builk Edit");
            w.imgTabBulkEdit.Source = null;
            // Called last so relocalizing also reapplies the Stops tab's visibility.
            showHideStopTab();
        }

        public static void showMessageWarning(bool show)
        {
            var w = DalsaVia.appInfo.CAAMainWindow;
            if (w == null) return;
            w.imgTabMessage.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        public static void showHideStopTab()
        {
            var w = DalsaVia.appInfo.CAAMainWindow;
            if (w == null) return;
            // Hidden is set first, so a null stops table leaves the tab hidden instead of keeping
            // its previous state.
            w.tabStop.Visibility = Visibility.Hidden;
            if (vListData.table.stops == null) return;
            w.tabStop.Visibility = vListData.table.stops.isEmpty ? Visibility.Hidden : Visibility.Visible;
        }

        internal static void eventsOn()
        {
            eventsOff();
            vListData.Messages.messagesChanged += Messages_messagesChanged;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vListData.Stops.stopsChanged += Stops_stopsChanged;
        }

        internal static void eventsOff()
        {
            vListData.Messages.messagesChanged -= Messages_messagesChanged;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vListData.Stops.stopsChanged -= Stops_stopsChanged;
        }

        private static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A close leaves the Stops tab as it was; any other action recomputes it from the
            // current stops.
            if (action == "close") return;
            showHideStopTab();
        }

        private static void Stops_stopsChanged(string action)
        {
            showHideStopTab();
        }

        private static void Messages_messagesChanged(string action)
        {
            // Only the exact actions WarningOn and WarningOff change the icon; anything else is
            // ignored.
            if (action == "WarningOn") showMessageWarning(true);
            else
            if (action == "WarningOff") showMessageWarning(false);
        }

        internal static void initialize()
        {
        }
    }
}
