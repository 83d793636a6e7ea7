using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LANVOZO;
using RevitCmdNameSpace;
using vListData;
using BelsaVia;
using ZenbeRel;
using vReportsNamespace;
using Network = BelsaVia.Network;
using configNameSpace;
using System.Diagnostics;
using vList.QuoteManager;
using JALTATOR.Testing;

namespace vList.helpers
{
    /// <summary>
    /// This class encapsulates all the file I/O.
    /// </summary>
    public static class fileManager
    {
        public delegate void projectChangedDelegate(string action, bool bInitial);
        public static event projectChangedDelegate projectChangedEvent;

        public static string newProjectPath = "";
        public static string prjFileName = null;
        internal static string prjFileNameNetwork = null;
        public static bool isNetworkFile = false;
        internal static bool isNotOpened { get { return (prjFileName == null || prjFileName == ""); } }
        internal static bool projectIsOpen { get { return !isNotOpened; } }
        public static bool bInitial = true;
        private static bool isCentralDialogShowing = false;

        public static bool bFileLoading { get; private set; } = false;

        private static string GetLocalAppDataPath()
        {
            var localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var workPath = localPath + "\\Zenvizo\\vList\\work\\";
            if (!Directory.Exists(workPath))
                Directory.CreateDirectory(workPath);
            return workPath;
        }

        private static string GetLocalFileName(string networkPath)
        {
            var fi = new FileInfo(networkPath);
            var localPath = GetLocalAppDataPath();
            return localPath + fi.Name;
        }

        private static void CopyToLocal(string sourcePath, string destPath)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
                log.info(log.eApp.vList, $"Copied file from {sourcePath} to {destPath}");
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, $"Failed to copy file from {sourcePath} to {destPath}: {ex.Message}");
                throw;
            }
        }

        private static void CopyToNetwork(string sourcePath, string destPath)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
                log.info(log.eApp.vList, $"Copied file from {sourcePath} to {destPath}");
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, $"Failed to copy file from {sourcePath} to {destPath}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Starts a whole new blank project
        /// </summary>
        /// <returns>0 for no error</returns>
        public static int newProject()
        {
            string currentNewProjectPath = newProjectPath;
            newProjectPath = "";
            int iterationCnt = 0;
            while (true)
            {
                try
                {
                    // Candidate names run new_0.vlist, new_1.vlist and so on in the work folder.
                    // Opening an existing candidate throws if another process holds it, and that
                    // moves the search to the next number.
                    newProjectPath = config_vList.vikingStocklistingWork() + "new_" + iterationCnt.ToString() + ".vlist";
                    if (File.Exists(newProjectPath))
                    {
                        // This FileStream is only a lock probe and is closed at once. A file that
                        // exists but can be opened is reused, and it is deleted further down.
                        var fs = new FileStream(newProjectPath, FileMode.Open);
                        fs.Close();
                    }
                    break;
                }
                catch
                {
                    iterationCnt++;
                    // After 21 failed probes the loop gives up and keeps the last candidate,
                    // new_20.vlist, even though that file could not be opened.
                    if (iterationCnt > 20)
                        break;
                    continue;
                }
            }
            // need to alert the user if the current project would be lost
            if (prjFileName == newProjectPath)
                if (MsgBox.Show(res.Str("You should save the current project before starting a new one.\r\n Are you sure you want to start a new project?"), MessageBoxButtons.YesNo,
                                MessageBoxIcon.Asterisk) == DialogResult.No)
                    return 1;
            res.waitCursor();

            bInitial = true;

            // The current project has to be closed before the delete so that the table no longer
            // holds the file it is about to remove. close() still sees the current new project's
            // path, so an unsaved new project is offered a save first.
            string probedPath = newProjectPath;
            newProjectPath = currentNewProjectPath;
            if (close(true) != 0)
            {
                res.normalCursor(false);
                return 1;
            }
            newProjectPath = probedPath;

            // Any earlier contents at this path are dropped so that empty.vdb can be copied fresh.
            // File.Copy without overwrite would throw if the file were still there.
            File.Delete(newProjectPath);

            prjFileName = newProjectPath;
            // A new project always starts as a local file in the work folder, so network state
            // from the previous project is cleared.
            prjFileNameNetwork = null;
            isNetworkFile = false;
            File.Copy(config_vList.vikingStockListingData + "empty.vdb", newProjectPath);

            // The table has to be opened before the project defaults below can be written to it.
            if (initProject(true) != 0)
                return 1;

            // set all project defaults
            vListData.table.project.created_at_utc = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
            // A new GUID is stored as the Revit project path so that each desktop project gets a
            // unique value here.
            vListData.table.project.RevitProjectPath = Guid.NewGuid().ToString();
            vListData.table.project.ProjectFilePath = prjFileName;
            vListData.table.project.IncludeCapsPlugs = config_vList.stockList_IncludeCapsPlugs;
            vListData.table.project.ProjectSource = "vList";

            // prjFileNameNetwork was just set to null, so this records the local new-project path.
            LastFilesUsed.set(config_vList.title + "\\LastUsed", prjFileNameNetwork ?? prjFileName);

            vListCommands.setNewProjectInformation();

            new Network.Tracking(config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "New", "", DalsaVia.appInfo.rt.getProjectPath());
            // Listeners see bInitial as true for the first open after a close or new. It is reset
            // to false straight after the event.
            projectChangedEvent?.Invoke( "new", bInitial);
            bInitial = false;

            res.normalCursor(false);

            return 0;
        }

        /// <summary>
        /// Open a vList project either from the dbSelector form or from a direct file open
        /// </summary>
        /// <returns>0 for no error</returns>
        public static int openProject(bool closeCurrent = true, string projectName = null)
        {
            try
            {
                if (closeCurrent && close(false) != 0)
                    return 1;
                string localPrjFile = null;

                if (projectName != null)
                {
                    // An explicit name wins. The pending MainWindow name is still cleared so that
                    // a later open does not pick up a stale path.
                    localPrjFile = projectName;

                    // go back to null so that when used next it is valid
                    MainWindow.prjOpenFileName = null;
                }
                else if (MainWindow.prjOpenFileName != null)
                {
                    localPrjFile = MainWindow.prjOpenFileName;

                    // go back to null so that when used next it is valid
                    MainWindow.prjOpenFileName = null;
                }
                else
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.InitialDirectory = config_vList.projectPath;

                        if (DalsaVia.appInfo.isRevit)
                            ofd.Filter = config_vList.title + " files|*.vlist|All files (*.*)|*.*";
                        else if (!config_vList.isVListQuoteManagerInstalled)
                            ofd.Filter = config_vList.title + " files|*.vlist;*.lanvozo|" + "vList Files (*.vlist)|*.vlist|" + "Hydra Files (*.lanvozo)|*.lanvozo|" + "All files (*.*)|*.*";
                        else
                            ofd.Filter = config_vList.title + " files|*.vlist;*.tyl;*.lanvozo;*.pdf|" + "vList Files (*.vlist)|*.vlist|" + "Tyl Files (*.tyl)|*.tyl|" + "Hydra Files (*.lanvozo)|*.lanvozo|" + "PDF Files (*.pdf)|*.pdf|" + "All files (*.*)|*.*";

                        ofd.FilterIndex = 1;
                        ofd.RestoreDirectory = true;
                        if (ofd.ShowDialog() == DialogResult.OK)
                            localPrjFile = ofd.FileName;
                        else
                        {
                            return 1;
                        }
                    }
                }

                // Network files are never worked on in place. They are copied into the local work
                // folder, and prjFileName points at that copy.
                isNetworkFile = CheckFilePath.PathIsNetworkPath(localPrjFile);
                if (isNetworkFile)
                {
                    // The local copy is named by file name only, so two network files with the
                    // same name share one local path and the later open overwrites it.
                    string localCopy = GetLocalFileName(localPrjFile);
                    CopyToLocal(localPrjFile, localCopy);
                    prjFileNameNetwork = localPrjFile;
                    prjFileName = localCopy;
                    log.info(log.eApp.vList, $"Opened network file. Network: {prjFileNameNetwork}, Local: {prjFileName}");

                    // The recent-files list keeps the network path so that reopening goes back to
                    // the share and not to the local copy.
                    LastFilesUsed.set(config_vList.title + "\\LastUsed", prjFileNameNetwork);
                }
                else
                {
                    prjFileName = localPrjFile;
                    prjFileNameNetwork = null;

                    // save last used
                    if (!prjFileName.Contains(GetLocalAppDataPath()))
                        LastFilesUsed.set(config_vList.title + "\\LastUsed", prjFileName);
                }
                // This uses the path the user picked, which for a network file is the share folder
                // and not the work folder.
                config_vList.projectPath = new FileInfo(localPrjFile).DirectoryName;

                res.waitCursor();

                var fi = new FileInfo(prjFileName);
                if (fi.Extension.ToLower() == ".lanvozo" && !DalsaVia.appInfo.isRevit)
                {
                    // An LANVOZO file is handed to the importer, which does its own project setup.
                    // This returns before the database check and initProject below.
                    int returnSts = ImportExport.import(prjFileName, "import");
                    res.normalCursor(false);
                    return (returnSts != 0) ? 1 : 0;
                }

                else if (config_vList.isVListQuoteManagerInstalled)
                {
                    if (fi.Extension.ToLower() == ".tyl" && !DalsaVia.appInfo.isRevit)
                    {
                        int returnSts = ImportExport.import(prjFileName, "tyl");
                        res.normalCursor(false);
                        return (returnSts != 0) ? 1 : 0;
                    }

                    else if (fi.Extension.ToLower() == ".pdf")
                    {
                        // After a successful PDF import the code goes on to the database check and
                        // initProject using the same prjFileName.
                        if (PdfUtils.import(prjFileName) != 0)
                        {
                            res.normalCursor(false);
                            return 1;
                        }
                    }
                }
                // A file that is not a valid database returns 1 with no project open; the earlier
                // close has already run.
                if (!SqlUtils.DatabaseIsValid(prjFileName))
                {
                    prjFileName = "";
                    res.normalCursor(false);
                    return 1;
                }

                if (initProject() != 0)
                {
                    prjFileName = "";
                    res.normalCursor(false);
                    return 1;
                }

                vListData.table.project.ProjectFilePath = prjFileName;

                new Network.Tracking(config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "Start", "", DalsaVia.appInfo.rt.getProjectPath());

                projectChangedEvent?.Invoke("open", bInitial);
                bInitial = false;

                // In CSR mode, loose parts are passed to QuoteManager. The cursor is restored
                // first because this call runs after loading is finished.
                if (config_vList.isVListQuoteManagerInstalled && config_vList.isCSRMode && !vListData.table.looseParts.isEmpty)
                {
                    res.normalCursor(false);
                    SendLooseToCYNOTOR(prjFileName);
                    
                }
            }
            catch (Exception e)
            {
                // Any failure while opening, including a failed network copy, is logged and
                // reported as 1 and is not rethrown.
                log.fatal(log.eApp.vList, "Failed to open project:" + e.Message, false);
                log.fatal(log.eApp.vList, "Failed to open project." + Environment.NewLine +
                    e.Message + Environment.NewLine + "Starting a new project");
                res.normalCursor(false);
                return 1;
            }

            res.normalCursor(false);

            return 0;
        }

        /// <summary>
        /// Called by both opening a project and starting a new project
        /// </summary>
        public static int initProject(bool newProject = false)
        {
            log.info(log.eApp.vList, "initProject start");
            // bFileLoading is true while the table is being opened and read. Every path, an
            // unexpected exception included, sets it back to false.
            bFileLoading = true;

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                vListData.table.open(prjFileName);
                // The mass system is taken from the file's own config so that unit conversion
                // matches the data that was loaded.
                ConvertMetricImperial.MassSystem = vListData.table.config.massSystem;

                vListData.table.project.read();

                // fill in the quote by.
                if (vListData.table.project.QuotedBy == "")
                    vListData.table.project.QuotedBy = config_vList.QuotedBy;

                if (newProject)
                    vListData.table.geometry.create();

                log.info(log.eApp.vList, "initProject finish");

                vListData.table.config.init();

            }
            catch (InvalidOperationException e)
            {
                log.fatal(log.eApp.vList, "initProject error:" + e.Message, false);
                MsgBox.Show("Initialization error:" + e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                bFileLoading = false;
            }
            stopWatch.Stop();

            // Get the elapsed time as a TimeSpan value.
            TimeSpan ts = stopWatch.Elapsed;
            // Format and display the TimeSpan value.
            string elapsedTime = String.Format("DB open took {0:00}.{1:00} seconds ",
                (int)ts.TotalSeconds, ts.Milliseconds / 10);
            log.info(log.eApp.vList, elapsedTime);

            return 0;
        }

        /// <summary>
        /// The current project is running save everything to disk.
        /// </summary>
        static void writeAll()
        {
            // If no project table is loaded there is nothing to commit, and saved_at_utc is left
            // alone.
            if (vListData.table.project != null)
            {
                Update.commitSoftDeletes();
                // The timestamp is UTC to the minute, with the seconds dropped.
                vListData.table.project.saved_at_utc = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
            }
        }

        /// <summary>
        /// Save the current project
        /// </summary>
        public static void saveProject()
        {
            writeAll();

            // If this is a network file, copy it back to the network location
            if (isNetworkFile && prjFileNameNetwork != null)
            {
                try
                {
                    CopyToNetwork(prjFileName, prjFileNameNetwork);
                    log.info(log.eApp.vList, $"Saved to network location: {prjFileNameNetwork}");
                }
                catch (Exception ex)
                {
                    // A failed network copy is not rethrown. The user is warned that only the
                    // local copy holds the changes.
                    log.info(log.eApp.vList, $"Failed to save to network location: {ex.Message}");
                    MsgBox.Show($"Warning: File was saved locally but could not be copied to network location:{Environment.NewLine}{prjFileNameNetwork}{Environment.NewLine}{ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Close the project currently open.  Update is not called as the update should have been saved by calling update.
        /// </summary>
        /// <returns>0 for success</returns>
        public static int close(bool closingDown = true, bool ignoreNewProject = false)
        {
            // bInitial is reset even when nothing is open, so the next open or new reports itself
            // as initial.
            bInitial = true;

            if (Tests.isTesting)
                return 0;

            if (isNotOpened)
                return 0;

            writeAll();

            // The unsaved new-project file would otherwise be lost, so the user is offered a
            // save-as first. ignoreNewProject skips this prompt.
            if (prjFileName == newProjectPath && ignoreNewProject == false)
            {
                DialogResult result = MsgBox.Show("Do you want to save your new vList project to a different name ?",
                                        MessageBoxButtons.YesNoCancel,
                                        MessageBoxIcon.Asterisk);
                // Cancel returns 1, which leaves the project open. closeProject then skips its
                // close event.
                if (result == DialogResult.Cancel)
                    return 1;
                if (result == DialogResult.Yes)
                    saveAsProject(closingDown, "");
            }

            return closeActual();
        }

        static int closeActual()
        {
            // Check if we need to show the CSR Central dialog
            if (config_vList.isCSRCentralMode && !isCentralDialogShowing && vListData.Lines.readLines() > 0)
            {
                // Validate required fields
                if (string.IsNullOrWhiteSpace(vListData.table.project?.ProjectName) || 
                    string.IsNullOrWhiteSpace(vListData.table.project?.ProjectNumber))
                {
                    MsgBox.Show("Project Name and Project Number are required before closing in CSR Central Mode.", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning 1 keeps the project open so the user can fill in the missing
                    // fields.
                    return 1; // Prevent closing
                }
                
                // Show the CSR Central dialog
                ShowCentralDialog();
            }

            // Final save to network path if applicable
            if (isNetworkFile && prjFileNameNetwork != null)
            {
                try
                {
                    // This is the last chance to push local changes back to the share. A failure
                    // here is only logged and the close still goes ahead.
                    CopyToNetwork(prjFileName, prjFileNameNetwork);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vList, $"Failed to save to network location on close: {ex.Message}");
                }
            }

            // After this, isNotOpened is true because prjFileName is empty.
            prjFileName = "";
            prjFileNameNetwork = null;
            isNetworkFile = false;
            vListData.table.close();
            return 0;
        }

        /// <summary>
        /// This function saves our file under a new name.
        /// </summary>
        /// <param name="closingDown"></param>
        public static void saveAsProject(bool closingDown, string saveAsPath = "")
        {
            try
            {
                writeAll();

                // The file in which we will be saving
                string saveTo = "";

                bool lastFileIsNetworkFile = false;

                // present a new dialog to the user
                if (saveAsPath == "")
                {
                    using (var sfd = new SaveFileDialog())
                    {
                        var fileInfo = new FileInfo(isNetworkFile && prjFileNameNetwork != null ? prjFileNameNetwork : prjFileName);
                        sfd.InitialDirectory = fileInfo.DirectoryName;
                        sfd.FileName = fileInfo.Name;
                        sfd.Filter = config_vList.title + "(*.vlist)|*.vlist|Hydra Files (*.lanvozo)|*.lanvozo|" + "All files (*.*)|*.*";
                        if (sfd.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }

                        // Check if saving to current project
                        if (string.Equals(prjFileName, sfd.FileName, StringComparison.OrdinalIgnoreCase) || (isNetworkFile && string.Equals(prjFileNameNetwork, sfd.FileName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Alert the user if saving as the current project
                            MsgBox.Show("You are trying to \"save as \" to the current project. Please select a different file name.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        saveTo = sfd.FileName;
                    }
                }
                else
                {
                    saveTo = saveAsPath;
                }

                // Later file dialogs open in the folder of the save-as target.
                config_vList.projectPath = new FileInfo(saveTo).DirectoryName;

                // Track save as; guard against null project
                if (vListData.table.project != null)
                    new Network.Tracking(config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "SaveAs", "", DalsaVia.appInfo.rt.getProjectPath());


                var fi = new FileInfo(saveTo);

                lastFileIsNetworkFile = CheckFilePath.PathIsNetworkPath(saveTo);

                // save using the lanvozo format
                if (fi.Extension.ToLower() == ".lanvozo")
                {
                    // An LANVOZO export returns before the reopen at the end, so the current project
                    // stays the one that is open.
                    ImportExport.export(prjFileName, saveTo);
                    return;
                }

                // save using the vlist format
                else
                {
                    if (lastFileIsNetworkFile)
                    {
                        // Save locally first, then copy to network
                        var localPath = GetLocalFileName(saveTo);
                        if (!string.Equals(localPath, prjFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(localPath);
                            File.Copy(prjFileName, localPath);
                        }

                        // Try to copy to network
                        CopyToNetwork(localPath, saveTo);

                        // openProject picks up MainWindow.prjOpenFileName, so the reopen below
                        // switches to the saved copy.
                        MainWindow.prjOpenFileName = saveTo;
                    }
                    else
                    {
                        File.Delete(saveTo);
                        File.Copy(prjFileName, saveTo);
                        MainWindow.prjOpenFileName = saveTo;
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, "save as project failed with error:" + e.Message);
                // On failure the pending name is set back to the current file, so the reopen below
                // reloads the same project.
                MainWindow.prjOpenFileName = (isNetworkFile && prjFileNameNetwork != null) ? prjFileNameNetwork : prjFileName; // there is no change in file name
            }

            // now change current project to be this one.
            if (!closingDown)
                openProject(false, null);
        }

        internal static void closeProject()
        {
            if (close(false) != 0)
                return;
            projectChangedEvent?.Invoke("close", bInitial);
        }

        /// <summary>
        /// Open multiple PDF files by combining them into a single temp file then importing.
        /// </summary>
        /// <param name="pdfPaths">Array of PDF file paths. If null, the user will be prompted to select files.</param>
        /// <returns>0 on success, 1 on failure</returns>
        public static int importMultiplePdfs(string[] pdfPaths = null)
        {
            if (pdfPaths == null)
            {
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title = "Select AutoSprink PDF files to combine";
                    ofd.Filter = "PDF Files (*.pdf)|*.pdf";
                    ofd.Multiselect = true;
                    ofd.InitialDirectory = config_vList.projectPath;
                    ofd.RestoreDirectory = true;
                    if (ofd.ShowDialog() != DialogResult.OK || ofd.FileNames.Length == 0)
                        return 1;
                    pdfPaths = ofd.FileNames;
                }
            }

            // A single PDF is opened directly without merging.
            if (pdfPaths.Length == 1)
                return openProject(closeCurrent: true, projectName: pdfPaths[0]);

            string tempPath;
            try
            {
                // The merger can either throw or return null. Both cases are treated as failure.
                tempPath = PdfMerger.Merge(pdfPaths);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, $"PdfMerger.Merge failed: {ex.Message}");
                MsgBox.Show($"Failed to merge PDFs:\n{ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            if (tempPath == null)
                return 1;

            // The merged temporary file is opened as the project, and openProject imports it
            // through the PDF path.
            return openProject(closeCurrent: true, projectName: tempPath);
        }

        /// <summary>
        /// Show the CSR Central Mode dialog
        /// </summary>
        private static void ShowCentralDialog()
        {
            // This guard stops the dialog from opening again while it is already showing. The
            // finally block clears the flag even if the dialog throws.
            if (isCentralDialogShowing) return;
            
            isCentralDialogShowing = true;
            try
            {
                var dialog = new vList.Dialogs.Central();
                bool? result = dialog.ShowDialog();
                
                if (result == true)
                {
                    log.info(log.eApp.vList, "CSR Central Mode dialog completed successfully");
                }
                else
                {
                    log.info(log.eApp.vList, "CSR Central Mode dialog cancelled");
                }
            }
            catch (Exception ex)
            {
                // Dialog failures are only logged, so closing goes on regardless.
                log.fatal(log.eApp.vList, $"Failed to show CSR Central Mode dialog: {ex.Message}");
            }
            finally
            {
                isCentralDialogShowing = false;
            }
        }

        /// <summary>
        /// Sends project filename to QuoteManager so it can open extracted DB and move loose parts to an unsaved BOM.
        /// [MethodImpl(NoInlining)] ensures QuoteManager assembly is only loaded when this method runs (desktop),
        /// avoiding load failure in Revit when Desktop DLLs are present.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendLooseToCYNOTOR(string prjFileName)
        {
            App.sendLooseToCYNOTOR(prjFileName);
        }
    }
}
