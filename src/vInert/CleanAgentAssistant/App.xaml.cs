/*
 * Starts the desktop application by setting the culture, assigning appInfo.rt and starting the
 * log, then runs startup.check and shuts down with exit code 1 if it fails. If the first
 * command-line argument is exactly "SLG", a SupplyLayoutGenerator window opens; otherwise support
 * data is loaded and the main window opens. RevitThings gives fixed desktop-mode answers for the
 * Revit guid and isDesktop.
 */
using System;
using System.Windows;
using configNameSpace;

using BelsaVia;

using CleanAgentAssistant.Managers;
using DalsaVia;

using ZenbeRel;
using FenmeRia;

namespace CleanAgentAssistant
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            res.setCulture(configCAA.language, false);
            appInfo.rt = new RevitCmdNameSpace.RevitInfo();
            log.init(configCAA.titleCAA);
            if (!startup.check())
            {
                // Exit code 1 marks a failed startup check, and the return keeps any window from
                // being created.
                Current.Shutdown(1);
                return;
            }
            // GetCommandLineArgs puts the executable path at index 0, so a length above 1 means at
            // least one user argument.
            if (Environment.GetCommandLineArgs().Length > 1)
            {
                log.info(log.eApp.viking, "GetCommandLineArgs" + Environment.GetCommandLineArgs().Length.ToString() + " " + Environment.GetCommandLineArgs()[1]);
            }
            Window win = null;
            // The comparison is exact and case-sensitive, so "slg" opens the main window instead.
            if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "SLG")
            {
                win = new SupplyLayoutGenerator(0);
            }
            else
            {
                // Support data is loaded only on the main-window path, before that window is
                // built.
                supportData.getSupportData_CAA2(false);
                win = new CleanAgentAssistant.MainWindow();
            }
            win.Show();
        }
    }

    public class RevitThings
    {
        public static object uiapp { get; set; }
        public static object uidoc { get; set; }

        public bool addInManager { get; set; }
        public MainWindow designManagerWindow { get; set; }
        public xWizard.xWizardFrame wizardWindow { get; set; }

        public string getRevitGuid()
        {
            return "desktop";
        }
        public string getProjectPath()
        {
            return ProjectPath.getProjectPathHash();
        }
        public bool isDesktop { get; } = true;
    }
}
