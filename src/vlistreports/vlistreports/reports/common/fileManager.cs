/*
 * Tracks the open project by its file path in prjFileName and drives the opening and closing of
 * its SQLite tables through table. openProject calls vListMergeTable.open, closes the current
 * project, records the new path, resets table, and then runs initProject, which opens the
 * database, runs alterTablesReports.process and reads the project. projectChangedEvent reports
 * "open" and "close" along with bInitial, which is true until the first successful open after a
 * close. Creating a new project throws, and writeAll does nothing, so saving writes no data
 * itself.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using vMerge;
using vMergeCommon;

namespace vListReports.reports.common
{

  public static class fileManager
  {

    public static string newProjectPath = "";
    public static string prjFileName = null;

    public static bool bInitial = true;

    public delegate void projectChangedDelegate(string action, bool bInitial);
    public static event projectChangedDelegate projectChangedEvent;
    internal static void ProjectChangedEvent(string action) { projectChangedEvent?.Invoke(action, bInitial); }

    internal static bool isNotOpened { get { return (prjFileName == null) || (prjFileName == ""); } }

    internal static bool projectIsOpen { get { return !isNotOpened; } }
    public static bool bFileLoading { get; private set; } = false;

    public static int newProject()
    {
      throw new Exception("filemanager new is not available in vListReports");
    }

    public static int openProject(bool closeCurrent = true, string projectName = null)
    {
      try
      {
        new vListMergeTable().open(projectName);
        if (closeCurrent)
        {
          close(false);
        }
        if (projectName != null)
        {
          // A null projectName reopens the path already held in prjFileName. If that path is empty
          // or null, FileInfo throws and the method returns 1.
          prjFileName = projectName;
        }

        table.close();

        FileInfo fi = new FileInfo(prjFileName);

        if (initProject() != 0)
        {
          res.normalCursor();
          return 1;
        }
        table.project.ProjectFilePath = prjFileName;
        projectChangedEvent?.Invoke("open", bInitial);

        bInitial = false;
      }
      catch (Exception ex)
      {
        // vFab logs the failure once without the extra argument. vList logs it twice, the second
        // time with the argument set to true.
        if (Options.opt.isVFab)
          log.fatal(log.eApp.vMergeConsole, "Failed to open project:" + ex.Message);
        else
        {
          log.fatal(log.eApp.vMergeConsole, "Failed to open project:" + ex.Message);

          log.fatal(log.eApp.vMergeConsole, "Failed to open project." + Environment.NewLine + ex.Message + Environment.NewLine + "Starting a new project", true);
        }
        res.normalCursor();
        return 1;
      }
      res.normalCursor();
      return 0;
    }

    public static int initProject(bool newProject = false)
    {
      log.info(log.eApp.vMergeConsole, "initProject start");
      // bFileLoading stays true while the database loads, and the finally block clears it even
      // when an exception is thrown.
      bFileLoading = true;

      System.Diagnostics.Stopwatch start_instant = new System.Diagnostics.Stopwatch();
      start_instant.Start();

      try
      {
        table.open(prjFileName, newProject);

        alterTablesReports.process();

        table.project.read();

        log.info(log.eApp.vMergeConsole, "initProject finish");
      }
      catch (InvalidOperationException iex)
      {
        log.fatal(log.eApp.vMergeConsole, "initProject error:" + iex.Message);
        if (!Options.opt.isVFab)
        {
          MsgBox.Show("Initialization error:" + iex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return 1;
      }
      finally
      {
        bFileLoading = false;
      }

      start_instant.Stop();
      var duration = start_instant.Elapsed;
      // Only the Seconds component and hundredths are shown, so 1.234 s prints "DB open took 01.23
      // seconds".
      string seconds = String.Format(@"DB open took {0:00}.{1:00} seconds ", duration.Seconds, duration.Milliseconds / 10);
      log.info(log.eApp.vMergeConsole, seconds);

      return 0;
    }

    private static void writeAll()
    {
    }

    public static void saveProject()
    {
      writeAll();
    }

    public static int close(bool closingDown)
    {
      bInitial = true;
      if (isNotOpened)
      {
        return 0;
      }

      // When the open file is the new-project path, the user is asked whether to save. Cancel
      // returns 1 and keeps the project open; any other answer clears prjFileName.
      if (prjFileName != newProjectPath)
      {
        saveProject();
      }
      else
      {

        var result = MsgBox.Show("Do you want to save your new project?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);

        if (result == DialogResult.Cancel) return 1;

        if (result == DialogResult.Yes)
        {
          saveAsProject(closingDown);
        }
      }

      prjFileName = "";

      return 0;
    }

    public static void saveAsProject(bool closingDown, string saveAsPath = "")
    {
      try
      {
        writeAll();

        if (saveAsPath == "")
        {
          var saveAsFileName1 = "";

          using (SaveFileDialog sfd = new SaveFileDialog())
          {
            // InitialDirectory is then replaced by the folder of the current file.
            sfd.InitialDirectory = config_vList.vikingStocklistingWork();
            var fi = new FileInfo(prjFileName);
            sfd.InitialDirectory = fi.DirectoryName;
            sfd.FileName = fi.Name;
            sfd.Filter = config_vList.title + "(*.vlist)|*.vlist|Hydra Files (*.lanvozo)|*.lanvozo|All files (*.*)|*.*";
            // Cancelling the dialog, or any of the checks below, returns before the tables are
            // closed or the project is reopened.
            if (sfd.ShowDialog() != DialogResult.OK) return;

            if (prjFileName == sfd.FileName)
            {
              MsgBox.Show("You are trying to \"save as \" to the current project. Please select a different file name.", MessageBoxButtons.OK, MessageBoxIcon.Information);
              return;
            }

            if (BelsaVia.CheckFilePath.PathIsNetworkPath(sfd.FileName))
            {
              //show a modal message box with yes and no buttons to ask the user if they want to continue
              if (DialogResult.No == MsgBox.Show("You are saving to a network share." + Environment.NewLine + "This may cause a problem when opening and saving the file." + Environment.NewLine
                  + "It is recommended that you save to a local folder and open from the local folder." + Environment.NewLine + "Do you wish to continue?", MessageBoxButtons.YesNo, MessageBoxIcon.Information))
                return;
            }

            saveAsFileName1 = sfd.FileName;

            saveAsPath = saveAsFileName1;
          }
        }

        FileInfo saveAsFi = new FileInfo(saveAsPath);
        table.close();
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vMergeConsole, "save as project failed with error:" + ex.Message, true);
      }
      // The project is reopened without closing first and keeps the path already held in
      // prjFileName.
      if (!closingDown) openProject(false);
    }

    internal static void closeProject()
    {
      close(false);
      // The "close" event carries bInitial, which close has just set to true.
      projectChangedEvent?.Invoke("close", bInitial);
    }
  }
}
