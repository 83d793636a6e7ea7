/*
 * Checks that a report can be produced and, if so, launches rendaDex.exe on the current project
 * file without blocking the UI. Each failed prerequisite shows a message and returns before
 * anything changes. While the external process runs, the main window is disabled, and closing the
 * project or the window kills the process. A background task waits for exit, then runs a once-only
 * cleanup that unhooks the handlers and re-enables the window unless a stop was requested.
 */
using CleanAgentAssistant;
using CleanAgentAssistant.helpers;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using BelsaVia;
using ZenbeRel;

namespace vReportsNamespace
{
   public class Report
   {
      public static void run()
      {
         string szFileName = fileManager.prjFileName;

         // check that rendaDex.exe exists at the vikingExePath
         string szRendaDexPath = Path.Combine(configCommon.vikingExePath, "rendaDex.exe");
         if (!File.Exists(szRendaDexPath))
         {
            MsgBox.Show(string.Format(res.Str("Could not find rendaDex.exe at: {0}"), szRendaDexPath)
               , MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // check that calculations are done
         if (Calculations.designManager.calcState == Calculations.eCalcStatus.outofDate)
         {
            MsgBox.Show(res.Str("Hydraulic calculations are out of date. Please run the calculations before generating reports.")
               , MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // check that zone calculations are done
         if (xDesignManagerData.table.selneRix.isMultiZone)
         {
            List<string> missingZones = [];
            foreach (DataRow row in xDesignManagerData.table.selneRix.dtZone.Rows)
            {
               long zoneId = (long)row["id"];
               // Any zone whose pipeFlow.read result is nonzero counts as missing, and all missing
               // names are reported in one message.
               if (xDesignManagerData.table.pipeFlow.read(zoneId) != 0)
               {
                  missingZones.Add((string)row["name"]);
               }
            }
            if (missingZones.Count > 0)
            {
               MsgBox.Show(string.Format(res.Str("Please calculate all zones before running reports. Missing calculations for zone(s): {0}"), string.Join(", ", missingZones))
                  , MessageBoxButtons.OK, MessageBoxIcon.Information);
               return;
            }
         }

         // check that tanks are defined
         if (xDesignManagerData.table.flask.row == null)
         {
            MsgBox.Show(res.Str("Please define tanks before running reports")
               , MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // check that nozzles are defined
         if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
         {
            MsgBox.Show(res.Str("Please define nozzles before running reports")
               , MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // These locals are shared by the local functions and lambdas below; killRequested and
         // cleanedUp are ints so Interlocked can set them from both the UI thread and the waiting
         // task.
         MainWindow? mw = DalsaVia.appInfo.CAAMainWindow;
         Process? process = null;
         int killRequested = 0;
         int cleanedUp = 0;
         fileManager.projectChangedDelegate? fileManagerChangedHandler = null;
         CancelEventHandler? closingHandler = null;

         void RequestStopProcess()
         {
            // The flag is set before killing, so cleanup leaves the window disabled even if the
            // process has already exited or Kill throws.
            Interlocked.Exchange(ref killRequested, 1);
            try
            {
               if (process != null && !process.HasExited)
               {
                  process.Kill();
               }
            }
            catch
            {
               // Ignore errors when killing process
            }
         }

         void CleanupReportRun()
         {
            // Exchange returns the previous value, so cleanup runs at most once whether it is
            // reached from the waiting task, the null-process path or the catch block.
            if (Interlocked.Exchange(ref cleanedUp, 1) != 0)
            {
               return;
            }

            fileManager.projectChangedEvent -= fileManagerChangedHandler;
            if (mw != null)
            {
               mw.Closing -= closingHandler;
               if (!mw.Dispatcher.HasShutdownStarted && !mw.Dispatcher.HasShutdownFinished)
               {
                  // Cleanup normally runs on the waiting task's thread, so enabling the window is
                  // posted to its dispatcher. Posting is skipped once the dispatcher is shutting
                  // down.
                  mw.Dispatcher.BeginInvoke(() =>
                  {
                     // If the user closed the parent window while rendaDex was running, keep the parent disabled.
                     if (Interlocked.CompareExchange(ref killRequested, 0, 0) == 0)
                     {
                        mw.IsEnabled = true;
                     }
                  });
               }
            }
         }

         try
         {
            if (mw != null)
            {
               mw.IsEnabled = false;
            }
            res.waitCursor();

            fileManagerChangedHandler = (action, bInitial) =>
            {
               if (action == "close")
               {
                  RequestStopProcess();
               }
            };

            closingHandler = (sender, e) =>
            {
               RequestStopProcess();
            };

            // Handlers are attached before the process starts, so a close during launch still sets
            // killRequested.
            fileManager.projectChangedEvent += fileManagerChangedHandler;
            if (mw != null)
            {
               mw.Closing += closingHandler;
            }

            // The project path is quoted so that a path with spaces stays one argument, and the
            // working directory is the executable's folder.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
               FileName = szRendaDexPath,
               Arguments = "\"" + szFileName + "\" ",
               UseShellExecute = true,
               WorkingDirectory = Path.GetDirectoryName(szRendaDexPath)
            };

            // Process.Start returns null when no new process is started; cleanup then unhooks the
            // handlers and re-enables the window.
            process = Process.Start(startInfo);
            if (process == null)
            {
               CleanupReportRun();
               return;
            }

            // If the user requested to stop before we attached, honor it immediately.
            if (Interlocked.CompareExchange(ref killRequested, 0, 0) != 0)
            {
               RequestStopProcess();
            }

            // The task is discarded, so run returns at once; the task disposes the process only
            // after cleanup.
            _ = Task.Run(() =>
            {
               try
               {
                  process.WaitForExit();
               }
               finally
               {
                  CleanupReportRun();
                  process.Dispose();
               }
            });
         }
         catch (Exception ex)
         {
            // Launch errors are logged, not rethrown, and cleanup still unhooks the handlers.
            CleanupReportRun();
            log.fatal(log.eApp.CAA, $"Failed to launch rendaDex: {ex.Message}");
         }
      }
   }
}
