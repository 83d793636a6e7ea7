/*
 * Drives the main window's icon toolbar. It wires each button's MouseUp to a project, report,
 * wizard or window action, sets tooltips and icons from localized resources, and shows or
 * collapses buttons depending on whether a project is open. Init does the setup in a fixed order:
 * button handlers, initial visibility, localized text, then subscriptions to localization, trace,
 * project and configuration events. Those events later call setToolBar, showToolBar or
 * startToolbar to recompute visibility. All of them act on the shared window in
 * DalsaVia.appInfo.CAAMainWindow, and the static wDesign3d field keeps the 3D window between
 * clicks.
 */
using ControlLib;
using LANVOZO;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vList.frames;
using vList.Managers;
using vList.Dialogs;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using vList.helpers;
using vListData;
using configNameSpace;
namespace vList.helpers
{
    public static class IconToolBar
    {
        /// <summary>
        /// Last Design3D window opened from the 3D button; Btn3D_MouseUp reuses it while it is
        /// visible and replaces it once it is hidden or closed.
        /// </summary>
        public static Design3D wDesign3d;

        /// <summary>
        /// mouseUpOn reads CAAMainWindow without a null check, so the main window must exist before
        /// Init runs. Handlers are added with += and never removed, so each further call would
        /// attach another copy and a click would run its action once per call.
        /// </summary>
        public static void Init()
        {
            // Handlers are only attached after the buttons have their visibility and localized
            // content, because eventsOn comes last.
            res.localizationEvent -= localize;
            mouseUpOn();
            setToolBar();
            localize();
            eventsOn();
        }

        /// <summary>
        /// Collapses every project-dependent button for the no-project state. btnNew, btnOpen and
        /// btnComManager are never changed here or in showToolBar, so they keep whatever visibility
        /// the window gives them.
        /// </summary>
        public static void startToolbar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Collapsed; 
            DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Collapsed; 
            DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnQuote.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnImport.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnExport.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btn3D.Visibility = Visibility.Collapsed;
            DalsaVia.appInfo.CAAMainWindow.btnTypical.Visibility = Visibility.Collapsed;
            // Called after the button changes so the print menu item matches the new print button
            // state.
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// Project-open layout; most buttons become visible, but three depend on state read at call
        /// time.
        /// </summary>
        private static void showToolBar()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = Visibility.Visible;
            // Import is hidden whenever isRevit is true and shown otherwise.
            DalsaVia.appInfo.CAAMainWindow.btnImport.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Collapsed : Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnExport.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.Visibility = Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.Visibility = Visibility.Visible;
            // 3D appears only when table geometry exists and is not empty; a project with null
            // geometry or geometry whose isEmpty() is true keeps it collapsed.
            DalsaVia.appInfo.CAAMainWindow.btn3D.Visibility = vListData.table.geometry == null || vListData.table.geometry.isEmpty() ? Visibility.Collapsed : Visibility.Visible;

            // Chained assignment: btnTypical is set to Visible and that same value is then given
            // to btnAutoSplit.
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.Visibility = DalsaVia.appInfo.CAAMainWindow.btnTypical.Visibility = Visibility.Visible;
            // Exact, case-sensitive comparison: "on" shows the quote button, while "On", "off" or
            // an empty value all collapse it.
            DalsaVia.appInfo.CAAMainWindow.btnQuote.Visibility = config_vList.CSRMode == "on" ? Visibility.Visible : Visibility.Collapsed;
            MenuBar.syncPrintMenuItem();
        }

        /// <summary>
        /// On "close" the toolbar goes to the empty state. Any other action recomputes visibility
        /// from projectIsOpen and re-subscribes; eventsOn removes before adding, so handlers are
        /// not duplicated. bInitial is not read.
        /// </summary>
        private static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                startToolbar();
                return;
            }
            setToolBar();
            eventsOn();
        }

        /// <summary>
        /// Single entry point that picks the layout from fileManager.projectIsOpen, so callers do
        /// not need to know which state applies.
        /// </summary>
        public static void setToolBar()
        {
            bool projectOpen = fileManager.projectIsOpen;
            if (!projectOpen)
            {
                startToolbar();
                return;
            }
            showToolBar();
        }

        /// <summary>
        /// Only wires clicks; visibility and images are set elsewhere, so a collapsed button keeps
        /// its handler and works again once shown.
        /// </summary>
        private static void mouseUpOn()
        {
            DalsaVia.appInfo.CAAMainWindow.btnNew.MouseUp += BtnNew_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnOpen.MouseUp += BtnOpen_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnSave.MouseUp += BtnSave_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnSaveAs.MouseUp += BtnSaveAs_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnClose.MouseUp += BtnClose_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.MouseUp += BtnCopyInfo_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.MouseUp += BtnBulkDelete_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnTypical.MouseUp += BtnTypical_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.MouseUp += BtnMoveFittings_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.MouseUp += BtnAutoSplit_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnPrint.MouseUp += BtnPrint_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnQuote.MouseUp += BtnQuote_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnComManager.MouseUp += BtnComManager_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btn3D.MouseUp += Btn3D_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnImport.MouseUp += BtnImport_MouseUp;
            DalsaVia.appInfo.CAAMainWindow.btnExport.MouseUp += BtnExport_MouseUp;
        }

        /// <summary>
        /// Builds the quote from the saved report options. Options are read from the report JSON
        /// path, then saved with source quote and the current project file, path, location, name,
        /// number and caps/plugs settings, and then QuoteManager.App.process runs.
        /// </summary>
        private static void BtnQuote_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                vListReports.reports.common.Options.read(configNameSpace.configCommon.vListReportJson);
                vListReports.reports.common.Options.save(vListReports.reports.common.Options.eSource.quote,
                                fileManager.prjFileName,
                                DalsaVia.appInfo.rt.getProjectPath(),
                                vListData.table.project.Location,
                                vListData.table.project.ProjectName,
                                vListData.table.project.ProjectNumber,
                                vListData.table.project.IncludeCapsPlugs,
                               vListData.table.project.CapsMinLen);

                QuoteManager.App.process();
            }
            catch (Exception ex) { log.fatal(log.eApp.ui, "Quote process error:" + ex.Message, true); }


            // Runs after the try/catch whether the quote succeeded or failed, because the catch
            // does not rethrow.
            res.normalCursor(false);
        }

        /// <summary>
        /// eventsOff runs first so that calling eventsOn repeatedly, as
        /// FileManager_projectChangedEvent does, leaves exactly one subscription per event.
        /// </summary>
        private static void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            frames.frameLineNames.traceEvent += FrameLineNames_traceEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

        }
        private static void eventsOff()
        {
            res.localizationEvent -= localize;
            frames.frameLineNames.traceEvent -= FrameLineNames_traceEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
        }

        /// <summary>
        /// Only the "CSRMode" setting affects the toolbar, through the quote button; other
        /// configuration names are ignored.
        /// </summary>
        private static void Config_vList_configurationChangedEvent(string config)
        {
            if (config == "CSRMode")
                setToolBar();
        }

        /// <summary>
        /// A "done" trace shows the full project toolbar directly, without checking projectIsOpen;
        /// other actions are ignored.
        /// </summary>
        private static void FrameLineNames_traceEvent(string action)
        {
            if (action == "done")
                showToolBar();
        }

        /// <summary>
        /// The unused name parameter with a default lets this method act both as the
        /// localizationEvent handler and as a direct call from Init. Each button gets a translated
        /// tooltip plus a normal and a hover image, the hover image name usually ending in "_H" or
        /// "_Hover".
        /// </summary>
        private static void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;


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
            DalsaVia.appInfo.CAAMainWindow.btnImport.ToolTip = res.Str("Import lanvozo project.");
            DalsaVia.appInfo.CAAMainWindow.btnImport.ImageSource = res.imageSource("Import_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnImport.ImageSourceHover = res.imageSource("Import_Icon_H");
            DalsaVia.appInfo.CAAMainWindow.btnExport.ToolTip = res.Str("Export lanvozo project.");
            DalsaVia.appInfo.CAAMainWindow.btnExport.ImageSource = res.imageSource("Export_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnExport.ImageSourceHover = res.imageSource("Export_Icon_H");
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.ToolTip = res.Str("Copy job information to or from another project");
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.ImageSource = res.imageSource("CopyProjectHeader");
            DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.ImageSourceHover = res.imageSource("CopyProjectHeader_Hover");
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.ToolTip = res.Str("Quickly delete multiple lines");
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.ImageSource = res.imageSource("BulkDeleteItems");
            DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.ImageSourceHover = res.imageSource("BulkDeleteItems_Hover");
            DalsaVia.appInfo.CAAMainWindow.btnTypical.ToolTip = res.Str("Create typical weld lines, thread lines or hangers");
            DalsaVia.appInfo.CAAMainWindow.btnTypical.ImageSource = res.imageSource("TypicalLines");
            DalsaVia.appInfo.CAAMainWindow.btnTypical.ImageSourceHover = res.imageSource("TypicalLines_H");
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.ToolTip = res.Str("Move make on fittings to loose");
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.ImageSource = res.imageSource("MakeOnToLoose");
            DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.ImageSourceHover = res.imageSource("MakeOnToLoose_H");
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.ToolTip = res.Str("Automatically split thread or weld pieces longer than max pipe length");
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.ImageSource = res.imageSource("AutoSplit");
            DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.ImageSourceHover = res.imageSource("AutoSplit_H");
            DalsaVia.appInfo.CAAMainWindow.btnPrint.ToolTip = res.Str("Create stock list, shop or field reports.");
            DalsaVia.appInfo.CAAMainWindow.btnPrint.ImageSource = res.imageSource("Print_Icon");
            DalsaVia.appInfo.CAAMainWindow.btnPrint.ImageSourceHover = res.imageSource("Print_Icon_H");
            DalsaVia.appInfo.CAAMainWindow.btnQuote.ToolTip = res.Str("Create quote.");
            DalsaVia.appInfo.CAAMainWindow.btnQuote.ImageSource = res.imageSource("quote");
            DalsaVia.appInfo.CAAMainWindow.btnQuote.ImageSourceHover = res.imageSource("quote_h");
            DalsaVia.appInfo.CAAMainWindow.btnComManager.ToolTip = res.Str("Parts Manager.");
            DalsaVia.appInfo.CAAMainWindow.btnComManager.ImageSource = res.imageSource("V50_ComMgrDT");
            DalsaVia.appInfo.CAAMainWindow.btnComManager.ImageSourceHover = res.imageSource("V50_ComMgrDT_H");
            DalsaVia.appInfo.CAAMainWindow.btn3D.ToolTip = res.Str("View the imported Revit pipe network in 3D.");
            DalsaVia.appInfo.CAAMainWindow.btn3D.ImageSource = res.imageSource("Render3D");
            DalsaVia.appInfo.CAAMainWindow.btn3D.ImageSourceHover = res.imageSource("Render3D_H");
        }

        private static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.closeProject();
        }

        /// <summary>
        /// Public so it can be called outside the toolbar button. Authorization is refreshed with
        /// authorizeAll(false) before isVListValid is checked; when invalid, a warning box is shown
        /// and no report runs.
        /// </summary>
        public static void Print()
        {
            License.authorizeAll(false);
            if (License.isVListValid == false)
            {
                MsgBox.Show("Reports are not authorized.\n\nContact your Northwind sales representative for vList authorization.\n\nIf you have been authorized, please make sure your internet connection is working, then restart ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            vList.Report.run();
        }

        private static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Print();
        }

        private static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Save-as is called with false and an empty name.
            fileManager.saveAsProject(false, "");
        }

        private static void BtnSave_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.saveProject();
        }

        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Calls openProject with true and a null argument.
            fileManager.openProject(true, null);
            
        }

        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject();
        }

        /// <summary>
        /// A null DataRow is passed, so the component manager opens without a preselected row.
        /// </summary>
        private static void BtnComManager_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Data.DataRow row=null;
            DalsaVia.appInfo.CAAMainWindow.launchComponentManager(row);
        }
        /// <summary>
        /// When isRevit is true and revitYearVal is above 2025 (e.g. 2026), a Tracking entry
        /// labeled "NO Design3D" is created, a message is shown and no window opens. Otherwise a
        /// "Design3D" Tracking entry is created; the mode code is "D" when isDesktop is true and
        /// "R" otherwise.
        /// </summary>
        private static void Btn3D_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DalsaVia.appInfo.isRevit && configNameSpace.configCommon.revitYearVal > 2025)
            {
                Tracking tracking = new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop?"D":"R", "NO Design3D", "", DalsaVia.appInfo.rt.getProjectPath());
                MsgBox.Show("Design 3D is not supported in Revit 2026 and later. Please use the desktop version.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            Tracking track = new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "Design3D", "", DalsaVia.appInfo.rt.getProjectPath());
            // A closed or hidden window has IsVisible false, so a new instance replaces the
            // reference. A window that is still visible is only focused, so at most one window
            // opened this way is visible at a time.
            if (wDesign3d == null || wDesign3d.IsVisible == false)
            {
                wDesign3d = new Design3D();
                wDesign3d.Show();
                return;
            }
            if (wDesign3d != null && wDesign3d.IsVisible == true)
                wDesign3d.Focus();
        }
        private static void BtnExport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Exports the current project file with an empty second argument; failures are
                // logged as fatal and not rethrown.
                ImportExport.export(fileManager.prjFileName, "");
            }
            catch (Exception ex) { log.fatal(log.eApp.ui, "Export error :" + ex.Message, true); }


        }
        private static void BtnImport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Runs the same openProject(true, null) call as the Open button.
            fileManager.openProject(true, null);
        }

        private static void BtnCopyInfo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // This button and the next ones open wizard pages without a payload: CopyInfo →
            // p64_SplitJob, BulkDelete → p61_BulkDelete, MoveFittings → p63_MoveFittings,
            // AutoSplit → p63_AutoSplit.
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p64_SplitJob, false, null);
        }

        private static void BtnBulkDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {

            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p61_BulkDelete, false, null);
        }

        /// <summary>
        /// The window is owned by the main window so its modal dialog stays on top of it. When
        /// HasMatches is false the window is constructed but never shown, and the click has no
        /// visible effect.
        /// </summary>
        private static void BtnTypical_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var wWin = new MatchingWeldLinesWindow
            {
                Owner = DalsaVia.appInfo.CAAMainWindow
            };

            if (wWin.HasMatches) wWin.ShowDialog();

        }

        private static void BtnMoveFittings_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveFittings, false, null);
        }

        private static void BtnAutoSplit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_AutoSplit, false, null);
        }

    }
}
