/*
 * Tracks the single project file open in the application and handles opening, reloading, copying
 * to a network location and closing it, all through static state. openProject chooses a file name,
 * closes the table layer and calls initProject, which opens the database and loads the project and
 * config. On success, listeners of projectChangedEvent receive "open". saveProject and close copy
 * the local file to prjFileNameNetwork when isNetworkFile is set, and close then clears all file
 * state. saveAsProject copies the current file to a new name and reopens it through
 * MainWindow.prjOpenFileName, which openProject reads only after it has been set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using BelsaVia;
using vListData;
using ZenbeRel;
using System.Runtime.CompilerServices;

namespace vList.helpers
{
    static class fileManager
    {
        // Add deleg/event etc. for the property...
        public delegate void projectChangedDelegate(string action, bool bInitial);
        /// <summary>
        /// Raised with "open" after a successful openProject and with "close" from closeProject.
        /// The second argument is the value of bInitial at that moment.
        /// </summary>
        public static event projectChangedDelegate projectChangedEvent;
        static bool isExport = false;
        /// <summary>
        /// An event can only be raised inside its declaring class, so this wrapper lets other
        /// classes in the assembly fire it with the current bInitial.
        /// </summary>
        static internal void ProjectChangedEvent(string action)
        {
            projectChangedEvent?.Invoke(action, bInitial);
        }

        public static string newProjectPath = "";
        /// <summary>
        /// Null or empty means no project is open. close sets it to an empty string, and
        /// isNotOpened treats both the same way.
        /// </summary>
        public static string prjFileName = null;
        public static string prjFileNameNetwork = null;
        public static bool isNetworkFile = false;
        /// <summary>
        /// close always resets this to true, and a successful openProject sets it to false after
        /// raising "open". So an open that first calls close reports true, while the reopen inside
        /// saveAsProject, which skips close, reports false.
        /// </summary>
        public static bool bInitial = true;

        static internal bool isNotOpened
        {
            get
            {
                return (prjFileName == null || prjFileName == "");
            }
        }
        static internal bool projectIsOpen
        {
            get { return !isNotOpened; }
        }
        /// <summary>
        /// True only while initProject is between table.open and config.init; it is cleared again
        /// however initProject exits.
        /// </summary>
        public static bool bFileLoading { get; private set; } = false;


        /// <summary>
        /// Utility method to copy project file from local to network location
        /// </summary>
        private static void CopyToNetwork(string sourcePath, string destPath)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
                log.info(log.eApp.vList, $"Copied file from {sourcePath} to {destPath}");
                
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, $"Failed to copy file from {sourcePath} to {destPath}: {ex.Message}", true);
                throw;
            }
        }

        /// <summary>
        /// Always throws, so new projects can't be created through this class.
        /// </summary>
        public static int newProject()
        {
            throw new Exception("filemanager new is not available in vListReports");
        }

        // return 0 ok 1 failed 
        #region File i/o
        public static int openProject(bool closeCurrent = true, string projectName = null)
        {

            try
            {
                // close saves and copies to the network before the new name is chosen. It also
                // resets bInitial to true.
                if (closeCurrent)
                    close(false);

                // The name comes from, in order: the argument, then a name left in
                // MainWindow.prjOpenFileName (as saveAsProject does), then a file dialog. The
                // pending name is cleared in both of the first two cases, so it is used only once.
                if (projectName != null)
                {
                    prjFileName = projectName;
                    MainWindow.prjOpenFileName = null;
                }

                else if (MainWindow.prjOpenFileName != null)
                {
                    prjFileName = MainWindow.prjOpenFileName;
                    MainWindow.prjOpenFileName = null;
                }
                else
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.InitialDirectory = configNameSpace.config_vList.projectPath;
                        ofd.Filter = configNameSpace.config_vList.title + " files|*.vlist;*.pdf|vList pdf (*.pdf)|*.pdf|All files (*.*)|*.*";
                        ofd.FilterIndex = 1;
                        ofd.RestoreDirectory = true;

                        // Cancelling returns 1 before the wait cursor is shown, so there is
                        // nothing to reset.
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            prjFileName = ofd.FileName; //get name of file from dialog box.
                        }
                        else
                            return 1;
                    }
                }
                FileInfo fileInfo = new FileInfo(prjFileName);
            // Storing the folder makes the next open dialog start where this file was.
            configNameSpace.config_vList.projectPath = fileInfo.DirectoryName;
                res.waitCursor();
                // The table layer is closed here so that initProject can reopen it on the new
                // file.
                table.close();

                FileInfo prjfileInfo = new FileInfo(prjFileName);



                // On failure the name is cleared, so the class reports that no project is open.
                if (initProject() != 0)
                {
                    prjFileName = "";
                    res.normalCursor(false);
                    return 1;
                }

                table.project.ProjectFilePath = prjFileName;
                projectChangedEvent?.Invoke("open", bInitial);
                bInitial = false;
            }
            catch (Exception ex)
            {

                // Exceptions from initProject other than InvalidOperationException also end here
                // and return 1.
                log.fatal(log.eApp.vList, "Failed to open project:" + ex.Message, false);
                log.fatal(log.eApp.vList, "Failed to open project." + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "Starting a new project", true);
                res.normalCursor(false);
                return 1;
            }
            res.normalCursor(false);
            return 0;
        }
        /// <summary>
        /// Opens the file named by prjFileName and loads it in a fixed order: table layer, mass
        /// system, project data, then config. Returns 0 on success and 1 only for an
        /// InvalidOperationException, which is also shown in a message box. Any other exception
        /// passes to the caller.
        /// </summary>
        public static int initProject()
        {
            log.info(log.eApp.vList, "initProject start");


            bFileLoading = true;

            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            try
            {

                table.open(prjFileName);
                // tell BelsaVia.dll to use same users friendly/meatric as vList
                BelsaVia.ConvertMetricImperial.MassSystem = table.config.massSystem;
                table.project.read();
                log.info(log.eApp.vList, "initProject finish");
                table.config.init();
            }
            catch (System.InvalidOperationException ex)
            {
                log.fatal(log.eApp.vList, "initProject error:" + ex.Message, false);
                MsgBox.Show("Initialization error:" + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                bFileLoading = false;
            }

            stopwatch.Stop();
            // An elapsed time of 2.347 s logs "DB open took 02.34 seconds": whole seconds, then
            // the milliseconds divided by 10. The time is logged only on success, because the
            // error path returns earlier.
            TimeSpan ts = stopwatch.Elapsed;

            // Format and display the TimeSpan value.
            string elapsedTime = String.Format("DB open took {0:00}.{1:00} seconds ",
                (int)ts.TotalSeconds, ts.Milliseconds / 10);
            log.info(log.eApp.vList, elapsedTime);
            return 0;
        }
        static private void writeAll()
        {
        }
        /// <summary>
        /// The flag stays set until close() clears it, and while set saveProject renames both paths
        /// to .lanvozo.
        /// </summary>
        static public void setExportMode()
        {
            isExport = true;
        }
        static public void saveProject()
        {
            writeAll();

            // Does nothing unless the project came from the network and a network path is known.
            if (isNetworkFile && prjFileNameNetwork != null)
            {
                try
                {
                    string prjFileNamelocal = prjFileName;
                    string prjFileNameLocNetwork = prjFileNameNetwork;
                    if (isExport)
                    {
                        // ChangeExtension replaces only the last extension, so C:\work\job.vlist
                        // becomes C:\work\job.lanvozo.
                        prjFileNamelocal = Path.ChangeExtension(prjFileName, ".lanvozo");
                        prjFileNameLocNetwork = Path.ChangeExtension(prjFileNameNetwork, ".lanvozo");
                        // The renamed paths are kept for the rest of the session, so close()
                        // copies the .lanvozo file as well.
                        prjFileName = prjFileNamelocal;
                        prjFileNameNetwork = prjFileNameLocNetwork;
                    }
                    // CopyToNetwork logs a fatal message and rethrows. The catch below turns that
                    // into an info entry, so saveProject never throws from the copy.
                    CopyToNetwork(prjFileNamelocal, prjFileNameLocNetwork);
                    log.info(log.eApp.vList, $"Saved to network location: {prjFileNameLocNetwork}");
                }
                catch (Exception ex)
                {
                    // Log warning but don't fail the save operation
                    log.info(log.eApp.vList, $"Failed to save to network location: {ex.Message}");
                }
            }
        }
        static public int close(bool closingDown)
        {
            // This is reset even when nothing is open, so the next open reports an initial load.
            bInitial = true;

            // With no project open, the method returns at once and leaves the network and export
            // flags as they are.
            if (isNotOpened)
            {
                return 0;
            }
            saveProject();

            // Copy file back to network before closing
            if (isNetworkFile && prjFileNameNetwork != null)
            {
                try
                {
                    // saveProject has already copied the file once, and this copy runs again with
                    // the same paths. A failure here is logged as fatal but does not stop the
                    // close.
                    CopyToNetwork(prjFileName, prjFileNameNetwork);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vList, $"Failed to save to network location on close: {ex.Message}", true);
                }
            }

            // All file state is cleared last, and close returns 0 on every path.
            prjFileName = "";
            prjFileNameNetwork = null;
            isNetworkFile = false;
            isExport = false;
            return 0;
        }
        /// <summary>
        /// Copies the open project to a new file and, unless the program is closing down, reloads
        /// from that file. Leaving through the dialog checks (cancel, same name, or the network
        /// warning) keeps the current project open and untouched.
        /// </summary>
        static public void saveAsProject(bool closingDown, string saveAsPath = "")
        {
            try
            {
                // Save current project to new location
                writeAll();

                if (saveAsPath == "")
                {
                    using (System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog())
                    {
                        saveFile.InitialDirectory = configNameSpace.config_vList.vikingStocklistingWork();

                        FileInfo fileInfo = new FileInfo(prjFileName);
                        // This replaces the work folder set just above, so the dialog opens in the
                        // current project's folder with its name filled in.
                        saveFile.InitialDirectory = fileInfo.DirectoryName;
                        saveFile.FileName = fileInfo.Name;
                        saveFile.Filter = configNameSpace.config_vList.title + "(*.vlist)|*.vlist|Hydra Files (*.lanvozo)|*.lanvozo|All files (*.*)|*.*";

                        if (saveFile.ShowDialog() != DialogResult.OK)
                            return;
                        // Copying a file onto itself is blocked, and the comparison ignores case,
                        // as Windows paths do.
                        if (string.Equals(prjFileName, saveFile.FileName, StringComparison.OrdinalIgnoreCase))
                        {
                            MsgBox.Show("You are trying to \"save as \" to the current project. Please select a different file name.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            return;
                        }
                        if (networkDriveWarning.ignoreSaveAs(configNameSpace.config_vList.title, prjFileName) != 0)
                            return;
                        saveAsPath = saveFile.FileName;
                    }
                }
                FileInfo fileInfo2 = new FileInfo(saveAsPath);

                // Close current project and open new project file
                table.close();
                MainWindow.prjOpenFileName = saveAsPath;
                // File.Delete does nothing when the target is missing. Deleting first lets the
                // following File.Copy succeed, since File.Copy without the overwrite flag fails if
                // the target exists.
                File.Delete(MainWindow.prjOpenFileName);
                File.Copy(prjFileName, MainWindow.prjOpenFileName);
                // The copy is treated as a local file, so later saves and closes don't copy it to
                // the old network path.
                prjFileNameNetwork = null;
                isNetworkFile = false;
            }
            catch (Exception ex)
            {
                // Save error message for future discussion.
                // Suggests problem with project parameters e.g. corrupt.
                log.fatal(log.eApp.vList, "save as project failed with error:" + ex.Message, true);
                // On failure the pending name points back to the current file, so the
                // openProject(false) below reloads the original project. That call reads the
                // pending name without calling close, so no extra save or network copy happens.
                MainWindow.prjOpenFileName = prjFileName;
            }
            // vList reload from disk
            if (!closingDown) // program will be ending anyway!
                openProject(false);
            // no need for re-init as this will happen via openProject
        }
        /// <summary>
        /// Close open project.  Save to network location if copy-to-location is set.
        /// </summary>
        internal static void closeProject()
        {
            // close may copy the file to the network. Listeners then receive "close" with
            // bInitial, which close has just set to true.
            close(false);
            projectChangedEvent?.Invoke("close", bInitial);

        }



        #endregion
    }
}
