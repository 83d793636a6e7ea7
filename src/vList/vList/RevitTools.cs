/*
 * Acts as the Revit external application for the add-in. At startup it registers a dockable pane
 * and ribbon and hooks Revit application and document events. After that it keeps the shared
 * session state in appInfo.rt, and the ribbon's visible items, in step with the open project. View
 * activation records the active document and refreshes the ribbon, and model changes are pushed
 * into the hanger, tag and line data. Commands call the public methods to open the docked panel,
 * main window or wizard, which create the external-event handlers those windows use.
 */
extern alias vDesign;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Zenvizo;
using BelsaVia;
using FenmeRia;
using RevitCmdNameSpace;
using RevitUtilsNameSpace;
using vListData;
using configNameSpace;
using ZenbeRel;
using vMerge;
using DorsaNor;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB;
using DalsaVia;
using vListDockedPannels;
using vListWizard;
using vList.helpers;
using static vList.helpers.fileManager;

namespace vList
{
    public class RevitTools : IExternalApplication
    {
        /// <summary>
        /// Returned by the ribbon setup and disposed at shutdown.
        /// </summary>
        IDisposable ribbonLocalization;
        /// <summary>
        /// Static so that the event handlers and configureRibbon can reach the Revit application
        /// after OnStartup has stored it here.
        /// </summary>
        static UIControlledApplication myApp;
        
        public Result OnShutdown(UIControlledApplication application)
        {
            ribbonLocalization?.Dispose();
            return Result.Succeeded;
        }

        /// <summary>
        /// Logging is initialized before the first log call. The assembly resolver and culture are
        /// in place before the pane and ribbon are built, and the event handlers are attached last.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            myApp = application;
            appInfo.thisApp = this;
            log.init("Viking");
            log.info(log.eApp.vList, "Version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            res.setCulture( config_vList.language);
            // A fixed GUID keeps the same pane id across sessions. The visibility handler below
            // compares pane events against it.
            appInfo.dockablePaneId = new DockablePaneId(new Guid("{4D848735-4B4A-4654-B16A-95291DF69B37}"));
            application.RegisterDockablePane(appInfo.dockablePaneId, config_vList.title, new VikingDockableDialog());
            ribbonLocalization = vikingRibbon.VikingRibbon(application);
            configureRibbon();

            // When getSupportData_Components(true) returns 0, the components are merged in at
            // startup.
            if (vCalcData.supportDataJALTATOR.getSupportData_Components(true) == 0)
            {
                MergeMain.mergeVikingComponents();
            }
            // ViewActivated gets two handlers, OnViewActivated and Application_ViewActivated, and
            // both run on each view change.
            application.ViewActivated += OnViewActivated;
            application.ApplicationClosing += Application_ApplicationClosing;
            application.ControlledApplication.DocumentSavingAs += ControlledApplication_DocumentSavingAs;
            application.ControlledApplication.DocumentOpened += ControlledApplication_DocumentOpened;
            application.ControlledApplication.DocumentChanged += Application_DocumentChanged;
            application.ControlledApplication.DocumentClosing += ControlledApplication_DocumentClosing;
            application.ViewActivated += Application_ViewActivated;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            application.DockableFrameVisibilityChanged += Application_DockableFrameVisibilityChanged;
            log.info(log.eApp.vList, "OnStartup complete");
            return Result.Succeeded;
        }

        /// <summary>
        /// Stores the pane's shown state as "Y" or "N" so that DocumentOpened can restore it.
        /// Events for other panes are ignored.
        /// </summary>
        private void Application_DockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            DockablePaneId vikingDockId = appInfo.dockablePaneId; 
            if (e.PaneId.Guid == vikingDockId.Guid)
            {
                config_vList.showDockedPanel = e.DockableFrameShown ? "Y" : "N";

            }
        }

        /// <summary>
        /// Loads an assembly from the fixed folder only when its name contains "vikingcontrols" in
        /// any case and does not contain "resources"; a name containing both returns null.
        /// Returning null leaves resolution to other handlers or to the normal load failure.
        /// </summary>
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            if (!assemblyName.Name.ToLower().Contains("vikingcontrols"))
            {
                return null;
            } 
            if (assemblyName.Name.ToLower().Contains("resources"))
            {
                return null;
            }
            var dllName = System.IO.Path.Combine(@"C:\program files\viking\net", assemblyName.Name + ".dll" );
            if (System.IO.File.Exists(dllName))
            {
                return System.Reflection.Assembly.LoadFile(dllName);
            }
            log.info(log.eApp.vList, "NOT Loading " + dllName);
            return null;
        }

        private void ControlledApplication_DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            ControlledApplication_DocumentClosing(null, null);
            // Reads the opened document from the event arguments, so the value does not depend on
            // OnViewActivated having run for this document.
            configCommon.revitDisplayUnit = e.Document.DisplayUnitSystem == DisplayUnit.IMPERIAL ? "Imperial" : "Metric";
            // Shows or hides the docked pane from the value the visibility handler saved.
            if (config_vList.showDockedPanel == "Y")
            {
                myApp.GetDockablePane(appInfo.dockablePaneId).Show();
            }
            else
            {
                myApp.GetDockablePane(appInfo.dockablePaneId).Hide();
            }

        }

        private void ControlledApplication_DocumentSavingAs(object sender, DocumentSavingAsEventArgs args)
        {
        }

        private void ControlledApplication_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {

        }

        private void Application_ViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                // There is no previous view on the first activation, so nothing is compared.
                if (e.PreviousActiveView == null)
                {
                    return;
                }
                // Compares file paths, so two unsaved documents, which both have an empty
                // PathName, count as the same document.
                if (e.PreviousActiveView.Document.PathName != e.CurrentActiveView.Document.PathName)
                {
                    ControlledApplication_DocumentClosing(null, null);
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "Application_ViewActivated Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the main window first, then saves and closes the project through fileManager.
        /// </summary>
        private void Application_ApplicationClosing(object sender, ApplicationClosingEventArgs e)
        {
            appInfo.CAAMainWindow?.Close();
            fileManager.saveProject();
            fileManager.closeProject();
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            // Each activation updates the shared appInfo.rt with the current document path,
            // document and UI document.
            appInfo.rt.projectPath = args.CurrentActiveView.Document.PathName;
            appInfo.rt.doc = args.Document;
            appInfo.rt.uidoc = ((UIApplication)sender).ActiveUIDocument;
            // When Ribbon.configureRibbon returns false, the ribbon items are not refreshed for
            // this view.
            if (!Ribbon.configureRibbon((Document)args.Document, (UIControlledApplication)myApp, config_vList.title, appInfo.dockablePaneId))
            {
                return;
            }
            // On the first view, which has no previous one, the refresh is skipped.
            if (args.PreviousActiveView == null)
            {
                return;
            }
            configureRibbon();
        }


        public void configureRibbon()
        {
            // Reuses the project-changed handler with an empty action and bInitial true, so ribbon
            // visibility follows fileManager.projectIsOpen.
            FileManager_projectChangedEvent("", true);
        }

        /// <summary>
        /// In the panel named after config_vList.title, cmdHome always shows and every other item
        /// shows only while a project is open. In the Information panel only the UpdateAvailable
        /// item is toggled, by CheckForUpdate.isAvailable. Other panels are left as they are.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Clears StockList.Processing on every project change, before the ribbon is touched.
            StockList.Processing = false;
            List<RibbonPanel> panels = myApp.GetRibbonPanels(config_vList.title);
            if (fileManager.projectIsOpen)
            {
                Ribbon.activateRibbon(config_vList.title);
            }
            foreach (RibbonPanel panel in panels)
            {
                string panelName = panel.Name;
                if (panelName == config_vList.title)
                {
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        if (item.Name == "cmdHome")
                        {
                            item.Visible = true;
                        }
                        else
                        {
                            item.Visible = fileManager.projectIsOpen;
                        }
                    }
                    continue;
                }
                if (panelName == "Information")
                {
                    bool UpdateAvailable = CheckForUpdate.isAvailable;
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        if (item.Name == "UpdateAvailable")
                        {
                            item.Visible = UpdateAvailable;
                        }
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Creates a new information window and shows it modally, blocking until it closes.
        /// </summary>
        public void ShowInformationLibrary()
        {
            appInfo.informationWindow = new vDesign::InformationLibrary.xHelpAbout();
            appInfo.informationWindow.ShowDialog();
        }

        /// <summary>
        /// Returns early while Tag.TaggingInProgress or vListRequestHandler.ProcessingRequest is
        /// set, and when no tags and no hangers are tracked.
        /// </summary>
        public void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // This event handles all changes in the model, and any change of any document.
            if (Tag.TaggingInProgress)
            {
                return;
            }
            if (vListRequestHandler.ProcessingRequest)
            {
                return;
            }

            if (Tag.allTags.Count == 0 && Hangers.AllHangers.Count == 0)
            {
                return;
            }
            try
            {
                // Find all deleted elements in the list of tags
                List<ElementId> deletedIds = e.GetDeletedElementIds().ToList();
                // Deleted ids are matched only against hangers, using the key from
                // GetElementId.getElementId.
                foreach (ElementId elemId in deletedIds)
                {
                    if (Hangers.AllHangers.Contains(GetElementId.getElementId(elemId)))
                    {
                        HangerCommand.DeleteHangerFromRevit(elemId);
                        continue;
                    }
                }
                // Find all modified elements in the list of tags
                List<ElementId> modifiedIds = e.GetModifiedElementIds().ToList();
                foreach (ElementId elemId in modifiedIds)
                {
                    // A modified hanger is updated and is not also checked as a tag.
                    if (Hangers.AllHangers.Contains(GetElementId.getElementId(elemId)))
                    {
                        HangerCommand.UpdateHangerFromRevit(elemId);
                        continue;
                    }
                    if (Tag.allTags.Contains(GetElementId.getElementId(elemId)))
                    {
                        Element elem = e.GetDocument().GetElement(elemId);
                        if (elem == null)
                        {
                            continue;
                        }

                        // The tag's name is read from the built-in DOOR_NUMBER parameter. Elements
                        // without that parameter, or with a null value, are skipped.
                        Parameter p = elem.get_Parameter(BuiltInParameter.DOOR_NUMBER);
                        if (p == null)
                        {
                            continue;
                        }
                        string name = p.AsString();
                        if (name == null)
                        {
                            continue;
                        }
                        // If the change in revit was a pipe rename, then change 'vList' lines of that pipe and any shared lines'
                        Dictionary<long, string> changedPieces = Pieces.updateLineName(GetElementId.getElementId(elem.Id), name);
                        // On a null result from updateLineName, the node rename and the weld-line
                        // update are skipped.
                        if (changedPieces == null)
                        {
                            continue;
                        }
                        vListCommands.changeNodeName(changedPieces);
                        table.weldLines.weldLineChangedEx("revitNameChange", table.weldLines.TableName, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning, so the Revit change event does not throw.
                log.warn(log.eApp.vList, "Application_DocumentChanged " + ex.Message);
            }
        }
        /// <summary>
        /// Stores the command data and creates three fresh handler and ExternalEvent pairs on
        /// appInfo.rt, replacing any from earlier calls, before opening the panel.
        /// ExternalEvent.Create is called here, inside a command. Any exception returns
        /// Result.Failed.
        /// </summary>
        public Result goToDockedPanel(ExternalCommandData commandData, string panelName, vListDockedPannels.panel.panelId pid)
        {
            try
            {
                appInfo.rt.commandData = commandData;
                appInfo.rt.Handler = new vListRequestHandler();
                appInfo.rt.ExEvent = ExternalEvent.Create(appInfo.rt.Handler);

                appInfo.rt.Handler2 = new vListRequestHandler();
                appInfo.rt.ExEvent2 = ExternalEvent.Create(appInfo.rt.Handler2);

                appInfo.rt.Handler3 = new vListRequestHandler();
                appInfo.rt.ExEvent3 = ExternalEvent.Create(appInfo.rt.Handler3);

                vListCommands.goToDockedPanel(panelName, pid);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "goToDockedPanel error:" + ex.Message);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        public void ShowMainWindow(ExternalCommandData commandData)
        {
            // Only one main window exists: it is created on the first call and reused afterwards.
            // The Closed handler clears the reference, so the next call builds a new one.
            if (appInfo.CAAMainWindow == null)
            {
                appInfo.rt.commandData = commandData;
                appInfo.CAAMainWindow = new vList.MainWindow();
                appInfo.CAAMainWindow.Closed += CAAMainWindow_Closed;
            }
            appInfo.CAAMainWindow.Show();
            appInfo.CAAMainWindow.Activate();
            // Restores a minimized or maximized window to normal size.
            appInfo.CAAMainWindow.WindowState = System.Windows.WindowState.Normal;
        }

        private void CAAMainWindow_Closed(object sender, EventArgs e)
        {
            appInfo.CAAMainWindow = null;
        }

        internal void ShowWizard(ExternalCommandData commandData, vWizard.eWizardPage pg)
        {
            appInfo.rt.commandData = commandData;
            // Only the first handler and event pair is recreated here, unlike in goToDockedPanel.
            appInfo.rt.Handler = new vListRequestHandler();
            appInfo.rt.ExEvent = ExternalEvent.Create(appInfo.rt.Handler);
            vWizard.goToPage(pg);
        }

    }


}
