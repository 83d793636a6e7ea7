/*
 * Connects the main window's menu to the program: it attaches click handlers that hand off to
 * file, print, help and configuration routines, and it listens to calculation-state and
 * project-change events to keep the menu in step. Call setEvents once with the main window.
 * localize then sets the translated headers and tooltips, and it can be called again after a
 * language change. Every handler that reads appInfo.CAAMainWindow returns early while it is null,
 * so events that fire before the window exists do nothing.
 */
using System;
using System.Windows;
using CleanAgentAssistant.helpers;
using System.Windows.Threading;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using DalsaVia;
using Calculations;
using CleanAgentAssistant.windows;
using configNameSpace;
using xDesignManagerData;

namespace CleanAgentAssistant
{
	static class MenuBar
	{
		/// <summary>
		/// Holds the configuration window opened most recently. Each click on Configuration
		/// replaces it with a new window, and this code does not close the earlier one.
		/// </summary>
		public static Window programConfigurationWindow;

		public static void eventsOn()
		{
			// Unsubscribing first means repeated calls leave one subscription per event. Removing
			// a new delegate works because delegates to the same static method compare equal.
			eventsOff();
			xDesignManagerData.velriRix.calculationStateChangedEvent += new xDesignManagerData.velriRix.calculationStateChangedDelegate(velriRix_calculationStateChangedEvent);
			fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
		}
		static void eventsOff()
		{
			xDesignManagerData.velriRix.calculationStateChangedEvent -= new xDesignManagerData.velriRix.calculationStateChangedDelegate(velriRix_calculationStateChangedEvent);
			fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
		}

		static void velriRix_calculationStateChangedEvent()
		{
			if (appInfo.CAAMainWindow == null) return;
			// The whole menu is disabled only while the calculation state is running. Any other
			// state re-enables it.
			appInfo.CAAMainWindow.mainMenu.IsEnabled = (Calculations.designManager.calcState == Calculations.eCalcStatus.running) ? false : true;
		}

		public static void localize()
		{
			if (appInfo.CAAMainWindow == null) return;
			appInfo.CAAMainWindow.mnuFile.Header = res.Str("File");
			appInfo.CAAMainWindow.mnuNew.Header = res.Str("New");
			appInfo.CAAMainWindow.mnuNew.ToolTip = res.Str("Create a new project");
			appInfo.CAAMainWindow.mnuOpen.ToolTip = res.Str("Open an existing project");
			appInfo.CAAMainWindow.mnuOpen.Header = res.Str("Open");
			appInfo.CAAMainWindow.mnuImport.Header = res.Str("Import");
			appInfo.CAAMainWindow.mnuImport.ToolTip = res.Str("Import json data from OXEO estimator");
			appInfo.CAAMainWindow.mnuSave.Header = res.Str("Save");
			appInfo.CAAMainWindow.mnuSave.ToolTip = res.Str("Save");
			appInfo.CAAMainWindow.mnuSaveAs.Header = res.Str("Save As");
			appInfo.CAAMainWindow.mnuSaveAs.ToolTip = res.Str("Save to a different name");
			appInfo.CAAMainWindow.mnuPrint.Header = res.Str("Print");
			appInfo.CAAMainWindow.mnuExit.Header = res.Str("Exit");
			appInfo.CAAMainWindow.mnuExit.ToolTip = res.Str("Have a nice day");
			appInfo.CAAMainWindow.mnuConfig.Header = res.Str("Configuration");
			appInfo.CAAMainWindow.mnuHelp.Header = res.Str("Help");
			appInfo.CAAMainWindow.mnuFAQ.Header = res.Str("FAQ");
			appInfo.CAAMainWindow.mnuTutorials.Header = res.Str("Tutorials");
			appInfo.CAAMainWindow.mnuContactDigitalSolutions.Header = res.Str("Contact us");
			appInfo.CAAMainWindow.mnuAbout.Header = res.Str("About");

			// Uses the same rule as FileManager_projectChangedEvent, so Configuration is shown
			// only while a project is open, both after relocalizing and after project changes.
			appInfo.CAAMainWindow.mnuConfig.Visibility = fileManager.projectIsOpen ? Visibility.Visible : Visibility.Collapsed;
			syncPrintMenuItem();
		}

		public static void syncPrintMenuItem()
		{
			if (appInfo.CAAMainWindow == null) return;
			// The chained assignment copies the toolbar print button's visibility to the Print
			// menu item and its separator. For example, a collapsed btnPrint collapses both of
			// them.
			appInfo.CAAMainWindow.sepPrint.Visibility = appInfo.CAAMainWindow.mnuPrint.Visibility = appInfo.CAAMainWindow.btnPrint.Visibility;
		}

		public static void setEvents(MainWindow mainWindow)
		{
			eventsOn();

			// These handlers are attached directly, with no removal step first, unlike the events
			// in eventsOn.
			mainWindow.mnuNew.Click += new RoutedEventHandler(MnuNew_Click);
			mainWindow.mnuOpen.Click += new RoutedEventHandler(MnuOpen_Click);
			mainWindow.mnuImport.Click += new RoutedEventHandler(MnuImport_Click);
			mainWindow.mnuSave.Click += new RoutedEventHandler(MnuSave_Click);
			mainWindow.mnuSaveAs.Click += new RoutedEventHandler(MnuSaveAs_Click);
			mainWindow.mnuPrint.Click += new RoutedEventHandler(MnuPrint_Click);
			mainWindow.mnuExit.Click += new RoutedEventHandler(MnuExit_Click);
			mainWindow.mnuConfig.Click += new RoutedEventHandler(MnuConfig_Click);
			mainWindow.mnuFAQ.Click += new RoutedEventHandler(MnuFAQ_Click);
			mainWindow.mnuTutorials.Click += new RoutedEventHandler(MnuTutorials_Click);
			mainWindow.mnuContactDigitalSolutions.Click += new RoutedEventHandler(MnuContactDigitalSolutions_Click);
			mainWindow.mnuAbout.Click += new RoutedEventHandler(MnuAbout_Click);
		}



		/// <summary>
		/// The action and bInitial arguments are ignored. Only fileManager.projectIsOpen decides
		/// whether Configuration is visible.
		/// </summary>
		private static void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			if (appInfo.CAAMainWindow == null) return;
			appInfo.CAAMainWindow.mnuConfig.Visibility = fileManager.projectIsOpen ? Visibility.Visible : Visibility.Collapsed;
		}
		private static void MnuConfig_Click(Object sender, RoutedEventArgs e)
		{
			programConfigurationWindow = new ProgramConfiguration();
			// Show is non-modal, so the main window stays usable while the configuration window is
			// open.
			programConfigurationWindow.Show();
		}
		private static void MnuExit_Click(Object sender, RoutedEventArgs e)
		{
			if (appInfo.CAAMainWindow == null) return;
			appInfo.CAAMainWindow.Close();			
		}
		private static void MnuSaveAs_Click(Object sender, RoutedEventArgs e)
		{
			fileManager.saveAsProject(false, "");
		}
		private static void MnuSave_Click(Object sender, RoutedEventArgs e)
		{
			fileManager.saveProject();
		}
		private static void MnuOpen_Click(Object sender, RoutedEventArgs e)
		{
			fileManager.openProject(true, null);
		}
		private static void MnuImport_Click(Object sender, RoutedEventArgs e)
		{
			fileManager.importProject();
		}
		private static void MnuNew_Click(Object sender, RoutedEventArgs e)
		{
			fileManager.newProject(false);
		}
		private static void MnuPrint_Click(Object sender, RoutedEventArgs e)
		{
			// Runs the same print routine as the icon toolbar, whose button visibility
			// syncPrintMenuItem mirrors.
			IconToolBar.Print();
		}
		private static void MnuAbout_Click(Object sender, RoutedEventArgs e)
		{
			var about = new helpAbout();
			about.Show();
		}
		private static void MnuContactDigitalSolutions_Click(Object sender, RoutedEventArgs e)
		{
			// Each help entry passes an address from configCommon to goToUrl.go. Contact us builds
			// its address through the ContactUs call.
			goToUrl.go(configCommon.ContactUs(false));
		}
		private static void MnuTutorials_Click(Object sender, RoutedEventArgs e)
		{
			goToUrl.go(configCommon.TutorialsURL);
		}
		private static void MnuFAQ_Click(Object sender, RoutedEventArgs e)
		{
			goToUrl.go(configCommon.FAQURL);
		}

		
	}
}
