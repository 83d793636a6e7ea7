/*
 * Shows the application's messages in a grid filled from table.messages and rebinds it each time
 * Messages raises messagesChanged. Page_Loaded subscribes to the shared events and Page_Unloaded
 * removes them. The two mouse-up handlers act on the grid's current row: one zooms to the row's
 * element and raises showMeError, and the other opens the row's url.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using vCalc.helpers;
using BelsaVia;
using ZenbeRel;
using vCalcData;

namespace vCalc.tabs
{
    public partial class frame_Messages : Page
    {
        /// <summary>
        /// Passed to table.messages.read when binding. Page_Loaded sets it to 240 when the
        /// navigation source contains "?wiz" and to 500 otherwise.
        /// </summary>
        public long TextWidth = 240;

        public delegate void showMeErrorDelegate(string action, string tableName, long recId, string SortMemberPath);
        /// <summary>
        /// Static, so every subscriber hears rows from any instance of this page. Raised with
        /// action "show" and the row's table_name, rec_id and column.
        /// </summary>
        public static event showMeErrorDelegate showMeError;

        public frame_Messages()
        {
            InitializeComponent();
            localize();
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if(action == "close")
            {
                return;
            }
        }
        private void eventsOn()
        {
            // Removing first means repeated loads never stack duplicate handlers, since removing
            // an absent handler does nothing.
            eventsOff();

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Messages.messagesChanged += Messages_messagesChanged;
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Messages.messagesChanged -= Messages_messagesChanged;
        }
        private void Messages_messagesChanged(string action, string msg, string msgGid = "", string msgUrl = "")
        {
            bindControls();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            TextWidth = this.NavigationService.CurrentSource.ToString().Contains(@"?wiz") ? 240 : 500;
            bindControls();
            eventsOn();
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        public void localize(string name = "")
        {
            hdrAll.Header = "Messages";
        }
        private void bindControls()
        {
            // Clearing the source before assigning the new view makes the grid take the freshly
            // read rows.
            dgvMessages.ItemsSource = null;
            dgvMessages.ItemsSource = table.messages.read(TextWidth).DefaultView;
            // An empty message table collapses the grid rather than showing an empty one.
            dgvMessages.Visibility = table.messages.isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Assumes a row is selected and that it has column, table_name, rec_id and element_id
            // values of these types; otherwise the casts throw.
            System.Data.DataRowView dRow = (System.Data.DataRowView)dgvMessages.CurrentItem;
            string sortMemberPath = (string)dRow["column"];
            string tableName = (string)dRow["table_name"];
            long recId = (long)dRow["rec_id"];

            // The zoom happens before subscribers are told which record and column to show.
            Zoom.to((long)dRow["element_id"]);

            showMeError?.Invoke("show", tableName, recId, sortMemberPath);
        }

        private void BtnURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Data.DataRowView dRow = (System.Data.DataRowView)dgvMessages.CurrentItem;

            string URI = (string)dRow["url"];

            goToUrl.go(URI);
        }
    }
}
