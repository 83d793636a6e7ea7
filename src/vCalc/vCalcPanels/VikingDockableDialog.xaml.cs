/*
 * This WPF user control is hosted by Revit as a dockable pane, tabbed behind the Project Browser.
 * Its constructor localizes the controls, creates a Revit external event and registers the control
 * in DalsaVia.appInfo. It then loads the start-page update frame and subscribes to project,
 * message, design-area and localization events. Those handlers keep the message line, its optional
 * show-me and URL icons, and the project label in step with the data layer. On load the pane opens
 * the default panel and raises the external event.
 */
using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using BelsaVia;

using vCalc;
using vCalc.helpers;

using System.IO;
using ZenbeRel;
using System.Windows.Input;
using vCalcData;
using configNameSpace;

namespace vCalcPanels
{
    public partial class VikingDockableDialog : UserControl, IDockablePaneProvider
    {   
        /// <summary>
        /// Created once in the constructor from eventHandler and raised on each Loaded.
        /// </summary>
        private readonly ExternalEvent externalEvent;

        //create an Eventhandler outside the OnLoad event method
        private readonly APIExternalEventHandler eventHandler = new APIExternalEventHandler();
        /// <summary>
        /// Revit calls Execute when a raised event is processed; its body is empty, and GetName
        /// reports the configured title.
        /// </summary>
        internal class APIExternalEventHandler : IExternalEventHandler {
            public void Execute(UIApplication app) {
            }

            public string GetName() {
                return configHA.title;
            }
        }

        public VikingDockableDialog() { 
            InitializeComponent();
            // localize runs before the external event and subscriptions, so images and title are
            // set even if no localization event ever fires.
            localize();

            externalEvent = ExternalEvent.Create(eventHandler) ;

            // Records this control as the docked window and flags a Revit session in the shared
            // appInfo.
            DalsaVia.appInfo.dockedWindow = this;
            DalsaVia.appInfo.isRevit = true;
            frameStartPageUpdate.Source = new Uri("../frames/startPage/StartPage Update.xaml", UriKind.Relative);
            eventsOn();
        }

        #region properties 

        #endregion
        #region events
        void eventsOn() {
            // Unsubscribing first keeps each handler attached once even if eventsOn runs again;
            // removing with a fresh delegate works because delegates to the same method on the
            // same object compare equal.
            eventsOff();

            this.Loaded += new RoutedEventHandler(VikingDockableDialogg_Loaded);
            this.Unloaded += new RoutedEventHandler(VikingDockableDialog_Unloaded);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Messages.messagesChanged += new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            DesignAreas.designAreaChanged += new DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);

            //events 
            res.localizationEvent += new res.localizationEventDelegate(localize);
        }
        void eventsOff() {
            this.Loaded -= new RoutedEventHandler(VikingDockableDialogg_Loaded);
            this.Unloaded -= new RoutedEventHandler(VikingDockableDialog_Unloaded);
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Messages.messagesChanged -= new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            DesignAreas.designAreaChanged -= new DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);

            //events
            res.localizationEvent -= new res.localizationEventDelegate(localize);
        }

        void localize(string name = "") {
            imgLogo.Source = res.imageSource("Logo_VikingBlue");
            banner.ImageSource = res.imageSource("ha_banner");
            txtBanner.Text = configHA.title;
            // Both message icons start hidden; the null-conditional call skips the status
            // announcement when no messages table exists yet.
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowURL.Visibility = Visibility.Collapsed;
            imgShowMe.Source = res.imageSource("showMe");
            imgShowURL.Source = res.imageSource("play_video");

            //Update Messages 
            vCalcData.table.messages?.announceMessageStatus("dockpanelload");

        }

        private void DesignAreas_designAreaChanged(string action) {

            // Only when validation reports no messages does the line switch to the project's
            // safety text, with the icons hidden and show-me clicks detached; otherwise the
            // current message stays.
            if (vCalcData.table.messages.validationMessageLevel  == vCalcData.Messages.eLevel.none) {
                //Update Safety Message
                imgShowMe.Visibility = Visibility.Collapsed;
                imgShowURL.Visibility = Visibility.Collapsed;

                imgShowMe.MouseUp -= ShowMe_MouseUp;
                lblMessage.MouseUp -= ShowMe_MouseUp;
                imgShowURL.MouseUp -= ShowMe_MouseUp;

                lblMessage.Text =vCalcData.table.projectInformation.strSafety;
            }

        }
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "") {
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowURL.Visibility = Visibility.Collapsed;

            // Handlers are removed before being added, so repeated messages never stack duplicate
            // click handlers; removing one that is not attached does nothing.
            imgShowMe.MouseUp -= ShowMe_MouseUp;
            lblMessage.MouseUp -= ShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;

            // With msg "text", msgGid "g1" and msgUrl "", only the show-me icon appears, and
            // clicking it or the label calls ShowMeMessage.
            if (msgGid != "") {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += ShowMe_MouseUp;
                lblMessage.MouseUp+= ShowMe_MouseUp;
            }
            if (msgUrl != "") {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += imgShowURL_MouseUp;
            }
            // The tooltip carries the same text as the label.
            lblMessage.ToolTip=lblMessage.Text = msg;
        }



        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e) {
            vCalcData.table.messages.ShowMeMessage();
        }
        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e) {
            vCalcData.table.messages.ShowUrl();
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            try {


                // With empty text and no gid or URL, this hides both icons and blanks the message
                // line on every project change.
                Messages_messagesChanged("");

               
                // On close the label is cleared; otherwise it shows the project file name with the
                // full path as tooltip, and an empty or invalid path throws into the catch, which
                // only logs.
                if (action == "close") {
                    lblProject.Text = "";
                    lblProject.ToolTip = "";

                } else {
                    FileInfo fi = new FileInfo(table.projectInformation.ProjectFilePath);
                    lblProject.Text = fi.Name;
                    lblProject.ToolTip = table.projectInformation.ProjectFilePath;

                }

            }
            catch (Exception ex) {
                log.fatal(BelsaVia.log.eApp.vCalc, "project changed event error:" + ex.Message);
            }

        }

        private void VikingDockableDialog_Unloaded(object sender, RoutedEventArgs e) {
        }

        private void VikingDockableDialogg_Loaded(object sender, RoutedEventArgs e) {
            // Each load resets the pane to the default panel and raises the external event, which
            // queues a call to the empty Execute.
            panel.goToPage(panel.panelId.Panel_Default);
            externalEvent.Raise();
        }

        public void SetupDockablePane(DockablePaneProviderData data) {
            // Revit calls this through IDockablePaneProvider when the pane is registered; it sets
            // this control as the content and docks it tabbed behind the Project Browser.
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState() {
                DockPosition = DockPosition.Tabbed,TabBehind= Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
        }



        #endregion

        private void btnPushME_Click(object sender, RoutedEventArgs e)
        {

        }

      
    }
}
