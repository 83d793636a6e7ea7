/*
 * Launches the external report manager for the current project and waits for it to finish. run
 * first checks that the project has a name and saves the report options file that the launched
 * program is given. It then closes the data tables, starts the program and polls until it exits.
 * Finally it re-enables the main window and reopens the tables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zenvizo;
using DalsaVia;
using BelsaVia;
using vList.helpers;
using vListReports.reports.common;
using static vList.helpers.fileManager;
using configNameSpace;
using vListData;
using table = vListData.table;
using ZenbeRel;
using vListDockedPannels;
using System.Windows;

namespace vList
{
    static class Report
    {
        /// <summary>
        /// Kept between calls so the previous run's Process object is disposed before a new one is
        /// created.
        /// </summary>
        static Process process;
        public static void run()
        {
            try
            {
                // A null, empty or whitespace-only name, such as "  ", stops the run before
                // anything is saved or closed.
                if (vListData.table.project.ProjectName == null || vListData.table.project.ProjectName.Trim().Length == 0)
                {
                    MessageBox.Show("Your project does not have a name." + Environment.NewLine + "Please name it and try again.", "Project Name Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ReNumber.Show();
                
                
                // Save the options
                Options.read(configCommon.vListReportJson);
                Options.save(Options.eSource.vList, prjFileName, appInfo.rt.getProjectPath(),
                    table.project.Location, table.project.ProjectName, table.project.ProjectNumber, table.project.IncludeCapsPlugs, table.project.CapsMinLen);
                // The tables stay closed for the whole wait and are reopened at the end of run,
                // also after an exception.
                table.close();
                process?.Dispose();
                process = new Process();
                process.StartInfo.FileName = Path.Combine(configCommon.vikingExePath, "vListReportManager.exe");
                // The report program reads the options file saved above, which names the project.
                process.StartInfo.Arguments = "\"" + configCommon.vListReportJson + "\"";
                process.StartInfo.ErrorDialog = true;
                process.StartInfo.WorkingDirectory = configCommon.vikingExePath;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                process.StartInfo.UseShellExecute = true;
                log.info(log.eApp.vList, "Start  " + process.StartInfo.FileName + process.StartInfo.Arguments);
                process.Start();
                if (appInfo.CAAMainWindow != null)
                {
                    // The main window is disabled while the report runs. It is re-enabled after
                    // the loop or after any exception.
                    appInfo.CAAMainWindow.IsEnabled = false;
                }
                int count = 0;
                // Polls every 500 ms on the calling thread, which stays blocked until the report
                // process exits.
                while (!process.HasExited)
                {
                    Thread.Sleep(500);
                    if (process.HasExited)
                    {
                        break;
                    }
                    if (count > 60)
                    {
                        if (process.HasExited)
                        {
                            break;
                        }
                        process.Kill();
                        break;
                    }
                }
                
            }
            catch (Exception ex)
            {

                log.fatal(log.eApp.vList, "runReport error=" + ex.ToString());

            }
            if (appInfo.CAAMainWindow != null)
            {
                appInfo.CAAMainWindow.IsEnabled = true;
            }
            table.reopen();
        }
    }
}
