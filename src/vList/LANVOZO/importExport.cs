/*
 * Runs project import and export through an external helper executable and reopens the resulting
 * project afterwards. `import` and `export` share one sequence: check the license, close the
 * current project and tables, disable the main window and show a wait cursor, call `run`, restore
 * the UI, record a tracking event, then open the resulting project. `run` launches the helper and
 * blocks the calling thread until it exits. Every stage returns an int status: negative values
 * come from the wrappers, and `run` returns 1, 2 or the helper's own exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZenbeRel;
using vListData;
using vList;
using vList.helpers;
using configNameSpace;
using BelsaVia;
using BelsaVia.Network;

namespace LANVOZO
{
    static class ImportExport
    {

        /// <summary>
        /// Process handle shared by every call to `run`; each call disposes the previous instance
        /// before creating a new one.
        /// </summary>
        private static Process process;
        
        /// <summary>
        /// Returns -4 when unlicensed, the nonzero status from `run` on failure, and otherwise the
        /// result of opening the produced .vlist project.
        /// </summary>
        public static int import(string lanvozoPath, string import_type = "import")
        {

            License.authorizeAll(false);

            if (!License.isVListValid)
            {
                MsgBox.Show("Importing is not authorized.\n\nContact your Viking sales representative for vList authorization.\n\nIf you have been authorized, please make sure your internet connection is working, then restart " , MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return -4;
            }

            int ret;



            // Read before the project is closed, so the network location of the project that is
            // open now is the one passed to the helper and reopened afterwards.
            string vListNetworkPath = fileManager.isNetworkFile && fileManager.prjFileNameNetwork != null ? fileManager.prjFileNameNetwork : "";

            fileManager.closeProject();
            table.close();
            res.waitCursor();
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.IsEnabled = false;
            }

            // The exception is caught here so the cursor and window are always restored below.
            try
            {
                // For import the network path takes the pathDest slot and the networkPath argument
                // stays empty.
                ret = run(import_type, lanvozoPath, vListNetworkPath);
            }
            catch (Exception exc)
            {
                ret = -1;
                log.info(log.eApp.vList, "Error running import " + exc.Message);
            }


            res.normalCursor();
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.IsEnabled = true;
            }


            // On failure the project is left closed and nothing is tracked.
            if (ret != 0)
            {
                return ret;
            }

            fileManager.prjFileName = Path.ChangeExtension(lanvozoPath, ".vlist");


            new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId,
                    DalsaVia.appInfo.isDesktop ? "D" : "R",
                    "Import", "", DalsaVia.appInfo.rt.getProjectPath());



            // The .vlist is expected beside the source file, for example C:\a\job.lanvozo opens
            // C:\a\job.vlist.
            return fileManager.openProject(false, Path.ChangeExtension(vListNetworkPath == "" ? lanvozoPath : vListNetworkPath,".vlist"));


        }

        /// <summary>
        /// Returns -2 when there is nothing to export and -4 when unlicensed. Otherwise it returns
        /// the result of reopening the project, whatever the helper returned.
        /// </summary>
        public static int export(string vListPath, string lanvozoPath = "")
        {

            // && binds tighter than ||, so this reads isNotOpened || (all three empty). An open
            // project whose only rows are hangers still exports.
            if (fileManager.isNotOpened || table.weldLines.isEmptyCheck() && table.threadLines.isEmptyCheck() && table.hangers.isEmptyCheck())
            {
                MsgBox.Show("Nothing to export!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return -2;
            }

            License.authorizeAll(false);

            if (!License.isVListValid)
            {
                MsgBox.Show("Exporting is not authorized.\n\nContact your Viking sales representative for vList authorization.\n\nIf you have been authorized, please make sure your internet connection is working, then restart ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return -4;
            }

            int ret;

            string vListNetworkPath = fileManager.isNetworkFile && fileManager.prjFileNameNetwork != null ? fileManager.prjFileNameNetwork : "";

            // The project is closed before the helper runs and is reopened at the end.
            fileManager.close(false, true);
            table.close();

            res.waitCursor();
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.IsEnabled = false;
            }

            try
            {
                ret =  run("export", vListPath, lanvozoPath, vListNetworkPath);
            }
            catch (Exception exc)
            {
                ret = -1;
                log.info(log.eApp.vList, "Error running export " +exc.Message);
            }


            res.normalCursor();
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.IsEnabled = true;
            }

            // Tracking is recorded only when ret is 0.
            if (ret == 0)
            {

                new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId,
                        DalsaVia.appInfo.isDesktop ? "D" : "R",
                        "Export", "", DalsaVia.appInfo.rt.getProjectPath());
            }


            // A network-located project is reopened from its network path, not from the local
            // vListPath.
            return fileManager.openProject(false, vListNetworkPath != "" ? vListNetworkPath : vListPath);

        }



        /// <summary>
        /// Builds a command line of the verb followed by three quoted paths, e.g. run("import",
        /// "C:\a\job.lanvozo") gives: import "C:\a\job.lanvozo" "" "". It then polls until the
        /// helper exits. Returns 1 if starting or polling throws, 2 when the wait limit branch
        /// kills the helper, otherwise the helper's exit code.
        /// </summary>
        public static int run(string type, string pathSource, string pathDest = "", string networkPath = "")
        {

            try
            {

                if (process != null) process.Dispose();
                process = new Process();


                process.StartInfo.FileName = Path.Combine(configNameSpace.configCommon.vikingExePath, "vListImportExport.exe");
                process.StartInfo.Arguments = type + " \"" + pathSource + "\" \"" + pathDest + "\" \"" + networkPath + "\"";
                process.StartInfo.ErrorDialog = true;
                process.StartInfo.WorkingDirectory = configNameSpace.configCommon.vikingExePath;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Shell execute is used to start the helper with a hidden window style.
                process.StartInfo.UseShellExecute = true;


                log.info(log.eApp.vList,"Start  " + process.StartInfo.FileName + process.StartInfo.Arguments);


                process.Start();

                int timeOfWait = 0;


                // Polls every 500 ms on the caller's thread, so the caller stays blocked until the
                // helper finishes.
                while (!process.HasExited)
                {

                    Thread.Sleep(500);

                    if (process.HasExited)
                    {
                        break;
                    }

                    // Past the wait limit the helper is killed if it is still running, and 2 is
                    // returned instead of an exit code.
                    if (timeOfWait > 60)
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                        return 2;
                    }

                }

            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.vList, "vListImportExport error=" + exc.ToString(), true);
                return 1;

            }

            // Reached only after the loop sees the process exit, so ExitCode is available.
            return process.ExitCode;

        }

    }
}
