/*
 * Drives the main window's toolbar. Init wires each button's MouseUp handler to a project, wizard,
 * report or dialog action, fills tooltips and icons from localized resources, and subscribes to
 * localization, trace, project-change and configuration-change events. Button visibility follows
 * project state: with no open project, startToolbar hides the project buttons. Otherwise
 * showToolBar reveals them, with the import, 3D and quote buttons further gated on host mode,
 * loaded geometry and the CSRMode setting. Each event subscription is removed before it is added
 * again, so repeated project changes do not stack those handlers.
 */
using System;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace vList.helpers
{
	// this class manages the icons and associated image buttons in the main UI
	public static class IconToolBar
	{
		/// <summary>
		/// Holds the 3D window opened from the toolbar, so a second click focuses it instead of
		/// opening another; it is replaced once the old one is no longer visible.
		/// </summary>
		public static vList.Managers.Design3D wDesign3d;

		public static void Init()
		{
			ZenbeRel.res.localizationEvent -= localize; // cleanup in case Init ran before
			// mouseUpOn needs CAAMainWindow to be non-null because it dereferences it directly,
			// unlike the visibility and localize helpers, which return early on null.
			mouseUpOn();
			setToolBar();
			localize();
			eventsOn();
		}

		/// <summary>
		/// Hides every project-dependent button and then resyncs the print menu item so the menu
		/// agrees with the toolbar; New, Open and the component manager button are not touched and
		/// stay available without a project.
		/// </summary>
		public static void startToolbar()
		{
			if (DalsaVia.appInfo.CAAMainWindow == null) return;
			DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnQuote.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnImport.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnExport.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btn3D.Visibility = Visibility.Hidden;
			DalsaVia.appInfo.CAAMainWindow.btnTypical.Visibility = Visibility.Hidden;

			MenuBar.syncPrintMenuItem();
		}
		/// <summary>
		/// Reveals the project buttons without checking fileManager.projectIsOpen itself, so
		/// callers such as the trace-done handler show them unconditionally.
		/// </summary>
		static void showToolBar()
		{
			if (DalsaVia.appInfo.CAAMainWindow == null) return;
			DalsaVia.appInfo.CAAMainWindow.btnSave.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnSaveAs.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnClose.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility = Visibility.Visible;
			// Import stays hidden whenever appInfo.isRevit is true.
			DalsaVia.appInfo.CAAMainWindow.btnImport.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Hidden : Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnExport.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnCopyInfo.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnBulkDelete.Visibility = Visibility.Visible;
			DalsaVia.appInfo.CAAMainWindow.btnMoveFittings.Visibility = Visibility.Visible;
			// 3D is shown only when the table has geometry and it is not empty; a null geometry
			// counts as empty.
			DalsaVia.appInfo.CAAMainWindow.btn3D.Visibility = (vListData.table.geometry == null || vListData.table.geometry.isEmpty()) ? Visibility.Hidden : Visibility.Visible;

			// Auto split and typical share one chained assignment, so both are visible whenever
			// the toolbar is shown.
			DalsaVia.appInfo.CAAMainWindow.btnAutoSplit.Visibility = DalsaVia.appInfo.CAAMainWindow.btnTypical.Visibility = Visibility.Visible;
			// Quote appears only when CSRMode is exactly the string "on"; any other value,
			// including a different casing, hides it.
			DalsaVia.appInfo.CAAMainWindow.btnQuote.Visibility = (configNameSpace.config_vList.CSRMode == "on") ? Visibility.Visible : Visibility.Hidden;

			MenuBar.syncPrintMenuItem();
		}

		/// <summary>
		/// Any action other than "close" re-evaluates visibility and re-subscribes. eventsOn
		/// unsubscribes first, so running it inside this handler does not duplicate the handlers.
		/// </summary>
		static void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			if (action == "close") startToolbar();
			else
			{
				setToolBar();
				eventsOn();
			}
		}

		/// <summary>
		/// Chooses the hidden or shown state from fileManager.projectIsOpen; Init, project changes
		/// and CSRMode changes all go through here.
		/// </summary>
		public static void setToolBar()
		{
			if (!fileManager.projectIsOpen) startToolbar();
			else showToolBar();
		}

		static void mouseUpOn()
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
		/// Reads the report options from the common config JSON, overwrites them with the open
		/// project's values, then runs the quote process. Any exception is logged as fatal, and the
		/// cursor is reset after both outcomes.
		/// </summary>
		static void BtnQuote_MouseUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				vListReports.reports.common.Options.read(configNameSpace.configCommon.vListReportJson);

				// The current project's file name, path, location, name, number and caps settings
				// are saved under the fieldMenu source, replacing what was just read before
				// QuoteManager runs.
				vListReports.reports.common.Options.save(vListReports.reports.common.Options.eSource.fieldMenu,
					fileManager.prjFileName,
					DalsaVia.appInfo.rt.getProjectPath(),
					vListData.table.project.Location,
					vListData.table.project.ProjectName,
					vListData.table.project.ProjectNumber,
					vListData.table.project.IncludeCapsPlugs,
					vListData.table.project.CapsMinLen);

				QuoteManager.App.process();

			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Quote process error:" + ex.Message, true);
			}
			ZenbeRel.res.normalCursor();
		}

		/// <summary>
		/// Removing first means repeated calls leave one subscription per handler rather than
		/// firing each handler several times per event.
		/// </summary>
		static void eventsOn()
		{
			eventsOff();
			ZenbeRel.res.localizationEvent += localize;
			vList.frames.frameLineNames.traceEvent += FrameLineNames_traceEvent;
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			configNameSpace.config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

		}
		static void eventsOff()
		{
			ZenbeRel.res.localizationEvent -= localize;
			vList.frames.frameLineNames.traceEvent -= FrameLineNames_traceEvent;
			fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			configNameSpace.config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
		}

		/// <summary>
		/// Other configuration keys are ignored; CSRMode is the only one that affects toolbar
		/// visibility here.
		/// </summary>
		private static void Config_vList_configurationChangedEvent(string config)
		{
			if (config == "CSRMode") setToolBar(); // quote button possibly changed
		}

		/// <summary>
		/// Only the "done" action reacts, and it shows the project buttons directly through
		/// showToolBar; other actions are ignored.
		/// </summary>
		static void FrameLineNames_traceEvent(string action)
		{
			if (action == "done") showToolBar();
		}

		/// <summary>
		/// The default value lets Init call this with no argument while the localization event
		/// supplies one; the value is never used. Each tooltip string and normal/hover image is
		/// fetched again, so a language change updates the toolbar in place.
		/// </summary>
		static void localize(string name = "")
		{
			if (DalsaVia.appInfo.CAAMainWindow == null) return;
			var w = DalsaVia.appInfo.CAAMainWindow;
			w.btnNew.ToolTip = ZenbeRel.res.Str("Start a new project.");
			w.btnNew.ImageSource = ZenbeRel.res.imageSource("New_Icon");
			w.btnNew.ImageSourceHover = ZenbeRel.res.imageSource("New_Icon_H");
			w.btnOpen.ToolTip = ZenbeRel.res.Str("Open an existing project.");
			w.btnOpen.ImageSource = ZenbeRel.res.imageSource("Open_Icon");
			w.btnOpen.ImageSourceHover = ZenbeRel.res.imageSource("Open_Icon_H");
			w.btnSave.ToolTip = ZenbeRel.res.Str("Save project.");
			w.btnSave.ImageSource = ZenbeRel.res.imageSource("Save_Icon");
			w.btnSave.ImageSourceHover = ZenbeRel.res.imageSource("Save_Icon_H");
			w.btnSaveAs.ToolTip = ZenbeRel.res.Str("Save project to a different name.");
			w.btnSaveAs.ImageSource = ZenbeRel.res.imageSource("SaveAs_Icon");
			w.btnSaveAs.ImageSourceHover = ZenbeRel.res.imageSource("SaveAs_Icon_H");
			w.btnClose.ToolTip = ZenbeRel.res.Str("Close project.");
			w.btnClose.ImageSource = ZenbeRel.res.imageSource("Close_Icon");
			w.btnClose.ImageSourceHover = ZenbeRel.res.imageSource("Close_Icon_H");
			w.btnImport.ToolTip = ZenbeRel.res.Str("Import lanvozo project.");
			w.btnImport.ImageSource = ZenbeRel.res.imageSource("Import_Icon");
			w.btnImport.ImageSourceHover = ZenbeRel.res.imageSource("Import_Icon_H");
			w.btnExport.ToolTip = ZenbeRel.res.Str("Export lanvozo project.");
			w.btnExport.ImageSource = ZenbeRel.res.imageSource("Export_Icon");
			w.btnExport.ImageSourceHover = ZenbeRel.res.imageSource("Export_Icon_H");

			w.btnCopyInfo.ToolTip = ZenbeRel.res.Str("Copy job information to or from another project");
			w.btnCopyInfo.ImageSource = ZenbeRel.res.imageSource("CopyProjectHeader");
			w.btnCopyInfo.ImageSourceHover = ZenbeRel.res.imageSource("CopyProjectHeader_Hover");
			w.btnBulkDelete.ToolTip = ZenbeRel.res.Str("Quickly delete multiple lines");
			w.btnBulkDelete.ImageSource = ZenbeRel.res.imageSource("BulkDeleteItems");
			w.btnBulkDelete.ImageSourceHover = ZenbeRel.res.imageSource("BulkDeleteItems_Hover");
			w.btnTypical.ToolTip = ZenbeRel.res.Str("Create typical weld lines, thread lines or hangers");
			w.btnTypical.ImageSource = ZenbeRel.res.imageSource("TypicalLines");
			w.btnTypical.ImageSourceHover = ZenbeRel.res.imageSource("TypicalLines_H");
			w.btnMoveFittings.ToolTip = ZenbeRel.res.Str("Move make on fittings to loose");
			w.btnMoveFittings.ImageSource = ZenbeRel.res.imageSource("MakeOnToLoose");
			w.btnMoveFittings.ImageSourceHover = ZenbeRel.res.imageSource("MakeOnToLoose_H");
			w.btnAutoSplit.ToolTip = ZenbeRel.res.Str("Automatically split thread or weld pieces longer than max pipe length");
			w.btnAutoSplit.ImageSource = ZenbeRel.res.imageSource("AutoSplit");
			w.btnAutoSplit.ImageSourceHover = ZenbeRel.res.imageSource("AutoSplit_H");

			w.btnPrint.ToolTip = ZenbeRel.res.Str("Create stock list, shop or field reports.");
			w.btnPrint.ImageSource = ZenbeRel.res.imageSource("Print_Icon");
			w.btnPrint.ImageSourceHover = ZenbeRel.res.imageSource("Print_Icon_H");

			w.btnQuote.ToolTip = ZenbeRel.res.Str("Create quote.");
			w.btnQuote.ImageSource = ZenbeRel.res.imageSource("quote");
			w.btnQuote.ImageSourceHover = ZenbeRel.res.imageSource("quote_h");

			w.btnComManager.ToolTip = ZenbeRel.res.Str("Parts Manager.");
			w.btnComManager.ImageSource = ZenbeRel.res.imageSource("V50_ComMgrDT");
			w.btnComManager.ImageSourceHover = ZenbeRel.res.imageSource("V50_ComMgrDT_H");
			w.btn3D.ToolTip = ZenbeRel.res.Str("View the imported Revit pipe network in 3D.");
			w.btn3D.ImageSource = ZenbeRel.res.imageSource("Render3D");
			w.btn3D.ImageSourceHover = ZenbeRel.res.imageSource("Render3D_H");

		}

		// CLOSE button ----------------
		static void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
		{
			fileManager.closeProject();
		}

		//PRINT button
		public static void Print()
		{
			BelsaVia.Network.License.authorizeAll(false); // re-auth in case it timed out or user authorized since opening vList
			// If the license is still not valid after re-authorization, a warning is shown and no
			// report runs.
			if (!BelsaVia.Network.License.isVListValid)
			{
				BelsaVia.MsgBox.Show(
					$"Reports are not authorized.\n\nContact your Contoso sales representative for vList authorization.\n\nIf you have been authorized, please make sure your internet connection is working, then restart ",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}
			Report.run();
		}
		static void BtnPrint_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Print();
		}

		// SAVE AS button
		static void BtnSaveAs_MouseUp(object sender, MouseButtonEventArgs e)
		{
			fileManager.saveAsProject(false);
		}

		// SAVE button
		static void BtnSave_MouseUp(object sender, MouseButtonEventArgs e)
		{
			fileManager.saveProject();
		}

		// OPEN button
		static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
		{
			fileManager.openProject(true);
		}

		// NEW PROJECT button -----------
		static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
		{
			fileManager.newProject();
		}

		// Component Manager button -------------
		static void BtnComManager_MouseUp(object sender, MouseButtonEventArgs e)
		{
			DataRow drComSel = null;
			DalsaVia.appInfo.CAAMainWindow.launchComponentManager(drComSel);
		}

		// 3d Manager button -------------
		static void Btn3D_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// A tracking entry is recorded on every click, tagged "D" for desktop and "R"
			// otherwise, before the code decides whether to open or focus the window.
			new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "Design3D", "", DalsaVia.appInfo.rt.getProjectPath());
			// A closed window is not visible, so a new instance is created rather than reusing the
			// stale reference.
			if (wDesign3d == null || !wDesign3d.IsVisible)
			{
				wDesign3d = new vList.Managers.Design3D();
				wDesign3d.Show();
			}
			else if (wDesign3d != null && wDesign3d.IsVisible)
			{
				wDesign3d.Focus();
			}
		}

		// EXPORT button
		static void BtnExport_MouseUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Export failures are logged as fatal and not rethrown, so the click handler never
				// propagates the exception.
				LANVOZO.ImportExport.export(fileManager.prjFileName);
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Export error :" + ex.Message, true);
			}
		}

		// IMPORT button
		static void BtnImport_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Runs the same openProject(true) call as the Open button.
			fileManager.openProject(true);
		}

		// COPY JOB INFORMATION button -------------
		static void BtnCopyInfo_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Copy info, bulk delete, move fittings and auto split all navigate to wizard pages
			// rather than opening their own windows.
			vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p64_SplitJob);
		}

		// BULK DELETE button ----------
		static void BtnBulkDelete_MouseUp(object sender, MouseButtonEventArgs e)
		{
			vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p61_BulkDelete);
		}

		// TYPICAL button ----------
		static void BtnTypical_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// The dialog is owned by the main window and is shown modally only when HasMatches is
			// true; otherwise the click shows nothing.
			var w = new vList.Dialogs.MatchingWeldLinesWindow { Owner = DalsaVia.appInfo.CAAMainWindow };
			if (w.HasMatches) w.ShowDialog();
		}

		// MOVE FITTINGS button --------------
		static void BtnMoveFittings_MouseUp(object sender, MouseButtonEventArgs e)
		{
			vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveFittings);
		}

		// AUTO SPLIT button --------------
		static void BtnAutoSplit_MouseUp(object sender, MouseButtonEventArgs e)
		{
			vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_AutoSplit);
		}
	}
}
