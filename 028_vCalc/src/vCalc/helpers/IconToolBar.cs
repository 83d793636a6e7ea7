/*
 * Drives the main window's toolbar: it gives each button a tooltip and normal and hover icons,
 * hooks each button's MouseUp to a handler, and shows or hides the project-dependent buttons as
 * projects open and close and as design areas change. Init runs these steps in that order and
 * picks the starting state from whether the host is desktop. Handlers either call fileManager, or
 * run hydraulicCalculation and move the shared vWizard to a page, or open tool windows. Each tool
 * window has one instance, kept in a static field and reused across clicks. Most feature handlers
 * also log a Tracking record tagged "D" on desktop or "R" otherwise, together with the project
 * path.
 */
using System;
using System.Windows;
using System.Windows.Input;
using configNameSpace;
using RevitCmdNameSpace;
using BelsaVia;
using BelsaVia.Network;
using vReportsNamespace;
using ZenbeRel;
using vCalc.Calculations;
using vCalc.Managers;
using vCalcData;

namespace vCalc.helpers {
    public static class IconToolBar {
        /// <summary>
        /// Compared with rt.versionNumber in isPipeGeneratorAvailable, which gates both the pipe
        /// generator and the 3D designer inside Revit.
        /// </summary>
        private const int MinPipeGeneratorRevitVersion = 2021;
        /// <summary>
        /// Each static window reference below lives for the whole session, so a later click can
        /// reuse, refresh or close the window opened by an earlier one.
        /// </summary>
        public static NodeGenerator wGenerateNodes;
        public static FittingGenerator wGenerateFittings;
        public static SystemVolumeWindow wSystemVolume;
        public static PipeGenerator wPipeGenerator;
        public static Render3D render3D;

        /// <summary>
        /// Expects DalsaVia.appInfo.mainWindow to be set already, because localize reads it without
        /// a null check. A desktop host starts in the no-project state, and any other host shows
        /// the full toolbar at once.
        /// </summary>
        public static void Init() {
            localize();
            eventsOn();
            if (DalsaVia.appInfo.isDesktop)
                startToolbar();
            else
                showToolbar();
        }

        /// <summary>
        /// Puts the toolbar into its no-project state. It hides every project-dependent button,
        /// while New and Open are left untouched. Hidden keeps each button's layout slot, so the
        /// remaining buttons do not shift. This method is also the handler's response to a "close"
        /// action.
        /// </summary>
        public static void startToolbar() {
            var appInfo = DalsaVia.appInfo;
            if (appInfo.mainWindow == null) return;
            appInfo.mainWindow.btnClose.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnSaveAs.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnBOM.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnCalc.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnCalculate.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnCalculate1.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnCalculateOptimize.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnComManager.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnPrint.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnSystemVolume.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btn3D.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnPipeGenerator.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnGenerateFittings.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnGenerateNodes.Visibility = Visibility.Hidden;
            // Called after the print button's visibility changes so that the menu's print entry
            // can follow it; this call is repeated in each place that sets btnPrint.
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Builds the project-open state. Every tool button becomes visible except two: Print
        /// depends on the design area, and BOM stays hidden in both states.
        /// </summary>
        static void showToolbar() {
            var appInfo = DalsaVia.appInfo;
            if (appInfo.mainWindow == null)
                return;

            appInfo.mainWindow.btnClose.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnSaveAs.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnCalc.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnCalculate.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnCalculate1.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnCalculateOptimize.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnComManager.Visibility = Visibility.Visible;
            appInfo.mainWindow.btn3D.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnPipeGenerator.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnGenerateFittings.Visibility = Visibility.Visible;
            appInfo.mainWindow.btnGenerateNodes.Visibility = Visibility.Visible;
            // Collapsed, unlike Hidden, frees the print button's layout slot while there is no
            // valid design area.
            appInfo.mainWindow.btnPrint.Visibility = DesignAreas.isValidDesignArea ? Visibility.Visible : Visibility.Collapsed;
            appInfo.mainWindow.btnBOM.Visibility = Visibility.Hidden;
            appInfo.mainWindow.btnSystemVolume.Visibility = Visibility.Visible;
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// bInitial and bNewProject are ignored and only the action string matters. For example,
        /// "close" closes the volume window and empties the toolbar, while any other action, such
        /// as opening or creating a project, shows the full toolbar.
        /// </summary>
        static void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            if (action == "close") {
                // The volume window shows figures for the current project, so it is closed before
                // the toolbar drops back to the empty state.
                CloseSystemVolume();
                startToolbar();
            }
            else
                showToolbar();
        }

        /// <summary>
        /// For each button, sets a tooltip translated through res.Str and the image names for its
        /// normal and hover states. The BOM button uses the same image for both states.
        /// </summary>
        static void localize() {
            var mainWindow = DalsaVia.appInfo.mainWindow;

            mainWindow.btnNew.ToolTip = res.Str("Start a new project.");
            mainWindow.btnNew.ImageSource = res.imageSource("New_Icon");
            mainWindow.btnNew.ImageSourceHover = res.imageSource("New_Icon_H");

            mainWindow.btnOpen.ToolTip = res.Str("Open an existing project.");
            mainWindow.btnOpen.ImageSource = res.imageSource("Open_Icon");
            mainWindow.btnOpen.ImageSourceHover = res.imageSource("Open_Icon_H");

            mainWindow.btnClose.ToolTip = res.Str("Close project.");
            mainWindow.btnClose.ImageSource = res.imageSource("Close_Icon");
            mainWindow.btnClose.ImageSourceHover = res.imageSource("Close_Icon_H");

            mainWindow.btnSaveAs.ToolTip = res.Str("Save project to a different name.");
            mainWindow.btnSaveAs.ImageSource = res.imageSource("SaveAs_Icon");
            mainWindow.btnSaveAs.ImageSourceHover = res.imageSource("SaveAs_Icon_H");

            mainWindow.btnCalc.ToolTip = res.Str("Run calculations.");
            mainWindow.btnCalc.ImageSource = res.imageSource("vCalcCalc");
            mainWindow.btnCalc.ImageSourceHover = res.imageSource("vCalcCalc_H");

            mainWindow.btnCalculate.ToolTip = res.Str("Run shift peak calculations.");
            mainWindow.btnCalculate.ImageSource = res.imageSource("V06_CalcDT");
            mainWindow.btnCalculate.ImageSourceHover = res.imageSource("V06_CalcDT_H");

            mainWindow.btnCalculate1.ToolTip = res.Str("Run peak calculations.");
            mainWindow.btnCalculate1.ImageSource = res.imageSource("V06_CalcDT1");
            mainWindow.btnCalculate1.ImageSourceHover = res.imageSource("V06_Calc1DT_H");

            mainWindow.btnCalculateOptimize.ToolTip = res.Str("Run pipe optimization calculations.");
            mainWindow.btnCalculateOptimize.ImageSource = res.imageSource("FlowDrivenPipeResizer_Normal");
            mainWindow.btnCalculateOptimize.ImageSourceHover = res.imageSource("FlowDrivenPipeResizer_Hover");

            mainWindow.btnComManager.ToolTip = res.Str("Component Manager.");
            mainWindow.btnComManager.ImageSource = res.imageSource("V50_ComMgrDT");
            mainWindow.btnComManager.ImageSourceHover = res.imageSource("V50_ComMgrDT_H");

            mainWindow.btnPrint.ToolTip = res.Str("Create submittal.");
            mainWindow.btnPrint.ImageSource = res.imageSource("Print_Icon");
            mainWindow.btnPrint.ImageSourceHover = res.imageSource("Print_Icon_H");

            mainWindow.btnBOM.ToolTip = res.Str("Create Bill of Material.");
            mainWindow.btnBOM.ImageSource = res.imageSource("V95_PrintDT");
            mainWindow.btnBOM.ImageSourceHover = res.imageSource("V95_PrintDT");

            mainWindow.btnSystemVolume.ToolTip = res.Str("Calculate system volume.");
            mainWindow.btnSystemVolume.ImageSource = res.imageSource("Volume_Icon");
            mainWindow.btnSystemVolume.ImageSourceHover = res.imageSource("Volume_Icon_H");

            mainWindow.btn3D.ToolTip = res.Str("Design a pipe network in 3D.");
            mainWindow.btn3D.ImageSource = res.imageSource("Render3D");
            mainWindow.btn3D.ImageSourceHover = res.imageSource("Render3D_H");

            mainWindow.btnPipeGenerator.ToolTip = res.Str("Create grid or tree pipe networks.");
            mainWindow.btnPipeGenerator.ImageSource = res.imageSource("PipeGeneratorIcon");
            mainWindow.btnPipeGenerator.ImageSourceHover = res.imageSource("PipeGeneratorIconHover");

            mainWindow.btnGenerateFittings.ToolTip = res.Str("Regenerate fittings on sections.");
            mainWindow.btnGenerateFittings.ImageSource = res.imageSource("FittingGeneratorIcon");
            mainWindow.btnGenerateFittings.ImageSourceHover = res.imageSource("FittingGeneratorIconHover");

            mainWindow.btnGenerateNodes.ToolTip = res.Str("Regenerate node names based on results.");
            mainWindow.btnGenerateNodes.ImageSource = res.imageSource("N1_Rename_Node");
            mainWindow.btnGenerateNodes.ImageSourceHover = res.imageSource("N1_Rename_Node_Hover");
        }

        /// <summary>
        /// eventsOff runs first so that calling Init again does not subscribe every handler a
        /// second time. Removal works even with a freshly built delegate, because C# compares
        /// delegates by target and method.
        /// </summary>
        static void eventsOn() {
            eventsOff();

            var mainWindow = DalsaVia.appInfo.mainWindow;
            if (mainWindow == null)
                return;

            // These two static events keep the toolbar state in step with the project and the
            // design areas after Init has set the first state.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;

            mainWindow.btnNew.MouseUp += new MouseButtonEventHandler(BtnNew_MouseUp);
            mainWindow.btnOpen.MouseUp += new MouseButtonEventHandler(BtnOpen_MouseUp);
            mainWindow.btnClose.MouseUp += new MouseButtonEventHandler(BtnClose_MouseUp);
            mainWindow.btnSaveAs.MouseUp += new MouseButtonEventHandler(BtnSaveAs_MouseUp);
            mainWindow.btnCalc.MouseUp += new MouseButtonEventHandler(BtnCalc_MouseUp);
            mainWindow.btnCalculate.MouseUp += new MouseButtonEventHandler(BtnCalculate_MouseUp);
            mainWindow.btnCalculate1.MouseUp += new MouseButtonEventHandler(BtnCalculate1_MouseUp);
            mainWindow.btnCalculateOptimize.MouseUp += new MouseButtonEventHandler(BtnCalculateOptimize_MouseUp);
            mainWindow.btnPrint.MouseUp += new MouseButtonEventHandler(BtnPrint_MouseUp);
            mainWindow.btnBOM.MouseUp += new MouseButtonEventHandler(BtnBOM_MouseUp);
            mainWindow.btnSystemVolume.MouseUp += new MouseButtonEventHandler(BtnSystemVolume_MouseUp);
            mainWindow.btn3D.MouseUp += new MouseButtonEventHandler(Btn3D_MouseUp);
            mainWindow.btnPipeGenerator.MouseUp += BtnPipeGenerator_MouseUp;
            mainWindow.btnGenerateFittings.MouseUp += BtnGenerateFittings_MouseUp;
            mainWindow.btnGenerateNodes.MouseUp += BtnGenerateNodes_MouseUp;
        }

        /// <summary>
        /// Mirrors eventsOn line for line. If the main window is missing, nothing is unsubscribed,
        /// including the two static events.
        /// </summary>
        static void eventsOff() {
            var mainWindow = DalsaVia.appInfo.mainWindow;
            if (mainWindow == null)
                return;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;

            mainWindow.btnNew.MouseUp -= new MouseButtonEventHandler(BtnNew_MouseUp);
            mainWindow.btnOpen.MouseUp -= new MouseButtonEventHandler(BtnOpen_MouseUp);
            mainWindow.btnClose.MouseUp -= new MouseButtonEventHandler(BtnClose_MouseUp);
            mainWindow.btnSaveAs.MouseUp -= new MouseButtonEventHandler(BtnSaveAs_MouseUp);
            mainWindow.btnCalc.MouseUp -= new MouseButtonEventHandler(BtnCalc_MouseUp);
            mainWindow.btnCalculate.MouseUp -= new MouseButtonEventHandler(BtnCalculate_MouseUp);
            mainWindow.btnCalculate1.MouseUp -= new MouseButtonEventHandler(BtnCalculate1_MouseUp);
            mainWindow.btnCalculateOptimize.MouseUp -= new MouseButtonEventHandler(BtnCalculateOptimize_MouseUp);
            mainWindow.btnPrint.MouseUp -= new MouseButtonEventHandler(BtnPrint_MouseUp);
            mainWindow.btnBOM.MouseUp -= new MouseButtonEventHandler(BtnBOM_MouseUp);
            mainWindow.btnSystemVolume.MouseUp -= new MouseButtonEventHandler(BtnSystemVolume_MouseUp);
            mainWindow.btn3D.MouseUp -= new MouseButtonEventHandler(Btn3D_MouseUp);
            mainWindow.btnPipeGenerator.MouseUp -= BtnPipeGenerator_MouseUp;
            mainWindow.btnGenerateFittings.MouseUp -= BtnGenerateFittings_MouseUp;
            mainWindow.btnGenerateNodes.MouseUp -= BtnGenerateNodes_MouseUp;
        }

        /// <summary>
        /// Only marks the calculation state as out of date (outofDateRibbon) after the design-area
        /// check. It does not call hydraulicCalculation.run itself.
        /// </summary>
        static void BtnCalc_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!DesignAreas.isValidDesignArea) {
                MsgBox.Show(res.Str("Please define a design area."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            hydraulicCalculation.calcState = eCalcStatus.outofDateRibbon;
        }

        /// <summary>
        /// Opens the node generator modally, so this handler waits until that window closes. A new
        /// instance is created on every click.
        /// </summary>
        static void BtnGenerateNodes_MouseUp(object sender, MouseButtonEventArgs e) {
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "NodeGen", "", DalsaVia.appInfo.rt.getProjectPath());

            wGenerateNodes = new NodeGenerator();
            wGenerateNodes.ShowDialog();
        }

        /// <summary>
        /// Closes the 3D view and the pipe generator's pg3d window before opening the modal fitting
        /// generator. Those field references are not cleared.
        /// </summary>
        static void BtnGenerateFittings_MouseUp(object sender, MouseButtonEventArgs e) {
            render3D?.Close();
            if (wPipeGenerator != null) {
                // Saves the pipe generator's position under the same key that
                // BtnPipeGenerator_MouseUp passes to loadSize, so its next opening restores this
                // placement.
                WindowPosition.save(wPipeGenerator.pg3d, "wPipeGenerator");
                wPipeGenerator.pg3d.Close();
            }

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "FittGen", "", DalsaVia.appInfo.rt.getProjectPath());

            wGenerateFittings = new FittingGenerator();
            wGenerateFittings.ShowDialog();
        }

        /// <summary>
        /// The action argument is ignored. Every design-area change re-evaluates Print from
        /// isValidDesignArea and keeps BOM hidden.
        /// </summary>
        static void DesignAreas_designAreaChanged(string action) {
            var mainWindow = DalsaVia.appInfo.mainWindow;
            if (mainWindow == null)
                return;
            mainWindow.btnPrint.Visibility = DesignAreas.isValidDesignArea ? Visibility.Visible : Visibility.Collapsed;
            mainWindow.btnBOM.Visibility = Visibility.Hidden;
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Opens the wizard on the page keyed by the clicked element's Name, so the XAML Name of
        /// the button must match a page that goToPageB knows. The wizard is created once and then
        /// shared through appInfo.
        /// </summary>
        static void BtnBOM_MouseUp(object sender, MouseButtonEventArgs e) {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            var name = ((FrameworkElement)sender).Name;
            DalsaVia.appInfo.wizardWindow.goToPageB(name);
        }

        static void BtnSystemVolume_MouseUp(object sender, MouseButtonEventArgs e) {
            // A fresh window is built when none exists or when the stored one is no longer loaded.
            // Only that path logs a Tracking record, so refreshing a window that is already open
            // is not counted.
            if (wSystemVolume == null || !wSystemVolume.IsLoaded) {
                // With the main window as owner, WPF keeps this window above its owner and closes
                // it when the owner closes.
                wSystemVolume = new SystemVolumeWindow { Owner = DalsaVia.appInfo.mainWindow };
                wSystemVolume.Closed += WSystemVolume_Closed;
                new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "GetVolume", "", DalsaVia.appInfo.rt.getProjectPath());
            }

            // The contents are refreshed on every click, so a window that is already open also
            // shows figures for the current project.
            wSystemVolume.Refresh();
            // A hidden window is shown. A visible window is restored from minimized if needed and
            // then brought to the front instead of being shown again.
            if (!wSystemVolume.IsVisible)
                wSystemVolume.Show();
            else {
                if (wSystemVolume.WindowState == WindowState.Minimized)
                    wSystemVolume.WindowState = WindowState.Normal;
                wSystemVolume.Activate();
            }
        }

        /// <summary>
        /// Removes itself from the closed window's event and clears the field, so the next click
        /// builds a new SystemVolumeWindow rather than touching a closed one.
        /// </summary>
        static void WSystemVolume_Closed(object sender, EventArgs e) {
            var w = sender as SystemVolumeWindow;
            if (w != null)
                w.Closed -= WSystemVolume_Closed;

            wSystemVolume = null;
        }

        /// <summary>
        /// Closing raises Closed, whose handler also clears the field. The explicit null here
        /// leaves the field empty in either case.
        /// </summary>
        public static void CloseSystemVolume() {
            wSystemVolume?.Close();
            wSystemVolume = null;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the test reads (Revit and version &gt;= 2021) or
        /// desktop. For example, Revit reporting 2020 gives false, Revit reporting 2021 gives true,
        /// and desktop gives true whatever its version number.
        /// </summary>
        static bool isPipeGeneratorAvailable {
            get { return DalsaVia.appInfo.isRevit && DalsaVia.appInfo.rt.versionNumber >= MinPipeGeneratorRevitVersion || DalsaVia.appInfo.isDesktop; }
        }

        /// <summary>
        /// On the first click it creates the generator and restores the pg3d size saved under
        /// "wPipeGenerator". Later clicks call Rebind on the existing instance instead of building
        /// a new one.
        /// </summary>
        public static void BtnPipeGenerator_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!isPipeGeneratorAvailable) {
                MsgBox.Show(res.Str("Pipe Generator is not available in this version of Revit. Please use vCalc desktop."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            if (wPipeGenerator == null) {
                wPipeGenerator = new PipeGenerator();
                WindowPosition.loadSize(wPipeGenerator.pg3d, "wPipeGenerator");
            } else
                wPipeGenerator.Rebind();

            // The 3D view is closed before the pipe generator's own 3D window is shown.
            render3D?.Close();

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "PipeGen", "", DalsaVia.appInfo.rt.getProjectPath());

            wPipeGenerator.pg3d.Show();
        }

        /// <summary>
        /// Uses the same version gate as the pipe generator. The pipes table must also hold at
        /// least one row, since a project with no pipe section has nothing to draw.
        /// </summary>
        static void Btn3D_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!isPipeGeneratorAvailable) {
                MsgBox.Show(res.Str("Design3d is not available in this version of Revit. Please use vCalc desktop."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            if (table.pipes.dt.Rows.Count == 0) {
                MsgBox.Show(res.Str("To use Design3D you will need to define a pipe section ."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // A single Render3D is created and then reused, so later clicks call Show on the same
            // instance.
            if (render3D == null)
                render3D = new Render3D();

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Render3D", "", DalsaVia.appInfo.rt.getProjectPath());

            render3D.Show();
        }


        /// <summary>
        /// The order matters here. The wizard first runs modally on the peak shift page, and only
        /// if Page14_PeakShift.processShift is true afterwards does the Shift calculation run. The
        /// wizard then opens modelessly on a page chosen from the result.
        /// </summary>
        static void BtnCalculate_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!DesignAreas.isValidDesignArea) {
                MsgBox.Show(res.Str("Please define a design area."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p14_PeakShift);
            DalsaVia.appInfo.wizardWindow.ShowDialog();
            // The page's static flag is read only after ShowDialog returns. A false value means no
            // calculation runs and nothing is tracked.
            if (!Page14_PeakShift.processShift)
                return;

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "ShiftPeak", "", DalsaVia.appInfo.rt.getProjectPath());

            // The value returned by run is stored in calcStateValue.
            hydraulicCalculation.calcStateValue = hydraulicCalculation.run(eCalcType.Shift);

            // The shared wizard reference is checked again before reuse, so a cleared reference is
            // replaced with a new vWizard.
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();
            // When readPeaked returns 0, the results page opens directly. Any other count sends
            // the user to the post-peak page instead.
            if (table.designAreas.readPeaked() == 0) {
                DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p17_PeakResults);
                DalsaVia.appInfo.wizardWindow.Show();
                return;
            }
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p16_PeakPost);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Runs the KnownSprinklers calculation straight away, with no wizard step before it. It
        /// requires a valid design area and a design area that contains only sprinklers.
        /// </summary>
        static void BtnCalculate1_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!DesignAreas.isValidDesignArea) {
                MsgBox.Show(res.Str("Please define a design area."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // The check returns text naming the problem nodes. Empty text means every element
            // passed, and any other text is added to the end of the message.
            var sSprinklers = table.sprinklers.checkForAllSprinklers();
            if (sSprinklers.Length > 0) {
                MsgBox.Show(res.Str("Non-sprinkler elements were found in the design area. Check sprinklers at nodes: ") + sSprinklers, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // This project flag is set before the calculation runs, so run sees the new value.
            table.projectInformation.Revit = 1;

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Peak", "", DalsaVia.appInfo.rt.getProjectPath());

            hydraulicCalculation.calcStateValue = hydraulicCalculation.run(eCalcType.KnownSprinklers);

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p17_PeakResults);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Requires exactly one design area, which is stricter than the validity check used by the
        /// other calculations. It only opens the optimize page of the wizard and does not start a
        /// calculation itself.
        /// </summary>
        static void BtnCalculateOptimize_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!DesignAreas.hasOneDesignArea) {
                MsgBox.Show(res.Str("Optimization can only run when exactly one design area is defined."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Optimize", "", DalsaVia.appInfo.rt.getProjectPath());

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p50_Optimize);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Passes an empty string to tracePipe.
        /// </summary>
        static void BtnTrace_MouseUp(object sender, MouseButtonEventArgs e) {
            RevitCmdNameSpace.HACommands.tracePipe("");
        }

        /// <summary>
        /// Opens the wizard on page p61_Prv, creating the shared wizard first if it does not exist
        /// yet.
        /// </summary>
        static void BtnCreateDesignArea_MouseUp(object sender, MouseButtonEventArgs e) {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p61_Prv);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Public, so code outside the toolbar can produce the report through the same path as the
        /// print button.
        /// </summary>
        public static void Print() {
            Report.run();
        }

        static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e) {
            Print();
        }

        /// <summary>
        /// Same routing as BtnBOM_MouseUp. The clicked element's Name selects the wizard page.
        /// </summary>
        static void Btn_MouseUp(object sender, MouseButtonEventArgs e) {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            var name = ((FrameworkElement)sender).Name;
            DalsaVia.appInfo.wizardWindow.goToPageB(name);
        }

        /// <summary>
        /// The project file handlers pass straight to fileManager. Toolbar state changes only
        /// through projectChangedEvent.
        /// </summary>
        static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e) {
            fileManager.saveAsProject();
        }

        static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e) {
            fileManager.closeProject();
        }

        static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e) {
            fileManager.openProject();
        }

        static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e) {
            fileManager.newProject();
        }
    }
}
