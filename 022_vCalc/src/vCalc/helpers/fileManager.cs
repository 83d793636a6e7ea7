/*
 * Creates, opens, loads, closes and copies the project database file. prjFileName is the shared
 * record of which file is open, and an empty value means none. Every open path sets it before
 * calling initProject, which opens that file, reads its tables and raises projectChangedEvent.
 * newProjectPath remembers the last path created from the emptyProject.vdb template, so close can
 * tell an untitled project from a named one. saveAsProject passes the copied file's name to
 * openProject through DalsaVia.appInfo.prjOpenFileName.
 */
#pragma warning disable RCS1084

#pragma warning disable RCS1084, RCS1093, RCS0057

using Autodesk.Revit.DB;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using log = BelsaVia.log;
using MsgBox = BelsaVia.MsgBox;
using static vCalc.Testing.Tests;
using vCalcData;
using configNameSpace;
using RevitCmdNameSpace;
using BelsaVia.Network;
using ZenbeRel;

namespace vCalc.helpers
{
   internal static class fileManager
   {
      /// <summary>
      /// Path of the most recently created new project; close compares prjFileName with it to
      /// decide whether to prompt for a new name.
      /// </summary>
      public static string newProjectPath = "";
      /// <summary>
      /// Empty or null means no project is open, as projectIsOpen reports; initProject opens
      /// whatever file this names.
      /// </summary>
      public static string prjFileName { get; set; } = null; // full path file name
      /// <summary>
      /// True until the first successful load, and passed to projectChangedEvent so listeners can
      /// tell the first load from later ones.
      /// </summary>
      private static bool bInitial = true;
      /// <summary>
      /// True only while initProject is reading tables; it is reset on success, on handled errors
      /// and before a rethrow.
      /// </summary>
      public static bool bFileLoading { get; private set; }
      public static bool projectIsOpen { get { return null != prjFileName && "" != prjFileName; } }
      /// <summary>
      /// Raised with action "init" after initProject loads a project and with "close" from
      /// closeProject.
      /// </summary>
      public delegate void projectChangedDelegate(bool bInitial, bool bNewProject, string action);
      public static event projectChangedDelegate projectChangedEvent;

      // Returns 0 for success, 1 for failure
      public static int newProject(string dbPath = "")
      {
         // Counter used to build fallback file names when the target file cannot be deleted.
         int i = 0;
         newProjectPath = dbPath;
         if (newProjectPath == "")
         {
            // With no path given, the new project is new.vdb in the work folder, which differs
            // between test runs and normal runs.
            newProjectPath = configHA.vCalcWorkFolder(Testing.Tests.isTesting) + "new.vdb";
         }
         // If the open project is already this same file, the user is warned that it will be
         // replaced; answering No returns 1 with nothing changed.
         if (prjFileName == newProjectPath && MsgBox.Show(res.Str("You should save the current project before starting a new one.") + Environment.NewLine +
                             res.Str("Are you sure you want to start a new project?"),
                             MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
         {
            return 1;
         }
         // Each failed delete tries a numbered name, and i advances twice per pass: new.vdb
         // becomes new.0.vdb, then new.0.2.vdb. After five failures the loop stops and continues
         // with the last name tried.
         while (true)
         {
            try
            {
               if (File.Exists(newProjectPath))
               {
                  File.Delete(newProjectPath);
               }
            }
            catch
            {
               newProjectPath = newProjectPath.Replace(".vdb", "." + i++ + ".vdb");
               if (++i > 9)
               {
                  break;
               }
               continue;
            }
            break;
         }

         // The current tables must close before the template is copied and opened. On failure the
         // full exception is logged and 1 is returned while prjFileName still names the old
         // project.
         try
         {
            table.close(); // close current project
         }
         catch (Exception ex)
         {
            // if we can't close the table something is wrong with the project state or our view of it so we should stop processing it
            log.fatal(log.eApp.file, "Could not close tables:Type=" + ex.GetType().FullName
               + ", StackTrace=" + ex.StackTrace + (ex.InnerException != null ? ", InnerException=" + ex.InnerException.ToString() : ""), false);
            log.fatal(log.eApp.file, "table close failed with error:" + ex.Message, true);
            return 1;
         }

         // Cleared before the template check and copy, and set to the new path once they succeed.
         prjFileName = "";
         // Without the template file no project can be created, and prjFileName stays empty so no
         // project counts as open.
         if (!File.Exists(configHA.HAData + "emptyProject.vdb"))
         {
            log.fatal(log.eApp.file, "The file " + configHA.HAData + "emptyProject.vdb is missing. Your installation is invalid. Uninstall then install Examplesoft.msi", true);
            return 1;
         }
         try
         {
            // copy demo file
            File.Copy(configHA.HAData + "emptyProject.vdb", newProjectPath);
         }
         catch (Exception ex)
         {
            log.fatal(log.eApp.file, "newProject file copy failed with error:" + ex.Message, true);
            return 1;
         }
         // prjFileName must hold the new path before initProject runs, because initProject opens
         // whatever file it names.
         prjFileName = newProjectPath;
         // Passing true tells projectInformation.init and the project changed event that this is a
         // new project.
         if (initProject(true) != 0)
         {
            return 1;
         }
         bInitial = false;
         return 0;
      }
      /// <summary>
      /// Open a *.vDB file
      /// </summary>
      /// <param name="closeCurrent"></param>
      /// <param name="projectName">project name or a directory</param>
      /// <returns>Returns 0 for success, 1 for failure</returns>
      public static int openProject(bool closeCurrent = true, String projectName = null)
      {
         // The file is chosen in this order: an explicit projectName, then a name left pending in
         // DalsaVia.appInfo.prjOpenFileName (as saveAsProject does), and otherwise a file dialog.
         try
         {
            log.info(log.eApp.file, "openProject start");
            if (null != projectName)
            {
               // With an explicit name the current project is not closed here, even when
               // closeCurrent is true, and any pending name is discarded.
               prjFileName = projectName;
               DalsaVia.appInfo.prjOpenFileName = null;
            }
            else if (null != DalsaVia.appInfo.prjOpenFileName)
            {
               if (closeCurrent)
               {
                  close(false);
               }
               prjFileName = DalsaVia.appInfo.prjOpenFileName;
               // The pending name is cleared once taken, so a later call does not reopen it.
               DalsaVia.appInfo.prjOpenFileName = null;
            }
            else
            {
               using (OpenFileDialog fileDlg = new OpenFileDialog())
               {
                  fileDlg.InitialDirectory = configHA.projectPath;
                  fileDlg.Filter = configHA.title + " files (*.vdb)|*.vdb|All files (*.*)|*.*";
                  fileDlg.FilterIndex = 1;
                  fileDlg.RestoreDirectory = true;
                  if (DialogResult.OK == fileDlg.ShowDialog())
                  {
                     // The current project is closed only after the user has picked a file, so
                     // cancelling the dialog leaves it open. A close that fails or is cancelled
                     // stops the open.
                     if (closeCurrent && close(false) != 0)
                     {
                        return 1;
                     }
                     prjFileName = fileDlg.FileName;
                  }
                  else
                  {
                     return 1;
                  }
               }
            }
            // A nonzero result from the network drive check clears prjFileName and fails the open.
            if (BelsaVia.networkDriveWarning.ignore(configHA.title, prjFileName) != 0) { prjFileName = ""; return 1; }
            // A file that fails the database check is rejected the same way, after the normal
            // cursor is restored.
            if (!SqlUtils.DatabaseIsValid(prjFileName))
            {
               ZenbeRel.res.normalCursor(false);
               prjFileName = "";
               return 1;
            }
            // Remembers the folder so the next open or save dialog starts there.
            configHA.projectPath = new FileInfo(prjFileName).DirectoryName;
            if (initProject(false) != 0)
            {
               return 1;
            }
         }
         catch (Exception ex)
         {
            // Any exception closes the current project if asked to, logs the error and then starts
            // a fresh new project, so one is still loaded; the result is still 1.
            if (closeCurrent)
            {
               close(false);
            }
            log.fatal(log.eApp.file, "openProject failed:" + ex.Message, true);
            newProject("");
            return 1;
         }

         return 0;
      }
      /// <summary>
      /// Does actual open of the file, the file name is set in variable prjFileName
      /// </summary>
      /// <param name="newProject">Create or open a project</param>
      /// <returns>Returns 0 for success, 1 for failure</returns>
      public static int initProject(bool newProject = false)
      {
         log.info(log.eApp.file, "initProject start");
         // bFileLoading stays true for the whole load and is reset on every exit path, including
         // the rethrow below.
         bFileLoading = true;
         ZenbeRel.res.waitCursor();
         Stopwatch sw = new Stopwatch();
         sw.Start();
         try
         {
            //opens a vdb file.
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
            //trigger a project changed event
            projectChangedEvent?.Invoke(bInitial, newProject, "init");
            HACommands.activateAnalysisTab();
            log.info(log.eApp.file, "initProject finish");
            bFileLoading = false;
            bInitial = false;
            // The file enters the recently used list only after a successful load.
            BelsaVia.LastFilesUsed.set(configHA.title + "\\LastUsed", prjFileName);
            new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop? "D":"R", "Open", newProject? "New" : "Existing",DalsaVia.appInfo.rt.getProjectPath());
            currentTest.postAction("merge findChanges done");
         }
         catch (System.InvalidOperationException ex)
         {
            log.fatal(log.eApp.file, "initProject error:" + ex.Message, false);
            MsgBox.Show(res.Str("Initialization error: ") + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            bFileLoading = false;
            res.normalCursor(true);
            return 1;
         }
         catch (Exception)
         {
            bFileLoading = false;
            res.normalCursor(true);
            throw;
         }
         res.normalCursor(true);
         sw.Stop();
         TimeSpan ts = sw.Elapsed;
         // Only seconds and hundredths are logged, and ts.Seconds drops whole minutes, so a 75.43
         // s load logs as 15.43.
         String elapsedTime = String.Format("DB open took {0:00}.{1:00} seconds ",
             ts.Seconds, ts.Milliseconds / 10);
         log.info(log.eApp.file, elapsedTime);

         // In test runs, Testing.Tests.Close is called after each successful load.
         if (Testing.Tests.isTesting)
         {
            Testing.Tests.Close();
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
      /// Close the current project and raise the project changed event.
      /// </summary>
      internal static void closeProject()
      {
         close(false);
         projectChangedEvent?.Invoke(false, false, "close");
      }
      /// <summary>
      /// Closes current .vdb project
      /// </summary>
      /// <param name="closingDown"></param>
      /// <returns>0 for success and 1 for failure</returns>
      public static int close(bool closingDown)
      {
         // In test runs every prompt and save is skipped, and the tables are simply closed.
         if (!isTesting)
         {
            // With no project open, only a Close tracking record is sent before the tables are
            // closed.
            if(string.IsNullOrEmpty(prjFileName))
            {
               new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop? "D":"R", "Close" , "", DalsaVia.appInfo.rt.getProjectPath());
            }
            // Only when we have a project open
            else if (prjFileName != newProjectPath)
            {
               // A named project is saved in place without asking.
               saveProject();
            }
            else
            {
               // For an untitled new project the user is asked repeatedly. Yes runs saveAsProject
               // and asks again if it fails, No closes without saving, and Cancel returns 1 with
               // the project still open.
               DialogResult ret;
               do
               {
                  ret = MsgBox.Show(res.Str("Do you want to save your new vCalc project to a different name?"),
                                     MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                  if (DialogResult.Cancel == ret)
                  {
                     return 1;
                  }
               } while (DialogResult.Yes == ret && 0 != saveAsProject(closingDown));
            }
         }
         // The name is cleared before the tables close, so projectIsOpen is already false at that
         // point.
         prjFileName = "";
         table.close(); // close current project
         return 0;
      }
      /// <summary>
      /// Save project to .vdb file
      /// </summary>
      /// <param name="closingDown"></param>
      /// <returns>0 for success and 1 for failure</returns>
      public static int saveAsProject(bool closingDown)
      {
         // Records whether the tables were closed, so a later failure can reopen the original
         // project.
         bool bTableClosed = false;
         try
         {
            writeAll();
            using (SaveFileDialog fileDlg = new SaveFileDialog())
            {
               fileDlg.InitialDirectory = configHA.projectPath;
               fileDlg.Filter = configHA.title + " files (*.vdb)|*.vdb|All files (*.*)|*.*";
               if (DialogResult.OK != fileDlg.ShowDialog())
               {
                  return 1;
               }
               // Choosing the current file is refused because the delete-then-copy below would
               // remove the only copy.
               if (string.Equals(prjFileName, fileDlg.FileName, StringComparison.OrdinalIgnoreCase))
               {
                  MsgBox.Show(res.Str("You are trying to save the current project under its existing name. Please select a different file name."),
                                                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                  return 1;
               }
               // A nonzero result from the network drive check cancels the save as.
               if (BelsaVia.networkDriveWarning.ignoreSaveAs(configHA.title, prjFileName) != 0) return 1;
               new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop? "D":"R", "End", "" ,DalsaVia.appInfo.rt.getProjectPath());
               //close old project
               table.close();
               bTableClosed = true;
               //copy the current project to the new file name.
               DalsaVia.appInfo.prjOpenFileName = fileDlg.FileName;
               // The chosen name is already stored as pending, so openProject below opens it
               // without a dialog. Any existing file at that name is deleted first because
               // File.Copy does not overwrite.
               File.Delete(DalsaVia.appInfo.prjOpenFileName);
               File.Copy(prjFileName, DalsaVia.appInfo.prjOpenFileName);
            }
         }
         catch (Exception ex)
         {
            log.fatal(log.eApp.file, "save as project failed with error:" + ex.Message, true);
            // If the failure happened after the tables closed, the pending name is cleared and the
            // original project, still named by prjFileName, is reopened.
            if (bTableClosed)
            {
               DalsaVia.appInfo.prjOpenFileName = null;
               initProject(false);
            }
            return 1;
         }
         // Unless shutting down, the copy is opened in place of the original, and close is skipped
         // because the tables are already closed.
         if (!closingDown)
         {
            openProject(false);
         }
         return 0;
      }

      public static void RevitDocumentOpened(string projectPath)
      {
      }
      public static void RevitDocumentClosed(string projectPathClosing)
      {
         // closingDown is true, so if the user chooses to save under a new name, the copy is not
         // reopened.
         close(/*closingDown:*/true);
      }
      public static void DocumentClosed(string projectPathClosing)
      {
         close(/*closingDown:*/true);
      }
      public static void DocumentOpened(string projectPath)
      {
         // A document with no path gets a default new project.
         if (projectPath == null || projectPath == "")
         {
            newProject("");
            return;
         }
         FileInfo fileInfo = new FileInfo(projectPath);
         // Only the extension at the end of the path is changed.
         string viPath = System.IO.Path.ChangeExtension(projectPath, ".vdb");
         // For a document plant.rvt, the project file looked for is plant.vdb in the same folder.
         if (!File.Exists(viPath))
         {
            // This document was not under vCalc control so create a new project for it rather than treading older data
            newProject(viPath);
            return;
         }      
         // This sets prjFileName directly, without closing the current project and without the
         // network drive and database checks that openProject makes.
         prjFileName = viPath;

         // only opening a project results in a valid structure for future operations
         initProject(false);
      }
   }
}
#pragma warning restore RCS1084
