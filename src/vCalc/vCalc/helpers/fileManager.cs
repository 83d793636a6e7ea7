/*
 * Manages the single current project database: creating it from a template, opening it, saving it
 * under a new name and closing it, with all state held in static fields. prjFileName names the
 * open .vdb file and is empty when nothing is open. newProjectPath remembers the scratch file of
 * the latest new project, which close treats as unsaved. newProject and openProject both end in
 * initProject, which opens and reads the tables and raises projectChangedEvent. saveAsProject
 * copies the closed file and passes the copy to openProject through appInfo.prjOpenFileName.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using vCalcData;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using configNameSpace;
using RevitCmdNameSpace;
using vCalc.Testing;

namespace vCalc.helpers
{
    internal static class fileManager
    {
        /// <summary>
        /// Holds the target of the latest newProject call; close compares prjFileName with it to
        /// choose between a plain save and asking for a new name.
        /// </summary>
        public static string newProjectPath = "";
        public static string prjFileName { get; set; } = null;
        /// <summary>
        /// True until the first successful initProject or newProject, and passed to
        /// projectChangedEvent subscribers as their first argument.
        /// </summary>
        private static bool bInitial = true;
        /// <summary>
        /// True while initProject reads the tables; reset on every exit path, including exceptions.
        /// </summary>
        public static bool bFileLoading { get; private set; }

        public static bool projectIsOpen => prjFileName != null && prjFileName != "";

        /// <summary>
        /// Subscribers receive the first-time flag, whether the project was just created, and the
        /// action, which is "init" after initProject or "close" after closeProject.
        /// </summary>
        public delegate void projectChangedDelegate(bool bInitial, bool bNewProject, string action);

        public static event projectChangedDelegate projectChangedEvent;

        /// <summary>
        /// Returns 0 on success, and 1 when the user declines, the old tables cannot be closed, the
        /// template is missing or the copy or init fails. An empty dbPath means new.vdb in the work
        /// folder.
        /// </summary>
        public static int newProject(string dbPath = "")
        {
            int attempt = 0;
            newProjectPath = dbPath;
            if (newProjectPath == "")
            {
                newProjectPath = configHA.vCalcWorkFolder(Tests.isTesting) + "new.vdb";
            }
            // The confirmation is asked only when the open project is the same file about to be
            // replaced; answering No keeps it and returns 1.
            if (fileManager.prjFileName == newProjectPath && MsgBox.Show(res.Str("You should save the current project before starting a new one.") + Environment.NewLine + res.Str("Are you sure you want to start a new project?"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.No)
                return 1;
            // Clears the target so the template can be copied there. When the delete throws, a
            // counter is put before .vdb and the delete is retried, e.g. new.vdb becomes
            // new.0.vdb; once attempt passes 9 the loop stops with the last name.
            while (true)
            {
                try
                {
                    if (System.IO.File.Exists(newProjectPath))
                        System.IO.File.Delete(newProjectPath);
                }
                catch
                {
                    newProjectPath = newProjectPath.Replace(".vdb", "." + attempt++.ToString() + ".vdb");
                    attempt++;
                    if (attempt > 9)
                        break;
                    continue;
                }
                break;
            }
            // The previous project's tables are closed before a new file replaces them; a failure
            // is logged with type, stack and inner exception and ends with 1.
            try
            {
                table.close();
            }
            catch (Exception ex)
            {

                log.fatal(log.eApp.vCalc, "Could not close tables:Type=" + ex.GetType().FullName + ", StackTrace=" + ex.StackTrace + (ex.InnerException != null ? ", InnerException=" + ex.InnerException.ToString() : ""), false);
                log.fatal(log.eApp.vCalc, "table close failed with error:" + ex.Message, true);
                return 1;
            }
            // The name is cleared before the template copy and set once the copy succeeds.
            fileManager.prjFileName = "";
            // Every new project starts as a copy of emptyProject.vdb from the HAData folder.
            if (!System.IO.File.Exists(configHA.HAData + "emptyProject.vdb"))
            {
                log.fatal(log.eApp.vCalc, "The file " + configHA.HAData + "emptyProject.vdb is missing. Your installation is invalid. Uninstall then install Viking.msi", true);
                return 1;
            }
            try
            {
                // File.Copy without overwrite throws if the target still exists, for instance when
                // every delete attempt failed.
                System.IO.File.Copy(configHA.HAData + "emptyProject.vdb", newProjectPath);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "newProject file copy failed with error:" + ex.Message, true);
                return 1;
            }
            fileManager.prjFileName = newProjectPath;
            // Passing true lets projectInformation initialize itself as a new project.
            if (initProject(true) != 0)
                return 1;
            bInitial = false;
            return 0;
        }

        /// <summary>
        /// Returns 0 once the project is open and initialized, 1 otherwise.
        /// </summary>
        public static int openProject(bool closeCurrent = true, string projectName = null)
        {
            try
            {
                log.info(log.eApp.vCalc, "openProject start");

                string initialDirectory = configHA.projectPath;
                string title = configHA.title;
                // In this branch the current project is not closed, and any pending name in
                // appInfo is dropped.
                if (projectName != null) // used in the static version to set the filename without creating an interactive window
                {
                    prjFileName = projectName;
                    appInfo.prjOpenFileName = null;
                }
                else if (DalsaVia.appInfo.prjOpenFileName != null)
                {
                    if (closeCurrent)
                        fileManager.close(false);
                    prjFileName = DalsaVia.appInfo.prjOpenFileName;
                    DalsaVia.appInfo.prjOpenFileName = null;
                }
                else
                {
                    using (OpenFileDialog openFileDialog = new OpenFileDialog())
                    {
                        openFileDialog.InitialDirectory = initialDirectory;
                        openFileDialog.Filter = title + " files (*.vdb)|*.vdb|All files (*.*)|*.*";
                        openFileDialog.FilterIndex = 1;
                        openFileDialog.RestoreDirectory = true;
                        // Cancelling returns 1 and leaves the current project open; the current
                        // project is closed only after a file is chosen, and a cancelled close
                        // also aborts the open.
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            if (closeCurrent && fileManager.close(false) != 0)
                                return 1;
                            prjFileName = openFileDialog.FileName;
                        }
                        else
                            return 1;
                    }
                }
                // A refused network-drive warning or an invalid database clears the name and
                // returns 1, with the previous project already closed.
                if (networkDriveWarning.ignore(title, prjFileName) != 0)
                {
                    prjFileName = "";
                    return 1;
                }
                if (!SqlUtils.DatabaseIsValid(prjFileName))
                {
                    res.normalCursor(false);
                    prjFileName = "";
                    return 1;
                }
                // The folder becomes the starting folder for later open and save-as dialogs.
                configHA.projectPath = new System.IO.FileInfo(prjFileName).DirectoryName;
                if (initProject(false) != 0)
                    return 1;
            }
            catch (Exception ex)
            {
                // On any error the current project is closed, a fresh one started, and 1 returned.
                if (closeCurrent)
                    fileManager.close(false);
                log.fatal(log.eApp.vCalc, "openProject failed:" + ex.Message, true);
                fileManager.newProject();
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Opens prjFileName, which callers set first, and reads the tables in a fixed order, with
        /// projectInformation read and initialized before the others. An InvalidOperationException
        /// is shown to the user and gives 1; any other exception is rethrown after the flag and
        /// cursor are reset.
        /// </summary>
        public static int initProject(bool newProject = false)
        {
            log.info(log.eApp.vCalc, "initProject start");

            bFileLoading = true;
            res.waitCursor();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            
            try
            {
                table.open(prjFileName);
                table.projectInformation.read();
                table.projectInformation.init(newProject, prjFileName);
                table.nodeNames.read();
                table.fixedFlows.read();
                table.prv.read();
                table.supply.read();
                table.designAreas.read();
                table.sprinklers.read();
                table.tags.read();
                // Subscribers are told of the load only after every table has been read.
                projectChangedEvent?.Invoke(bInitial, newProject, "init");
                HACommands.activateAnalysisTab();
                log.info(log.eApp.vCalc, "initProject finish");
                bFileLoading = false;
                bInitial = false;
                // The file is recorded in the recent-files list under the title's LastUsed key.
                LastFilesUsed.set(configHA.title + "\\LastUsed", prjFileName);
                new BelsaVia.Network.Tracking(configHA.TID, appInfo.isDesktop ? "D" : "R", "Open", newProject ? "New" : "Existing", appInfo.rt.getProjectPath());
                vCalc.Testing.Tests.currentTest.postAction("merge findChanges done");
            }
            catch (InvalidOperationException ex)
            {
                log.fatal(log.eApp.vCalc, "initProject error:" + ex.Message, false);
                MsgBox.Show(res.Str("Initialization error: ") + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                bFileLoading = false;
                res.normalCursor();
                return 1;
            }
            catch (Exception)
            {
                bFileLoading = false;
                res.normalCursor();
                throw;
            }

            res.normalCursor();
            stopwatch.Stop();

            TimeSpan elapsedTime = stopwatch.Elapsed;
            // Only the Seconds component (0 to 59) and the hundredths are printed, so 1.234 s
            // shows as 01.23.
            var time = $"DB open took {elapsedTime.Seconds:00}.{elapsedTime.Milliseconds / 10:00} seconds ";
            log.info(log.eApp.vCalc, time);
            if (Tests.isTesting)
            {
                Tests.Close();
            }

            return 0;
        }

        private static void writeAll()
        {
        }

        public static void saveProject()
        {
            writeAll();
        }

        /// <summary>
        /// Unlike close, this also notifies subscribers with the action "close".
        /// </summary>
        internal static void closeProject()
        {
            close(false);
            projectChangedEvent?.Invoke(false, false, "close");
        }

        /// <summary>
        /// closingDown is passed on to saveAsProject so that a save during shutdown does not reopen
        /// the copy. Returns 1 only when the user cancels; under tests all prompts and saving are
        /// skipped.
        /// </summary>
        public static int close(bool closingDown)
        {
            if (!vCalc.Testing.Tests.isTesting)
            {
                // With no project open, only a close tracking record is sent.
                if (string.IsNullOrEmpty(prjFileName))
                {
                    new BelsaVia.Network.Tracking(configHA.TID, appInfo.isDesktop ? "D" : "R", "Close", "", appInfo.rt.getProjectPath());
                }
                else if (prjFileName != newProjectPath)
                {
                    // A project that has its own file is saved in place.
                    saveProject();
                }
                else
                {
                    // The scratch new project: Yes asks for a name and repeats while saveAsProject
                    // fails, No discards it, and Cancel keeps it open and returns 1.
                    DialogResult dialogResult;
                    do
                    {
                        dialogResult = MsgBox.Show(res.Str("Do you want to save your new vCalc project to a different name?"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);
                        if (dialogResult == DialogResult.Cancel)
                            return 1;
                    }
                    while (dialogResult == DialogResult.Yes && fileManager.saveAsProject(closingDown) != 0);
                }
            }
            // The name is cleared before the tables close, so projectIsOpen is false from here on.
            fileManager.prjFileName = "";
            table.close();
            return 0;
        }

        /// <summary>
        /// Returns 0 after the copy is made and, unless closingDown, opened as the current project;
        /// returns 1 on cancel, a same-name choice, a refused network warning or an exception.
        /// </summary>
        public static int saveAsProject(bool closingDown)
        {
            bool bTableClosed = false;
            try
            {
                writeAll();
                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.InitialDirectory = configHA.projectPath;
                    saveFileDialog.Filter = configHA.title + " files (*.vdb)|*.vdb|All files (*.*)|*.*";
                    if (saveFileDialog.ShowDialog() != DialogResult.OK)
                        return 1;
                    // Case-insensitive to match Windows paths; with the same file, the delete
                    // below would remove the source before the copy.
                    if (string.Equals(prjFileName, saveFileDialog.FileName, StringComparison.OrdinalIgnoreCase))
                    {
                        MsgBox.Show(res.Str("You are trying to save the current project under its existing name. Please select a different file name."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return 1;
                    }
                    if (networkDriveWarning.ignoreSaveAs(configHA.title, prjFileName) != 0)
                        return 1;
                    new BelsaVia.Network.Tracking(configHA.TID, appInfo.isDesktop ? "D" : "R", "End", "", appInfo.rt.getProjectPath());
                    // The tables are closed so the database file can be copied; bTableClosed tells
                    // the catch block to reopen the current project.
                    table.close();
                    bTableClosed = true;
                    // The target is left in appInfo.prjOpenFileName, which openProject uses
                    // instead of showing a dialog.
                    DalsaVia.appInfo.prjOpenFileName = saveFileDialog.FileName;
                    // Any file already at the target is deleted first, because File.Copy does not
                    // overwrite.
                    System.IO.File.Delete(DalsaVia.appInfo.prjOpenFileName);
                    System.IO.File.Copy(prjFileName, DalsaVia.appInfo.prjOpenFileName);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "save as project failed with error:" + ex.Message, true);
                // The current project is opened again when the copy failed after its tables were
                // closed.
                if (bTableClosed)
                {
                    DalsaVia.appInfo.prjOpenFileName = null;
                    initProject(false);
                }
                return 1;
            }
            // When closing down, the copy is not opened and the pending name stays in
            // appInfo.prjOpenFileName.
            if (!closingDown)
                fileManager.openProject(false);
            return 0;
        }

        public static void RevitDocumentOpened(string projectPath)
        {
            DocumentOpened(projectPath);
        }

        /// <summary>
        /// Both close callbacks pass closingDown true, so a save-as during close does not reopen
        /// the copy.
        /// </summary>
        public static void RevitDocumentClosed(string projectPathClosing)
        {
            fileManager.close(true);
        }

        public static void DocumentClosed(string projectPathClosing)
        {
            fileManager.close(true);
        }

        /// <summary>
        /// Maps a host document to a .vdb with the same base name in the same folder, e.g. site.prj
        /// to site.vdb, and creates it from the template when it is absent; an empty path starts a
        /// scratch new project.
        /// </summary>
        public static void DocumentOpened(string projectPath)
        {
            if (projectPath == null || projectPath == "")
            {
                fileManager.newProject();
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(projectPath);
                // Only the extension at the end of the path is swapped.
                var psd = System.IO.Path.ChangeExtension(projectPath, ".vdb");
                if (!System.IO.File.Exists(psd))
                {
                    fileManager.newProject(psd);
                }
                else
                {
                    fileManager.prjFileName = psd;
                    fileManager.initProject(false);
                }
            }
        }
    }
}
