/*
 * Manages one open project file at a time through static state: prjFileName is the open file, and
 * newProjectPath is the scratch copy made for a new project that has not been saved. newProject
 * and openProject first close the current project, then call initProject, which opens the table
 * store on prjFileName and reads each section in a fixed order. After a successful load they set
 * velriRix.ProjectPath, send a tracking record and raise projectChangedEvent. close treats
 * prjFileName equal to newProjectPath as an unsaved project and offers Save As. saveAsProject
 * copies the file and reopens the copy through MainWindow.prjOpenFileName.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CAA2.Testing;
using ZenbeRel;
using Calculations;
using BelsaVia;
using xDesignManagerData;
using configNameSpace;
using ConvertMetricImperialCAA;
using System.Diagnostics;
using RevitCmdNameSpace;

namespace CleanAgentAssistant.helpers
{
    static class fileManager
    {

        /// <summary>
        /// Raised with the action "new", "open" or "close" and the bInitial value current at that
        /// moment.
        /// </summary>
        public static event projectChangedDelegate projectChangedEvent;

        public delegate void projectChangedDelegate(string action, bool bInitial);

        /// <summary>
        /// close sets prjFileName to "", which makes this true again.
        /// </summary>
        internal static bool isNotOpened { get { return prjFileName == null || prjFileName == ""; } }
        internal static bool projectIsOpen { get { return !isNotOpened; } }
        /// <summary>
        /// Scratch path picked by newProject; when prjFileName equals it, close prompts for Save As
        /// instead of saving in place.
        /// </summary>
        public static string newProjectPath = "";
        public static string prjFileName = null;
        /// <summary>
        /// Set true by close and newProject and reset to false right after projectChangedEvent, so
        /// handlers see true on the first event after a close.
        /// </summary>
        public static bool bInitial = true;
        /// <summary>
        /// Set true while initProject reads the file and cleared on its normal and handled-failure
        /// returns.
        /// </summary>
        public static bool bFileLoading {get; private set;} = false;


        /// <summary>
        /// Returns 0 on success, or 1 if close was cancelled, the user declined, or initProject
        /// failed; bImport records "Import" instead of "New" in tracking and skips the wizard jump.
        /// </summary>
        public static int newProject(bool bImport = false)
        {
            if(close(false) == 1)
                {
                return 1;
            }

            newProjectPath = "";
            // Tries new_0.temp, new_1.temp and so on; an existing file that throws when opened
            // moves to the next index. Example: new_0.temp locked and new_1.temp absent gives
            // new_1.temp. After new_20.temp also throws, i becomes 21, the loop breaks and
            // new_20.temp is kept.
            int i = 0;
            while (true)
            {
                try
                {
                    newProjectPath = configCAA.vikingDesignManagerWork() + "new_" + i.ToString() + ".temp";
                    if (File.Exists(newProjectPath)) { using (FileStream file = new FileStream(newProjectPath, FileMode.Open)) { file.Close(); } }
                }
                catch { i++; if (i > 20) { break; } else { continue; } }
                break;
            }


            // close clears prjFileName on every path that returns 0 except the testing branch, so
            // only then can the scratch file still be the open project here.
            if(prjFileName == newProjectPath)
            {
                if (MsgBox.Show(res.Str("You should save the current project before starting a new one.\n Are you sure you want to start a new project?"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                {
                    return 1;
                }
            }

            res.waitCursor();
            fileManager.bInitial = true;
            // Both table stores are closed before the old scratch file is deleted and replaced by
            // a copy of the empty template.
            table.close();
            EvraRen.table.close();
            File.Delete(newProjectPath);

            // Set before initProject because initProject opens the table store on prjFileName.
            prjFileName = newProjectPath;
            File.Copy(configCAA.vikingDesignManagerTemplates+"empty1230V2.mxdm", newProjectPath);

            if (initProject(true) != 0)
            {
                res.normalCursor(false);
                return 1;
            }

            // ProjectPath is set only after initProject, because initProject reloads velriRix
            // from the file.
            table.velriRix.ProjectPath = prjFileName;


            // New-project defaults are written after the template has loaded: unit system,
            // guideline and approval from config, a hazard scope of 1600 and the default
            // concentration, after which room temperature and agent quantity are recomputed.
            table.project.MassSystem = table.config.massSystem;
            xRevitDM.setNewProjectInformation();

            table.plant.SchwundEntnahmezuschlag = 1;
            table.project.Richtlinie = table.config.guideline;
            table.project.Approval = table.config.approval;
            table.project.HazardScope = 1600;
            table.qty.Konzentration = table.systemConfig.DefaultConcentration;
            table.qty.updateRoomTempConcentrationAgentQty();

            // The elevation from Revit is converted from feet to meters.
            table.plant.HoeheNNNoConvert = ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(xRevitDM.getElevation(), true);

            table.pipe.initializePipeTables();
            // The tracking record marks desktop as "D" and any other host as "R".
            new BelsaVia.Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop?"D":"R", bImport?"Import":"New", "", DalsaVia.appInfo.rt.getProjectPath(), ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric);
            projectChangedEvent?.Invoke("new", bInitial);
            bInitial = false;
            res.normalCursor(false);
            if (!bImport)
            {
                xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page05_SelectAgent, false, null, false);
            }

            return 0;
        }

        /// <summary>
        /// The file comes from projectName if given, else from a pending MainWindow.prjOpenFileName
        /// (set by saveAsProject), else from a dialog. closeCurrent false skips the close prompt,
        /// as saveAsProject does. Returns 0 or 1.
        /// </summary>
        public static int openProject(bool closeCurrent = true, string projectName = null)
        {
            try
            {
                if (closeCurrent)
                {
                    if (close(false) == 1)
                    {
                        return 1;
                    }
                }

                if (projectName != null)
                {
                    prjFileName = projectName;
                    // The pending name is cleared so a later open does not reuse it.
                    MainWindow.prjOpenFileName = null;
                }
                else if (MainWindow.prjOpenFileName != null)
                {
                    prjFileName = MainWindow.prjOpenFileName;
                    MainWindow.prjOpenFileName = null;
                }
                else
                {
                    using (OpenFileDialog fd = new OpenFileDialog())
                    {
                        fd.InitialDirectory = ConfigData.projectPath;
                        fd.Filter = configCAA.titleCAA+" files (*.mxdm)|*.mxdm|All files (*.*)|*.*";
                        fd.FilterIndex = 1;
                        fd.RestoreDirectory = true;
                        if (fd.ShowDialog() == DialogResult.OK)
                        {
                            prjFileName = fd.FileName;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }

                // A nonzero answer from the network-drive warning aborts before any load, though
                // prjFileName already holds the chosen file.
                if(BelsaVia.networkDriveWarning.ignore(configCAA.titleCAA, prjFileName) != 0)
                {
                    return 1;
                }

                // The folder is kept so the next open dialog starts there.
                ConfigData.projectPath = new FileInfo(prjFileName).DirectoryName;

                res.waitCursor();
                table.close();
                // On load failure a fresh new project takes its place and 1 is returned.
                if (initProject(false) != 0)
                {
                    newProject(false);
                    res.normalCursor(true);
                    return 1;
                }

                LastFilesUsed.set(configCAA.titleCAA + "\\LastUsed", prjFileName);

                table.velriRix.ProjectPath = prjFileName;
                new BelsaVia.Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop?"D":"R", "Start", "", DalsaVia.appInfo.rt.getProjectPath(), ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric);

                // A calculation still marked running is recorded as out of date for the loaded
                // project, without raising an event.
                if(Calculations.designManager.calcState == Calculations.eCalcStatus.running)
                {
                    table.velriRix.CalculationStateNoEvent = Calculations.eCalcStatus.outofDate;
                }
                projectChangedEvent?.Invoke("open", bInitial);
                bInitial = false;
                res.normalCursor(true);
            }
            catch (Exception exc)
            {
                // On any exception both messages are logged and, as with a load failure, a new
                // project is started.
                log.fatal(log.eApp.Main, "Failed to open project:" + exc.Message, false);
                log.fatal(log.eApp.Main, "Failed to open project. Starting a new project " + exc.Message, true);

                newProject(false);
                res.normalCursor(true);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Returns 0, or 1 when the store fails to open, an Americas config lacks OXEO, or an
        /// InvalidOperationException is thrown; other exceptions reach the caller. The order of
        /// reads below is the order sections are loaded.
        /// </summary>
        private static int initProject(bool newProject = false)
        {

            log.info(log.eApp.Main,"initProject start");

            fileManager.bFileLoading = true;
            Stopwatch ws = new Stopwatch();
            ws.Start();

            try
            {
                if (table.open(prjFileName, ConfigData.designManagerDatPath) != 0)
                {
                    fileManager.bFileLoading = false;
                    return 1;
                }

                // newProject is passed on to velriRix and systemConfig, so they can tell a
                // template load apart from an existing file.
                table.velriRix.read(newProject);
                
                // project.read runs here and again after containerCalculation and
                // vikingTagInformation are initialized.
                table.project.read();
                
                // The unit converter takes the mass system from the loaded config before the
                // remaining sections are read.
                convertMetricImperialCAA.MassSystem = table.config.massSystem;

                table.containerCalculation.init();
                table.vikingTagInformation.init();
                table.project.read();
                table.plant.read();
                table.qty.read();
                
                table.nozzle.read(false);
                table.systemConfig.init(newProject);
                
                // With the Americas config only an OXEO system is accepted; any other system fails
                // the load.
                if (table.config.isAmericas && !table.systemConfig.isOXEO)
                {
                    MsgBox.Show(res.Str("Initialization error: Only OXEO is supported"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    fileManager.bFileLoading = false;
                    return 1;
                }
                
                calculation.init();
                // The pipe list shows the working pressure of the system values at the first pipe.
                table.systemValues.read();
                table.pipe.read();
                table.vent.init();
                table.room.checkZone();
                table.vikingStorage.read();
                table.selneRix.reCalc(false);
                xRevitDM.activateAnalysisTab();
                log.info(log.eApp.Main,"initProject finish");
                fileManager.bFileLoading = false;
                // config.init runs after bFileLoading has been cleared.
                table.config.init();
            }
            catch (InvalidOperationException exc)
            {
                log.fatal(log.eApp.Main, "initProject error:" + exc.Message, false);
                MsgBox.Show(string.Format(res.Str("Initialization error:{0}"), exc.Message), MessageBoxButtons.OK, MessageBoxIcon.Error);
                fileManager.bFileLoading = false;
                return 1;
            }

            // Timing is logged only on success.
            ws.Stop();

            TimeSpan ts = ws.Elapsed;
            // The whole elapsed seconds and hundredths are shown, so 1:05.37 prints as "65.37".
            string s = string.Format("DB open took {0:00}.{1:00} seconds " , (int)ts.TotalSeconds, ts.Milliseconds / 10);
            log.info(log.eApp.Main, s);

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
        /// Returns 0 when nothing is open or the project was closed, and 1 when the user cancels or
        /// Save As fails. bInitial is set true even when the close is cancelled.
        /// </summary>
        public static int close(bool closingDown)
        {
            fileManager.bInitial = true;

            if(Tests.isTesting)
            { return 0; }


            if (isNotOpened)
            {
                return 0;
            }
            else if(prjFileName != newProjectPath)
            {
                saveProject();
            }
            else
            {
                DialogResult dr = MsgBox.Show(res.Str("Do you want to save your new project?"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                if (dr == DialogResult.Yes)
                {
                    // saveAsProject returns 2 when its dialog is cancelled and 3 on an exception;
                    // any nonzero value keeps the project open.
                    if (fileManager.saveAsProject(closingDown) != 0)
                    {
                        return 1;
                    }
                }
                else if (dr == DialogResult.No)
                {
                    // No discards the scratch project and leaves it closed.
                    prjFileName = "";
                    return 0;
                }
                else
                {
                    return 1;
                }
            }

            prjFileName = "";

            return 0;
        }

        /// <summary>
        /// Returns 0 on success, 1 when the target is the current file or the network warning
        /// aborts, 2 when the dialog is cancelled, and 3 on an exception. A nonempty saveAsPath
        /// skips the dialog.
        /// </summary>
        public static int saveAsProject(bool closingDown, string saveAsPath = "")
        {
            try
            {

                writeAll();

                if (saveAsPath == "")
                {
                    using (SaveFileDialog sf = new SaveFileDialog())
                    {
                        sf.InitialDirectory = configCAA.vikingDesignManagerWork();
                        sf.Filter = "MXDM files (*.mxdm)|*.mxdm";
                        if (sf.ShowDialog() == DialogResult.OK)
                        {
                            if (prjFileName == sf.FileName)
                            {
                                MsgBox.Show(res.Str("You are trying to \"save as \" to the current project. Please select a different file name."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return 1;
                            }

                            // The network warning is checked against the chosen target file,
                            // sf.FileName.
                            if (BelsaVia.networkDriveWarning.ignoreSaveAs(configCAA.titleCAA, sf.FileName) != 0)
                            {
                                return 1;
                            }

                            // The "End" tracking record is sent only when velriRix.dt is loaded.
                            if (table.velriRix.dt != null)
                            {
                                new BelsaVia.Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop?"D":"R", "End", "", DalsaVia.appInfo.rt.getProjectPath(), ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric);
                            }
                            saveAsPath = sf.FileName;
                        }
                        else
                        {
                            return 2;
                        }
                    }
                }

                // Tables are closed before the copy. Any existing target is deleted first, because
                // File.Copy without overwrite throws when the target exists.
                table.close();

                MainWindow.prjOpenFileName = saveAsPath;
                File.Delete(MainWindow.prjOpenFileName);
                File.Copy(prjFileName, MainWindow.prjOpenFileName);


                // openProject(false) skips close, picks up prjOpenFileName as the file to load and
                // clears it; when closingDown, the name stays pending.
                if (!closingDown)
                {
                    openProject(false);
                }

                return 0;
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.Main, "saveAs failed with error:" + exc.Message, true);
                // After a failure the pending name is reset to the current file.
                MainWindow.prjOpenFileName = prjFileName;
                return 3;
            }
        }
        /// <summary>
        /// The "close" event is raised only when close did not cancel.
        /// </summary>
        internal static void closeProject()
        {
            if (fileManager.close(false) == 1)
            {
                return;
            }

            projectChangedEvent?.Invoke("close", bInitial);
        }
        /// <summary>
        /// Starts a new project in import mode from a chosen .oxeo file. Returns 1 only when the
        /// dialog is cancelled or newProject fails; an exception starts a new project and still
        /// returns 0.
        /// </summary>
        internal static int importProject()
        {

            string fileName;
            try
            {
                using (OpenFileDialog fd = new OpenFileDialog())
                {
                    fd.InitialDirectory = ConfigData.projectPath;
                    fd.Filter = configCAA.titleCAA + " files (*.oxeo)|*.oxeo|All files (*.*)|*.*";
                    fd.FilterIndex = 1;
                    fd.Title = res.Str("Import data from OXEO estimator");
                    fd.RestoreDirectory = true;
                    if (fd.ShowDialog() == DialogResult.OK)
                    {
                        fileName = fd.FileName;
                    }
                    else
                    {
                        return 1;
                    }
                }

                res.waitCursor();
                if (newProject(true) == 1)
                {
                    res.normalCursor(true);
                    return 1;
                }

                if (importFromJson.process(fileName) != 0)
                {
                    // Replaces a failed import with another new project; its close call prompts to
                    // save, since the scratch project is still open.
                    newProject(true);
                }
                res.normalCursor(true);
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.Main, "Failed to import project:" + exc.Message, false);
                log.fatal(log.eApp.Main, "Failed to import project. Starting a new project " + exc.Message, true);
                newProject(false);
                res.normalCursor(true);
            }

            return 0;
        }
    }
}
