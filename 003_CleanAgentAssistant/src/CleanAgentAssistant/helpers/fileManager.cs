using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using configNameSpace;
using ConvertMetricImperialCAA;
using Calculations;
using static BelsaVia.log;

namespace CleanAgentAssistant.helpers
{
    /// <summary>
    /// Static class that performs all file operations
    /// </summary>
    internal static class fileManager
    {//All File Loads go through here
        /// <summary>
        /// new "blank" project path is that starting blank does not have a
        /// project name
        /// </summary>
        public static string newProjectPath = "";
        /// <summary>
        /// the project file name default to null
        /// </summary>
        public static string prjFileName = null;
        public delegate void projectChangedDelegate(string action, bool bInitial);
        public static event projectChangedDelegate projectChangedEvent;
        /// <summary>
        /// Determines if the project is open test if the name is null or blank
        /// </summary>
        internal static bool isNotOpened => (prjFileName == null || prjFileName == "");
        /// <summary>
        /// test if project is open
        /// </summary>
        internal static bool projectIsOpen => !isNotOpened;

        public static bool bFileLoading { get; private set; } = false;

        /// <summary>
        /// Do not apply the calcStatus,projectName etc when initial loading
        /// if true and saved it will swtich the project to changed
        /// </summary>
        public static bool bInitial = true;
        /// <summary>
        /// Create a new project
        /// Prompts the user to save your work if there is open modified data
        /// Copies an existing project template which has defaults filled in
        /// Then starts the wizard
        /// </summary>
        /// <returns>1 for cancel current project, 0 for success</returns>
        public static int newProject(bool bImport = false)
        {
            if (close(false) == 1)//close current project
                return 1;        //cancel out

            //Note zenvizoDesignManagerWork ends with a \\
            newProjectPath = "";
            {
                // Probes new_0.temp, new_1.temp and so on, and takes the first name that either
                // does not exist or can be opened. A name that throws on open is skipped. After 21
                // failures the loop gives up and keeps the last name tried, new_20.temp, even
                // though it may still be locked.
                int counter = 0;
                while (true)
                {
                    try
                    {
                        newProjectPath = configCAA.zenvizoDesignManagerWork() + "new_" + counter + ".temp";
                        if (File.Exists(newProjectPath))
                        { // See if Visual Studio has a lock of some sort
                            new FileStream(newProjectPath, FileMode.Open).Close();
                        }
                    }
                    catch
                    {
                        counter++;
                        if (counter > 20) break;
                        continue;
                    }
                    break;
                }
            }



            // After close(false) succeeds, prjFileName is "". So this prompt only fires when close
            // returned 0 without clearing the name, for example in testing mode where close
            // returns early.
            if (prjFileName == newProjectPath && MsgBox.Show(res.Str("You should save the current project before starting a new one.\n Are you sure you want to start a new project?"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                return 1;
            res.waitCursor();
            bInitial = true;
            table.close();
            EvraRen.table.close();
            // Must run before File.Copy, because File.Copy without overwrite throws if the target
            // already exists. The probe loop may have picked an existing, unlocked leftover file.
            File.Delete(newProjectPath);           //delete a leftover temp file of the same name
            // prjFileName is set to the temp path before initProject, because initProject opens
            // whatever prjFileName names. While it equals newProjectPath, close() treats the
            // project as unsaved and asks to save it.
            prjFileName = newProjectPath;          //set the current project name
            File.Copy(configCAA.zenvizoDesignManagerTemplates + "empty1230V2.mxdm", newProjectPath);

            // A failed init leaves prjFileName pointing at the temp file, so the project still
            // counts as open.
            if (initProject(true) != 0)
            {                      //!= 0 is an error return 1 is error opening file
                res.normalCursor(false);
                return 1;
            }



            table.velriRix.ProjectPath = prjFileName;
            table.project.MassSystem = table.config.massSystem; // Feet project 

            RevitCmdNameSpace.xRevitDM.setNewProjectInformation();

            // These defaults are written after initProject, so they override whatever the template
            // held. The order matters: the concentration must be set before
            // updateRoomTempConcentrationAgentQty recomputes from it.
            table.plant.SchwundEntnahmezuschlag = 1;
            table.project.Richtlinie = table.config.guideline;
            table.project.Approval = table.config.approval;
            table.project.HazardScope = 1600;

            table.qty.Konzentration = table.systemConfig.DefaultConcentration;//maybe should be room/zone specific
            table.qty.updateRoomTempConcentrationAgentQty();



            // getElevation returns feet here, and FtoM converts it to metres for the NoConvert
            // setter.
            table.plant.HoeheNNNoConvert = convertMetricImperialCAA.FtoM(RevitCmdNameSpace.xRevitDM.getElevation(), true); // FtoM takes in metric so values need to be in feet
            table.pipe.initializePipeTables();                                                                                             //Allpipes feed RoomPipes

            new Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", bImport ? "Import" : "New", "",
                DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
            // Subscribers receive bInitial as true for this first notification. It is cleared
            // afterwards, so later notifications report false.
            projectChangedEvent?.Invoke("new", bInitial);
            bInitial = false;

            res.normalCursor(false);
            //goto wizard


            if (!bImport)
            {
                // An import skips the wizard, because importFromJson fills the project data
                // itself.
                xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page05_SelectAgent, false);
            }

            return 0;
        }

        /// <summary>
        /// General Open project call
        /// 1. closeCurrent project
        /// 2.  open file dialog polulated with last project if projectName isn't null and  opened with the file name.
        /// 3. if 2 is null chose a file name
        /// 4. inits the database
        /// </summary>
        /// <param name="closeCurrent"></param>
        /// <param name="projectName"></param>
        /// <returns></returns>
        public static int openProject(bool closeCurrent = true, string projectName = null)
        {
            try
            {
                // With closeCurrent false the caller has already closed, or copied, the current
                // project, as saveAsProject does before it calls this.
                if (closeCurrent && close(false) == 1) //close current project
                    return 1;        //cancel out the open request 

                // Source priority for the file name: the explicit argument, then
                // MainWindow.prjOpenFileName (set by saveAsProject), then the file dialog. The
                // pending name is cleared once used, so a later open does not pick it up again.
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
                    using (OpenFileDialog OpenFileDialog1 = new OpenFileDialog())
                    {
                        OpenFileDialog1.InitialDirectory = ConfigData.projectPath;
                        OpenFileDialog1.Filter = configCAA.titleCAA + " files (*.mxdm)|*.mxdm|All files (*.*)|*.*";
                        OpenFileDialog1.FilterIndex = 1;
                        OpenFileDialog1.RestoreDirectory = true;
                        if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            prjFileName = OpenFileDialog1.FileName;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }

                // A non-zero result cancels the open. prjFileName has already been replaced at
                // this point, but the old tables stay loaded.
                if (networkDriveWarning.ignore(configCAA.titleCAA, prjFileName) != 0)
                {
                    return 1;
                }

                ConfigData.projectPath = new FileInfo(prjFileName).DirectoryName;

                res.waitCursor();
                table.close();
                // On failure this falls back to a fresh new project, so the application is not
                // left without an open project. The method then returns 1.
                if (initProject(false) != 0)
                {                      //!= 0 is an error return 1 is error opening file
                    newProject(false);
                    res.normalCursor();
                    return 1;
                }

                LastFilesUsed.set(configCAA.titleCAA + "\\LastUsed", prjFileName);
                table.velriRix.ProjectPath = prjFileName;

                new Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Start", "",
                    DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);

                // A calculation still marked running from the previous project is demoted to out
                // of date. The NoEvent setter avoids raising change notifications while loading.
                if (designManager.calcState == eCalcStatus.running)
                    table.velriRix.CalculationStateNoEvent = eCalcStatus.outofDate;
                projectChangedEvent?.Invoke("open", bInitial);
                bInitial = false;
                res.normalCursor();
            }
            catch (Exception exception)
            {
                log.fatal(eApp.fileManager, "Failed to open project:" + exception.Message, false);
                log.fatal(eApp.fileManager, "Failed to open project. Starting a new project " + exception.Message, true);
                newProject(false);
                res.normalCursor();
                return 1;
            }
            // The catch path returns 1, because it replaced the requested project with a new one.
            return 0;
        }
        /// <summary>
        /// Initializes the project for on next prrojects
        /// </summary>
        /// <returns>the standard 0 for success, 1 - error trying to open sql file or initialization error</returns>
        private static int initProject(bool newProject = false)
        {
            log.info(eApp.fileManager, "initProject start");
            // bFileLoading tells other code that reads are in progress. Any exception other than
            // InvalidOperationException leaves it set to true.
            bFileLoading = true;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();


            try
            {
                // table.open opens the project file with prjFileName, so prjFileName must be set
                // before this call.
                if (table.open(prjFileName, ConfigData.designManagerDatPath) != 0)
                {
                    bFileLoading = false;
                    return 1;
                }

                table.velriRix.read(newProject);
                table.project.read();

                // The mass system must be known before the reads below, so that temperatures
                // convert in the correct units.
                convertMetricImperialCAA.MassSystem = table.config.massSystem;   // to properly display temperatures in fahrenheit or celcius
                table.containerCalculation.init();
                table.zenvizoTagInformation.init();
                table.project.read();
                table.plant.read();
                table.qty.read();
                table.nozzle.read(false);
                table.systemConfig.init(newProject);
                // In the Americas configuration, an agent other than OXEO aborts loading with
                // error 1.
                if (table.config.isAmericas && (!table.systemConfig.isOXEO))
                {//check agent is OXEO since there are restrictions for this agent
                    MsgBox.Show(res.Str("Initialization error: Only OXEO is supported"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    bFileLoading = false;
                    return 1;
                }


                // calculation.init runs after systemConfig.init and before the pipe tables are
                // read.
                calculation.init();

                table.pipe.read();
                table.vent.init();//after pipe.read as we want to set which pipe we need to check in the checkmanual blast...

                table.room.checkZone();//in case zone name is empty

                table.zenvizoStorage.read();

                table.selneRix.reCalc(false);

                RevitCmdNameSpace.xRevitDM.activateAnalysisTab();
                log.info(eApp.fileManager, "initProject finish");
                bFileLoading = false;
                // config.init runs after bFileLoading is cleared.
                table.config.init();
            }
            catch (InvalidOperationException exception)
            {
                log.fatal(eApp.fileManager, "initProject error:" + exception.Message, false);
                MsgBox.Show(string.Format(res.Str("Initialization error:{0}"), exception.Message),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                bFileLoading = false;
                return 1;
            }
            stopWatch.Stop();
            TimeSpan ts = stopWatch.Elapsed;
            // The whole elapsed seconds are shown, so a load of 1 min 5.23 s prints as 65.23.
            string elapsedTime = String.Format("DB open took {0:00}.{1:00} seconds ", (int)ts.TotalSeconds, ts.Milliseconds / 10);
            log.info(eApp.fileManager, elapsedTime);
            return 0;
        }

        /// <summary>
        /// Does nothing dhis has been replaced by instant change loading and saving
        /// </summary>
        private static void writeAll()
        {//this is deprecated as Everything is loaded and saved as modified instantly
        }

        /// <summary>
        /// this has been replaced by instant Changing of Data ie changes are written immediate to database as they are made
        /// </summary>
        public static void saveProject()
        {
            writeAll();
        }


        /// <summary>
        /// Copies the current project to a new file name chosen by the user
        /// and opens it unless closing down
        /// </summary>
        /// <param name="saveAsPath"></param>
        /// <param name="closingDown"></param>
        /// <returns>0 - Sucess/done,1-Failed due to user cancelling ,2-saveAS file name is invalid, 3-failed write all in close</returns>
        public static int saveAsProject(bool closingDown, string saveAsPath = "")
        {
            // Starts as 3, so any exception caught below returns 3. Success sets it to 0.
            int iReturn = 3;
            try
            {
                writeAll();

                if (saveAsPath == "")
                {
                    using (SaveFileDialog SaveFileDialog1 = new SaveFileDialog())
                    {
                        SaveFileDialog1.InitialDirectory = configCAA.zenvizoDesignManagerWork();
                        SaveFileDialog1.Filter = "MXDM files (*.mxdm)|*.mxdm";          // Save project as dialog 
                        if (SaveFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            if (prjFileName == SaveFileDialog1.FileName)
                            {
                                MsgBox.Show(res.Str("You are trying to \"save as \" to the current project. Please select a different file name."),
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return 1;
                            }
                            // The check runs against the chosen target path.
                            if (networkDriveWarning.ignoreSaveAs(configCAA.titleCAA, SaveFileDialog1.FileName) != 0)
                                return 1;
                            if (table.velriRix.dt != null)
                                new Network.Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "End", "",
                                    DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
                            saveAsPath = SaveFileDialog1.FileName;
                        }
                        else
                        {
                            // Cancelling the dialog returns 2, although the summary lists 1 for a
                            // cancel.
                            return 2;
                        }
                    }
                }


                // The tables are closed before the copy so the source file is not held open while
                // File.Copy reads it.
                table.close();     // flush memory 
                MainWindow.prjOpenFileName = saveAsPath;
                // Deleting first lets File.Copy, which does not overwrite, replace an existing
                // target.
                File.Delete(MainWindow.prjOpenFileName);           //default to overwriting last files.
                File.Copy(prjFileName, MainWindow.prjOpenFileName);


                // openProject(false) picks up MainWindow.prjOpenFileName, so the copy becomes the
                // current project without closing again. When closing down, the copy stays
                // unopened.
                if (!closingDown)
                    openProject(false);

                iReturn = 0;
            }
            catch (Exception exception)
            {
                log.fatal(eApp.fileManager, "saveAs failed with error:" + exception.Message, true);
                // On failure the pending open name is reset to the current project.
                MainWindow.prjOpenFileName = prjFileName;
            }
            return iReturn;
        }
        /// <summary>
        /// close the database withhout saving the data in the tables
        /// aksing to save openned new projects
        /// </summary>
        /// <returns>0 - cool 1- fail got to wizard page</returns>
        public static int close(bool closingDown)
        {
            bInitial = true;
            // In testing mode, close returns at once and leaves prjFileName unchanged.
            if (CAA2.Testing.Tests.isTesting)
                return 0;

            if (isNotOpened) return 0;  //nothing to close or write out
            // A project that was opened normally is already persisted as edits happen, so no
            // prompt is needed. Only the temp new project asks the user.
            if (prjFileName != newProjectPath)          //this is a normal project
                saveProject();
            else
            {
                var result = MsgBox.Show(res.Str("Do you want to save your new project?"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                if (result == DialogResult.Yes)// save as then deletes the temp name and puts the temp project in the working directory
                {
                    // A failed or cancelled save-as aborts the close, so callers such as
                    // newProject and openProject stop too.
                    if (saveAsProject(closingDown) != 0)    
                        return 1;                           //stop close request
                }
                else if (result == DialogResult.No)  // clear out current temp trace but take no prisoners
                {
                    // The temp file is left on disk. newProject deletes it the next time it picks
                    // that name.
                    prjFileName = "";               //not open
                    return 0;                        //done!
                }
                else return 1;                        //break out
            }
            prjFileName = "";                       //not open
            return 0;
        }


        internal static void closeProject()
        {
            // The close event fires only when the close actually happened.
            if (close(false) == 1) return;
            projectChangedEvent?.Invoke("close", bInitial);
        }

        //show open file dialog and then import from the estimator class
        internal static int importProject()
        {
            try
            {
                string importFileName;
                using (OpenFileDialog OpenFileDialog1 = new OpenFileDialog())
                {
                    OpenFileDialog1.InitialDirectory = ConfigData.projectPath;
                    OpenFileDialog1.Filter = configCAA.titleCAA + " files (*.oxeo)|*.oxeo|All files (*.*)|*.*";
                    OpenFileDialog1.FilterIndex = 1;
                    OpenFileDialog1.Title = res.Str("Import data from OXEO estimator");
                    OpenFileDialog1.RestoreDirectory = true;
                    if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
                        importFileName = OpenFileDialog1.FileName;
                    else
                        return 1;
                }
                res.waitCursor();
                // The project is created from the template before the import fills it. If the
                // import fails, another blank project is started.
                if (newProject(true) == 1)
                {
                    res.normalCursor();
                    return 1;
                }
                if (importFromJson.process(importFileName) != 0)
                    newProject(true);
                res.normalCursor();
            }
            catch (Exception exception)
            {
                log.fatal(eApp.fileManager, "Failed to import project:" + exception.Message, false);
                log.fatal(eApp.fileManager, "Failed to import project. Starting a new project " + exception.Message, true);
                newProject(false);
                res.normalCursor();
            }
            return 0;
        }

    }

}
