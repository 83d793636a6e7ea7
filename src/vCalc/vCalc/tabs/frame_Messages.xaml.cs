/*
 * Shows the project's messages in a grid and lets the user jump to the element or link a message
 * refers to. While the page is loaded it listens to localization, project-change and
 * message-change events, and any message change rebinds the grid. The locate button zooms to the
 * element and raises the static showMeError event for any subscribers, passing the table, record
 * id and column.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using vCalc.helpers;

using vCalcData;

using BelsaVia;

namespace vCalc.tabs {
    /// <summary>
    /// List of the project messages
    /// </summary>
    public partial class frame_Messages : Page {
        public delegate void showMeErrorDelegate(string action, string tableName, long recId, string SortMemberPath);
        /// <summary>
        /// Being static, the event delivers calls from any page instance, and each subscriber stays
        /// referenced until it unsubscribes.
        /// </summary>
        public static event showMeErrorDelegate? showMeError = null;

        public long TextWidth = 240;

        public frame_Messages() {
            InitializeComponent();
            localize();
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            if (action == "close") {
                return;
            }
        }

        private void eventsOn() {
            // Removing the handlers first keeps a second Loaded event from adding each handler
            // twice. Removing a handler that is not attached does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Messages.messagesChanged += new Messages.messagesChangedEventDelegate(Messages_messagesChanged);
        }

        private void eventsOff() {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Messages.messagesChanged -= new Messages.messagesChangedEventDelegate(Messages_messagesChanged);
        }

        private void Messages_messagesChanged(string action, string msg, string msgGid = "", string msgUrl = "") {
            bindControls();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // When the navigation source contains "?wiz", 240 is used as the text width for the
            // message read; elsewhere 500 is used.
            TextWidth = (NavigationService.CurrentSource.ToString().Contains("?wiz")) ? 240 : 500;
            bindControls();
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            // The events are static, so leaving them attached would keep this page referenced and
            // still rebinding after it unloads.
            eventsOff();
        }

        public void localize(string name = "") {
            hdrAll.Header = "Messages";
        }

        private void bindControls() {

            // Clearing ItemsSource first makes the grid drop the old view before the freshly read
            // table is assigned.
            dgvMessages.ItemsSource = null;
            dgvMessages.ItemsSource = table.messages.read(TextWidth).DefaultView;

            dgvMessages.Visibility =
                table.messages.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e) {
            DataRowView drv = (DataRowView)dgvMessages.CurrentItem;
            // These casts need the columns to hold exactly string and Int64 values; another
            // numeric type or DBNull throws InvalidCastException.
            string column = (string)drv["column"];
            string table_name = (string)drv["table_name"];
            long rec_id = (long)drv["rec_id"];
            long elementId = (long)drv["element_id"];

            Zoom.to(elementId);
            showMeError?.Invoke("show", table_name, rec_id, column);
        }

        private void BtnURL_MouseUp(object sender, MouseButtonEventArgs e) {
            DataRowView drv = (DataRowView)dgvMessages.CurrentItem;
            string url = (string)drv["url"];
            goToUrl.go(url);
        }
    }
}
