/*
 * Drives the main window's icon toolbar. It attaches each button's MouseUp to a project, wizard,
 * Revit or report action, and sets which buttons show from the open project, the calculation
 * state, the total agent quantity and the error count. It also refreshes tooltips and icons when
 * the language changes. Init must run after the main window exists: it subscribes to localization
 * and project-change events, attaches the click handlers, then sets visibility and text. Each
 * project change goes through FileManager_projectChangedEvent, which rebuilds the base visibility
 * and subscribes to calculation and volume events so velriRix_calculationStateChangedEvent keeps
 * the state-dependent buttons current.
 */
using CleanAgentAssistant.Managers;
using configNameSpace;
using Revit.Tools;
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calculations;
using ZenbeRel;
using xDesignManagerData;
using System.Diagnostics;
using BelsaVia.Network;
using vCommon.Collections;
using ConvertMetricImperialCAA;

namespace CleanAgentAssistant.helpers
{
    /// <summary>
    /// Static toolbar controller for the main window. Every method reads the window from
    /// DalsaVia.appInfo.CAAMainWindow, and most return at once when it is null,
    /// so calls made before the window exists do nothing.
    /// </summary>
    public static class IconToolBar
    {
        /// <summary>
        /// Last Supply Layout Generator window opened from the toolbar. While it is still visible,
        /// a new click brings it forward. Once it is closed or hidden, the next click replaces this
        /// reference with a new window.
        /// </summary>
        public static SupplyLayoutGenerator wSupplyLayoutGenerator;
        /// <summary>
        /// Last Design 3D window opened from the toolbar. It is reused, by focusing it, only while
        /// IsVisible is true; otherwise a new window replaces the reference.
        /// </summary>
        public static Design3D wDesign3d;

        /// <summary>
        /// Each event handler is removed before it is added, so calling Init again still leaves a
        /// single localization subscription and a single project-change subscription.
        /// </summary>
        public static void Init()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            // Order matters: click handlers go on first, then setToolBar sets visibility from the
            // current project state, and localize fills in tooltips and images last.
            mouseUpOn();
            setToolBar();
            localize();
        }

        /// <summary>
        /// Of the buttons this class handles, New and Open are the only ones this method leaves
        /// alone; the other seventeen are collapsed. This is the closed-project state and the base
        /// that setToolBar builds on.
        /// </summary>
        public static void startToolbar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility =  Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnWiz.Visibility =  Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnConfig.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnTrace.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnTag.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnDraw.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.Visibility = Visibility.Collapsed;

            // Called after the buttons change, here and in velriRix_calculationStateChangedEvent,
            // so the menu bar can follow the new Print button state.
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Shows the buttons for an open project. Buttons that work on the Revit model (GetVolume,
        /// PlaceContainer, Trace) appear only when running inside Revit. Wizard and Draw stay
        /// collapsed here. Schedule, Tag, Print and Errors are not touched;
        /// velriRix_calculationStateChangedEvent sets them.
        /// </summary>
        static void showToolBar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnWiz.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnGetVolume.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnConfig.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnPlaceContainer.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnTrace.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnDesign3d.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnDraw.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSupplyLayoutGenerator.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The action string "close" resets the toolbar to its closed state and returns before any
        /// event subscription. Any other action rebuilds visibility and subscribes to calculation
        /// and volume events. bInitial is not read here.
        /// </summary>
        static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                startToolbar();
                return;
            }

            // set toolbar
            setToolBar();

            // The handler is also called directly after subscribing. Without that call, Schedule,
            // Tag, Print, Nozzle, Calc and Errors would keep the state startToolbar or showToolBar
            // gave them until the first calculation or volume event arrives.
            eventsOn();
            velriRix_calculationStateChangedEvent();
        }

        /// <summary>
        /// Visibility is always collapsed first and then reopened only when
        /// fileManager.projectIsOpen is true, so no button state carries over from an earlier
        /// project.
        /// </summary>
        public static void setToolBar()
        {
            startToolbar();

            if (fileManager.projectIsOpen)
            {
                showToolBar();
            }
        }
        
        /// <summary>
        /// Buttons bound to Btn_MouseUp have no handler of their own: their element Name is what
        /// gets passed to xWizardFrame.goToPage, so renaming one of them changes the page argument
        /// it sends.
        /// </summary>
        static void mouseUpOn()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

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
        /// The whole iconToolBar panel is disabled while designManager.calcState is running, and
        /// enabled for every other state. It runs from velriRix_calculationStateChangedEvent, so it
        /// follows each calculation or volume event.
        /// </summary>
        static void enableDisableButtons()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            DalsaVia.appInfo.CAAMainWindow.iconToolBar.IsEnabled = designManager.calcState != eCalcStatus.running;
        }

        /// <summary>
        /// Calc jumps straight to the Page8_Calc wizard page by enum, rather than by element name
        /// as Btn_MouseUp does.
        /// </summary>
        static void BtnCalc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page8_Calc);
        }

        /// <summary>
        /// Unsubscribing first lets this run on every project change and still leave only one
        /// subscription per event.
        /// </summary>
        static void eventsOn()
        {
            eventsOff();

            velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
            RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
        }

        static void eventsOff()
        {
            velriRix.calculationStateChangedEvent -= velriRix_calculationStateChangedEvent;
            RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
        }

        /// <summary>
        /// The container part number and quantity are not used; a volume change just reruns the
        /// visibility refresh, which reads its totals from table.room.
        /// </summary>
        static void RoomData_volumeChangedEvent(long containerPartNumber = (long)0, long containerQty = (long)0)
        {
            velriRix_calculationStateChangedEvent();
        }

        static void velriRix_calculationStateChangedEvent()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            // OffLine is the only calculation state that hides Schedule and Tag; every other
            // state, including running, leaves them visible inside Revit.
            var visibility = Visibility.Visible;
            if (designManager.calcState == eCalcStatus.OffLine)
                visibility = Visibility.Collapsed;

            // Outside Revit, Schedule and Tag are collapsed whatever the calculation state is.
            DalsaVia.appInfo.CAAMainWindow.btnSchedule.Visibility = DalsaVia.appInfo.isRevit ? visibility : Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnTag.Visibility = DalsaVia.appInfo.isRevit ? visibility : Visibility.Collapsed;
            // The chained assignment gives Print, Nozzle and Calc a single value from
            // table.room.TotalAgentQty. For example, 3 shows all three, while 2 or less hides
            // them. This overrides the Visible that showToolBar set on Nozzle and Calc, and it
            // does not depend on isRevit.
            DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = DalsaVia.appInfo.CAAMainWindow.btnNozzle.Visibility =
                DalsaVia.appInfo.CAAMainWindow.btnCalc.Visibility = (table.room.TotalAgentQty > 2 ? Visibility.Visible : Visibility.Collapsed);

            // Errors shows only when the collection returned by getErrorCount(false) has at least
            // one entry.
            if (table.errorList.getErrorCount(false).Count > 0)
                DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = Visibility.Visible;
            else
                DalsaVia.appInfo.CAAMainWindow.btnErrors.Visibility = Visibility.Collapsed;

            // The enabled state is set after visibility, and the menu is synced last, so both see
            // the final button state.
            enableDisableButtons();
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// The name parameter has a default so the method can be called with no argument from Init
        /// as well as serve as the localizationEvent handler; its value is not read. Each button
        /// gets a tooltip from res.Str and a normal and hover image from res.imageSource. The hover
        /// key is the normal key with "_H" appended, so a new icon needs both resources.
        /// </summary>
        static void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;
                
            // Every tooltip text is passed through res.Str, so running this again after a language
            // change replaces all of them at once.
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
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.ImageSourceHover= res.imageSource("SaveAs_Icon_H");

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

            // Draw is given its text and images here even though startToolbar and showToolBar both
            // keep it collapsed.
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

        /// <summary>
        /// Toolbar visibility is not changed here; in this class it changes only through
        /// FileManager_projectChangedEvent and setToolBar.
        /// </summary>
        static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.closeProject();
        }

        static void BtnTrace_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RevitCmdNameSpace.xRevitDM.tracePipe();
        }

        /// <summary>
        /// Any nonzero result from checkThreeDLocked stops the click before tagElements; only zero
        /// lets tagging go ahead.
        /// </summary>
        static void BtnTag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (RevitCmdNameSpace.xRevitDM.checkThreeDLocked() != 0)
                return;

            RevitCmdNameSpace.xRevitDM.tagElements();
        }
        static void BtnDraw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RevitCmdNameSpace.xRevitDM.drawPipe();
        }

        /// <summary>
        /// Public so it can be called outside the button handler. The cursor is set back to normal
        /// after the report run returns.
        /// </summary>
        public static void Print()
        {
            vReportsNamespace.Report.run();
            res.normalCursor();
        }

        static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Print();
        }

        static void Btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The sender is cast to FrameworkElement, so only elements of that type can be bound
            // to this handler; the element's Name picks the wizard page.
            xWizard.xWizardFrame.goToPage(((FrameworkElement)sender).Name, false, 0, true);
        }

        static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveAsProject();
        }

        static void BtnSave_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveProject();
        }

        static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.openProject();
        }

        static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject();
        }
        public static void BtnSupplyLayoutGenerator_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Inside Revit, when configCommon.revitYearVal is above the limit in this check, the
            // click only builds a "NO SupplyLayoutGenerator" Tracking object and shows a message,
            // then returns without opening a window.
            if(DalsaVia.appInfo.isRevit && configCommon.revitYearVal > 2025)
            {
                // The second Tracking argument is "D" when isDesktop is true and "R" otherwise.
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "NO SupplyLayoutGenerator", "", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
                BelsaVia.MsgBox.Show(res.Str("Supply Layout Generator is not supported in Revit 2026 and later. Please use the desktop version."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                // A window from an earlier click that is still visible is brought forward instead
                // of creating a second one; a closed or hidden window fails IsVisible and is
                // replaced below.
                if (wSupplyLayoutGenerator != null && wSupplyLayoutGenerator.IsVisible == true)
                {
                    wSupplyLayoutGenerator.Visibility = System.Windows.Visibility.Visible;
                    wSupplyLayoutGenerator.Activate();
                    return;
                }

                // Tracking is built only when a new window is opened, not when an existing one is
                // reactivated. Design 3D, by contrast, builds it on every allowed click.
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "SupplyLayoutGenerator", "", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);

                wSupplyLayoutGenerator = new SupplyLayoutGenerator();

                // Show opens the window without blocking. Any exception from construction or Show
                // is logged as a warning with its message, and the click then does nothing
                // further.
                wSupplyLayoutGenerator.Show();
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged; the stack trace is not included.
                BelsaVia.log.warn(BelsaVia.log.eApp.CAA, "SupplyLayoutGenerator desktop exception " + ex.Message);
            }
        }

        public static void BtnDesign3d_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Uses the same Revit year limit as the Supply Layout Generator, with a "NO Design3d"
            // Tracking entry and its own message.
            if (DalsaVia.appInfo.isRevit && configCommon.revitYearVal > 2025)
            {
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "NO Design3d", "", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
                BelsaVia.MsgBox.Show(res.Str("Design 3D is not supported in Revit 2026 and later. Please use the desktop version."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // There is no try/catch in this handler, so an exception from Tracking, the
            // constructor or Show leaves the handler instead of being logged.
            new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Design3d", "", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);

            // A null reference or a window that is no longer visible leads to a new Design3D, and
            // the old reference is dropped. Otherwise the visible window gets Focus rather than
            // the Activate call the Supply Layout Generator uses.
            if (wDesign3d == null || wDesign3d.IsVisible == false)
            {
                wDesign3d = new Design3D();
                wDesign3d.Show();
            }
            else if (wDesign3d != null && wDesign3d.IsVisible == true)
            {
                wDesign3d.Focus();
            }
        }
    }
}
