/*
 * Hosts the PRV editor frame inside the wizard window and mirrors status messages from
 * table.messages in a label, with optional show-me and video icons. Loaded sets this type's own
 * static isOpen flag, subscribes to Messages.messagesChanged, clears the validation message and
 * announces "prvloaded". Unloaded clears the flag and unsubscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vCalcData;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page61_PRV.xaml
    /// </summary>
    public partial class Page61_PRV : Page
    {
        /// <summary>
        /// Read at construction, so DalsaVia.appInfo.wizardWindow must already exist before the
        /// constructor sets its title.
        /// </summary>
        readonly vWizard mainForm = DalsaVia.appInfo.wizardWindow;
        public static bool isOpen { get; set; } = false;

        public Page61_PRV()
        {
            InitializeComponent();
            mainForm.wTitle.Text = ZenbeRel.res.Str("Create PRV ");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            isOpen = true;
            mainForm.Height = 280;
            mainForm.Width = 450;

            // The frame control named frameFixedFlow loads the PRV frame on this page.
            frameFixedFlow.Source = new Uri("../../tabs/frames/frame prv.xaml?Revit", UriKind.Relative);

            eventsOn();

            table.messages.validationMessage = "";
            table.messages?.announceMessageStatus("prvloaded");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            isOpen = false;
            eventsOff();
        }

        public void localize()
        {
            lblMessage.Text = "";

            imgShowMe.Visibility = Visibility.Hidden;
            imgShowMe.Source = ZenbeRel.res.imageSource("showMe");

            imgShowURL.Visibility = Visibility.Hidden;
            imgShowURL.Source = ZenbeRel.res.imageSource("play_video");
        }

        private void eventsOn()
        {
            // Detaching first keeps a single subscription across repeated loads.
            eventsOff();
            Messages.messagesChanged += Messages_messagesChanged;
        }

        private void eventsOff()
        {
            Messages.messagesChanged -= Messages_messagesChanged;
        }

        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            table.messages.ShowUrl();
        }

        /// <summary>
        /// Each message first hides both icons and detaches their click handlers, then re-enables
        /// only those whose gid or url is non-empty. Without the detach, repeated messages would
        /// stack click handlers.
        /// </summary>
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowURL.Visibility = Visibility.Hidden;
            lblMessage.MouseUp -= ShowMe_MouseUp;
            imgShowMe.MouseUp -= ShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;

            if (msgGid != "") { imgShowMe.Visibility = Visibility.Visible; imgShowMe.MouseUp += ShowMe_MouseUp; lblMessage.MouseUp += ShowMe_MouseUp; }
            if (msgUrl != "") { imgShowURL.Visibility = Visibility.Visible; imgShowURL.MouseUp += imgShowURL_MouseUp; }

            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }
    }
}
