using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using CleanAgentAssistant.helpers;
using BelsaVia;
using configNameSpace;
using ZenbeRel;
using static ZenbeRel.res;
using static CleanAgentAssistantDockedPannels.panel;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Autodesk.Revit.UI.Events;
using System.Media;
using Autodesk.Revit.Creation;
using FenmeRia;

namespace CleanAgentAssistantDockedPannels
{
    /// <summary>
    ///     Implements the Revit add-in interface IDockablePaneProvider
    /// </summary>
    public partial class VikingDockableDialog : UserControl, IDockablePaneProvider
    {
        private readonly ExternalEvent externalEvent;
        private readonly APIExternalEventHandler eventHandler = new APIExternalEventHandler();
        //Constructor





        public VikingDockableDialog(UIControlledApplication application)
        {
            InitializeComponent();
            localize();


            // The external event is created once, in the constructor; raising it later runs
            // APIExternalEventHandler.Execute.
            externalEvent = ExternalEvent.Create(eventHandler);
            // Registers this instance globally so panel.goToPage can reach _mainFrame.
            DalsaVia.appInfo.dockedWindow = this;


            DalsaVia.appInfo.isRevit = true;


            Loaded += VikingDockableDialogg_Loaded;
            Unloaded += VikingDockableDialog_Unloaded;
            // These handlers are never unsubscribed, so the static events keep this control alive
            // for as long as they exist.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            BelsaVia.MessageEvent.messageEvent += MainWindow_messageChangedEvent;

            res.localizationEvent += localize;

            // The update page builds itself in code, with no XAML to be found by a Uri.
            frameStartPageUpdate.Content = new global::StartPage.frames.StartPage_Update();

            application.DockableFrameVisibilityChanged += Application_DockableFrameVisibilityChanged;

        }

        private void Application_DockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            // Check if the dockable pane is the specific one you're invested in
            if (e.PaneId.Guid == DalsaVia.appInfo.dockablePaneIdCAA.Guid)
            {
                // Save the state using your config method
                configCAA.showDockedPanel = e.DockableFrameShown ? "Y" : "N";
            }
        }

        private void MainWindow_messageChangedEvent(string newMessage, int level)
        {

            // The level argument is ignored; every message replaces the previous one, whatever its
            // severity.
            lblMessage.Text = newMessage;
        }





        //Localize
        private void localize(string name = "")
        {

            // Clears the message on every language change, because the old text was in the
            // previous language.
            lblMessage.Text = "";
            imgLogo.Source = imageSource("Logo_VikingBlue");
            banner.ImageSource = imageSource("caa_banner");
            txtBanner.Text = configCAA.titleCAA;

        }


        /// <summary>
        /// Event raised when project is changed
        /// </summary>
        /// <param name="action"></param>
        /// <param name="bInitial"></param>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            try
            {
                lblMessage.Text = "";
                // Any action other than "close" is treated as a project being opened, and the file
                // name is read from ProjectName.
                if (action == "close")
                {
                    lblProject.Text = "";
                    lblProject.ToolTip = "";
                }
                else
                {
                    System.IO.FileInfo fi = new FileInfo(xDesignManagerData.table.velriRix.ProjectName);
                    // Shows only the file name, and the tooltip holds the full path.
                    lblProject.Text = fi.Name;
                    lblProject.ToolTip = xDesignManagerData.table.velriRix.ProjectName;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a bad ProjectName leaves the previous
                // label text in place.
                log.fatal(log.eApp.vInert, "project changed event error:" + ex.Message);
            }
        }


        //DockableDialog
        private void VikingDockableDialog_Unloaded(object sender, RoutedEventArgs e)
        {



        }

        private void VikingDockableDialogg_Loaded(object sender, RoutedEventArgs e)

        {
            // Runs on every Loaded event, so docking or undocking the pane navigates back to the
            // default page.
            panel.goToPage(panelId.Panel_Default);


            // Raising the event hands a call to Execute back to Revit's API context.
            externalEvent.Raise();

        }



        #region IDockablePaneProvider Members
        /// <summary>
        ///     This method is automatically called by Revit after creating the dialog and does some
        ///     initial setup of the dock-able pane. Here you can specify the initial position and default visible state of the dialog.
        /// </summary>
        /// <param name="data">
        ///     This parameter is the object which contains the data sent to you by Revit. The
        ///     FrameworkElement property gives you access to the dock-able pane's WPF dialog
        /// </param>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Revit hosts this control as the pane's content.
            data.FrameworkElement = this;

            data.InitialState = new DockablePaneState()
            {
                DockPosition = DockPosition.Floating,
                TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser,

            };
        }
        #endregion






            #region Private member
                #region EventHander
                /// <summary>
                ///     This class implements interface IExternalEventHandler.
                ///     The interface is needed for the external event mechanism.
                /// </summary>
                internal class APIExternalEventHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {

            }

            public string GetName()
            {
                // This name is what Revit reports for the external event.
                return configCAA.titleCAA;
            }
        }

        #endregion
        #endregion

        private void btnPushME_Click(object sender, RoutedEventArgs e)
        {
        }



    }
}
