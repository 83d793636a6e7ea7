/*
 * Revit external application that sets up logging, runs the startup check, builds the ribbon,
 * registers a dockable pane and subscribes to view-activation, document and options events.
 * configureRibbon shows or hides ribbon panels and buttons from configCommon.Market,
 * configCommon.ShowLegacyPipeTypes and CheckForUpdate.isAvailable. It runs at startup, after each
 * view activation and when the market or legacy-pipe option changes. The Show methods share the
 * static utiltiesWindow field: each closes the current window before opening another, so at most
 * one of these windows is tracked at a time. goToDockedPanel instead fills the shared
 * DalsaVia.appInfo.rt and switches the docked panel page.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using configNameSpace;
using ControlLib;
using InformationLibrary;
using RevitCmdNameSpace;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using FenmeRia;
using DalsaVia;
using utilsNameSpace;


namespace Zenvizo
{
    public class vDesign : IExternalApplication

    {
        /// <summary>
        /// Set in OnStartup so that code holding no instance can reach this application object.
        /// </summary>
        internal static vDesign thisApp = null;    //  vDesign application
        /// <summary>
        /// Shared by ShowProductLibrary2, ShowInformationLibrary and ShowUtilitiesForm; each closes
        /// the window held here before assigning a new one, and OnShutdown closes whatever is left.
        /// </summary>
        public static Window utiltiesWindow = null;
        public static Window informationWindow = null;

        /// <summary>
        /// Returned by vikingRibbon.VikingRibbon at startup and disposed in OnShutdown.
        /// </summary>
        private IDisposable ribbonLocalization = null;
        /// <summary>
        /// Kept from OnStartup so configureRibbon and OnViewActivated can look up ribbon panels
        /// later.
        /// </summary>
        private UIControlledApplication myApp = null;

        // HangerPane starts shown inside Revit; hide it on first view activated.
        private bool _hangerPaneHiddenOnStartup = false;

        /// <summary>
        /// Disposes the ribbon object, closes the web view host process and then any open utility
        /// window.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            //  Clean up

            ribbonLocalization?.Dispose();
            xUtiltiesLibrary.Common.XWebViewHost.CloseProcess();
            if (utiltiesWindow != null) utiltiesWindow.Close();

            return Result.Succeeded;

        }

        /// <summary>
        /// Logging is set up first so the version line and later messages are recorded; if
        /// startup.check fails, Cancelled is returned before any ribbon, pane or event handler is
        /// registered.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            myApp = application;
            vDesign.thisApp = this;
            // The same instance is also published through DalsaVia.appInfo for code that reads it
            // there.
            DalsaVia.appInfo.thisApp = this;

            log.init(utilsNameSpace.config.title);
            log.info(log.eApp.rApp, "Version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            //      start up process - 
            if (!!!startup.check()) { return Result.Cancelled; }

            ControlLib.VikingControl.blueTurtle();

            // configureRibbon reads CheckForUpdate.isAvailable; because it reruns on every view
            // activation, a value that changes after startup still reaches the UpdateAvailable
            // button.
            CheckForUpdate.startCheck(null);

            // The ribbon must exist before configureRibbon, which finds its panels by
            // config.title.
            ribbonLocalization = vikingRibbon.VikingRibbon(application);
            configureRibbon();
            RevitPL.getServerInfo(application);

            // View activation drives the first-view pane hiding and the unit-dependent button
            // visibility.
            application.ViewActivated += OnViewActivated;
            application.ControlledApplication.DocumentClosing += ControlledApplication_DocumentClosing;
            application.ControlledApplication.DocumentChanged += ControlledApplication_DocumentChanged;
            // Option changes are filtered in vDesignOptions and only some of them rebuild the
            // ribbon.
            global::vDesignOptions.Options.vDesignOptionsChanged += this.vDesignOptions;

            // The id is stored in appInfo because OnViewActivated later needs the same id to find
            // and hide this pane.
            DalsaVia.appInfo.dockablePaneId = new DockablePaneId(new Guid("{FA4B5C6D-7E8F-9012-BCDE-F01234567890}"));
            // Revit accepts dockable pane registration only during OnStartup, so this cannot be
            // deferred to a command.
            application.RegisterDockablePane(DalsaVia.appInfo.dockablePaneId, utilsNameSpace.config.title, new GalbeNo.ZenvizoDockableDialog());

            return Result.Succeeded;
        }
        private void ControlledApplication_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {

        }

        private void ControlledApplication_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {

        }
        /// <summary>
        /// Only "market" and "ShowLegacyPipeTypes" reconfigure, since those are the option values
        /// configureRibbon reads; any other action string is ignored.
        /// </summary>
        private  void vDesignOptions(string action)
                {
                if (action == "market" || action == "ShowLegacyPipeTypes")
                {
                configureRibbon();
                }
        }
        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // The flag is set before the Hide attempt, so the pane is hidden on the first
            // activation only. A failure is swallowed and not retried on later views.
            if (!_hangerPaneHiddenOnStartup)
            {
                _hangerPaneHiddenOnStartup = true;
                try
                {
                    (sender as UIApplication).GetDockablePane(DalsaVia.appInfo.dockablePaneId).Hide();
                }
                catch { }
            }
            Autodesk.Revit.DB.View v = e.CurrentActiveView;

            // When FenmeRia.Ribbon.configureRibbon returns false, the metric toggling and the
            // market reconfiguration below are both skipped for this activation.
            if (!!!FenmeRia.Ribbon.configureRibbon(e.Document, null, utilsNameSpace.config.title, null)) { return; }

            // The unit system comes from the newly active view's document, so switching between a
            // metric and an imperial project flips the buttons below.
            bool metric = v.Document.DisplayUnitSystem == Autodesk.Revit.DB.DisplayUnit.METRIC;

            foreach (RibbonPanel p in myApp.GetRibbonPanels(utilsNameSpace.config.title))
            {
                // Contains also matches a panel named "Utilities2", which is where configureRibbon
                // handles the VUP item.
                if (p.Name.Contains("Utilities"))
                {
                    foreach (RibbonItem vup in p.GetItems())
                    {
                        if (vup.Name == "VUP")
                        {
                            foreach (PushButton p2 in ((PulldownButton)vup).GetItems())
                            {

                                // Any VUP pulldown entry whose command class name contains
                                // "cmdASC" is hidden in metric documents and shown otherwise; for
                                // example, activating a view in a METRIC project hides every such
                                // entry.
                                if (p2.ClassName.Contains("cmdASC"))
                                {
                                    p2.Visible = !metric;

                                }
                            }
                        }
                    }
                }
                
            }

            // Runs after the unit toggling so the market rules, such as hiding VUP outside the
            // Americas market, are reapplied on every view change.
            configureRibbon();
        }

        /// <summary>
        /// Recomputes visibility for every panel under config.title; panels not named in the switch
        /// keep their current state.
        /// </summary>
        public void configureRibbon()
        {

            List<RibbonPanel> panels = myApp.GetRibbonPanels(utilsNameSpace.config.title);
            bool updateAvailable = CheckForUpdate.isAvailable;

            // Market value 1 is treated as the Americas market; any other value takes the
            // non-Americas branches.
            var isAmericasMarket = configCommon.Market == 1;

            foreach (var rp in panels)
            {
                switch (rp.Name)
                {
                    // Both panels hide items whose names contain "hide" or "cmdRPAnvil". The
                    // panels themselves are visible only outside the Americas market.
                    case "Sprinkler & Deluge":
                    case "Water Mist":
                        foreach (RibbonItem r in rp.GetItems())
                        {
                            if (r.Name.Contains("hide")) { r.Visible = false; }
                            if (r.Name.Contains("cmdRPAnvil")) { r.Visible = false; }
                        }
                        rp.Visible = !isAmericasMarket;
                        break;
                    // The reverse of the panels above: "cmdRPAnvil" items are shown, "hide" items
                    // stay hidden, and the panel is visible only in the Americas market.
                    case "Families":
                        foreach (RibbonItem r in rp.GetItems())
                        {
                            if (r.Name.Contains("hide")) { r.Visible = false; }
                            if (r.Name.Contains("cmdRPAnvil")) { r.Visible = true; }
                        }
                        rp.Visible = isAmericasMarket;
                        break;
                    case "Applications":
                        rp.Visible = isAmericasMarket;
                        break;
                    // Only the UpdateAvailable button changes here, following the update check
                    // result.
                    case "Information":
                        foreach (RibbonItem r in rp.GetItems())
                        {
                            if (r.Name == "UpdateAvailable") { r.Visible = updateAvailable; }
                        }
                        break;
                    // Example: with Market 1 and ShowLegacyPipeTypes 1, cmdPipeManager and VUP are
                    // shown and EMEAP hidden. With Market 1 and ShowLegacyPipeTypes 0, VUP is
                    // hidden too. With any other Market, cmdPipeManager and VUP are hidden and
                    // EMEAP shown.
                    case "Utilities2":
                        foreach (RibbonItem r in rp.GetItems())
                        {
                            if (isAmericasMarket && r.Name == "cmdPipeManager" ) { r.Visible = true; }
                            else if (!isAmericasMarket && r.Name == "cmdPipeManager") { r.Visible = false; }

                            if (isAmericasMarket && r.Name == "VUP") { r.Visible = configCommon.ShowLegacyPipeTypes == 1; }
                            else if (!isAmericasMarket && r.Name == "VUP") { r.Visible = false; }


                            if (isAmericasMarket && r.Name == "EMEAP") { r.Visible = false; }
                            else if (!isAmericasMarket && r.Name == "EMEAP") { r.Visible = true; }
                        }
                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Builds a RevitInfo with its own RequestHandler and ExternalEvent so the modeless family
        /// selector can ask Revit to run work through the external event rather than calling the
        /// API from its own window events.
        /// </summary>
        public void ShowProductLibrary2(ExternalCommandData commandData, string product)
        {
            if (utiltiesWindow != null) utiltiesWindow.Close();

            RevitInfo rt = new RevitInfo
            {
                commandData = commandData,
                uiapp = commandData.Application,
                app = commandData.Application.Application,
                AppId = commandData.Application.ActiveAddInId,
                Handler = new RequestHandler()

            };
            rt.ExEvent = ExternalEvent.Create(rt.Handler);

            log.info(log.eApp.rApp, rt.app.VersionName + " " + rt.app.VersionNumber + " " + rt.app.VersionBuild);

            utiltiesWindow = new xUtiltiesLibrary.xFamilySelector.FamilySelector(rt, product);
            utiltiesWindow.Show();
        }

        /// <summary>
        /// Unlike the other windows this one is modal: ShowDialog blocks until it closes, and no
        /// RevitInfo is built for it.
        /// </summary>
        public void ShowInformationLibrary()
        {
            if (utiltiesWindow != null) utiltiesWindow.Close();
            utiltiesWindow = new InformationLibrary.xHelpAbout();

            utiltiesWindow.ShowDialog();
        }

        /// <summary>
        /// Closes any open utility window, builds a fresh RevitInfo and opens the window chosen by
        /// the command string. An unknown string opens nothing, even though the previous window has
        /// already been closed.
        /// </summary>
        public void ShowUtilitiesForm(ExternalCommandData commandData, string cmd)
        {
            try
            {
                if (utiltiesWindow != null) utiltiesWindow.Close();

                RevitInfo rt = new RevitInfo
                {
                    commandData = commandData,
                    uiapp = commandData.Application,
                    app = commandData.Application.Application,
                    AppId = commandData.Application.ActiveAddInId,
                    Handler = new RequestHandler()

                };
                rt.ExEvent = ExternalEvent.Create(rt.Handler);

                // Sets the shared imperial or metric mode from the active document's display units
                // before any window is built, so windows constructed below see the current mode.
                utilsNameSpace.convertMetricImperial.setImperialMetric(rt.doc.DisplayUnitSystem == Autodesk.Revit.DB.DisplayUnit.IMPERIAL, true);

                switch (cmd)
                {
                    case "cmdValveConfigurator":
                        utiltiesWindow = new xUtiltiesLibrary.xValveConfigurator.MainWindow(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdSprinklerSelector":
                        utiltiesWindow = new xUtiltiesLibrary.xSprinklerSelector.SprinklerSelector(rt);
                        utiltiesWindow.Show();
                        break;

                    // The grooved, clean agent, threaded and ASC fitting commands all open
                    // xCreatePipe and pass the command string, which the form receives to tell
                    // these cases apart.
                    case "cmdPipeGrooved":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt,cmd);
                        utiltiesWindow.Show();
                        break;


                    case "cmdPipeCleanAgent":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;


                    case "cmdPipeThreaded":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;


                    case "cmdASC_GroovedFittings":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdASC_FlangeFittings":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdASC_ThreadedMIFittings":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdASC_ThreadedDIFittings":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreatePipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    // The four MV pipe commands share xCreateEMEAPipe in the same way, passing cmd
                    // through.
                    case "cmdMVPipe":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreateEMEAPipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdMVPipeG":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreateEMEAPipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdMVPipeUK":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreateEMEAPipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdMVPipeGUK":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCreateEMEAPipe(rt, cmd);
                        utiltiesWindow.Show();
                        break;

                    case "cmdlayoutTool":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xLayout(rt);



                        // When the constructed window reports it is not initialized, it is closed
                        // instead of shown, and utiltiesWindow still refers to the closed window.
                        if (!((FrameworkElement)utiltiesWindow).IsInitialized)
                        {
                            utiltiesWindow.Close();
                            break;
                        }

                        utiltiesWindow.Show();

                        break;

                    case "cmdPipeManager":
                        utiltiesWindow = new xUtiltiesLibrary.xPipeManager.PipeManager(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdCenterSprinkler":
                        utiltiesWindow = new xUtiltiesLibrary.xCenterSprinklerInTile.xCenterSprinkler(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdTagSize":
                        utiltiesWindow = new xUtiltiesLibrary.xTagSize.xTagSize(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdFlexManager":
                        utiltiesWindow = new xUtiltiesLibrary.xFlexManager.xFlexManager(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdDownstreamPipe":
                        utiltiesWindow = new xUtiltiesLibrary.xDownstreamPipe.xDownstreamPipe(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdTagPipeSlope":
                        utiltiesWindow = new xUtiltiesLibrary.xTagSlope.xTagSlope(rt);
                        utiltiesWindow.Show();
                        break;
                    case "cmdArmover":
                        utiltiesWindow = new xUtiltiesLibrary.armover.xArmover(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdFlex2Sprinkler":
                        utiltiesWindow = new xUtiltiesLibrary.xFlex2Sprinkler.xFlex2Sprinkler(rt);
                        utiltiesWindow.Show();
                        break;


                    case "cmdHealPipes":
                        utiltiesWindow = new xUtiltiesLibrary.xHealPipe.xHealPipe(rt);
                        utiltiesWindow.Show();
                        break;


                    case "cmdPipeAtPeak":
                        utiltiesWindow = new xUtiltiesLibrary.xPipesAtPeak.xPipesAtPeak(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdCutsNCouplings":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xCutsNCouplings(rt);
                        utiltiesWindow.Show();
                        break;
                    case "cmdTagPipeElevation":
                        utiltiesWindow = new xUtiltiesLibrary.xTagPipeElevation.xTagPipeElevation(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdBulkEditPipe":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.bulkEditPipe(rt);
                        utiltiesWindow.Show();
                        break;

                    case "cmdRiserNipple":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xRiserNipple(rt);
                        utiltiesWindow.Show();
                        break;


                    case "cmdSymbolManager":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xSymbolManager(rt);
                        // Same initialization guard as the layout tool: an uninitialized window is
                        // closed rather than shown.
                        if (!((FrameworkElement)utiltiesWindow).IsInitialized)
                        {
                            utiltiesWindow.Close();
                            break;
                        }
                        utiltiesWindow.Show(); 
                        break;

                    case "cmdUpgradeRFA":
                        utiltiesWindow = new xUtiltiesLibrary.Forms.xUpgradeRFA(rt);
                        utiltiesWindow.Show();
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors from building or showing a window are logged as a warning and not
                // rethrown, so the command caller sees no failure.
                log.warn(log.eApp.rApp, "Unhandled exception in show utilties window." + e.Message);

            }
            
        }

        //  Open a docked pannel

        public Result goToDockedPanel(ExternalCommandData commandData, string c, GalbeNo.panel.panelId pid)
        {
            // Unlike the Show methods, this updates the shared DalsaVia.appInfo.rt in place. Every
            // call replaces its handler and external event with new ones before RevitUT.init and
            // the page change read it.
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                DalsaVia.appInfo.rt.uiapp = commandData.Application;
                DalsaVia.appInfo.rt.app = commandData.Application.Application;
                DalsaVia.appInfo.rt.AppId = commandData.Application.ActiveAddInId;
                DalsaVia.appInfo.rt.Handler = new RequestHandler();

                DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);

                RevitUT.init(null, DalsaVia.appInfo.rt);
                // Switches the docked panel to the requested page only after rt has been refreshed
                // and RevitUT initialized with it.
                GalbeNo.panel.goToPage(pid, null);
            }
            catch (Exception e)
            {
                // Any exception is logged as fatal and reported to Revit as Failed rather than
                // propagated.
                log.fatal(log.eApp.rApp, "goToDockedPanel error: " + e.Message, true);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
