/*
 * Provides the dockable pane shown inside Revit: it shows the logo, banner, current project name
 * and status messages. The constructor registers the pane globally and subscribes it to project,
 * message, wizard and localization events. Revit API work is deferred through an ExternalEvent
 * raised on load and when the stock list wizard finishes. `SetupDockablePane` docks the pane at
 * the bottom, tabbed behind the project browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelsaVia.Network;
using ZenbeRel;

using Autodesk.Revit.UI;
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;


namespace vListDockedPannels
{
    public partial class VikingDockableDialog : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Created once from eventHandler and raised to have Revit call the handler in API context.
        /// </summary>
        private readonly ExternalEvent externalEvent;

        private readonly APIExternalEventHandler eventHandler = new APIExternalEventHandler();

        public VikingDockableDialog()
        {
             // Framework initialization

            InitializeComponent();
            localize();

            externalEvent = ExternalEvent.Create(eventHandler);
    

            // Docked window initialization
            DalsaVia.appInfo.dockedWindow = this;
            // Marks the global app state as hosted in Revit as soon as the pane is built.
            DalsaVia.appInfo.isRevit = true;

            Loaded += VikingDockableDialog_Loaded;
            Unloaded += VikingDockableDialog_Unloaded;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            BelsaVia.MessageEvent.messageEvent += MainWindow_messageChangedEvent;
            vListWizard.vWizard.wizardEvent += VWizard_wizardEvent;
     


            ZenbeRel.res.localizationEvent += localize;


            frameStartPageUpdate.Source = new Uri("../frames/startPage/StartPage Update.xaml", UriKind.Relative);


        }




        /// <summary>
        /// Only "stocklistdone" is handled: it returns the panel to the default page and raises the
        /// external event.
        /// </summary>
        private void VWizard_wizardEvent(string action, object obj1 = null, object obj2 = null)
        {

            if (action == "stocklistdone")
            {
                panel.goToPage(panel.panelId.Panel_Default);
                externalEvent.Raise();
            }

        }

        private void MainWindow_messageChangedEvent(string newMessage, int level)
        {
            // Level -2 clears any message; -1 clears the message only when it is the one currently
            // shown, so a stale clear cannot wipe a newer message.
            if (level == -2 || (level < 0 && newMessage == lblMessage.Text))
            {
                newMessage = "";
            }
            else if (level < 0)
            {
                return;
            }

            lblMessage.Text = newMessage;


        }

        private void localize(string name = "")
        {
            lblMessage.Text = "";
            imgLogo.Source = ZenbeRel.res.imageSource("Logo_VikingBlue");
            banner.ImageSource = ZenbeRel.res.imageSource("jaltator_banner");
            txtBanner.Text =  configNameSpace.config_vList.title;

        }

        /// <summary>
        /// "close" blanks the project label. Any other action shows the project file name, with the
        /// full path as tooltip. Errors are logged rather than thrown into the event source.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            try
            {
                lblMessage.Text = "";

                if(action == "close")
                {
                    lblProject.Text = "";
                    lblProject.ToolTip = "";
                    return;
                }

                FileInfo fi = new FileInfo(vListData.table.project.ProjectFilePath);
                lblProject.Text = fi.Name;
                lblProject.ToolTip = vListData.table.project.ProjectFilePath;


            }
            catch (Exception ex)
            {
             
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "project changed event error:" + ex.Message, true);
            }




         }

        void VikingDockableDialog_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        void VikingDockableDialog_Loaded(object sender, RoutedEventArgs e)      // Revit apis are not supported in constructor
        {
            panel.goToPage(panel.panelId.Panel_Default);
            externalEvent.Raise();

        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;

            DockablePaneState dps = new DockablePaneState();

            dps.DockPosition = DockPosition.Bottom;

            dps.TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser;

            data.InitialState = dps;

        }

        internal class APIExternalEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Static, so it guards re-entry across every handler instance while a placement is
            /// running.
            /// </summary>
            private static bool creatingHangers = false;

            public void Execute(UIApplication app)

            {
            
            }

            /// <summary>
            /// Does nothing until a hanger insert command is pending. It then places that hanger
            /// and clears the pending command so it is processed once.
            /// </summary>
            private void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
            {

                if (vList.frames.frameHangerSelect.cmdInsertHanger == null || creatingHangers)
                {
                    return;
                }

                creatingHangers = true;
                RevitCmdNameSpace.vListCommands.processHangerPlacement(vList.frames.frameHangerSelect.cmdInsertHanger.gid,
                                                                        vList.frames.frameHangerSelect.cmdInsertHanger.familyName,
                                                                        vList.frames.frameHangerSelect.cmdInsertHanger.typeName);

                vList.frames.frameHangerSelect.cmdInsertHanger = null;
                creatingHangers = false;


            }


            public string GetName() => configNameSpace.config_vList.title;
        }
    }
}
