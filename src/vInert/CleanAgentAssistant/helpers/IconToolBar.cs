/*
 * Runs the main window's icon toolbar: it hooks each button's mouse-up handler, fills tooltips and
 * icons from localized resources, and shows or hides buttons according to project and calculation
 * state. Init subscribes to localization and project-change events, hooks the buttons, then
 * applies visibility and text in that order. On a project change, "close" collapses the project
 * buttons, while any other action recomputes visibility, subscribes to calculation and volume
 * events and runs the calculation-state refresh at once. That refresh hides or shows buttons by
 * host, calculation status, agent quantity and error count. Two static fields keep the
 * supply-layout and 3D windows so that repeated clicks can reuse a visible window.
 */
using Calculations;
using CleanAgentAssistant.helpers;
using CleanAgentAssistant.Managers;
using configNameSpace;
using ConvertMetricImperialCAA;
using ControlLib;
using System;
using System.Windows;
using System.Windows.Input;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using vReportsNamespace;
using xDesignManagerData;
using xWizard;

namespace CleanAgentAssistant.helpers
{
    public static class IconToolBar
    {
        /// <summary>
        /// The last supply-layout window opened from the toolbar; it is reused only while it is
        /// visible, and a new one replaces it otherwise.
        /// </summary>
        public static SupplyLayoutGenerator wSupplyLayoutGenerator;
        /// <summary>
        /// The last 3D design window opened from the toolbar; like the field above, it is replaced
        /// whenever it is null or no longer visible.
        /// </summary>
        public static Design3D wDesign3d;

        /// <summary>
        /// Sets up the toolbar; the main window must already exist, or mouseUpOn, setToolBar and
        /// localize all return without doing anything.
        /// </summary>
        public static void Init()
        {
            // Removing the handlers before adding them keeps a single subscription to each event
            // if Init runs more than once.
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            mouseUpOn();
            // Visibility is applied before localize, so the buttons get their tooltips and images
            // whether or not they are shown.
            setToolBar();
            localize();
        }


        /// <summary>
        /// Collapses every project-dependent button; btnNew and btnOpen are not touched here, so
        /// they keep their current state as the no-project toolbar.
        /// </summary>
        public static void startToolbar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnWiz.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnGetVolume.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnConfig.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnTrace.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnSchedule.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnTag.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnDraw.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.Visibility = 
                DalsaVia.appInfo.CAAMainWindow.btnDesign3d.Visibility = Visibility.Collapsed;

            // The print menu item is synced after btnPrint changes, so the menu and the toolbar
            // stay in step.
            CleanAgentAssistant.MenuBar.syncPrintMenuItem();
        }
        /// <summary>
        /// Called only after startToolbar has collapsed everything, so buttons not set here
        /// (Schedule, Errors, Print, Tag) stay collapsed until the calculation-state refresh sets
        /// them.
        /// </summary>
        private static void showToolBar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnConfig.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnDesign3d.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.Visibility = Visibility.Visible;

            DalsaVia.appInfo.CAAMainWindow.btnWiz.Visibility = Visibility.Collapsed;
            // Volume pick, container placement and pipe tracing appear only when running inside
            // Revit; in any other host they stay collapsed.
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnTrace.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;

            DalsaVia.appInfo.CAAMainWindow.btnDraw.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Reacts to project open, new or close; only the "close" action skips the event
        /// subscription and the refresh below.
        /// </summary>
        private static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                startToolbar();
                return;
            }
            setToolBar();
            // Subscribing and then calling the handler directly applies calculation-dependent
            // visibility at once, without waiting for the first calculation or volume event.
            eventsOn();
            velriRix_calculationStateChangedEvent();
        }

        /// <summary>
        /// Always resets to the collapsed state first, so a closed project leaves only the buttons
        /// startToolbar does not touch.
        /// </summary>
        public static void setToolBar()
        {
            startToolbar();
            if (fileManager.projectIsOpen) showToolBar();
        }
        /// <summary>
        /// Several buttons share Btn_MouseUp, which picks the wizard page from the clicked button's
        /// Name.
        /// </summary>
        private static void mouseUpOn()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            DalsaVia.appInfo.CAAMainWindow.btnNew.MouseUp += BtnNew_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnOpen.MouseUp += BtnOpen_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnSave.MouseUp += BtnSave_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.MouseUp += BtnSaveAs_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnClose.MouseUp += BtnClose_MouseUp;

            DalsaVia.appInfo.CAAMainWindow.btnWiz.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnConfig.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnTrace.MouseUp += BtnTrace_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnCalc.MouseUp += BtnCalc_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnErrors.MouseUp += Btn_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnPrint.MouseUp += BtnPrint_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnTag.MouseUp += BtnTag_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnDraw.MouseUp += BtnDraw_MouseUp;

            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.MouseUp += BtnSupplyLayoutGenerator_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.MouseUp += BtnDesign3d_MouseUp;
        }
        /// <summary>
        /// Disables the whole toolbar panel while a calculation is running; any other calculation
        /// status enables it again.
        /// </summary>
        private static void enableDisableButtons()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            DalsaVia.appInfo.CAAMainWindow.iconToolBar.IsEnabled = designManager.calcState != eCalcStatus.running;
        }

        /// <summary>
        /// Calc goes to its wizard page by enum value rather than by button name, unlike the shared
        /// handler.
        /// </summary>
        private static void BtnCalc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page8_Calc, false, null, false);
        }
        /// <summary>
        /// Unsubscribing first keeps one subscription per handler across repeated project opens.
        /// </summary>
        private static void eventsOn()
        {
            eventsOff();
            velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
            RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;

        }
        private static void eventsOff()
        {
            velriRix.calculationStateChangedEvent -= velriRix_calculationStateChangedEvent;

            RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;

        }
        /// <summary>
        /// The container arguments are ignored; a volume change only triggers the same visibility
        /// refresh as a calculation-state change.
        /// </summary>
        private static void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            velriRix_calculationStateChangedEvent();
        }
        /// <summary>
        /// Recomputes the buttons that depend on results. For example, when calcState is outofDate
        /// inside Revit, Schedule and Tag collapse; outside Revit they are always collapsed.
        /// </summary>
        private static void velriRix_calculationStateChangedEvent()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            Visibility visibility = Visibility.Visible;
            if (designManager.calcState == eCalcStatus.outofDate) visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.Visibility = DalsaVia.appInfo.isRevit ? visibility : Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnTag.Visibility = DalsaVia.appInfo.isRevit ? visibility : Visibility.Collapsed;
            // Nozzle, Calc and Print are shown only when TotalAgentQty is above 2: a quantity of 2
            // hides them and 3 shows them, overriding the visibility showToolBar gave Nozzle and
            // Calc.
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility = DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility = DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = table.room.TotalAgentQty > 2 ? Visibility.Visible : Visibility.Collapsed;

            // The errors button is shown only while the error count collection has at least one
            // entry.
            if (table.errorList.getErrorCount().Count > 0)
            {
                DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = Visibility.Visible;
            }
            else
            {
                DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = Visibility.Collapsed;
            }
            // The enable state is applied last, so a running calculation disables the panel
            // whatever visibility was set above.
            enableDisableButtons();
            CleanAgentAssistant.MenuBar.syncPrintMenuItem();
        }
        /// <summary>
        /// Runs at Init and on every localization event, reassigning each button's tooltip text and
        /// its normal and hover images so that a language switch updates the toolbar.
        /// </summary>
        private static void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            // The English sentence is the lookup key passed to res.Str; changing it changes which
            // localized string is found.
            DalsaVia.appInfo.CAAMainWindow.btnNew.ToolTip = res.Str("Start a new project.");
            DalsaVia.appInfo.CAAMainWindow.btnNew.ImageSource = res.imageSource("New_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnNew.ImageSourceHover = res.imageSource("New_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnOpen.ToolTip = res.Str("Open an existing project.");
            DalsaVia.appInfo.CAAMainWindow.btnOpen.ImageSource = res.imageSource("Open_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnOpen.ImageSourceHover = res.imageSource("Open_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnSave.ToolTip = res.Str("Save project.");
            DalsaVia.appInfo.CAAMainWindow.btnSave.ImageSource = res.imageSource("Save_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnSave.ImageSourceHover = res.imageSource("Save_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.ToolTip = res.Str("Save project to a different name.");
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.ImageSource = res.imageSource("SaveAs_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.ImageSourceHover = res.imageSource("SaveAs_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnClose.ToolTip = res.Str("Close project.");
            DalsaVia.appInfo.CAAMainWindow.btnClose.ImageSource = res.imageSource("Close_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnClose.ImageSourceHover = res.imageSource("Close_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnWiz.ToolTip = res.Str("Start the wizard.");
            DalsaVia.appInfo.CAAMainWindow.btnWiz.ImageSource = res.imageSource("caaWizard_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnWiz.ImageSourceHover = res.imageSource("caaWizard_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.ToolTip = res.Str("Select volume to protect.");
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.ImageSource = res.imageSource("caaVolume_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.ImageSourceHover = res.imageSource("caaVolume_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnConfig.ToolTip = res.Str("Configure system.");
            DalsaVia.appInfo.CAAMainWindow.btnConfig.ImageSource = res.imageSource("caaConfig_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnConfig.ImageSourceHover = res.imageSource("caaConfig_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.ToolTip = res.Str("Calculate optimal container(s) and place into Revit model.");
            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.ImageSource = res.imageSource("caaContainer_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.ImageSourceHover = res.imageSource("caaContainer_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnNozzle.ToolTip = res.Str("Estimate the number and size of nozzles.");
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.ImageSource = res.imageSource("caaNozzleEstimate");
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.ImageSourceHover = res.imageSource("caaNozzleEstimate_H");

            DalsaVia.appInfo.CAAMainWindow.btnTrace.ToolTip = res.Str("Trace Revit piping into Clean Agent tables.");
            DalsaVia.appInfo.CAAMainWindow.btnTrace.ImageSource = res.imageSource("caaImport_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnTrace.ImageSourceHover = res.imageSource("caaImport_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnCalc.ToolTip = res.Str("Run hydraulic calculations.");
            DalsaVia.appInfo.CAAMainWindow.btnCalc.ImageSource = res.imageSource("caaDesignCalc_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnCalc.ImageSourceHover = res.imageSource("caaDesignCalc_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnErrors.ToolTip = res.Str("Review errors and warnings.");
            DalsaVia.appInfo.CAAMainWindow.btnErrors.ImageSource = res.imageSource("Errors_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnErrors.ImageSourceHover = res.imageSource("Errors_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnPrint.ToolTip = res.Str("Create submittal.");
            DalsaVia.appInfo.CAAMainWindow.btnPrint.ImageSource = res.imageSource("Print_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnPrint.ImageSourceHover = res.imageSource("Print_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnSchedule.ToolTip = res.Str("Create schedules in Revit project.");
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.ImageSource = res.imageSource("Schedule_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.ImageSourceHover = res.imageSource("Schedule_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnTag.ToolTip = res.Str("Create tags in the current Revit view.");
            DalsaVia.appInfo.CAAMainWindow.btnTag.ImageSource = res.imageSource("Tag_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnTag.ImageSourceHover = res.imageSource("Tag_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnDraw.ToolTip = res.Str("Open existing mxdm project and create Revit pipe.");
            DalsaVia.appInfo.CAAMainWindow.btnDraw.ImageSource = res.imageSource("Export_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnDraw.ImageSourceHover = res.imageSource("Export_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.ToolTip = res.Str("Supply Layout Generator");
            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.ImageSource = res.imageSource("caaSupply_Layout_Generator_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.ImageSourceHover = res.imageSource("caaSupply_Layout_Generator_Icon_H");

            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.ToolTip = res.Str("Design a pipe network in 3D.");
            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.ImageSource = res.imageSource("Render3D");
            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.ImageSourceHover = res.imageSource("Render3D_H");
        }

        private static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.closeProject();
        }

        private static void BtnTrace_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RevitCmdNameSpace.xRevitDM.tracePipe();
        }
        /// <summary>
        /// Tags are created only when checkThreeDLocked returns 0; any other result makes the click
        /// do nothing.
        /// </summary>
        private static void BtnTag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (RevitCmdNameSpace.xRevitDM.checkThreeDLocked() == 0)
            {
                RevitCmdNameSpace.xRevitDM.tagElements();
            }
        }
        private static void BtnDraw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RevitCmdNameSpace.xRevitDM.drawPipe();
        }
        /// <summary>
        /// Runs the report and then restores the normal cursor.
        /// </summary>
        public static void Print()
        {
            Report.run();
            res.normalCursor();
        }
        private static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Print();
        }

        /// <summary>
        /// The button's Name is passed as the page identifier, so renaming a button in the window
        /// changes which wizard page it opens.
        /// </summary>
        private static void Btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizardFrame.goToPage(((FrameworkElement)sender).Name, false, 0, true);
        }
        private static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveAsProject(false, "");
        }

        private static void BtnSave_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveProject();
        }

        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.openProject();
        }

        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject();
        }

        /// <summary>
        /// Reuses a visible window by bringing it forward and returning, without creating another
        /// tracking record. Otherwise it records the use and opens a new window. Exceptions are
        /// only logged as warnings, so a failed open leaves the toolbar working.
        /// </summary>
        public static void BtnSupplyLayoutGenerator_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (wSupplyLayoutGenerator != null && wSupplyLayoutGenerator.IsVisible)
                {
                    wSupplyLayoutGenerator.Visibility = Visibility.Visible;
                    wSupplyLayoutGenerator.Activate();
                    return;
                }
                // The Tracking object is created only for its constructor's effect and is then
                // discarded; "D" marks a desktop run and "R" any other.
                _ = new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "SupplyLayoutGenerator", "", DalsaVia.appInfo.rt.getProjectPath(),
                    convertMetricImperialCAA.isMetric);
                wSupplyLayoutGenerator = new SupplyLayoutGenerator();
                wSupplyLayoutGenerator.Show();
            }
            catch (Exception e1)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.caa, "SupplyLayoutGenerator desktop exception " + e1.Message);
            }
        }

        /// <summary>
        /// Unlike the supply-layout handler, this records a tracking entry on every click, even
        /// when the existing window is only focused, and it has no exception handling.
        /// </summary>
        public static void BtnDesign3d_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _ = new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Design3d", "", DalsaVia.appInfo.rt.getProjectPath(),
                convertMetricImperialCAA.isMetric);
            // A window that was closed or hidden counts as gone, and a new one is created and
            // stored in the field.
            if (wDesign3d == null || !wDesign3d.IsVisible)
            {
                wDesign3d = new Design3D();
                wDesign3d.Show();
            }
            else if (wDesign3d != null && wDesign3d.IsVisible)
            {
                wDesign3d.Focus();
            }
        }

    }
}
