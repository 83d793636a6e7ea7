/*
 * Revit external application that, when Revit starts, wires its add-in into Revit and then keeps
 * the add-in's UI in step with Revit and project events. OnStartup logs the version, hooks
 * assembly resolution, runs the Upgrade steps and sets the culture. It then builds the ribbon,
 * registers the dockable pane, merges components when the support-data call returns 0, and
 * subscribes the handlers below. Most handlers end in FileManager_projectChangedEvent, which
 * decides which ribbon buttons are visible. State is shared through the static myApp and the
 * static appInfo, configHA and vCalcData objects. The Show* and goToDockedPanel methods store the
 * command data plus a fresh RequestHandler and ExternalEvent in appInfo.rt before opening their
 * window or panel.
 */
extern alias vDesign;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using configNameSpace;
using vDesign::InformationLibrary;
using RevitCmdNameSpace;
using RevitUtilsNameSpace;
using vCalc.helpers;
using vCalcPanels;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using FenmeRia;
using Zenvizo;
using vMerge;

namespace vCalc
{
    /// <summary>
    /// Revit Interface
    /// </summary>
    public class RevitTools : Autodesk.Revit.UI.IExternalApplication
    {
        /// <summary>
        /// Holds the disposable returned by vikingRibbon.VikingRibbon in OnStartup. OnShutdown
        /// disposes it, and the null-conditional there covers a startup that never reached that
        /// step.
        /// </summary>
        System.IDisposable ribbonLocalization = null;

        /// <summary>
        /// Static so that the static FileManager_projectChangedEvent can read the ribbon panels. It
        /// is null until OnStartup assigns it, so configureRibbon and the pane handlers must not
        /// run before then.
        /// </summary>
        static UIControlledApplication myApp;
       
        public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication application)
        {
            ribbonLocalization?.Dispose();
            return Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // Assigned first because configureRibbon and the pane lookups later in startup read
            // myApp.
            myApp = application;

            appInfo.thisApp = this;

            log.init("Viking");
            log.info(log.eApp.Revit, "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            // load the controls library from the program files folder
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            Upgrade.workFolder();
            Upgrade.registry();

            ZenbeRel.res.setCulture(configHA.language, false);

           ribbonLocalization = vikingRibbon.VikingRibbon(application);
           
            // Applies the visibility rules of FileManager_projectChangedEvent to the ribbon just
            // built. It must follow VikingRibbon because it finds panels by configHA.title.
            configureRibbon();

            // Fixed Guid for the pane. Application_DockableFrameVisibilityChanged compares against
            // it, and Revit only accepts dockable pane registration during OnStartup.
            appInfo.dockablePaneId = new Autodesk.Revit.UI.DockablePaneId(new Guid("{489CBD31-69F6-485F-A8D0-5A3B61E2EC26}"));
            application.RegisterDockablePane(appInfo.dockablePaneId, configHA.title, new vCalcPanels.VikingDockableDialog());

            if (vCalcData.supportDataHA.getSupportData_Components(true) == 0)
            {
                MergeMain.mergeVikingComponents();
            }

            // OnViewActivated and Application_ViewActivated are both subscribed to ViewActivated,
            // so both run on every view activation.
            application.ViewActivated += new EventHandler<ViewActivatedEventArgs>(OnViewActivated);
            application.ApplicationClosing += new EventHandler<ApplicationClosingEventArgs>(Application_ApplicationClosing);

            application.ControlledApplication.DocumentSavingAs += ControlledApplication_DocumentSavingAs;

            application.ControlledApplication.DocumentOpened += new EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs>(ControlledApplication_DocumentOpened);

            application.ControlledApplication.DocumentChanged += new EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(Application_DocumentChanged);
            application.ControlledApplication.DocumentClosing += new EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs>(ControlledApplication_DocumentClosing);

            application.ViewActivated += new EventHandler<ViewActivatedEventArgs>(Application_ViewActivated);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);

            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;

            application.DockableFrameVisibilityChanged += Application_DockableFrameVisibilityChanged;

            log.info(log.eApp.Revit, "OnStartup complete");

            return Result.Succeeded;
        }

        private void ControlledApplication_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {

        }

        /// <summary>
        /// Copies edits of the Mark parameter on tagged elements into the node names. It returns
        /// early when node names are missing, a node-name change is in progress, tags are being
        /// created, or no tag table exists. For example, if element 1234 is in allTags and its Mark
        /// becomes "N5", updateNodeName(1234, "N5", true) runs unless isDuplicate reports true.
        /// </summary>
        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {

            if (vCalcData.table.nodeNames != null)
            {
                if (vCalcData.table.nodeNames.ChangingNodeName)
                {
                    return;
                }

                if (RevitUtilsNameSpace.tag.creatingTages)
                {
                    return;
                }
                if (vCalcData.table.tags == null)
                {
                    return;
                }
                // A failure is logged as a warning and ends the loop, so the modified ids after
                // the failing one are not processed.
                try
                {
                    foreach (ElementId elementId in e.GetModifiedElementIds())
                    {
                        long id = GetElementId.getElementId(elementId);

                        if (vCalcData.table.tags.allTags.Contains(id))
                        {
                            // The null-conditional skips an id whose element the document can no
                            // longer return.
                            Parameter pv = e.GetDocument().GetElement(elementId)?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            if (pv != null)
                            {
                                string t = pv.AsString();

                                if (t !=null && !vCalcData.table.nodeNames.isDuplicate(id, t))
                                {
                                    vCalcData.table.nodeNames.updateNodeName(id, t, true);
                                }
                            }
                        }

                    }
                   
                }
                catch (Exception err)
                {
                    log.warn(log.eApp.Revit, "Application_DocumentChanged " + err.Message);
                }
            }
        }

        /// <summary>
        /// Saves this pane's visibility as "Y" or "N" in configHA.showDockedPanel, which
        /// ControlledApplication_DocumentOpened reads back. Events from other panes are ignored.
        /// </summary>
        private void Application_DockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            DockablePaneId vDPI = appInfo.dockablePaneId;
            if (e.PaneId.Guid == vDPI.Guid)
            {
                configHA.showDockedPanel = e.DockableFrameShown ? "Y" : "N";
            }
        }

        /// <summary>
        /// Resolves only assembly names that contain "vikingcontrols" (any case) and do not contain
        /// "resources", loading them from the fixed folder. For example, "VikingControls" loads
        /// VikingControls.dll from that folder if the file exists, while "VikingControls.resources"
        /// gets null. Returning null leaves the lookup to the runtime's other resolvers.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);

            if (name.Name.ToLower().Contains("vikingcontrols") == false) return null;
            if (name.Name.ToLower().Contains("resources") == true) return null;

            string source = @"C:\program files\viking\net";
            string destFile = System.IO.Path.Combine(source, name.Name + ".dll");
            if (File.Exists(destFile))
            {
                return Assembly.LoadFile(destFile);
            }
            else
            {
                log.info(log.eApp.Revit, "NOT Loading " + destFile);
                return null;
            }
            
        }

        /// <summary>
        /// ControlledApplication_DocumentClosing is called here and in Application_ViewActivated
        /// with null sender and args, so any code added to it must tolerate nulls.
        /// </summary>
        private void ControlledApplication_DocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            ControlledApplication_DocumentClosing(null, null);
            // Reads the opened document from the event args.
            configCommon.revitDisplayUnit = e.Document.DisplayUnitSystem == DisplayUnit.IMPERIAL ? "Imperial" : "Metric";

            // Each opened document resets the docked panel to its default page.
            panel.goToPage(panel.panelId.Panel_Default, null);

            // Only the exact value "Y" shows the pane; any other value hides it.
            if (configHA.showDockedPanel == "Y")
            {
                myApp.GetDockablePane(appInfo.dockablePaneId).Show();
            }
            else
            {
                myApp.GetDockablePane(appInfo.dockablePaneId).Hide();
            }
        }

        private void ControlledApplication_DocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs args)
        {
        }

        /// <summary>
        /// The main window is closed before the project is saved and closed. Closing it raises
        /// MainWindow_Closed, which also closes the wizard and clears appInfo.mainWindow.
        /// </summary>
        private void Application_ApplicationClosing(object sender, Autodesk.Revit.UI.Events.ApplicationClosingEventArgs e)
        {
            if (appInfo.mainWindow != null)
            {
                appInfo.mainWindow.Close();
            }
            fileManager.saveProject();
            fileManager.closeProject();
        }

        private void ControlledApplication_DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
        }
        /// <summary>
        /// Treats switching to a view of a document with a different PathName as closing the
        /// previous document. The first activation has no previous view and is skipped. Exceptions
        /// are logged rather than passed back to Revit.
        /// </summary>
        private void Application_ViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (e.PreviousActiveView == null) return;
                if (e.PreviousActiveView.Document.PathName != e.CurrentActiveView.Document.PathName)
                {
                    ControlledApplication_DocumentClosing(null, null);

                }
            }
            catch (System.Exception ex) { log.warn(log.eApp.Revit, "Application_ViewActivated Exception " + ex.Message); }
        }

        /// <summary>
        /// Records the active document and its path in appInfo.rt. It stops if
        /// Ribbon.configureRibbon returns false. On the first activation (no previous view) it
        /// reports the document to fileManager and returns without refreshing the ribbon. Later
        /// activations refresh button visibility.
        /// </summary>
        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            appInfo.rt.projectPath = args.CurrentActiveView.Document.PathName;

            appInfo.rt.doc = args.Document;

            bool bConfRibbon = Ribbon.configureRibbon(args.Document, myApp , configHA.title, appInfo.dockablePaneId);
            if (bConfRibbon == false) return; 

            if (args.PreviousActiveView == null)
            {
                fileManager.RevitDocumentOpened(appInfo.rt.projectPath);
                return;
            }

            string previousProject = args.PreviousActiveView.Document.PathName;
            bool changeComponents = (appInfo.rt.projectPath != previousProject);
            configureRibbon();
        }

        /// <summary>
        /// Public entry for refreshing ribbon visibility. The arguments passed are not read by the
        /// handler.
        /// </summary>
        public void configureRibbon()
        {
            FileManager_projectChangedEvent(false, false, null);
        }
        /// <summary>
        /// The "wizardLoaded" action is ignored; every other design-area action refreshes the
        /// ribbon.
        /// </summary>
        private void DesignAreas_designAreaChanged(string action)
        {
            if (action == "wizardLoaded") return;
            FileManager_projectChangedEvent(false, false, action);
        }
        /// <summary>
        /// Sets visibility from fileManager.projectIsOpen, DesignAreas.isValidDesignArea and
        /// CheckForUpdate.isAvailable; the three parameters are unused. For example, with no
        /// project open but a valid design area, Open, Results, Print and Schedule are shown and
        /// every other button on the main panel is hidden. Panels other than the main one and
        /// "Information" are left as they are.
        /// </summary>
        private static void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            List<RibbonPanel> panelList = myApp.GetRibbonPanels(configHA.title);
            bool updateAvailable = BelsaVia.CheckForUpdate.isAvailable;

            foreach (RibbonPanel panel in panelList)
            {
                string panelName = panel.Name;

                if (panelName == configHA.title)
                {
                    foreach (Autodesk.Revit.UI.RibbonItem ribbonItem in panel.GetItems())
                    {
                        // The Open command stays visible in every state so a project can always be
                        // opened.
                        if (ribbonItem.Name == "cmdV01_Open")
                        {
                            ribbonItem.Visible = true;
                        }
                        else if (ribbonItem.Name == "cmd20_Results" || ribbonItem.Name == "cmdv95_Print" || ribbonItem.Name =="cmdv96_Schedule")
                        {
                            ribbonItem.Visible = vCalcData.DesignAreas.isValidDesignArea || fileManager.projectIsOpen;
                        }
                        else
                        {
                            ribbonItem.Visible = fileManager.projectIsOpen ;
                        }
                    }
                }
                else if ( panelName == "Information")
                {
                    foreach (Autodesk.Revit.UI.RibbonItem ribbonItem in panel.GetItems())
                    {
                        // Only the UpdateAvailable item is toggled; other Information items keep
                        // their visibility.
                        if (ribbonItem.Name == "UpdateAvailable")
                        {
                            ribbonItem.Visible = updateAvailable;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ShowDialog is modal, so this call blocks until the about window is closed.
        /// </summary>
        public void ShowInformationLibrary()
        {
            appInfo.informationWindow = new xHelpAbout();
            appInfo.informationWindow.ShowDialog();
        }

        /// <summary>
        /// Replaces the handler and ExternalEvent in appInfo.rt on each call. ExternalEvent.Create
        /// must be called from a valid Revit API context such as a command. Any open wizard is
        /// closed, and a new one is moved to sPage before it is shown modelessly.
        /// </summary>
        internal void ShowWizard(ExternalCommandData commandData, string sPage)
        {
            appInfo.rt.commandData = commandData;
            appInfo.rt.Handler = new RequestHandler();
            appInfo.rt.ExEvent = ExternalEvent.Create(appInfo.rt.Handler);

            if (appInfo.wizardWindow != null)
            {
                appInfo.wizardWindow.Close();
            }
            appInfo.wizardWindow = new vWizard();
            appInfo.wizardWindow.goToPageS(sPage);

            appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Uses the same setup as ShowWizard. Only the command name "cmdV50_ComMgr" creates a new
        /// window, a ComponentMgr.
        /// </summary>
        internal void ShowForm(ExternalCommandData commandData, string commandName)
        {
            appInfo.rt.commandData = commandData;
            appInfo.rt.Handler = new RequestHandler();
            appInfo.rt.ExEvent = ExternalEvent.Create(appInfo.rt.Handler);

            if (appInfo.mgrWindow != null)
            {
                appInfo.mgrWindow.Close();
            }

            if (commandName == "cmdV50_ComMgr") appInfo.mgrWindow = new vCalc.Managers.ComponentMgr(null); 

            appInfo.mgrWindow.Show();
        }

        /// <summary>
        /// Keeps a single main window. The wizard and the main window's related windows are closed
        /// first. A new window is created only when none exists, and commandData is stored only at
        /// that point. The window is then shown, activated and restored to Normal state.
        /// </summary>
        public void ShowMainWindow(ExternalCommandData commandData)
        {

            if (appInfo.wizardWindow != null)
            {
                appInfo.wizardWindow.Close();
            }

            if (appInfo.mainWindow != null)
            {
                appInfo.mainWindow.CloseRelatedWindows();
            }

            if (appInfo.mainWindow == null)
            {
                appInfo.rt.commandData = commandData;
                appInfo.mainWindow = new MainWindow();
                appInfo.mainWindow.Closed += MainWindow_Closed;
            }

            appInfo.mainWindow.Show();
            appInfo.mainWindow.Activate();
            appInfo.mainWindow.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Clearing appInfo.mainWindow here makes the next ShowMainWindow create a fresh window
        /// instead of reusing a closed one.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (appInfo.mainWindow != null)
            {
                appInfo.mainWindow.CloseRelatedWindows();
            }

            if (appInfo.wizardWindow != null)
            {
                appInfo.wizardWindow.Close();
            }

            appInfo.mainWindow = null;

        }

        /// <summary>
        /// Prepares the handler and ExternalEvent like ShowForm, then hands navigation to
        /// HACommands. Any exception is logged as fatal and returned to Revit as Failed.
        /// </summary>
        public Autodesk.Revit.UI.Result goToDockedPanel(ExternalCommandData commandData, string panelName, panel.panelId pid)
        {
            try
            {
                appInfo.rt.commandData = commandData;
                appInfo.rt.Handler = new RequestHandler();
                appInfo.rt.ExEvent = ExternalEvent.Create(appInfo.rt.Handler);


                HACommands.goToDockedPanel(panelName, pid);
            }
            catch (Exception err)
            {
                log.fatal(log.eApp.Revit, "goToDockedPanel error:" + err.Message, true);
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
