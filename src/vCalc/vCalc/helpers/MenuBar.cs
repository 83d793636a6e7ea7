/*
 * Fills in the main window's menu headers with localized text and connects each menu item to a
 * handler that passes the command on to fileManager, IconToolBar, the configuration or About
 * window, or a web page. localize reads the main window from appInfo, so it must run after that
 * window is registered there. It ends by matching the print entry to the toolbar print button.
 * Apart from the configWindow handle, the handlers keep no state of their own.
 */
using System.Windows;
using DalsaVia;
using vCalc.Dialogs;
using vCalc.configuration;

namespace vCalc.helpers
{
	static class MenuBar
		{
			// This is a handle to the open configuration window, so we don't open multiple
			public static Window configWindow;
			 



			/// <summary>
			/// Each header comes from res.Str keyed by its English text; the print item is synced
			/// last because its visibility follows btnPrint rather than a string.
			/// </summary>
			public static void localize()
			{
				MainWindow mainWindow = DalsaVia.appInfo.mainWindow;

				mainWindow.mnuFile.Header = ZenbeRel.res.Str("File");
				mainWindow.mnuNew.Header = ZenbeRel.res.Str("New");
				mainWindow.mnuOpen.Header = ZenbeRel.res.Str("Open");
				mainWindow.mnuSave.Header = ZenbeRel.res.Str("Save");
				mainWindow.mnuSaveAs.Header = ZenbeRel.res.Str("Save As");
				mainWindow.mnuPrint.Header = ZenbeRel.res.Str("Print");
				mainWindow.mnuExit.Header = ZenbeRel.res.Str("Exit");
				mainWindow.mnuConfig.Header = ZenbeRel.res.Str("Configuration");
                mainWindow.mnuHelp.Header = ZenbeRel.res.Str("Help");
                mainWindow.mnuFAQ.Header = ZenbeRel.res.Str("FAQ");
                mainWindow.mnuTutorials.Header = ZenbeRel.res.Str("Tutorials");
                mainWindow.mnuContactDigitalSolutions.Header = ZenbeRel.res.Str("Contact us");
                mainWindow.mnuAbout.Header = ZenbeRel.res.Str("About");

				syncPrintMenuItem();
			}

			public static void syncPrintMenuItem()
            {
                MainWindow mainWindow = DalsaVia.appInfo.mainWindow;
                // Returns quietly when called before the main window is registered in appInfo.
                if (mainWindow == null)
                    return;
                // Chained assignment: the toolbar button's Visibility is copied to the print menu
                // item and then to its separator, so hiding btnPrint hides both.
                mainWindow.sepPrint.Visibility = mainWindow.mnuPrint.Visibility = mainWindow.btnPrint.Visibility;
            }

            /// <summary>
            /// Each call adds one more subscription per item, so calling it twice would run every
            /// handler twice per click.
            /// </summary>
            public static void setEvents(MainWindow mainWindow)
			{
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

            private static void MnuConfig_Click(object sender, RoutedEventArgs e)
            {
                // A WPF window cannot be shown again once closed, so a new ProgramConfiguration is
                // built after the previous one reports closed; otherwise the existing instance is
                // shown again.
                if (ProgramConfiguration.isClosed)
                    configWindow = new ProgramConfiguration();
                configWindow.Show();
            }

            private static void MnuExit_Click(object sender, RoutedEventArgs e)
            {
                DalsaVia.appInfo.mainWindow.Close();
            }

            private static void MnuSaveAs_Click(object sender, RoutedEventArgs e)
            {
                // false means not closing down, so after the copy the new file is opened as the
                // current project.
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
                fileManager.newProject();
            }

            private static void MnuPrint_Click(object sender, RoutedEventArgs e)
            {
                IconToolBar.Print();
            }

            private static void MnuAbout_Click(object sender, RoutedEventArgs e)
            {
                // A new modeless About window is created on each click.
                helpAbout HA = new helpAbout();
                HA.Show();
            }

            private static void MnuContactDigitalSolutions_Click(object sender, RoutedEventArgs e)
            {
                // The contact address depends on the configHA.isEMEA flag.
                BelsaVia.goToUrl.go(configNameSpace.configCommon.ContactUs(configNameSpace.configHA.isEMEA));
            }

            private static void MnuTutorials_Click(object sender, RoutedEventArgs e)
            {
                BelsaVia.goToUrl.go(configNameSpace.configCommon.TutorialsURL);
            }

            private static void MnuFAQ_Click(object sender, RoutedEventArgs e)
            {
                BelsaVia.goToUrl.go(configNameSpace.configCommon.FAQURL);
            }
        }
    }
