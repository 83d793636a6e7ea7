/*
 * Hosts the fixed-flow frame inside the wizard window and shows the shared message table's current
 * message in a label, with optional ShowMe and video icons. Loading sets the static isOpen flag,
 * resizes the window, loads the frame, subscribes to the static Messages.messagesChanged event,
 * clears the validation message and announces "fixedflowloaded"; unloading clears the flag and
 * unsubscribes. Each message change hides both icons and detaches their handlers, then re-attaches
 * only those the message calls for.
 */
using RevitCmdNameSpace;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vCalcData;
using DalsaVia;
using ZenbeRel;

namespace vCalc
{

    /// <summary>
    /// Interaction logic for Page60_FixedFlow.xaml
    /// </summary>
    public partial class Page60_FixedFlow : Page
    {
        /// <summary>
        /// True from Page_Loaded until Page_Unloaded.
        /// </summary>
        public static bool isOpen { get; set; }
        /// <summary>
        /// Read once at construction; the constructor then uses it, so a null wizard window makes
        /// construction throw NullReferenceException.
        /// </summary>
        readonly vWizard mainForm = appInfo.wizardWindow;
        public Page60_FixedFlow()
        {
            InitializeComponent();
            mainForm.wTitle.Text = res.Str("Create fixed flow ");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            isOpen = true;
            mainForm.Height = 280;
            mainForm.Width = 450;
            frameFixedFlow.Source = new Uri("../../tabs/frames/frame fixed flow.xaml?Revit", UriKind.Relative);
            eventsOn();

            // Cleared before announcing so the newly loaded page starts without an earlier
            // validation message.
            vCalcData.table.messages.validationMessage = "";
            vCalcData.table.messages?.announceMessageStatus("fixedflowloaded");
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
            imgShowMe.Source = res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Hidden;
            imgShowURL.Source = res.imageSource("play_video");
        }
        private void eventsOn()
        {
            // Unsubscribing first keeps repeated loads from attaching the handler twice.
            eventsOff();
            Messages.messagesChanged += Messages_messagesChanged;
        }

        private void eventsOff()
        {            
            Messages.messagesChanged -= Messages_messagesChanged;
        }
        
        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }
        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }

        /// <summary>
        /// The action argument is not used; only the message text, gid and URL decide what is
        /// shown.
        /// </summary>
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowURL.Visibility = Visibility.Hidden;
            // Both the label's and the icon's ShowMe handlers are removed here before being
            // added again for a message that has a gid.
            imgShowMe.MouseUp -= ShowMe_MouseUp;
            lblMessage.MouseUp -= ShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;
            // Without the removals above, each message with a gid or URL would add another handler
            // and one click would run the command several times.
            if (msgGid != "")
            {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += ShowMe_MouseUp;
                lblMessage.MouseUp += ShowMe_MouseUp;
            }
            if (msgUrl != "")
            {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += imgShowURL_MouseUp;
            }
            // The tooltip repeats the text so a message too long for the label can still be read.
            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }
    }
}
