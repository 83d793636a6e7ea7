/*
 * Revit add-in entry point. At startup it sets up logging, culture, assembly loading, the ribbon
 * and a dockable pane, then keeps ribbon items in step with project and calculation state. Startup
 * subscribes to view, document, project-change and calculation-state events. Each project change
 * or view switch reruns a visibility pass over the ribbon panels, and a running calculation
 * disables the commands. The public methods called by commands store the command data in shared
 * app state before showing their window. For docked panels and the wizard, they also store a fresh
 * request handler and ExternalEvent.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace vInert
{
    public class RevitTools : Autodesk.Revit.UI.IExternalApplication
    {
        /// <summary>
        /// Returned by the ribbon builder at startup and disposed at shutdown; the null check
        /// covers a startup that never assigned it.
        /// </summary>
        private IDisposable ribbonLocalization;
        /// <summary>
        /// Static so the static calculation-state handler can reach the ribbon panels; set once in
        /// OnStartup.
        /// </summary>
        private static Autodesk.Revit.UI.UIControlledApplication myApp;

        public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication application)
        {
            ribbonLocalization?.Dispose();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication application)
        {
            ZenbeRel.res.setCulture(configNameSpace.configCAA.language, false);
            myApp = application;
            DalsaVia.appInfo.thisApp = this;
            BelsaVia.log.init("Zenvizo");
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Forces en-US number and date formatting on the current thread after the UI language
            // was set above, so formatting does not follow the user's regional settings.
            System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            // Registered before the ribbon and dockable pane are created, so any assembly they
            // load during startup already goes through the handler.
            System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            BelsaVia.supportData.getSupportData_CAA2(false);
            ribbonLocalization = Zenvizo.zenvizoRibbon.ZenvizoRibbon(application);
            // Runs the visibility pass once, right after the ribbon exists.
            configureRibbon();
            // The fixed GUID identifies the pane. The same id, stored in appInfo, is used later to
            // show or hide it.
            DalsaVia.appInfo.dockablePaneIdCAA = new Autodesk.Revit.UI.DockablePaneId(new Guid("{7D03FAB9-8DF2-4AF1-9279-9E8A8D795F4F}"));
            application.RegisterDockablePane(DalsaVia.appInfo.dockablePaneIdCAA, configNameSpace.configCAA.titleCAA, new CleanAgentAssistantDockedPannels.VikingDockableDialog(application));
            application.ViewActivated += new EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>(OnViewActivated);
            application.ApplicationClosing += Application_ApplicationClosing;
            application.ControlledApplication.DocumentSavingAs += ControlledApplication_DocumentSavingAs;
            application.ControlledApplication.DocumentOpened += ControlledApplication_DocumentOpened;
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            xDesignManagerData.velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "OnStartup complete");
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            // Only names containing vikingcontrols, compared in lower case, are handled, and
            // resource assemblies are skipped; returning null leaves the request to other
            // resolvers. For example, VikingControls maps to VikingControls.dll in the folder
            // below, while VikingControls.resources returns null.
            if (!assemblyName.Name.ToLower().Contains("vikingcontrols")) return null;
            if (assemblyName.Name.ToLower().Contains("resources")) return null;

            string aa = System.IO.Path.Combine(@"C:\program files\zenvizo\net", assemblyName.Name + ".dll");
            // A missing file is logged and returns null, so the load fails as it would without
            // this handler.
            if (System.IO.File.Exists(aa))
            {
                BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "Loading " + aa);
                return System.Reflection.Assembly.LoadFile(aa);
            }
            else
            {
                BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "NOT Loading " + aa);
                return null;
            }
        }

        private void ControlledApplication_DocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "ControlledApplication_DocumentOpened");
            // Reads the opened document from the event args.
            configNameSpace.configCommon.revitDisplayUnit = e.Document.DisplayUnitSystem == Autodesk.Revit.DB.DisplayUnit.IMPERIAL ? "Imperial" : "Metric";

            // redisplay docked panel
            if (configNameSpace.configCAA.showDockedPanel == "Y")
            {
                // Only the setting value Y shows the pane; any other value takes the Hide branch
                // below.
                myApp.GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA).Show();
            }
            else
            {
                myApp.GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA).Hide();
            }
        }

        private void ControlledApplication_DocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs args)
        {
            string newDocPath = args.PathName;
        }

        private void Application_ApplicationClosing(object sender, Autodesk.Revit.UI.Events.ApplicationClosingEventArgs e)
        {
        }

        // thrown each time a view is changed.
        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "OnViewActivated");
            // The project path and document are stored before the ribbon check, so they follow
            // every activated view even when the check returns false.
            DalsaVia.appInfo.rt.projectPath = args.CurrentActiveView.Document.PathName;
            DalsaVia.appInfo.rt.doc = args.Document;
            Boolean b = FenmeRia.Ribbon.configureRibbon(args.Document, myApp, configNameSpace.configCAA.titleCAA, DalsaVia.appInfo.dockablePaneIdCAA);
            // When the ribbon check returns false, the UI application and documents below keep the
            // values from an earlier activation.
            if (b == false) return;
            DalsaVia.appInfo.rt.uidoc = ((Autodesk.Revit.UI.UIApplication)sender).ActiveUIDocument;
            DalsaVia.appInfo.rt.app = args.Document.Application;
            DalsaVia.appInfo.rt.uiapp = ((Autodesk.Revit.UI.UIApplication)sender);
            DalsaVia.appInfo.rt.uidoc = DalsaVia.appInfo.rt.uiapp.ActiveUIDocument;
            // The first activation has no previous view, so the ribbon refresh below only happens
            // from the second activation on.
            if (args.PreviousActiveView == null) return;
            string previousPath = args.PreviousActiveView.Document.PathName;
            Boolean sameDoc = (DalsaVia.appInfo.rt.projectPath == previousPath);
            {
                configureRibbon();
            }
        }

        public void configureRibbon()
        {
            // Reuses the project-change handler, which ignores both of its arguments.
            FileManager_projectChangedEvent("", true);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "FileManager_projectChangedEvent");
            // Walks the panels of the tab named by titleCAA. The panel with that same name gets
            // project-based visibility, and the Information panel shows its update item only when
            // an update is available.
            foreach (Autodesk.Revit.UI.RibbonPanel panel in myApp.GetRibbonPanels(configNameSpace.configCAA.titleCAA))
            {
                String panelName = panel.Name;
                if (panelName == configNameSpace.configCAA.titleCAA)
                {
                    foreach (Autodesk.Revit.UI.RibbonItem item in panel.GetItems())
                    {
                        // Home stays visible with no project open. Print and schedule also need
                        // the pipe table loaded, and every other item needs an open project.
                        if (item.Name == "cmd00_Home")
                        {
                            item.Visible = true;
                        }
                        else
                        if (item.Name == "cmdv95_Print" || item.Name == "cmdv96_Schedule")
                        {
                            item.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen && xDesignManagerData.table.pipe.dt != null;
                        }
                        else if (item.Name == "cmd80_SupplyLayoutGenerator")
                        {
                            item.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen;
                        }
                        else
                        {
                            item.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen;
                        }
                    }
                }
                else if (panelName == "Information")
                {
                    Boolean bShow = BelsaVia.CheckForUpdate.isAvailable;
                    foreach (Autodesk.Revit.UI.RibbonItem item in panel.GetItems())
                    {
                        if (item.Name == "UpdateAvailable")
                        {
                            item.Visible = bShow;
                        }
                    }
                }
            }
        }

        private static void velriRix_calculationStateChangedEvent()
        {
            // Every item in the main panel is disabled while the calculation state is running and
            // enabled for any other state.
            bool newState = !(Calculations.designManager.calcState == Calculations.eCalcStatus.running);
            BelsaVia.log.info(BelsaVia.log.eApp.RevitApp, "FileManager_projectChangedEvent");
            foreach (Autodesk.Revit.UI.RibbonPanel panel in myApp.GetRibbonPanels(configNameSpace.configCAA.titleCAA))
            {
                if (panel.Name == configNameSpace.configCAA.titleCAA)
                {
                    foreach (Autodesk.Revit.UI.RibbonItem item in panel.GetItems())
                    {
                        item.Enabled = newState;
                        if (item.Name == "cmdv95_Print" || item.Name == "cmdv96_Schedule")
                        {
                            // Print and schedule visibility is re-evaluated here with the same
                            // rule as the project-change pass.
                            item.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen && xDesignManagerData.table.pipe.dt != null;
                        }
                    }
                }
            }
        }

        public void ShowInformationLibrary(Autodesk.Revit.UI.ExternalCommandData commandData, string formToShow)
        {
            DalsaVia.appInfo.informationWindow = new InformationLibrary.xHelpAbout();
            // ShowDialog blocks until the window closes, and the window stays referenced in
            // appInfo.
            DalsaVia.appInfo.informationWindow.ShowDialog();
        }

        public Autodesk.Revit.UI.Result goToDockedPanel(Autodesk.Revit.UI.ExternalCommandData commandData, string panelName, CleanAgentAssistantDockedPannels.panel.panelId pid)
        {
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                // Each call replaces any earlier handler and ExternalEvent. The event is created
                // here, inside a command, so code outside the command can later ask Revit to run
                // the handler.
                DalsaVia.appInfo.rt.Handler = new RevitCmdNameSpace.xCAARequestHandler();
                DalsaVia.appInfo.rt.ExEvent = Autodesk.Revit.UI.ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
                RevitCmdNameSpace.xRevitDM.goToDockedPanel(panelName, pid);
            }
            catch (Exception ex)
            {
                // Any exception is logged as fatal and reported to Revit as Failed.
                BelsaVia.log.fatal(BelsaVia.log.eApp.RevitApp, "goToDockedPanel error:" + ex.Message, true);
                return Autodesk.Revit.UI.Result.Failed;
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public void ShowDesignManager(Autodesk.Revit.UI.ExternalCommandData commandData)
        {
            // Only one main window exists at a time. A later call reuses and activates it, and
            // command data is stored only when the window is created.
            if (DalsaVia.appInfo.CAAMainWindow == null)
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                DalsaVia.appInfo.CAAMainWindow = new CleanAgentAssistant.MainWindow();
                DalsaVia.appInfo.CAAMainWindow.Closed += CAAMainWindow_Closed;
            }
            DalsaVia.appInfo.CAAMainWindow.Show();
            DalsaVia.appInfo.CAAMainWindow.Activate();
        }

        private void CAAMainWindow_Closed(object? sender, EventArgs e)
        {
            // Clearing the reference lets the next ShowDesignManager call build a new window.
            DalsaVia.appInfo.CAAMainWindow = null;
        }

        internal void ShowWizardCAA(Autodesk.Revit.UI.ExternalCommandData commandData, string sPage, bool bSinglePanel = false)
        {
            DalsaVia.appInfo.rt.commandData = commandData;
            DalsaVia.appInfo.rt.Handler = new RevitCmdNameSpace.xCAARequestHandler();
            DalsaVia.appInfo.rt.ExEvent = Autodesk.Revit.UI.ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
            // The handler and event are set up before the wizard page opens, in the same way as
            // goToDockedPanel.
            xWizard.xWizardFrame.goToPage(sPage, false, 0, bSinglePanel);
        }
    }
}
