/*
 * Shows one design area inside the wizard window and keeps its buttons and message strip in step
 * with shared data events. The constructor that takes an argument picks the design area id,
 * attaches handlers and sends "wizardLoaded" to the design areas table. Loaded sizes the main
 * window and announces the page, while Unloaded clears the embedded tab, resets the static isOpen
 * flag and detaches every handler. Message events toggle the show-me and video icons, design area
 * events toggle the refresh button, and Done closes the wizard window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VikingControls;
using VikingControls.Support.HtmlToFlowDocument;
using ZenbeRel;

namespace vCalc
{
    public partial class Page06_ViewDesignArea : Page
    {
        /// <summary>
        /// Static, so it is shared by every instance: it is true between the Loaded and Unloaded of
        /// whichever page last raised them.
        /// </summary>
        public static bool isOpen { get; set; } = false;
        private readonly long designAreaId;

        /// <summary>
        /// Cast once when the page is built, from the static main window; localize and Loaded both
        /// write to it, so that window must already be a vWizard or the cast throws.
        /// </summary>
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page06_ViewDesignArea()
        {
            InitializeComponent();
            eventsOn();
            localize();

            tab4.Source = new Uri(@"../../tabs/tab04 Area.xaml", UriKind.RelativeOrAbsolute);
        }

        public Page06_ViewDesignArea(object obj)
        {
            // A non-null argument must be a boxed long, since unboxing to long throws for any
            // other type; with null, the current design area's Id is used, and any exception while
            // reading it leaves the id at 0.
            if (obj != null) designAreaId = (long)obj;
            else
            {
                try { designAreaId = vCalcData.table.designAreas.Id; } catch { }
            }
            InitializeComponent();
            localize();
            eventsOn();

            tab4.Source = new Uri(@"../../tabs/tab04 Area.xaml", UriKind.RelativeOrAbsolute);

            vCalcData.table.designAreas.send("wizardLoaded");
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            this.Unloaded -= Page06_ViewDesignArea_Unloaded;
            this.Loaded -= Page06_ViewDesignArea_Loaded;
            btnRefresh.Click -= BtnRefresh_Click;

            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            vCalcData.Messages.messagesChanged -= Messages_messagesChanged;
        }

        private void eventsOn()
        {
            // Detaching first makes repeated calls harmless: removing a handler that was never
            // added does nothing, and each handler ends up attached once.
            eventsOff();

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            this.Unloaded += Page06_ViewDesignArea_Unloaded;
            this.Loaded += Page06_ViewDesignArea_Loaded;
            btnRefresh.Click += BtnRefresh_Click;

            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            vCalcData.Messages.messagesChanged += Messages_messagesChanged;
        }

        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            // Both icons and their click handlers are reset before each message, so handlers never
            // stack up across calls and an icon shows only when the new message carries a GID or a
            // URL.
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowURL.Visibility = Visibility.Hidden;

            imgShowMe.MouseUp -= ShowMe_MouseUp;
            lblMessage.MouseUp -= ShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;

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

            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }

        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {           
            btnRefresh.Selected = false;
            RevitCmdNameSpace.HACommands.refreshDesignAreaSprinklers(this);
        }

        private void Page06_ViewDesignArea_Unloaded(object sender, RoutedEventArgs e)
        {
            tab4.Source = null;
            isOpen = false;
            eventsOff();
        }

        private void Page06_ViewDesignArea_Loaded(object sender, RoutedEventArgs e)
        {
            isOpen = true;
            mainForm.Width = 750;
            mainForm.Height = 400;
            vCalcData.table.messages.validationMessage = "";
            vCalcData.table.messages?.announceMessageStatus("viewdesignareaload");
        }

        private void DesignAreas_designAreaChanged(string actionName)
        {
            // The refresh button shows only when the table has rows, a filled region id is set and
            // that element still passes validElement; any failed check hides it.
            if (vCalcData.table.designAreas.dt == null || vCalcData.table.designAreas.dt.Rows.Count == 0)
            {
                btnRefresh.Visibility = Visibility.Hidden;
                return;
            }

            if (vCalcData.table.designAreas.FilledRegionId == 0)
            {
                btnRefresh.Visibility = Visibility.Hidden;
                return;
            }

            if (RevitCmdNameSpace.HACommands.validElement(vCalcData.table.designAreas.FilledRegionId))
            {
                btnRefresh.Visibility = Visibility.Visible;
                return;
            }

            btnRefresh.Visibility = Visibility.Hidden;
        }

        public void localize(string name = "")
        {
            mainForm.wTitle.Text = "View Design Area";
            btnNext.Text = res.Str("Done");
            btnRefresh.Text = res.Str("Refresh from filled region");

            // Both icons are hidden on every localization pass, so after a language change they
            // stay hidden until the next messagesChanged call shows them again.
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowMe.Source = res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Hidden;
            imgShowURL.Source = res.imageSource("play_video");
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow?.Close();
        }
    }
}
