/*
 * Lists messages in a WPF data grid, with message text translated through
 * MessageLocalizationConverter. Two toggles, for hidden messages and for duplicates, are passed to
 * table.messages.read each time the grid is bound. The grid rebinds on load, on toggle clicks, on
 * messagesChanged other than the warning on/off actions, and on a language change while loaded.
 * Rows can be deleted by gid or sent to the static showMeError event for locating.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vList.helpers;
using BelsaVia;
using vListData;
using ZenbeRel;





namespace vList.tabs
{
    /// <summary>
    /// One-way binding converter. Any non-null value is turned to text and looked up with res.Str,
    /// and null shows as an empty string.
    /// </summary>
    public class MessageLocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                return res.Str(value.ToString());
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source untouched, so grid edits never flow back through
            // this converter.
            return Binding.DoNothing;
        }
    }



    public partial class frame_Messages : Page
    {
        public delegate void showMeErrorDelegate(string action, string tableName, string lineName, string gid);



        public bool bShowHide { get; private set; }
        /// <summary>
        /// Starts true, so duplicates are listed until the user turns the toggle off.
        /// </summary>
        public bool bShowAll { get; private set; } = true;


        public static event showMeErrorDelegate showMeError;



        public frame_Messages()
        {
            InitializeComponent();

            localize();

        }


        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }



        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            Messages.messagesChanged += Messages_messagesChanged;

            btnShowHide.Click += BtnShowHide_Click;

            btnShowAll.Click += BtnShowAll_Click;
        }



        private void eventsOff()
        {
            res.localizationEvent -= localize;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            Messages.messagesChanged -= Messages_messagesChanged;

            btnShowHide.Click -= BtnShowHide_Click;

            btnShowAll.Click -= BtnShowAll_Click;
        }





        private void BtnShowHide_Click(object sender, EventArgs e)
        {
            bShowHide = btnShowHide.Selected;

            bindControls();
        }

        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            bShowAll = btnShowAll.Selected;

            bindControls();
        }







        /// <summary>
        /// WarningOn and WarningOff end here without a rebind. Every other action re-reads the
        /// table.
        /// </summary>
        private void Messages_messagesChanged(string action)
        {
            if (action == "WarningOn" || action == "WarningOff")
            {
                return;
            }

            bindControls();
        }





        /// <summary>
        /// Binds before attaching handlers, then sets both buttons from the stored flags so they
        /// match the rows just read.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            bindControls();

            eventsOn();

            localize();

            btnShowHide.Selected = bShowHide;
            btnShowAll.Selected = bShowAll;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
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

            // The constructor calls this before the page is loaded, so the rebind is skipped
            // there. After a language change on a loaded page, the rebind makes the converter
            // translate the message text again.
            if (IsLoaded)
            {
                bindControls();
            }
        }

        private void bindControls()
        {
            // Clearing ItemsSource first makes the grid drop its current rows before the new view
            // is attached.
            dgvMessages.ItemsSource = null;
            dgvMessages.ItemsSource = table.messages.read(bShowHide, bShowAll).DefaultView;

            dgvMessages.Visibility = (table.messages.isEmpty) ? Visibility.Collapsed : Visibility.Visible;



        }







        /// <summary>
        /// A missing current row throws inside the try and is only logged. The grid changes only
        /// when messagesChanged fires.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow thisRow = ((DataRowView)dgvMessages.CurrentItem).Row;

                table.messages.delete((string)thisRow["gid"]);
            }
            catch (Exception e1)
            {
                log.warn(log.eApp.vLIST, "frame looseparts.BtnDelete_MouseDown() ex:" + e1.Message);
            }
        }




        /// <summary>
        /// Sends the current row's table name, line name and line gid with action "show". Nothing
        /// happens when there are no subscribers.
        /// </summary>
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);

            DataRowView dataRowView = (DataRowView)dgvMessages.CurrentItem;

            string lineName = (string)dataRowView["line_name"];

            string tableName = (string)dataRowView["table_name"];

            string lineGid = (string)dataRowView["line_gid"];

            showMeError?.Invoke("show", tableName, lineName, lineGid);
        }
    }

}
