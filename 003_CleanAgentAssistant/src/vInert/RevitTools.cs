/*
 * Starts the add-in inside Revit and keeps its ribbon and docked pane in step with the
 * application. OnStartup sets the culture, logging and an assembly resolver, and loads support
 * data. It then builds the ribbon, registers the dockable pane and subscribes to Revit and project
 * events. Ribbon visibility follows whether a project is open, whether pipe data is loaded and
 * whether an update exists; while a calculation runs, the commands are disabled. The static myApp
 * and the shared DalsaVia.appInfo runtime carry state between handlers. The command entry points
 * create a request handler and an ExternalEvent before opening panels or windows.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Reflection;
using System.Linq;

namespace vInert
{
    public class RevitTools : IExternalApplication
    {
        /// <summary>
        /// Holds the handle returned when the ribbon is built; the null check lets OnShutdown run
        /// even if startup stopped before this was set.
        /// </summary>
        private IDisposable ribbonLocalization;
        /// <summary>
        /// Static so that the static calculation-state handler can reach the ribbon; it is null
        /// until OnStartup runs.
        /// </summary>
        private static UIControlledApplication myApp;

        public Result OnShutdown(UIControlledApplication application)
        {
            ribbonLocalization?.Dispose();
            return Result.Succeeded;
        }
        public Result OnStartup(UIControlledApplication application)
        {
            // The resource culture is set first, so every string localized later in startup uses
            // the configured language.
            ZenbeRel.res.setCulture(configNameSpace.configCAA.language, false);
            myApp = application;
            DalsaVia.appInfo.thisApp = this;
            BelsaVia.log.init("Viking");
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "Version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Forces en-US on the startup thread, so numbers format as "1.5" rather than "1,5"
            // whatever the machine locale.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            // The resolver is registered before the support data and ribbon load, so their
            // dependencies can be found.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            BelsaVia.supportData.getSupportData_CAA2(
                bLocal: false
                );
            // The ribbon must exist before configureRibbon walks its panels.
            ribbonLocalization = Zenvizo.vikingRibbon.VikingRibbon(application);
            configureRibbon();
            // A fixed GUID gives the pane the same id every session; the same id is used later to
            // show and hide it.
            DalsaVia.appInfo.dockablePaneIdCAA = new DockablePaneId(new Guid("{7D03FAB9-8DF2-4AF1-9279-9E8A8D795F4F}"));
            application.RegisterDockablePane(DalsaVia.appInfo.dockablePaneIdCAA, configNameSpace.configCAA.titleCAA, new CleanAgentAssistantDockedPannels.VikingDockableDialog(application));
            //
            // events
            //
            application.ViewActivated += OnViewActivated;
            application.ApplicationClosing += Application_ApplicationClosing;
            application.ControlledApplication.DocumentSavingAs += ControlledApplication_DocumentSavingAs;
            application.ControlledApplication.DocumentOpened += ControlledApplication_DocumentOpened;
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            xDesignManagerData.velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;

            // Finish 
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "OnStartup complete");
            return Result.Succeeded;
        }
        /// <summary>
        /// Handles only names containing "vikingcontrols", case-insensitively. A name such as
        /// "VikingControls.resources" returns null. A name such as "VikingControls" loads that DLL
        /// from the fixed install folder if the file exists.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName thisAssemblyName = new AssemblyName(args.Name);
            if (!thisAssemblyName.Name.ToLower().Contains("vikingcontrols"))
            {
                // Returning null leaves the load to other resolvers or lets it fail as usual.
                return null;
            }
            else
            {
                if (thisAssemblyName.Name.ToLower().Contains("resources"))
                {
                    return null;
                }
                string thisAssemblyPath = Path.Combine(@"C:\program files\viking\net", thisAssemblyName.Name + ".dll");
                if (File.Exists(thisAssemblyPath))
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "Loading " + thisAssemblyPath);
                    return Assembly.LoadFile(thisAssemblyPath);
                }
                else
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "NOT Loading " + thisAssemblyPath);
                    return null;
                }
            }
        }
        private void ControlledApplication_DocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "ControlledApplication_DocumentOpened");
            // figure out the unit system of the open document
            configNameSpace.configCommon.revitDisplayUnit = e.Document.DisplayUnitSystem == DisplayUnit.IMPERIAL ? "Imperial" : "Metric";
            // Only the exact value "Y" shows the pane; any other setting hides it.
            if (configNameSpace.configCAA.showDockedPanel == "Y")
            {
                myApp.GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA).Show();
                return;
            }
            myApp.GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA).Hide();
        }
        private void ControlledApplication_DocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs args)
        {
            string path = args.PathName;
        }
        private void Application_ApplicationClosing(object sender, Autodesk.Revit.UI.Events.ApplicationClosingEventArgs e)
        {
        }
        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "OnViewActivated");

            // Stores the activated document in the shared runtime; later commands read it from
            // there.
            DalsaVia.appInfo.rt.projectPath = args.CurrentActiveView.Document.PathName;
                DalsaVia.appInfo.rt.doc = args.Document;

                bool bRibbonConfigOK = FenmeRia.Ribbon.configureRibbon(args.Document, myApp, configNameSpace.configCAA.titleCAA, DalsaVia.appInfo.dockablePaneIdCAA);
                // When ribbon setup fails, the UI application and UI document are not refreshed
                // for this view.
                if (!bRibbonConfigOK)
                    return;

                DalsaVia.appInfo.rt.uidoc = (sender as UIApplication).ActiveUIDocument;
                //Get active application from active document
                DalsaVia.appInfo.rt.app = args.Document.Application;
                //Get ui application
                DalsaVia.appInfo.rt.uiapp = sender as UIApplication;
                // Get active UI document
                DalsaVia.appInfo.rt.uidoc = DalsaVia.appInfo.rt.uiapp.ActiveUIDocument;
            // Reconfigures the ribbon only when switching from another view, not on the first
            // activation.
            if (args.PreviousActiveView != null)
            {
                configureRibbon();
            }
        }
        public void configureRibbon()
        {
            // The arguments are not read by the handler; this just reapplies the visibility rules.
            FileManager_projectChangedEvent("", true);
        }
        /// <summary>
        /// Visibility rules: Home is always visible. Print and Schedule need an open project and a
        /// loaded pipe table. Every other command needs an open project. On the Information panel,
        /// UpdateAvailable shows only when an update exists.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "FileManager_projectChangedEvent");
            foreach (RibbonPanel RP in myApp.GetRibbonPanels(configNameSpace.configCAA.titleCAA))
            {
                string panelName = RP.Name;
                if (panelName == configNameSpace.configCAA.titleCAA)
                {
                    foreach (RibbonItem RI in RP.GetItems())
                    {
                        if (RI.Name == "cmd00_Home")
                        {
                            RI.Visible = true;
                        }
                        else if (RI.Name == "cmdv95_Print" || RI.Name == "cmdv96_Schedule")
                        {
                            // With a project open but no pipe table yet, Print and Schedule stay
                            // hidden while the other commands show.
                            RI.Visible = (CleanAgentAssistant.helpers.fileManager.projectIsOpen && xDesignManagerData.table.pipe.dt != null);
                        }
                        else if (RI.Name == "cmd80_SupplyLayoutGenerator")
                        {
                            RI.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen;
                        }
                        else
                        {
                            RI.Visible = CleanAgentAssistant.helpers.fileManager.projectIsOpen;
                        }
                    }
                }
                else if (panelName == "Information")
                {
                    bool bUpdate = BelsaVia.CheckForUpdate.isAvailable;
                    foreach (RibbonItem RI in RP.GetItems())
                    {
                        if (RI.Name == "UpdateAvailable")
                        {
                            RI.Visible = bUpdate;
                        }
                    }
                }
            }
        }
        private static void velriRix_calculationStateChangedEvent()
        {
            // True when no calculation is running, so every item is disabled during a run and
            // enabled again afterwards.
            bool bRunning = Calculations.designManager.calcState == Calculations.eCalcStatus.running ? false : true;
            BelsaVia.log.info(BelsaVia.log.eApp.Vinert, "FileManager_projectChangedEvent");
            foreach (RibbonPanel RP in myApp.GetRibbonPanels(configNameSpace.configCAA.titleCAA))
            {
                if (RP.Name == configNameSpace.configCAA.titleCAA)
                {
                    foreach (RibbonItem RI in RP.GetItems())
                    {
                        RI.Enabled = bRunning;
                        if (RI.Name == "cmdv95_Print" || RI.Name == "cmdv96_Schedule")
                        {
                            // Visibility is rechecked here as well, because a finished calculation
                            // may have just loaded the pipe table.
                            RI.Visible = (CleanAgentAssistant.helpers.fileManager.projectIsOpen && xDesignManagerData.table.pipe.dt != null);
                        }
                    }
                }
            }
        }
        public void ShowInformationLibrary(ExternalCommandData commandData, string formToShow)
        {
            // A new window is created each time; ShowDialog blocks until the user closes it.
            DalsaVia.appInfo.informationWindow = new InformationLibrary.xHelpAbout();
            DalsaVia.appInfo.informationWindow.ShowDialog();
        }
        /// <summary>
        /// Creates a new request handler and ExternalEvent on each call, before asking for the
        /// docked panel. Errors are logged as fatal and reported to Revit as Failed.
        /// </summary>
        public Result goToDockedPanel(ExternalCommandData commandData, string panelName, CleanAgentAssistantDockedPannels.panel.panelId pid)
        {
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                DalsaVia.appInfo.rt.Handler = new RevitCmdNameSpace.xCAARequestHandler();
                DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
                RevitCmdNameSpace.xRevitDM.goToDockedPanel(panelName, pid);
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.Vinert, "goToDockedPanel error:" + ex.Message, true);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
        public void ShowDesignManager(ExternalCommandData commandData)
        {
            // Only one main window exists at a time: an open window is shown and activated again,
            // and commandData is stored only when a new window is created.
            if (DalsaVia.appInfo.CAAMainWindow == null)
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                DalsaVia.appInfo.CAAMainWindow = new CleanAgentAssistant.MainWindow();
                DalsaVia.appInfo.CAAMainWindow.Closed += CAAMainWindow_Closed;
            }
            DalsaVia.appInfo.CAAMainWindow.Show();
            DalsaVia.appInfo.CAAMainWindow.Activate();
        }

        private void CAAMainWindow_Closed(object sender, EventArgs e)
        {
            // Clearing the reference makes the next ShowDesignManager call create a new window.
            DalsaVia.appInfo.CAAMainWindow = null;
        }

        /// <summary>
        /// Prepares the same handler and ExternalEvent as goToDockedPanel, then opens the wizard at
        /// the named page; exceptions are not caught here.
        /// </summary>
        internal void ShowWizardCAA(ExternalCommandData commandData, string sPage, bool bSinglePanel = false)
        {
            DalsaVia.appInfo.rt.commandData = commandData;
            DalsaVia.appInfo.rt.Handler = new RevitCmdNameSpace.xCAARequestHandler();
            DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
            xWizard.xWizardFrame.goToPage(sPage, nextPrevious: false, wParam: 0, bSinglePanel: bSinglePanel);
        }
    }
}
