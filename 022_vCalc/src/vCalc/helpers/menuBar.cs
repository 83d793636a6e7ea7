/*
 * Sets the main window's menu headers from res.Str and wires each menu item's Click to a handler
 * that hands off to fileManager, IconToolBar, a dialog or an external page. The print menu item
 * and its separator follow the toolbar print button's visibility. setEvents uses +=, so calling it
 * twice on one window attaches every handler twice.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using configNameSpace;
using log = BelsaVia.log;
using MsgBox = BelsaVia.MsgBox;
using ZenbeRel;

namespace vCalc.helpers
{
   using static Testing.Tests;
   internal static class MenuBar
   {
      /// <summary>
      /// Holds the configuration window so the menu can show an existing one again instead of
      /// creating another.
      /// </summary>
      public static Window configWindow = null;
      public static void localize()
      {
         // Unlike syncPrintMenuItem, this does not check for null, so the main window must exist
         // before localize runs.
         MainWindow mw = DalsaVia.appInfo.mainWindow;
         mw.mnuFile.Header = res.Str("File");
         mw.mnuNew.Header = res.Str("New");
         mw.mnuOpen.Header = res.Str("Open");
         mw.mnuSave.Header = res.Str("Save");
         mw.mnuSaveAs.Header = res.Str("Save As");
         mw.mnuPrint.Header = res.Str("Print");
         mw.mnuExit.Header = res.Str("Exit");
         mw.mnuConfig.Header = res.Str("Configuration");
         mw.mnuHelp.Header = res.Str("Help");
         mw.mnuFAQ.Header = res.Str("FAQ");
         mw.mnuTutorials.Header = res.Str("Tutorials");
         mw.mnuContactDigitalSolutions.Header = res.Str("Contact us");
         mw.mnuAbout.Header = res.Str("About");
         syncPrintMenuItem();
      }
      public static void syncPrintMenuItem()
      {
         MainWindow mw = DalsaVia.appInfo.mainWindow;
         if (mw == null) return;
         // The menu item and its separator take the toolbar print button's visibility, so print is
         // shown or hidden in both places together. Call this again after btnPrint.Visibility
         // changes.
         mw.sepPrint.Visibility = mw.mnuPrint.Visibility = mw.btnPrint.Visibility;
      }
      public static void setEvents(MainWindow mainWindow)
      {
         //menu events
         mainWindow.mnuNew.Click += MnuNew_Click;
         mainWindow.mnuOpen.Click += MnuOpen_Click;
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
      //---------- Event handlers --------
      /// <summary>
      /// The configuration window is a modeless window.
      /// Create a new one when the window is not initialized or user has closed it.
      /// </summary>
      private static void MnuConfig_Click(object sender, RoutedEventArgs e)
      {
         // A new window is created only when ProgramConfiguration reports that it is closed;
         // otherwise the stored configWindow is shown again.
         if (vCalc.configuration.ProgramConfiguration.isClosed)
         {
            configWindow = new vCalc.configuration.ProgramConfiguration();
         }
         configWindow.Show();
      }
      private static void MnuExit_Click(object sender, RoutedEventArgs e)
      {
         DalsaVia.appInfo.mainWindow.Close();
      }
      private static void MnuSaveAs_Click(object sender, RoutedEventArgs e)
      {
         // false means not shutting down, so the saved copy is reopened as the current project.
         fileManager.saveAsProject(false);
      }
      private static void MnuSave_Click(object sender, RoutedEventArgs e)
      {
         fileManager.saveProject();
      }
      private static void MnuOpen_Click(object sender, RoutedEventArgs e)
      {
         fileManager.openProject();
      }
      private static void MnuNew_Click(object sender, RoutedEventArgs e)
      {
         // An empty path means the default new.vdb in the work folder.
         fileManager.newProject("");
      }
      private static void MnuPrint_Click(object sender, RoutedEventArgs e)
      {
         IconToolBar.Print();
      }
      private static void MnuAbout_Click(object sender, RoutedEventArgs e)
      {
         new vCalc.Dialogs.helpAbout().Show();
      }
      private static void MnuContactDigitalSolutions_Click(object sender, RoutedEventArgs e)
      {
         // The contact page depends on the configured region flag.
         BelsaVia.goToUrl.go(configCommon.ContactUs(configHA.isEMEA));
      }
      private static void MnuTutorials_Click(object sender, RoutedEventArgs e)
      {
         BelsaVia.goToUrl.go(configCommon.TutorialsURL);
      }
      private static void MnuFAQ_Click(object sender, RoutedEventArgs e)
      {
         BelsaVia.goToUrl.go(configCommon.FAQURL);
      }

   }
}
