/*
 * Connects the main window's menu to project file operations, printing, configuration, help links
 * and the about box, and keeps the menu's state in step with the rest of the program. setEvents
 * attaches the click handlers and, through eventsOn, subscribes to two static events: the
 * calculation state change and the project change. Every method that reads
 * DalsaVia.appInfo.CAAMainWindow returns early when it is null, so these events can fire before
 * the main window is registered. localize sets translated headers and tooltips through res.Str,
 * then re-applies the visibility of the configuration and print items.
 */
using System.Windows;
using System.Windows.Controls;
using CleanAgentAssistant.helpers;
using CleanAgentAssistant.windows;
using configNameSpace;
using BelsaVia;
using ZenbeRel;

namespace CleanAgentAssistant
{
  static class MenuBar
  {
    /// <summary>
    /// Replaced by a new ProgramConfiguration instance on each Configuration click; earlier windows
    /// are not closed here.
    /// </summary>
    public static Window programConfigurationWindow;

    public static void eventsOn()
    {
      // Unsubscribing first means repeated calls leave exactly one subscription per handler, so
      // each event still runs its handler once.
      eventsOff();

      xDesignManagerData.velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
      CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
    }

    static void eventsOff()
    {
      xDesignManagerData.velriRix.calculationStateChangedEvent -= velriRix_calculationStateChangedEvent;
      CleanAgentAssistant.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
    }

    static void velriRix_calculationStateChangedEvent()
    {
      if (DalsaVia.appInfo.CAAMainWindow == null) return;

      // The whole menu is disabled while a calculation is running and enabled again for any other
      // state, so file and configuration actions cannot start mid-calculation.
      DalsaVia.appInfo.CAAMainWindow.mainMenu.IsEnabled = Calculations.designManager.calcState != Calculations.eCalcStatus.running;
    }

    public static void localize()
    {
      if (DalsaVia.appInfo.CAAMainWindow == null)  return;


      DalsaVia.appInfo.CAAMainWindow.mnuFile.Header = res.Str("File");
      DalsaVia.appInfo.CAAMainWindow.mnuNew.Header = res.Str("New");
      DalsaVia.appInfo.CAAMainWindow.mnuNew.ToolTip = res.Str("Create a new project");
      DalsaVia.appInfo.CAAMainWindow.mnuOpen.ToolTip = res.Str("Open an existing project");
      DalsaVia.appInfo.CAAMainWindow.mnuOpen.Header = res.Str("Open");
      DalsaVia.appInfo.CAAMainWindow.mnuImport.Header = res.Str("Import");
      DalsaVia.appInfo.CAAMainWindow.mnuImport.ToolTip = res.Str("Import json data from OXEO estimator");
      DalsaVia.appInfo.CAAMainWindow.mnuSave.Header = res.Str("Save");
      DalsaVia.appInfo.CAAMainWindow.mnuSave.ToolTip = res.Str("Save");
      DalsaVia.appInfo.CAAMainWindow.mnuSaveAs.Header = res.Str("Save As");
      DalsaVia.appInfo.CAAMainWindow.mnuSaveAs.ToolTip = res.Str("Save to a different name");
      DalsaVia.appInfo.CAAMainWindow.mnuPrint.Header = res.Str("Print");
      DalsaVia.appInfo.CAAMainWindow.mnuExit.Header = res.Str("Exit");
      DalsaVia.appInfo.CAAMainWindow.mnuExit.ToolTip = res.Str("Have a nice day");

      DalsaVia.appInfo.CAAMainWindow.mnuConfig.Header = res.Str("Configuration");

      DalsaVia.appInfo.CAAMainWindow.mnuHelp.Header = res.Str("Help");
      DalsaVia.appInfo.CAAMainWindow.mnuFAQ.Header = res.Str("FAQ");
      DalsaVia.appInfo.CAAMainWindow.mnuTutorials.Header = res.Str("Tutorials");
      DalsaVia.appInfo.CAAMainWindow.mnuContactDigitalSolutions.Header = res.Str("Contact us");
      DalsaVia.appInfo.CAAMainWindow.mnuAbout.Header = res.Str("About");

      // The configuration item is shown only while a project is open; Collapsed also removes it
      // from the layout. FileManager_projectChangedEvent applies the same rule later.
      DalsaVia.appInfo.CAAMainWindow.mnuConfig.Visibility = fileManager.projectIsOpen ? Visibility.Visible : Visibility.Collapsed;
      syncPrintMenuItem();
    }

    public static void syncPrintMenuItem()
    {
      if (DalsaVia.appInfo.CAAMainWindow == null) return;
      // Chained assignment: the print menu item and its separator both copy the toolbar print
      // button's visibility. If the button is Collapsed, both are hidden, so the menu never offers
      // printing when the toolbar does not.
      DalsaVia.appInfo.CAAMainWindow.sepPrint.Visibility = DalsaVia.appInfo.CAAMainWindow.mnuPrint.Visibility = DalsaVia.appInfo.CAAMainWindow.btnPrint.Visibility;
    }

    /// <summary>
    /// Call this once per main window. Click handlers are added with += and never removed here, so
    /// a second call would run each menu action twice per click.
    /// </summary>
    public static void setEvents(MainWindow mainWindow)
    {
      eventsOn();

      mainWindow.mnuNew.Click += MnuNew_Click;
      mainWindow.mnuOpen.Click += MnuOpen_Click;
      mainWindow.mnuImport.Click += MnuImport_Click;
      mainWindow.mnuSave.Click += MnuSave_Click;
      mainWindow.mnuSaveAs.Click += MnuSaveAs_Click;
      mainWindow.mnuPrint.Click += MnuPrint_Click;
      mainWindow.mnuExit.Click += MnuExit_Click;

      mainWindow.mnuConfig.Click += MnuConfig_Click;

      mainWindow.mnuFAQ.Click += MnuFAQ_Click;
      mainWindow.mnuTutorials.Click += MnuTutorials_Click;
      mainWindow.mnuContactDigitalSolutions.Click += MnuContactDigitalSolutions_Click;
      mainWindow.mnuAbout.Click += MnuAbout_Click;

    }

    /// <summary>
    /// Both arguments are ignored. Every project change re-reads fileManager.projectIsOpen, so
    /// opening, closing or creating a project shows or hides the configuration item.
    /// </summary>
    static void FileManager_projectChangedEvent(string action, bool bInitial)
    {
      if (DalsaVia.appInfo.CAAMainWindow == null) return;
      DalsaVia.appInfo.CAAMainWindow.mnuConfig.Visibility = fileManager.projectIsOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    #region eventHandlers

    static void MnuConfig_Click(object sender, RoutedEventArgs e)
    {
      // Each click opens a new modeless configuration window, and the field keeps only the newest
      // one.
      programConfigurationWindow = new ProgramConfiguration();
      programConfigurationWindow.Show();
    }

    static void MnuExit_Click(object sender, RoutedEventArgs e)
    {
      if (DalsaVia.appInfo.CAAMainWindow == null) return;
      // Exit only asks the main window to close and does nothing when no main window is
      // registered.
      DalsaVia.appInfo.CAAMainWindow.Close();
    }

    static void MnuSaveAs_Click(object sender, RoutedEventArgs e)
    {
      fileManager.saveAsProject(false, "");
    }

    static void MnuSave_Click(object sender, RoutedEventArgs e)
    {
      fileManager.saveProject();
    }

    static void MnuOpen_Click(object sender, RoutedEventArgs e)
    {
      fileManager.openProject(true, null);
    }

    static void MnuImport_Click(object sender, RoutedEventArgs e)
    {
      fileManager.importProject();
    }

    static void MnuNew_Click(object sender, RoutedEventArgs e)
    {
      fileManager.newProject(false);
    }

    static void MnuPrint_Click(object sender, RoutedEventArgs e)
    {
      // Menu printing goes through the same IconToolBar.Print call as the toolbar, so both paths
      // behave the same.
      IconToolBar.Print();
    }

    static void MnuAbout_Click(object sender, RoutedEventArgs e)
    {
      new helpAbout().Show();
    }

    static void MnuContactDigitalSolutions_Click(object sender, RoutedEventArgs e)
    {
      // The address comes from configCommon at click time, not when the menu is built.
      goToUrl.go(configCommon.ContactUs(false));
    }

    static void MnuTutorials_Click(object sender, RoutedEventArgs e)
    {
      goToUrl.go(configCommon.TutorialsURL);
    }

    static void MnuFAQ_Click(object sender, RoutedEventArgs e)
    {
      goToUrl.go(configCommon.FAQURL);
    }

    #endregion
  }
}
