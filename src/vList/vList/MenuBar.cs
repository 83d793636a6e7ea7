/*
 * Wires and localizes the main window's menu, reaching the window through appInfo.CAAMainWindow.
 * localize sets every header from res.Str and decides which items show. setEvents attaches the
 * static click handlers, which forward to the fileManager project routines, the export and print
 * code, the configuration window and URL launchers. localize and syncPrintMenuItem do nothing
 * until the main window exists.
 */
using System;
using System.Windows;
using Zenvizo;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using vList.helpers;
using vListProgramConfiguration;
using static vList.helpers.fileManager;
using configNameSpace;
using xUtiltiesLibrary.ProductSelector;

namespace vList
{
    static class MenuBar
    {
        public static void localize()
        {
            if (appInfo.CAAMainWindow == null)
            {
                return;
            }
            appInfo.CAAMainWindow.mnuFile.Header = res.Str("File");
            appInfo.CAAMainWindow.mnuNew.Header = res.Str("New");
            appInfo.CAAMainWindow.mnuOpen.Header = res.Str("Open");
            appInfo.CAAMainWindow.mnuSave.Header = res.Str("Save");
            appInfo.CAAMainWindow.mnuSaveAs.Header = res.Str("Save As");
            appInfo.CAAMainWindow.mnuImport.Header = res.Str("Import");
            appInfo.CAAMainWindow.mnuImportMultiplePdfs.Header = res.Str("Import Multiple PDFs...");
            appInfo.CAAMainWindow.mnuExport.Header = res.Str("Export");
            appInfo.CAAMainWindow.mnuPrint.Header = res.Str("Print");
            appInfo.CAAMainWindow.mnuExit.Header = res.Str("Exit");
            appInfo.CAAMainWindow.mnuConfig.Header = res.Str("Configuration");
            appInfo.CAAMainWindow.mnuHelp.Header = res.Str("Help");
            appInfo.CAAMainWindow.mnuFAQ.Header = res.Str("FAQ");
            appInfo.CAAMainWindow.mnuTutorials.Header = res.Str("Tutorials");
            appInfo.CAAMainWindow.mnuContactDigitalSolutions.Header = res.Str("Contact us");
            appInfo.CAAMainWindow.mnuAbout.Header = res.Str("About");
            // Import and Import Multiple PDFs are collapsed when running inside Revit and visible
            // otherwise. With isRevit true, as appInfo sets it, both are hidden.
            appInfo.CAAMainWindow.mnuImport.Visibility = appInfo.CAAMainWindow.mnuImportMultiplePdfs.Visibility = appInfo.isRevit ? Visibility.Collapsed : Visibility.Visible;
            syncPrintMenuItem();
        }
        public static void syncPrintMenuItem()
        {
            if (appInfo.CAAMainWindow == null)
            {
                return;
            }
            // Chained assignment copies the toolbar's btnPrint visibility to mnuPrint and then to
            // sepPrint, so the menu item and its separator show or hide together with the toolbar
            // button.
            appInfo.CAAMainWindow.sepPrint.Visibility = appInfo.CAAMainWindow.mnuPrint.Visibility = appInfo.CAAMainWindow.btnPrint.Visibility;
        }
        /// <summary>
        /// The handlers are static and take the window from appInfo rather than from sender. Each
        /// call adds one more subscription per item.
        /// </summary>
        public static void setEvents(MainWindow mainWindow)
        {
            mainWindow.mnuNew.Click += MnuNew_Click;
            mainWindow.mnuOpen.Click += MnuOpen_Click;
            mainWindow.mnuSave.Click += MnuSave_Click;
            mainWindow.mnuSaveAs.Click += MnuSaveAs_Click;
            mainWindow.mnuImport.Click += MnuImport_Click;
            mainWindow.mnuImportMultiplePdfs.Click += MnuImportMultiplePdfs_Click;
            mainWindow.mnuExport.Click += MnuExport_Click;
            mainWindow.mnuPrint.Click += MnuPrint_Click;
            mainWindow.mnuExit.Click += MnuExit_Click;
            mainWindow.mnuConfig.Click += MnuConfig_Click;
            mainWindow.mnuFAQ.Click += MnuFAQ_Click;
            mainWindow.mnuTutorials.Click += MnuTutorials_Click;
            mainWindow.mnuContactDigitalSolutions.Click += MnuContactDigitalSolutions_Click;
            mainWindow.mnuAbout.Click += MnuAbout_Click;
        }

        private static void MnuImportMultiplePdfs_Click(object sender, RoutedEventArgs e)
        {
            fileManager.importMultiplePdfs();
        }

        private static void MnuExport_Click(object sender, RoutedEventArgs e)
        {
            // A failing export is logged as fatal and swallowed, so the menu click never throws.
            // prjFileName comes from the static fileManager import.
            try
            {
                LANVOZO.ImportExport.export(prjFileName);
            }
            catch(Exception ex)
            {
                log.fatal(log.eApp.vList, "Export error :" + ex.Message);
            }
        }

        private static void MnuImport_Click(object sender, RoutedEventArgs e)
        {
            // Import runs the same openProject(true) call as Open.
            openProject(true);
        }

        private static void MnuConfig_Click(object sender, RoutedEventArgs e)
        {
            // The configuration window is created on first use, and that same instance is shown
            // and brought to the front on later clicks.
            if (appInfo.programConfigurationWindow == null)
            {
                appInfo.programConfigurationWindow = new ProgramConfiguration();
            }
            appInfo.programConfigurationWindow.Show();
            appInfo.programConfigurationWindow.Activate();
        }


        private static void MnuExit_Click(object sender, RoutedEventArgs e)
        {
            // Closes only the main window. When the window was opened through
            // RevitTools.ShowMainWindow, its Closed handler then clears appInfo.CAAMainWindow.
            appInfo.CAAMainWindow.Close();
        }

        private static void MnuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            saveAsProject(false, "");
        }

        private static void MnuSave_Click(object sender, RoutedEventArgs e)
        {
            saveProject();
        }

        private static void MnuOpen_Click(object sender, RoutedEventArgs e)
        {
            openProject(true);
        }
        private static void MnuNew_Click(object sender, RoutedEventArgs e)
        {
            newProject();
        }

        private static void MnuPrint_Click(object sender, RoutedEventArgs e)
        {
            // Uses the toolbar's print routine, so printing from the menu and from the toolbar do
            // the same thing.
            IconToolBar.Print();
        }
        private static void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            // A new non-modal About window is created on each click.
            windows.helpAbout hp = new windows.helpAbout();
            hp.Show();
        }

        private static void MnuContactDigitalSolutions_Click(object sender, RoutedEventArgs e)
        {
            // The contact address is picked by config_vList.isEMEA and opened through goToUrl.go.
            goToUrl.go(configCommon.ContactUs(config_vList.isEMEA));
        }

        private static void MnuTutorials_Click(object sender, RoutedEventArgs e)
        {
            goToUrl.go(configCommon.TutorialsURL);
        }


        private static void MnuFAQ_Click(object sender, RoutedEventArgs e)
        {
            goToUrl.go(configCommon.FAQURL);
        }

    }
}
