/*
 * Sets the UI culture and logging, runs a startup check that can end the process with exit code 1,
 * and applies upgrades. It then picks the first window from the first command-line argument. "CM",
 * "CMV" and "CMC" open a ComponentMgr, and the last two also set CurrentOwner. Any other argument
 * opens MainWindow and is treated as a project file, unless it starts with TEST. Before the window
 * is shown, components are merged if the support-data call returns zero.
 */
using System;
using System.IO;
using System.Windows;
using BelsaVia;
using ZenbeRel;
using vMerge;


namespace vCalc
{
    public partial class App : Application
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // Handle the Startup event of the application.

            res.setCulture(
                configNameSpace.configHA.language
                , false
            );
            
            log.init(
                configNameSpace.configHA.title
            );
            log.info(log.eApp.app,"Current directory:" + Directory.GetCurrentDirectory());
            // Shutdown does not end this method, so the return is what stops the upgrades and
            // window creation from running after a failed check.
            if (startup.check() == false)
            {
              Current.Shutdown(1);
              return;
            }
            
            var arguementIfAny = "";
            Upgrade.workFolder();
            Upgrade.registry();
            // Index 0 of GetCommandLineArgs is the program path, so a length above 1 means the
            // user passed at least one argument.
            if (Environment.GetCommandLineArgs().Length > 1)
            {
                log.info(log.eApp.app,"GetCommandLineArgs" + Environment.GetCommandLineArgs().Length + " "+ Environment.GetCommandLineArgs()[1]);
            }
            Window startWindow;
            // These comparisons are case-sensitive, so "cm" falls through to the MainWindow branch
            // and is then treated as a project file name.
            if (
                (Environment.GetCommandLineArgs().Length > 1) &&
                (Environment.GetCommandLineArgs()[1] == "CM")
            )
            {
                BelsaVia.ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);
                vCalcData.table.openComponent(
                    true
                );

                 startWindow = new vCalc.Managers.ComponentMgr(null);
            }
            else if (
                (Environment.GetCommandLineArgs().Length > 1) &&
                (Environment.GetCommandLineArgs()[1] == "CMV")
            )
            {
                configNameSpace.configHA.CurrentOwner = "V";
                vCalcData.table.openComponent(
                    true
                );
                BelsaVia.ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);
                startWindow = new vCalc.Managers.ComponentMgr(null);
            }
            else if (
                (Environment.GetCommandLineArgs().Length > 1) &&
                (Environment.GetCommandLineArgs()[1] == "CMC")
            )
            {
                configNameSpace.configHA.CurrentOwner = "C";;
                vCalcData.table.openComponent(
                    true
                );
                BelsaVia.ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);
                startWindow = new vCalc.Managers.ComponentMgr(null);
            }
            else
            {
                startWindow = new MainWindow();
                if (Environment.GetCommandLineArgs().Length > 1)
                {
                    arguementIfAny = Environment.GetCommandLineArgs()[1];
                }
                // ToUpper makes this test case-insensitive, so "test" and "TestRun" both clear the
                // argument and no project is opened.
                if (arguementIfAny.ToUpper().StartsWith("TEST"))
                {
                    arguementIfAny = "";
                }
            }
            // This runs for every branch, including the component-manager starts, and before any
            // window is visible.
            if (vCalcData.supportDataHA.getSupportData_Components(true) == 0)
            {
                vMerge.MergeMain.mergeVikingComponents();
            }
            // Only the MainWindow branch sets arguementIfAny, so the component-manager starts
            // never open a project here.
            if (arguementIfAny != "" )
            {
                vCalc.helpers.fileManager.openProject(true,arguementIfAny);
            }
            startWindow.Show();
        }
    }
}
