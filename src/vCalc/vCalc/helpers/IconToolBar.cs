/*
 * Drives the main window's toolbar by giving each button a localized tooltip and icons, wiring
 * click handlers and project and design-area events, and showing or collapsing buttons depending
 * on project state. Init must run first: it localizes, subscribes, then sets the starting
 * visibility. Project-change events switch between the collapsed layout on "close" and the full
 * layout otherwise, and design-area changes re-check the print button. Static fields keep single
 * instances of the system-volume, pipe-generator and 3D windows across clicks. Most click handlers
 * check a precondition, construct a Tracking record, then open a wizard page or a tool window.
 */
using configNameSpace;
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using RevitCmdNameSpace;
using BelsaVia;
using BelsaVia.Network;
using vCalcData;
using vCalc.Calculations;
using vCalc.Managers;
using ZenbeRel;
using vReportsNamespace;

namespace vCalc.helpers
{
    /// <summary>
    /// Static holder for toolbar state and handlers; every member works on the window held in
    /// DalsaVia.appInfo.mainWindow.
    /// </summary>
    public static class IconToolBar
    {
        /// <summary>
        /// Lowest Revit version number that isPipeGeneratorAvailable accepts; for example a Revit
        /// host reporting 2020 is refused, while 2021 or later passes.
        /// </summary>
        const int MinPipeGeneratorRevitVersion = 2021;
        /// <summary>
        /// Node generator dialog from the last click; a new instance is made each time its button
        /// is pressed.
        /// </summary>
        public static NodeGenerator wGenerateNodes;
        /// <summary>
        /// Fitting generator dialog from the last click; replaced on each press of its button.
        /// </summary>
        public static FittingGenerator wGenerateFittings;
        /// <summary>
        /// Single system-volume window; set to null when it closes so the next click builds a fresh
        /// one.
        /// </summary>
        public static SystemVolumeWindow wSystemVolume;
        /// <summary>
        /// Pipe generator kept after first use; later clicks call Rebind on it instead of making a
        /// new one.
        /// </summary>
        public static PipeGenerator wPipeGenerator;
        /// <summary>
        /// 3D window shared by the 3D button and closed before the pipe or fitting generators open.
        /// </summary>
        public static Render3D render3D;

        /// <summary>
        /// Entry point; localize must precede the visibility calls so tooltips and icons are set
        /// before buttons appear.
        /// </summary>
        public static void Init()
        {
            localize();
            // eventsOn removes its handlers before adding them, so calling Init more than once
            // does not attach duplicate handlers.
            eventsOn();
            // On desktop the toolbar starts in the collapsed layout; on any other host the full
            // layout is shown at once.
            if (DalsaVia.appInfo.isDesktop)
            {
                startToolbar();
            }
            else
            {
                showToolbar();
            }
        }

        /// <summary>
        /// Collapsed layout: every project-dependent button is hidden, leaving New and Open as the
        /// buttons this class shows.
        /// </summary>
        public static void startToolbar()
        {
            MainWindow mw = DalsaVia.appInfo.mainWindow;
            // Does nothing when no main window exists, so it is safe to call before the window is
            // created.
            if (mw == null) return;

            mw.btnClose.Visibility = Visibility.Collapsed;
            mw.btnSaveAs.Visibility = Visibility.Collapsed;
            mw.btnBOM.Visibility = Visibility.Collapsed;
            mw.btnCalc.Visibility = Visibility.Collapsed;
            mw.btnCalculate.Visibility = Visibility.Collapsed;
            mw.btnCalculate1.Visibility = Visibility.Collapsed;
            mw.btnCalculateOptimize.Visibility = Visibility.Collapsed;
            mw.btnComManager.Visibility = Visibility.Collapsed;
            mw.btnPrint.Visibility = Visibility.Collapsed;
            mw.btnSystemVolume.Visibility = Visibility.Collapsed;
            mw.btn3D.Visibility = Visibility.Collapsed;
            mw.btnPipeGenerator.Visibility = Visibility.Collapsed;
            mw.btnGenerateFittings.Visibility = Visibility.Collapsed;
            mw.btnGenerateNodes.Visibility = Visibility.Collapsed;

            // Called after btnPrint visibility changes so the print menu item follows the toolbar
            // state.
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Full layout: all tool buttons shown, except Print depends on a valid design area and BOM
        /// stays collapsed.
        /// </summary>
        static void showToolbar()
        {
            MainWindow mw = DalsaVia.appInfo.mainWindow;
            if (mw == null) return;

            mw.btnClose.Visibility = Visibility.Visible;
            mw.btnSaveAs.Visibility = Visibility.Visible;
            mw.btnCalc.Visibility = Visibility.Visible;
            mw.btnCalculate.Visibility = Visibility.Visible;
            mw.btnCalculate1.Visibility = Visibility.Visible;
            mw.btnCalculateOptimize.Visibility = Visibility.Visible;
            mw.btnComManager.Visibility = Visibility.Visible;
            mw.btn3D.Visibility = Visibility.Visible;
            mw.btnPipeGenerator.Visibility = Visibility.Visible;
            mw.btnGenerateFittings.Visibility = Visibility.Visible;
            mw.btnGenerateNodes.Visibility = Visibility.Visible;
            // Print is shown only when a valid design area exists; DesignAreas_designAreaChanged
            // re-evaluates this later.
            mw.btnPrint.Visibility = vCalcData.DesignAreas.isValidDesignArea ? Visibility.Visible : Visibility.Collapsed;
            mw.btnBOM.Visibility = Visibility.Collapsed;
            mw.btnSystemVolume.Visibility = Visibility.Visible;

            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Handler for fileManager.projectChangedEvent; only the action string is inspected and the
        /// two bool flags are ignored.
        /// </summary>
        private static void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Exact comparison with "close"; any other action, including null, shows the full
            // toolbar.
            if (action == "close")
            {
                // The volume window is closed before the buttons are hidden so it cannot outlive
                // the project it measured.
                CloseSystemVolume();
                startToolbar();
            }
            else
            {
                showToolbar();
            }
        }

        /// <summary>
        /// Sets each button's tooltip through res.Str and its normal and hover images through
        /// res.imageSource keys.
        /// </summary>
        static void localize()
        {
            MainWindow mw = DalsaVia.appInfo.mainWindow;

            mw.btnNew.ToolTip = res.Str("Start a new project.");
            mw.btnNew.ImageSource = res.imageSource("New_Icon");
            mw.btnNew.ImageSourceHover = res.imageSource("New_Icon_H");

            mw.btnOpen.ToolTip = res.Str("Open an existing project.");
            mw.btnOpen.ImageSource = res.imageSource("Open_Icon");
            mw.btnOpen.ImageSourceHover = res.imageSource("Open_Icon_H");

            mw.btnClose.ToolTip = res.Str("Close project.");
            mw.btnClose.ImageSource = res.imageSource("Close_Icon");
            mw.btnClose.ImageSourceHover = res.imageSource("Close_Icon_H");

            mw.btnSaveAs.ToolTip = res.Str("Save project to a different name.");
            mw.btnSaveAs.ImageSource = res.imageSource("SaveAs_Icon");
            mw.btnSaveAs.ImageSourceHover = res.imageSource("SaveAs_Icon_H");

            mw.btnCalc.ToolTip = res.Str("Run calculations.");
            mw.btnCalc.ImageSource = res.imageSource("vCalcCalc");
            mw.btnCalc.ImageSourceHover = res.imageSource("vCalcCalc_H");

            mw.btnCalculate.ToolTip = res.Str("Run shift peak calculations.");
            mw.btnCalculate.ImageSource = res.imageSource("V06_CalcDT");
            mw.btnCalculate.ImageSourceHover = res.imageSource("V06_CalcDT_H");

            mw.btnCalculate1.ToolTip = res.Str("Run peak calculations.");
            mw.btnCalculate1.ImageSource = res.imageSource("V06_CalcDT1");
            mw.btnCalculate1.ImageSourceHover = res.imageSource("V06_Calc1DT_H");

            mw.btnCalculateOptimize.ToolTip = res.Str("Run pipe optimization calculations.");
            mw.btnCalculateOptimize.ImageSource = res.imageSource("FlowDrivenPipeResizer_Normal");
            mw.btnCalculateOptimize.ImageSourceHover = res.imageSource("FlowDrivenPipeResizer_Hover");

            mw.btnComManager.ToolTip = res.Str("Component Manager.");
            mw.btnComManager.ImageSource = res.imageSource("V50_ComMgrDT");
            mw.btnComManager.ImageSourceHover = res.imageSource("V50_ComMgrDT_H");

            mw.btnPrint.ToolTip = res.Str("Create submittal.");
            mw.btnPrint.ImageSource = res.imageSource("Print_Icon");
            mw.btnPrint.ImageSourceHover = res.imageSource("Print_Icon_H");

            mw.btnBOM.ToolTip = res.Str("Create Bill of Material.");
            mw.btnBOM.ImageSource = res.imageSource("V95_PrintDT");
            mw.btnBOM.ImageSourceHover = res.imageSource("V95_PrintDT");

            mw.btnSystemVolume.ToolTip = res.Str("Calculate system volume.");
            mw.btnSystemVolume.ImageSource = res.imageSource("Volume_Icon");
            mw.btnSystemVolume.ImageSourceHover = res.imageSource("Volume_Icon_H");

            mw.btn3D.ToolTip = res.Str("Design a pipe network in 3D.");
            mw.btn3D.ImageSource = res.imageSource("Render3D");
            mw.btn3D.ImageSourceHover = res.imageSource("Render3D_H");

            mw.btnPipeGenerator.ToolTip = res.Str("Create grid or tree pipe networks.");
            mw.btnPipeGenerator.ImageSource = res.imageSource("PipeGeneratorIcon");
            mw.btnPipeGenerator.ImageSourceHover = res.imageSource("PipeGeneratorIconHover");

            mw.btnGenerateFittings.ToolTip = res.Str("Regenerate fittings on sections.");
            mw.btnGenerateFittings.ImageSource = res.imageSource("FittingGeneratorIcon");
            mw.btnGenerateFittings.ImageSourceHover = res.imageSource("FittingGeneratorIconHover");

            mw.btnGenerateNodes.ToolTip = res.Str("Regenerate node names based on results.");
            mw.btnGenerateNodes.ImageSource = res.imageSource("N1_Rename_Node");
            mw.btnGenerateNodes.ImageSourceHover = res.imageSource("N1_Rename_Node_Hover");
        }

        /// <summary>
        /// Subscribes the project and design-area events and every button's MouseUp handler.
        /// </summary>
        static void eventsOn()
        {
            // Unsubscribing first makes the += lines below idempotent; removing a handler that was
            // never added is a no-op for .NET events.
            eventsOff();
            MainWindow mw = DalsaVia.appInfo.mainWindow;
            // With no main window neither the events nor the buttons are wired.
            if (mw == null) return;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;

            mw.btnNew.MouseUp += BtnNew_MouseUp;
            mw.btnOpen.MouseUp += BtnOpen_MouseUp;
            mw.btnClose.MouseUp += BtnClose_MouseUp;
            mw.btnSaveAs.MouseUp += BtnSaveAs_MouseUp;
            mw.btnCalc.MouseUp += BtnCalc_MouseUp;
            mw.btnCalculate.MouseUp += BtnCalculate_MouseUp;
            mw.btnCalculate1.MouseUp += BtnCalculate1_MouseUp;
            mw.btnCalculateOptimize.MouseUp += BtnCalculateOptimize_MouseUp;
            mw.btnPrint.MouseUp += BtnPrint_MouseUp;
            mw.btnBOM.MouseUp += BtnBOM_MouseUp;
            mw.btnSystemVolume.MouseUp += BtnSystemVolume_MouseUp;
            mw.btn3D.MouseUp += Btn3D_MouseUp;
            mw.btnPipeGenerator.MouseUp += BtnPipeGenerator_MouseUp;
            mw.btnGenerateFittings.MouseUp += BtnGenerateFittings_MouseUp;
            mw.btnGenerateNodes.MouseUp += BtnGenerateNodes_MouseUp;
        }

        /// <summary>
        /// Mirror of eventsOn, removing the same handlers from the same sources.
        /// </summary>
        static void eventsOff()
        {
            MainWindow mw = DalsaVia.appInfo.mainWindow;
            if (mw == null) return;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;

            mw.btnNew.MouseUp -= BtnNew_MouseUp;
            mw.btnOpen.MouseUp -= BtnOpen_MouseUp;
            mw.btnClose.MouseUp -= BtnClose_MouseUp;
            mw.btnSaveAs.MouseUp -= BtnSaveAs_MouseUp;
            mw.btnCalc.MouseUp -= BtnCalc_MouseUp;
            mw.btnCalculate.MouseUp -= BtnCalculate_MouseUp;
            mw.btnCalculate1.MouseUp -= BtnCalculate1_MouseUp;
            mw.btnCalculateOptimize.MouseUp -= BtnCalculateOptimize_MouseUp;
            mw.btnPrint.MouseUp -= BtnPrint_MouseUp;
            mw.btnBOM.MouseUp -= BtnBOM_MouseUp;
            mw.btnSystemVolume.MouseUp -= BtnSystemVolume_MouseUp;
            mw.btn3D.MouseUp -= Btn3D_MouseUp;
            mw.btnPipeGenerator.MouseUp -= BtnPipeGenerator_MouseUp;
            mw.btnGenerateFittings.MouseUp -= BtnGenerateFittings_MouseUp;
            mw.btnGenerateNodes.MouseUp -= BtnGenerateNodes_MouseUp;
        }

        /// <summary>
        /// Does not run a calculation itself; after the design-area check it only sets the
        /// calculation status to outofDateRibbon.
        /// </summary>
        static void BtnCalc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Without a valid design area the user is told to define one and nothing else happens.
            if (!DesignAreas.isValidDesignArea)
            {
                BelsaVia.MsgBox.Show(res.Str("Please define a design area."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            hydraulicCalculation.calcState = eCalcStatus.outofDateRibbon;
        }

        /// <summary>
        /// Constructs a Tracking record, then opens a new NodeGenerator modally, blocking until it
        /// closes.
        /// </summary>
        static void BtnGenerateNodes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Tracking arguments: TID, "D" on desktop or "R" otherwise, an action tag, an empty
            // string and the project path; the other handlers use the same pattern.
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "NodeGen", "", DalsaVia.appInfo.rt.getProjectPath());

            wGenerateNodes = new NodeGenerator();
            wGenerateNodes.ShowDialog();
        }

        /// <summary>
        /// Closes the 3D window and the pipe generator's 3D window before the fitting generator
        /// opens modally.
        /// </summary>
        static void BtnGenerateFittings_MouseUp(object sender, MouseButtonEventArgs e)
        {
            render3D?.Close();
            if (wPipeGenerator != null)
            {
                // The pipe generator window's position is saved under "wPipeGenerator" before
                // closing; BtnPipeGenerator_MouseUp reads the size back under the same key.
                BelsaVia.WindowPosition.save(wPipeGenerator.pg3d, "wPipeGenerator");
                wPipeGenerator.pg3d.Close();
            }
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "FittGen", "", DalsaVia.appInfo.rt.getProjectPath());

            wGenerateFittings = new FittingGenerator();
            wGenerateFittings.ShowDialog();
        }

        /// <summary>
        /// Re-evaluates Print visibility whenever a design area changes, keeping BOM collapsed and
        /// the menu item in sync.
        /// </summary>
        private static void DesignAreas_designAreaChanged(string action)
        {
            MainWindow mw = DalsaVia.appInfo.mainWindow;
            if (mw == null) return;

            mw.btnPrint.Visibility = vCalcData.DesignAreas.isValidDesignArea ? Visibility.Visible : Visibility.Collapsed;
            mw.btnBOM.Visibility = Visibility.Collapsed;
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Creates the wizard on first use, then opens the page keyed by the clicked element's
        /// Name.
        /// </summary>
        static void BtnBOM_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            // The cast requires the sender to be a FrameworkElement; the element's Name is the
            // page key.
            string action = ((FrameworkElement)sender).Name;
            DalsaVia.appInfo.wizardWindow.goToPageB(action);
        }

        /// <summary>
        /// Reuses one system-volume window: the first click creates it, later clicks refresh it and
        /// bring it forward.
        /// </summary>
        static void BtnSystemVolume_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // IsLoaded is checked as well as null, so a window that exists but is not loaded is
            // replaced with a new one.
            if (wSystemVolume == null || !wSystemVolume.IsLoaded)
            {
                wSystemVolume = new SystemVolumeWindow();
                // Owned by the main window, so it stays in front of it.
                wSystemVolume.Owner = DalsaVia.appInfo.mainWindow;
                // The Closed subscription clears wSystemVolume when the user closes the window.
                wSystemVolume.Closed += WSystemVolume_Closed;
                new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "GetVolume", "", DalsaVia.appInfo.rt.getProjectPath());
            }

            // Refresh runs on every click, new or reused, so the shown volume reflects current
            // data.
            wSystemVolume.Refresh();

            if (!wSystemVolume.IsVisible)
            {
                wSystemVolume.Show();
            }
            else
            {
                // A minimized window is restored before Activate, since activating alone would
                // leave it minimized.
                if (wSystemVolume.WindowState == WindowState.Minimized)
                {
                    wSystemVolume.WindowState = WindowState.Normal;
                }
                wSystemVolume.Activate();
            }
        }

        /// <summary>
        /// Detaches itself from the closed window and clears the field so BtnSystemVolume_MouseUp
        /// builds a new window next time.
        /// </summary>
        private static void WSystemVolume_Closed(object sender, EventArgs e)
        {
            if (sender is SystemVolumeWindow win)
            {
                win.Closed -= WSystemVolume_Closed;
            }
            wSystemVolume = null;
        }

        /// <summary>
        /// Closes the volume window if one exists; called when the project closes.
        /// </summary>
        public static void CloseSystemVolume()
        {
            if (wSystemVolume != null)
            {
                wSystemVolume.Close();
                // Clearing here as well leaves the field null even if the Closed handler has
                // already been detached.
                wSystemVolume = null;
            }
        }

        /// <summary>
        /// True on desktop, or in Revit at version 2021 or above; any other host is refused.
        /// </summary>
        private static bool isPipeGeneratorAvailable => (DalsaVia.appInfo.isRevit && DalsaVia.appInfo.rt.versionNumber >= MinPipeGeneratorRevitVersion) || DalsaVia.appInfo.isDesktop;

        /// <summary>
        /// Shows the pipe generator's 3D window without blocking, after the host check.
        /// </summary>
        public static void BtnPipeGenerator_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isPipeGeneratorAvailable)
            {
                BelsaVia.MsgBox.Show(res.Str("Pipe Generator is not available in this version of Revit. Please use vCalc desktop."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The first open creates the generator and restores the size saved under
            // "wPipeGenerator"; later opens call Rebind on the existing instance.
            if (wPipeGenerator == null)
            {
                wPipeGenerator = new PipeGenerator();
                BelsaVia.WindowPosition.loadSize(wPipeGenerator.pg3d, "wPipeGenerator");
            }
            else
            {
                wPipeGenerator.Rebind();
            }

            // The 3D window is closed so it and the pipe generator are not open together.
            render3D?.Close();
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "PipeGen", "", DalsaVia.appInfo.rt.getProjectPath());
            wPipeGenerator.pg3d.Show();
        }

        /// <summary>
        /// Opens the 3D view; it needs the same host support as the pipe generator and at least one
        /// pipe row.
        /// </summary>
        private static void Btn3D_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isPipeGeneratorAvailable)
            {
                BelsaVia.MsgBox.Show(res.Str("Design3d is not available in this version of Revit. Please use vCalc desktop."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty pipes table means nothing to draw, so the user is asked to define a pipe
            // section first.
            if (vCalcData.table.pipes.dt.Rows.Count == 0)
            {
                BelsaVia.MsgBox.Show(res.Str("To use Design3D you will need to define a pipe section ."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Created once and reused; later clicks only call Show.
            if (render3D == null)
            {
                render3D = new Render3D();
            }
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Render3D", "", DalsaVia.appInfo.rt.getProjectPath());
            render3D.Show();
        }

        /// <summary>
        /// Shift-peak flow: valid design area, modal shift page, calculation, then a result page
        /// chosen by readPeaked.
        /// </summary>
        static void BtnCalculate_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!DesignAreas.isValidDesignArea)
            {
                BelsaVia.MsgBox.Show(res.Str("Please define a design area."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            // ShowDialog blocks here until the shift page closes, and its choice is read from
            // Page14_PeakShift.processShift.
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p14_PeakShift, null);
            DalsaVia.appInfo.wizardWindow.ShowDialog();
            // If the user did not confirm the shift, no Tracking record is made and no calculation
            // runs.
            if (!Page14_PeakShift.processShift) return;

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "ShiftPeak", "", DalsaVia.appInfo.rt.getProjectPath());

            // The return value of run is stored as the calculation status.
            hydraulicCalculation.calcStateValue = hydraulicCalculation.run(eCalcType.Shift);

            // The wizard is checked for null again and recreated if needed before the result pages
            // are shown.
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            // readPeaked equal to 0 goes straight to the results page; any other value goes to the
            // post-peak page.
            if (vCalcData.table.designAreas.readPeaked() == 0)
            {
                DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p17_PeakResults, null);
                DalsaVia.appInfo.wizardWindow.Show();
            }
            else
            {
                DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p16_PeakPost, null);
                DalsaVia.appInfo.wizardWindow.Show();
            }
        }

        /// <summary>
        /// Peak calculation using the sprinklers already in the design area, followed by the
        /// results page.
        /// </summary>
        static void BtnCalculate1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!DesignAreas.isValidDesignArea)
            {
                BelsaVia.MsgBox.Show(res.Str("Please define a design area."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // checkForAllSprinklers returns node IDs as text; any non-empty text stops the run and
            // is appended to the message.
            string nodeIDs = vCalcData.table.sprinklers.checkForAllSprinklers();
            if (nodeIDs.Length > 0)
            {
                BelsaVia.MsgBox.Show(res.Str("Non-sprinkler elements were found in the design area. Check sprinklers at nodes: ") + nodeIDs, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Sets the project's Revit field to 1 before the calculation runs.
            vCalcData.table.projectInformation.Revit = 1;

            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Peak", "", DalsaVia.appInfo.rt.getProjectPath());

            hydraulicCalculation.calcStateValue = hydraulicCalculation.run(eCalcType.KnownSprinklers);

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p17_PeakResults, null);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Optimization requires exactly one design area; otherwise the user is told so and nothing
        /// opens.
        /// </summary>
        static void BtnCalculateOptimize_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!DesignAreas.hasOneDesignArea)
            {
                BelsaVia.MsgBox.Show(res.Str("Optimization can only run when exactly one design area is defined."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The Tracking record is made before the wizard opens, so it is made even if the user
            // cancels the page.
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Optimize", "", DalsaVia.appInfo.rt.getProjectPath());

            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p50_Optimize, null);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Starts pipe tracing through HACommands with an empty argument.
        /// </summary>
        static void BtnTrace_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HACommands.tracePipe("");
        }

        /// <summary>
        /// Creates the wizard on first use and opens page p61_Prv without blocking.
        /// </summary>
        static void BtnCreateDesignArea_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p61_Prv, null);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Builds the report through Report.run; the Print button calls this method.
        /// </summary>
        public static void Print()
        {
            vReportsNamespace.Report.run();
        }

        static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Print();
        }

        /// <summary>
        /// Same as BtnBOM_MouseUp: opens the wizard page named after the clicked element.
        /// </summary>
        static void Btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            string action = ((FrameworkElement)sender).Name;
            DalsaVia.appInfo.wizardWindow.goToPageB(action);
        }

        /// <summary>
        /// Passes false to saveAsProject.
        /// </summary>
        static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveAsProject(false);
        }

        /// <summary>
        /// Closes the project through the file manager.
        /// </summary>
        static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.closeProject();
        }

        /// <summary>
        /// Opens a project through the file manager with true and a null second argument.
        /// </summary>
        static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.openProject(true, null);
        }

        /// <summary>
        /// Starts a new project, passing an empty string to newProject.
        /// </summary>
        static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject("");
        }
    }
}
