using ControlLib;
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;
using vList.helpers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame messages.xaml
    /// </summary>
    public partial class frame_Messages : Page
    {
        /// <summary>
        /// Page listing the project's messages, with toggles for hidden and duplicate entries.
        /// </summary>
        public frame_Messages()
        {
            InitializeComponent();
            localize();
        }

        /// <summary>
        /// Raised with "show" and the row's table, line name and line gid when a message is
        /// located, so a listener can jump to that line.
        /// </summary>
        public delegate void showMeErrorDelegate(string action, string tableName, string lineName, string gid);
        public static event showMeErrorDelegate showMeError;

        /// <summary>
        /// Filter flags are kept on the page and pushed back into the toggles on load, so they
        /// survive unload and reload.
        /// </summary>
        public bool bShowHide { get; private set; } = false;

        public bool bShowAll { get; private set; } = true;

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }

        }

        private void eventsOn()
        {
            //in case two events are on
            eventsOff();

            // set up events
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vListData.Messages.messagesChanged += Messages_messagesChanged;
            // Toggle clicks are wired here rather than in XAML, so eventsOff can remove them along
            // with the data events.
            btnShowHide.Click += BtnShowHide_Click;
            btnShowAll.Click += BtnShowAll_Click;
        }

        private void eventsOff()
        {
            // remove events
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vListData.Messages.messagesChanged -= Messages_messagesChanged;
            btnShowHide.Click -= BtnShowHide_Click;
            btnShowAll.Click -= BtnShowAll_Click;

        }

        private void BtnShowHide_Click(object sender, EventArgs e)
        {
            // re-read database with new setting
            bShowHide = btnShowHide.Selected;
            bindControls();

        }

        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            // re-read database with new setting
            bShowAll = btnShowAll.Selected;
            bindControls();

        }

        /// <summary>
        /// WarningOn and WarningOff are ignored; per the existing note, rebinding on them could
        /// loop back into further message changes.
        /// </summary>
        private void Messages_messagesChanged(string action)
        {
            //don't do anything for these events becuase this could be endless loop
            if (action == "WarningOn" || action == "WarningOff") return;

            // could have added or deleted a message -- just reload grid
            bindControls();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // there is a chance that loading happens too soon -- make sure page's data saved BEFORE calling this!
            bindControls();
            eventsOn();
            localize();

            // this is special state of the control
            btnShowHide.Selected = bShowHide;
            btnShowAll.Selected = bShowAll;
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();

        }

        public void localize(string name = "")
        {
            hdrDelete.Header = res.Str("Delete");
            hdrLoc.Header = res.Str("Locate");
            hdrMessage.Header = res.Str("Message");
            hdrName.Header = res.Str("Name");
            hdrTab.Header = res.Str("Tab");
            lblShowHide.Text = res.Str("Show hidden");
            lblShowAll.Text = res.Str("Show duplicates");


            // Rebinds only once loaded; the constructor also calls localize, before the grid
            // should be filled.
            if (IsLoaded)
            {
                bindControls();
            }

        }

        private void bindControls()
        {
            // force it to refresh from scrath
            dgvMessages.ItemsSource = null;
            // read takes the hidden and duplicate flags, so each toggle change re-queries the
            // table instead of filtering the current view.
            dgvMessages.ItemsSource = vListData.table.messages.read(bShowHide,bShowAll).DefaultView;       
            dgvMessages.Visibility = vListData.table.messages.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Deletes by the message's own gid; the locate handler uses line_gid, which
                // identifies the line the message refers to.
                System.Data.DataRow row = ((System.Data.DataRowView)dgvMessages.CurrentItem).Row;

                vListData.table.messages.delete((string)row["gid"]);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame looseparts.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);

            // get info from row
            System.Data.DataRowView row = (System.Data.DataRowView)dgvMessages.CurrentItem;
            // Unlike delete, this has no try/catch, so a missing current item or a non-string
            // column throws out of the handler.
            string lineName = (string)row["line_name"];
            string tableName = (string)row["table_name"];
            string gid = (string)row["line_gid"];

            // this is for showing appropriate line, in future could do a lot of things
            showMeError?.Invoke("show", tableName, lineName, gid);
        }
    }

}
