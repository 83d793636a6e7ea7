/*
 * A WPF user control that Revit hosts as a dockable pane. The constructor creates an external
 * event, stores itself in appInfo so panel.goToPage can reach its frame, and subscribes to
 * project, message and localization events. It also records the pane's visibility in
 * configuration. When the control loads, it shows the default page and raises the external event.
 * SetupDockablePane hands this control to Revit with a tabbed initial state.
 */
namespace CleanAgentAssistantDockedPannels
{
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using System.Windows.Interop;
    using System;
    using System.Windows.Media;

    using Autodesk.Revit.UI;
    using Autodesk.Revit.Exceptions;

    using CleanAgentAssistantCommands;

    public partial class VikingDockableDialog : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Created once in the constructor from eventHandler; Raise only queues a request, and
        /// Revit calls the handler's Execute later.
        /// </summary>
        readonly private ExternalEvent externalEvent;
        readonly private APIExternalEventHandler eventHandler = new APIExternalEventHandler();

        public VikingDockableDialog(Autodesk.Revit.UI.UIControlledApplication application)
        {
            InitializeComponent();
            localize();

            // reference to external event
            externalEvent = ExternalEvent.Create(eventHandler);
            // panel.goToPage reads dockedWindow._mainFrame, so this must be set before Loaded
            // runs, because Loaded calls goToPage.
            DalsaVia.appInfo.dockedWindow = this;
            DalsaVia.appInfo.isRevit = true;

            // events handlers
            this.Loaded += new System.Windows.RoutedEventHandler(VikingDockableDialogg_Loaded);
            this.Unloaded += new System.Windows.RoutedEventHandler(VikingDockableDialog_Unloaded);

            // A project change updates lblProject, a message updates lblMessage, and a language
            // change re-runs localize.
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            BelsaVia.MessageEvent.messageEvent += MainWindow_messageChangedEvent;
            ZenbeRel.res.localizationEvent += localize;

            // update event
            frameStartPageUpdate.Source = new Uri("../frames/startPage/StartPage Update.xaml", UriKind.Relative);

            // CAA dockable panel
            application.DockableFrameVisibilityChanged += Application_DockableFrameVisibilityChanged;
        }
        private void Application_DockableFrameVisibilityChanged(object sender, Autodesk.Revit.UI.Events.DockableFrameVisibilityChangedEventArgs e)
        {
            DockablePaneId dockablePaneId = DalsaVia.appInfo.dockablePaneIdCAA;
            // Revit raises this event for every dockable pane, so the Guid comparison limits it to
            // this pane; the setting is stored as the string "Y" or "N".
            if (e.PaneId.Guid == dockablePaneId.Guid)
            {
                // CAA is visible?
                configNameSpace.configCAA.showDockedPanel = e.DockableFrameShown ? "Y" : "N";
            }
        }

        // Event handler for MessageEvent

        private void MainWindow_messageChangedEvent(string newMessage, int level)
        {
            // send a message to the panel
            lblMessage.Text = newMessage;
        }

        // localize window
        private void localize(string name = "")
        {
            // Any message shown is cleared on every language change. The name argument is not
            // read; it lets this method subscribe to localizationEvent.
            lblMessage.Text = "";
            imgLogo.Source = ZenbeRel.res.imageSource("Logo_VikingBlue");
            banner.ImageSource = ZenbeRel.res.imageSource("caa_banner");
            txtBanner.Text = configNameSpace.configCAA.titleCAA;
        }

        /// <summary>
        /// The action "close" clears the project label; any other action shows the project file's
        /// name, with the full path as the tooltip.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            try
            {
                lblMessage.Text = "";
                if (action == "close")
                {
                    lblProject.Text = "";
                    lblProject.ToolTip = "";
                }
                else
                {
                    // FileInfo rejects a null or empty path by throwing, which the catch below
                    // logs instead of letting it leave the event handler.
                    FileInfo info = new FileInfo(xDesignManagerData.table.velriRix.ProjectName);

                    // FileInfo.Name keeps only the last path segment, so a path ending in
                    // \Site.rvt shows Site.rvt.
                    lblProject.Text = info.Name;
                    lblProject.ToolTip = xDesignManagerData.table.velriRix.ProjectName;
                }
            }
            catch (Exception ex_)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.configData, "project changed event error:" + ex_.Message, true);
            }
        }

        //
        //	Actions
        //

        // window unloaded
        private void VikingDockableDialog_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        // window is loaded
        private void VikingDockableDialogg_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // show default starting panel
            panel.goToPage(panel.panelId.Panel_Default, null);

            // calls APIExternalEventHandler().Execute()
            ExternalEvent reloadShortcutsEvent = externalEvent;
            // Raise returns at once; Revit runs Execute afterwards, outside this Loaded handler.
            reloadShortcutsEvent.Raise();
        }

        // external event setup
        internal class APIExternalEventHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {

            }

            /// <summary>
            /// Revit uses this string to identify the handler; here it is the configured title.
            /// </summary>
            public string GetName()
            {
                return configNameSpace.configCAA.titleCAA;
            }
        }

        // Docked Panel
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Revit displays this control as the pane content, placed initially as a tab behind
            // the Project Browser.
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
        }

        private void btnPushME_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
